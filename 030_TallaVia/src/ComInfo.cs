using System.Data;
using SysLib;

namespace TallaVia
{
    /// <summary>The business unit that sends the feedback: its name (the factory) and region.</summary>
    internal class ComInfo
    {
        internal string Factory { get; private set; }
        internal string Ma_mien { get; private set; }

        /// <summary>The unit's row of the unit list; null when the unit is not there.</summary>
        internal static ComInfo GetComInfo(string ma_dvcs)
        {
            DataTable t = DalnoLio.StartupBase.SysObj.GetInfoByUnit(ma_dvcs);
            if (t == null || t.Rows.Count == 0) return null;
            DataRow r = t.Rows[0];
            return new ComInfo
            {
                Factory = t.Columns.Contains("ten_dvcs") ? r["ten_dvcs"].ToString().Trim() : ma_dvcs,
                Ma_mien = t.Columns.Contains("ma_mien") ? r["ma_mien"].ToString().Trim() : string.Empty,
            };
        }
    }

    internal static class ComInfoExtensions
    {
        /// <summary>The session unit's ComInfo; null when the unit is not configured.</summary>
        internal static ComInfo GetUnitInfo(this SysObject sys)
        {
            return ComInfo.GetComInfo(sys.DvcsCode.Trim());
        }
    }
}
