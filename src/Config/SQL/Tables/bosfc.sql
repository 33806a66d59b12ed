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
