IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[emp00]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE emp00 (
	persno int NOT NULL PRIMARY KEY,
	bclass int NOT NULL
)
GO
