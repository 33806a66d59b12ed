IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[fn_GetSafeMode]') AND xtype IN (N'FN', N'IF', N'TF'))
DROP FUNCTION [dbo].[fn_GetSafeMode]
GO
CREATE FUNCTION fn_GetSafeMode()
RETURNS int
AS
BEGIN
	RETURN ISNULL((SELECT IsOn FROM SafeModeState), 0)
END
GO
