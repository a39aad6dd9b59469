namespace DalnoLio
{
    /// <summary>
    /// Filter of an allocation run, handed from the filter window to StartUp.Pb_tt of the supplier
    /// payment and customer receipt allocations: the period, the account, the customer or supplier,
    /// the unit and the title of the allocation window. Both filter windows (ApttpbLoc, ArttpbLoc)
    /// implement it.
    /// </summary>
    public interface IPhanbo
    {
        object M_NGAY_CT1 { get; set; }
        object M_NGAY_CT2 { get; set; }
        object M_TK { get; set; }
        string Ma_kh { get; set; }
        string Ma_Dvcs { get; set; }
        string TitleView { get; set; }
    }

    /// <summary>
    /// Kind of automatic allocation: by invoice (invoice date and number first) or by payment
    /// term (order date first). The supplier payment allocation names them HDon and TThu, the
    /// customer receipt allocation HD and TT; PhanBo tests Hoa_don.
    /// </summary>
    public enum LoaiPb
    {
        Hoa_don,
        TThu,
        HDon = Hoa_don,
        HD = Hoa_don,
        TT = TThu
    }
}
