-- The pack's SQL objects in the platform database: the procedures that create and delete the
-- views over the service desk database, which is reached through the pack's linked server.
IF OBJECT_ID('spITAnalytics_SD_CreateViews') IS NOT NULL DROP PROCEDURE spITAnalytics_SD_CreateViews;
GO
IF OBJECT_ID('spITAnalytics_SD_DeleteViews') IS NOT NULL DROP PROCEDURE spITAnalytics_SD_DeleteViews;
GO
CREATE PROCEDURE spITAnalytics_SD_CreateViews
AS
	IF OBJECT_ID('vITAnalytics_SD_DateDim') IS NOT NULL DROP VIEW vITAnalytics_SD_DateDim;
	DECLARE @server NVARCHAR(128), @catalog NVARCHAR(128);
	SELECT TOP 1 @server = name, @catalog = catalog FROM sys.servers WHERE name LIKE 'ITANALYTICS_SD_%';
	IF @server IS NOT NULL EXEC ('CREATE VIEW vITAnalytics_SD_DateDim AS SELECT MilestoneDate FROM [' + @server + '].[' + @catalog + '].[dbo].[SLAMilestone]');
GO
CREATE PROCEDURE spITAnalytics_SD_DeleteViews
AS
	IF OBJECT_ID('vITAnalytics_SD_DateDim') IS NOT NULL DROP VIEW vITAnalytics_SD_DateDim;
GO
