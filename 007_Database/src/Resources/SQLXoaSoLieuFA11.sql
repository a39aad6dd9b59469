IF OBJECT_ID('dbo.ZapDataFA11', 'P') IS NOT NULL
    DROP PROCEDURE dbo.ZapDataFA11
GO
-- The FA11 data are purged as the FK11 data (SQLXoaSoLieuFK11.sql, installed first).
CREATE PROCEDURE dbo.ZapDataFA11 @nam int, @xoa_ct int, @xoa_sd int, @xoa_dm int
AS
    EXEC dbo.ZapDataFK11 @nam, @xoa_ct, @xoa_sd, @xoa_dm
