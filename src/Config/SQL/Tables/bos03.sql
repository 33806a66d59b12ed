IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[bos03]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE bos03 (
	bclass int NOT NULL,
	fctno smallint NOT NULL,
	fctper smallint NOT NULL,
	PRIMARY KEY (bclass, fctno)
)
GO
