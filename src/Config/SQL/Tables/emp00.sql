CREATE TABLE emp00 (
	persno int NOT NULL PRIMARY KEY,
	bclass int NOT NULL
)
GO
