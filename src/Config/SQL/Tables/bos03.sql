CREATE TABLE bos03 (
	bclass int NOT NULL,
	fctno smallint NOT NULL,
	fctper smallint NOT NULL,
	PRIMARY KEY (bclass, fctno)
)
GO
