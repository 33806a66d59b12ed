IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[sp_SetSafeMode]') AND OBJECTPROPERTY(id, N'IsProcedure') = 1)
DROP PROCEDURE [dbo].[sp_SetSafeMode]
GO
CREATE PROCEDURE sp_SetSafeMode @SafeMode bit
AS
	UPDATE SafeModeState SET IsOn = @SafeMode
GO
