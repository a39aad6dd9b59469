-- The database stays open, never shrinks itself and keeps its statistics on.
DECLARE @sql nvarchar(max)
SET @sql = N'ALTER DATABASE ' + QUOTENAME(@dbname) + N' SET AUTO_CLOSE OFF; '
    + N'ALTER DATABASE ' + QUOTENAME(@dbname) + N' SET AUTO_SHRINK OFF; '
    + N'ALTER DATABASE ' + QUOTENAME(@dbname) + N' SET AUTO_CREATE_STATISTICS ON; '
    + N'ALTER DATABASE ' + QUOTENAME(@dbname) + N' SET AUTO_UPDATE_STATISTICS ON'
EXEC sp_executesql @sql
GO
-- Brings the statistics of every table up to date.
DECLARE @sql nvarchar(max)
SET @sql = N'USE ' + QUOTENAME(@dbname) + N'; EXEC sp_updatestats'
EXEC sp_executesql @sql
