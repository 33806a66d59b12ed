CREATE TABLE UniqueIdCounter (LastID int NOT NULL)
GO
IF NOT EXISTS (SELECT * FROM UniqueIdCounter) INSERT INTO UniqueIdCounter (LastID) VALUES (0)
GO
