IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[usp_GetUniqueIdMultiple]') AND OBJECTPROPERTY(id, N'IsProcedure') = 1)
DROP PROCEDURE [dbo].[usp_GetUniqueIdMultiple]
GO
CREATE PROCEDURE usp_GetUniqueIdMultiple @NumberAllocatedID int, @FirstID int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	BEGIN TRAN
	UPDATE UniqueIdCounter SET LastID = LastID + @NumberAllocatedID
	SELECT @FirstID = LastID - @NumberAllocatedID + 1 FROM UniqueIdCounter
	COMMIT
END
GO
