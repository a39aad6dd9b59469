IF OBJECT_ID('dbo.ZapDataFA11_dvcs', 'P') IS NOT NULL
    DROP PROCEDURE dbo.ZapDataFA11_dvcs
GO
-- The FA11 data are purged as the FK11 data (SQLXoaSoLieuFK11_dvcs.sql, installed first).
CREATE PROCEDURE dbo.ZapDataFA11_dvcs @ma_dvcs nvarchar(50)
AS
    EXEC dbo.ZapDataFK11_dvcs @ma_dvcs
