CREATE PROCEDURE sp_SetSafeMode @SafeMode bit
AS
	UPDATE SafeModeState SET IsOn = @SafeMode
GO
