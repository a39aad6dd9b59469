namespace EInvoice
{
    /// <summary>Matches a voucher code against the original voucher's code ma_ct_hdb.</summary>
    internal sealed class VoucherCodeMatcher
    {
        public string ma_ct_hdb;

        public bool MatchesVoucherType(string ma_ct)
        {
            return ma_ct == ma_ct_hdb;
        }
    }
}
