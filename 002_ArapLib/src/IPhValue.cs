/*
 * Contract for a voucher header that exposes its column values by name and as typed properties for
 * identity, customer, account, currency, exchange rates and rounding digits.
 */
using System;

namespace ArapLib
{
    public interface IPhValue
    {
        int M_Round { get; }
        /// <summary>
        /// Gets and sets header columns by column name as untyped objects, next to the typed
        /// properties below.
        /// </summary>
        object GetPhValue(string columnName);
        void SetPhValue(string columnName, object value);
        void UpdateChanged();
        Decimal Sua_tien { get; set; }
        Decimal Sua_tggs { get; set; }
        int M_Round_nt { get; }
        decimal Ty_gia { get; set; }
        decimal Ty_gia_ht { get; set; }
        decimal Ty_giaf { get; set; }
        decimal Ty_gia_htf { get; set; }
        int M_ROUND_TY_GIA { get; }
        decimal mLoai_tg { get; set; }
        DateTime Ngay_ct { get; set; }
        string M_Ma_nt0 { get; }
        string Stt_rec { get; set; }
        string Ma_ct { get; set; }
        string Ma_gd { get; set; }
        string Ma_nt { get; set; }
        string Ma_kh { get; set; }
        string Ma_dvcs { get; set; }
        string Tk { get; set; }
        string So_ct { get; set; }
    }
}
