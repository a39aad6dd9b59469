/*
 * Plain property bag holding Mst_inv, nullable dates Ngay_ct1 and Ngay_ct2, So_hd, Gop_ht,
 * Gop_thue and Ma_ms; the constructor starts Ma_ms from Setting.M_MA_MS.
 */
#region Using directives

using System;

#endregion

namespace TordaZo
{
    public class LocInfo
    {
        public string Mst_inv { get; set; }
        public DateTime? Ngay_ct1 { get; set; }
        public DateTime? Ngay_ct2 { get; set; }
        public string So_hd { get; set; }
        public string Gop_ht { get; set; }
        public string Gop_thue { get; set; }
        public string Ma_ms { get; set; }

        public LocInfo()
        {
            Ma_ms = Setting.M_MA_MS;
        }
    }
}
