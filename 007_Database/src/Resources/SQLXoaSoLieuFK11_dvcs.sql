IF OBJECT_ID('dbo.ZapDataFK11_dvcs', 'P') IS NOT NULL
    DROP PROCEDURE dbo.ZapDataFK11_dvcs
GO
-- Purges one unit: its rows in every table with a ma_dvcs column, catalogs (tables named dm...) aside.
CREATE PROCEDURE dbo.ZapDataFK11_dvcs @ma_dvcs nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @sql nvarchar(max)
    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
        SELECT N'DELETE FROM ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) + N' WHERE ma_dvcs = @ma_dvcs'
        FROM sys.tables t
        WHERE EXISTS (SELECT 1 FROM sys.columns WHERE object_id = t.object_id AND name = 'ma_dvcs') AND t.name NOT LIKE 'dm%'
    OPEN c
    FETCH NEXT FROM c INTO @sql
    WHILE @@FETCH_STATUS = 0
    BEGIN
        EXEC sp_executesql @sql, N'@ma_dvcs nvarchar(50)', @ma_dvcs
        FETCH NEXT FROM c INTO @sql
    END
    CLOSE c
    DEALLOCATE c
END
