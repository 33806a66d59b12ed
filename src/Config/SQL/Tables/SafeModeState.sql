IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[SafeModeState]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE SafeModeState (IsOn int NOT NULL)
GO
IF NOT EXISTS (SELECT * FROM SafeModeState) INSERT INTO SafeModeState (IsOn) VALUES (0)
GO
