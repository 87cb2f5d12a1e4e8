-- BatchJobs: queued long-running jobs (DbBatchJob). Also run alone by DatabaseSchemeUpdater.EnsureBatchJobTable.
IF OBJECT_ID(N'dbo.BatchJobs', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.BatchJobs (
        Id int IDENTITY(1,1) NOT NULL,
        [Type] nvarchar(2048) NULL,
        Configuration nvarchar(max) NULL,
        [Message] nvarchar(max) NULL,
        Progress int NOT NULL,
        [Status] int NOT NULL,
        Started datetime NULL,
        LastUpdated datetime NULL,
        CONSTRAINT PK_BatchJobs PRIMARY KEY (Id)
    )
END
GO
