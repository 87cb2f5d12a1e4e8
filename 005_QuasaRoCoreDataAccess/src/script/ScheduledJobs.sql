-- ScheduledJobs: jobs the scheduler engine runs (DbScheduledJob). Also run alone by
-- DatabaseSchemeUpdater.EnsureScheduledJobsTable; the rows come from the data patches.
IF OBJECT_ID(N'dbo.ScheduledJobs', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ScheduledJobs (
        ScheduledJobId int IDENTITY(1,1) NOT NULL,
        [Name] nvarchar(50) NOT NULL,
        [Type] nvarchar(2048) NOT NULL,
        [Interval] int NULL,
        LastRun datetime NULL,
        Cron nvarchar(50) NULL,
        CONSTRAINT PK_ScheduledJobs PRIMARY KEY (ScheduledJobId)
    )
END
GO
