using System.Data;
using System.Linq;

namespace SMPHHD
{
    /// <summary>Keeps the voucher rows whose stt_rec is one of the adjusted records in _rec_list.</summary>
    internal sealed class RecordFilter
    {
        public string[] _rec_list;

        public bool ContainsRecord(DataRow x)
        {
            return _rec_list.Contains(x["stt_rec"].ToString());
        }
    }
}
