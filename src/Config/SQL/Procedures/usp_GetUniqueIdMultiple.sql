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
