IF OBJECT_ID('dbo.Backup_ToolDatabase', 'P') IS NOT NULL
    DROP PROCEDURE dbo.Backup_ToolDatabase
GO
-- Backs the current database up to a file beside its data file, then returns that file's bytes as one row.
CREATE PROCEDURE dbo.Backup_ToolDatabase
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @db sysname, @file nvarchar(520), @sql nvarchar(max)
    SET @db = DB_NAME()
    SELECT @file = LEFT(physical_name, LEN(physical_name) - CHARINDEX('\', REVERSE(physical_name)) + 1) + @db + N'_tool.bak'
    FROM sys.database_files WHERE file_id = 1
    BACKUP DATABASE @db TO DISK = @file WITH INIT, COPY_ONLY
    -- OPENROWSET takes no variable for its file, so the name goes in as a quoted literal.
    SET @sql = N'SELECT BulkColumn FROM OPENROWSET(BULK N''' + REPLACE(@file, '''', '''''') + N''', SINGLE_BLOB) AS b'
    EXEC sp_executesql @sql
END
