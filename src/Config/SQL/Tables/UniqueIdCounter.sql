IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[UniqueIdCounter]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE UniqueIdCounter (LastID int NOT NULL)
GO
IF NOT EXISTS (SELECT * FROM UniqueIdCounter) INSERT INTO UniqueIdCounter (LastID) VALUES (0)
GO
