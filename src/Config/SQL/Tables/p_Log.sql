IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[p_Log]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[p_Log] (
	[LogID] [int] IDENTITY (1, 1) NOT NULL PRIMARY KEY,
	[ObjectID] [int] NULL,
	[ClassName] [varchar] (50) NULL,
	[Name] [varchar] (100) NULL,
	[Note] [varchar] (255) NULL,
	[Type] [int] NULL,
	[DateTimeCreated] [datetime] NULL
)
GO
