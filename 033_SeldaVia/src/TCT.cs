/*
 * Maps a value to a tax code through Mapping and returns that code's rate from dmthue30, or 0 when
 * nothing matches.
 */
using DalnoLio;

namespace SeldaVia
{
    public class TCT
    {
        public static decimal GetThue_suat(string val)
        {
            var ma_thue = Mapping.GetMa_thue(val);
            var row = Dmthue.Dmthue30.DefaultView.FindRows(ma_thue);
            if (row.Length == 0) return 0M;
            return Sys.Data.ToDec(row[0]["thue_suat"]);
        }
    }
}
