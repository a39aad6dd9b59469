/*
 * Holds filter criteria: two optional dates, several strings and a mode choosing XML or LIST.
 */
using System;

namespace SeldaVia
{
    public class LocInfo
    {
        internal const int XML = 1;
        internal const int LIST = 2;
        public string Mst_inv { get; set; }
        public DateTime? Ngay_ct1 { get; set; }
        public DateTime? Ngay_ct2 { get; set; }
        public string So_hd { get; set; }
        public string Gop_ht { get; set; }
        public string Gop_thue { get; set; }
        public string Ma_ms { get; set; }
        /// <summary>
        /// A plain field, not a property, defaulting to XML; LIST is the other defined value.
        /// </summary>
        public int Filter_Type = XML;

        public LocInfo()
        {
            // Read once at construction, so later changes to Setting.M_MA_MS do not reach existing
            // instances.
            Ma_ms = Setting.M_MA_MS;
        }

    }
}
