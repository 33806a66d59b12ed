IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[globaldata_ex]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE globaldata_ex (
	SysName varchar(50) NOT NULL PRIMARY KEY,
	SQLType int NOT NULL,
	Val_56 int NULL,
	Val_61 datetime NULL,
	Val_108 numeric(18, 4) NULL,
	Val_167 varchar(255) NULL
)
GO
