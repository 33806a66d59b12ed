IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[bosfc]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE bosfc (
	ID int NOT NULL PRIMARY KEY,
	fctno smallint NOT NULL,
	lang smallint NOT NULL,
	device_no smallint NOT NULL,
	fcttext nvarchar(255) NULL,
	lockfl smallint NOT NULL,
	fctper_mask int NOT NULL,
	fctflg_mask int NOT NULL
)
GO
