/*
 * Plain property classes with no logic, shaped to the JSON requests and responses of the invoice
 * service, so a name-based serializer matches each property to its field. Requests nest a wrapper
 * holding Datum invoices, each Datum holding Detail objects whose data arrays carry Datum1 lines.
 * Responses pair a code and an untyped message with a typed payload.
 */
namespace EvleRia
{
    public class LoginInfo
    {
        public string username { get; set; }
        public string password { get; set; }
        public string ma_dvcs { get; set; }
    }
    public class LoginResult
    {
        public string token { get; set; }
    }
    public class MInvData
    {
        public int editmode { get; set; }
        public Datum[] data { get; set; }
    }
    /// <summary>
    /// Same Datum array as MInvData, without the editmode integer.
    /// </summary>
    public class MInvData2
    {
        public Datum[] data { get; set; }
    }
    /// <summary>
    /// Pairs with Datum3, which attaches Datum1 lines directly under an invoice id and date instead
    /// of going through Datum and Detail.
    /// </summary>
    public class MInvData3
    {
        public Datum3[] data { get; set; }
    }
    /// <summary>
    /// One invoice of the M-Invoice TT78 request. GenerateInvoicesXML fills each property from
    /// the master column of the same name (named by the template), so the names are the JSON
    /// fields of the service.
    /// </summary>
    public class Datum
    {
        public string khieu { get; set; }
        public string tdlap { get; set; }
        public string dvtte { get; set; }
        public decimal tgia { get; set; }
        public string htttoan { get; set; }
        public string mnmua { get; set; }
        public string mst { get; set; }
        public string tnmua { get; set; }
        public string ten { get; set; }
        public string dchi { get; set; }
        public string email { get; set; }
        public decimal tgtcthue { get; set; }
        public decimal tgtthue { get; set; }
        public decimal tgtttbso { get; set; }
        public string tgtttbchu { get; set; }
        /// <summary>
        /// Each Detail holds its own Datum1 array, so invoice lines sit two arrays deep.
        /// </summary>
        public Detail[] details { get; set; }
    }
    /// <summary>
    /// One line of an M-Invoice TT78 invoice; stt_rec0 goes out as "stt".
    /// </summary>
    public class Datum1
    {
        public string stt_rec0 { get; set; }
        public string tchat { get; set; }
        public string ma { get; set; }
        public string ten { get; set; }
        public string mdvtinh { get; set; }
        public decimal sluong { get; set; }
        public decimal dgia { get; set; }
        public decimal thtien { get; set; }
        public string tsuat { get; set; }
        public decimal tthue { get; set; }
        public decimal tgtien { get; set; }
        /// <summary>
        /// An int rather than a bool, so it goes out as a number.
        /// </summary>
        public int IsPromotion { get; set; }
    }
    public class Datum3
    {
        public string inv_InvoiceAuth_id { get; set; }
        public string inv_invoiceIssuedDate { get; set; }
        public Datum1[] data { get; set; }
    }
    public class Detail
    {
        public Datum1[] data { get; set; }
    }
    public class InvoiceInfo
    {
        public string code { get; set; }
        /// <summary>
        /// Typed as object, so any JSON shape is accepted here: a string, an object or null.
        /// </summary>
        public object message { get; set; }
        public Data data { get; set; }
        public bool ok { get; set; }
    }

    public class Data
    {
        public string id { get; set; }
        /// <summary>
        /// A float holds whole numbers exactly only up to 16,777,216; 16,777,217 reads back as
        /// 16,777,216.
        /// </summary>
        public float shdon { get; set; }
        public string khieu { get; set; }
        public int is_tthdon { get; set; }
    }
    public class CancelInvoiceObj
    {
       public string inv_InvoiceAuth_id { get; set; }
       public string ngayvb { get; set; }
       public string ghi_chu { get; set; }
    }
    public class XMLInvoice
    {
        public string code { get; set; }
        public object message { get; set; }
        public XMLData data { get; set; }
    }
    public class XMLData
    {
        /// <summary>
        /// The XML arrives as one string inside XMLInvoice.data.data; callers parse it themselves.
        /// </summary>
        public string data { get; set; }
    }
}
