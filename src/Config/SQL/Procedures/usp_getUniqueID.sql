IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[usp_getUniqueID]') AND OBJECTPROPERTY(id, N'IsProcedure') = 1)
DROP PROCEDURE [dbo].[usp_getUniqueID]
GO
CREATE PROCEDURE usp_getUniqueID @newID int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	BEGIN TRAN
	UPDATE UniqueIdCounter SET LastID = LastID + 1
	SELECT @newID = LastID FROM UniqueIdCounter
	COMMIT
END
GO
