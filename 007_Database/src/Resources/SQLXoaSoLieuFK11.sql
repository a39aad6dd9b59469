IF OBJECT_ID('dbo.ZapDataFK11', 'P') IS NOT NULL
    DROP PROCEDURE dbo.ZapDataFK11
GO
-- Purges one year: with @xoa_ct the vouchers of that year (tables with stt_rec and ngay_ct), with @xoa_sd the
-- balances of that year (tables with a nam column), with @xoa_dm the catalogs (tables named dm..., but dmbc,
-- which holds the report layouts, and the tables the program needs to run: dmct, dmqs, dmdm, dmbcuser, dmmauhd,
-- dmdvcs, dmpass, dmttqd).
CREATE PROCEDURE dbo.ZapDataFK11 @nam int, @xoa_ct int, @xoa_sd int, @xoa_dm int
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @sql nvarchar(max)
    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
        SELECT N'DELETE FROM ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) +
            CASE WHEN @xoa_ct = 1 AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = t.object_id AND name = 'stt_rec')
                      AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = t.object_id AND name = 'ngay_ct') THEN N' WHERE YEAR(ngay_ct) = @nam'
                 WHEN @xoa_sd = 1 AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = t.object_id AND name = 'nam') THEN N' WHERE nam = @nam'
                 WHEN @xoa_dm = 1 AND t.name LIKE 'dm%' AND t.name NOT IN ('dmbc', 'dmct', 'dmqs', 'dmdm', 'dmbcuser', 'dmmauhd', 'dmdvcs', 'dmpass', 'dmttqd') THEN N'' END
        FROM sys.tables t
    OPEN c
    FETCH NEXT FROM c INTO @sql
    WHILE @@FETCH_STATUS = 0
    BEGIN
        IF @sql IS NOT NULL EXEC sp_executesql @sql, N'@nam int', @nam
        FETCH NEXT FROM c INTO @sql
    END
    CLOSE c
    DEALLOCATE c
END
