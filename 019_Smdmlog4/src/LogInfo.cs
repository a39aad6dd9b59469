/*
 * Holds per-list logging settings as a string-keyed property bag loaded from the dmlogpro table,
 * and caches one instance per list code in a static dictionary. GetItem normalizes a list id
 * (upper-cased, trimmed, variant ids folded onto one key) and queries the database only on the
 * first request for that key. Named properties such as TableName, CodeField and WritLogFields read
 * fixed keys of the bag. IsWriteLog exposes the global on/off switch, read once from a system
 * variable.
 */
using DalnoLio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Smdmlog4
{
    public class LogInfo
    {
        /// <summary>
        /// Keys are case-sensitive and loaded names are upper-cased, so lookups must use upper-case
        /// names such as NOTEFIELDS.
        /// </summary>
        private Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Queries the database immediately; GetItem normally calls this and caches the result.
        /// </summary>
        public LogInfo(string ma_dm)
        {
            LoadLogInfo(ma_dm.ToUpper().Trim());
        }

        LogInfo()
        {
        }

        /// <summary>
        /// True only when logging is on, the id is non-empty and the list has at least one setting.
        /// The lookup still creates and caches an empty entry for an unknown list.
        /// </summary>
        public static bool IsUseLog(string listid)
        {
            if (!IsWriteLog) return false;
            if (string.IsNullOrEmpty(listid)) return false;

            var info = GetItem(listid);
            return info.Properties.Any();
        }

        /// <summary>
        /// Folds a list id and its variants onto one settings key. The target is not always the
        /// shorter id: DMTK and DMTK0 both map to DMTK0. Unlisted ids pass through unchanged.
        /// </summary>
        static string GetName(string listid)
        {
            switch (listid)
            {
                case "DMVT":
                case "DMVT0":
                    return "DMVT";

                case "DMKH":
                case "DMKH0":
                    return "DMKH";

                case "DMKHO":
                case "DMKHO0":
                    return "DMKHO";

                case "DMTK":
                case "DMTK0":
                    return "DMTK0";

                case "DMKU":
                case "DMKU0":
                    return "DMKU0";

                case "DMVV":
                case "DMVV0":
                    return "DMVV0";

                case "COSXLSX-DMYTCP":
                case "COSXLSX-DMYTCP0":
                    return "DMYTCP";

                case "DMTD":
                case "DMTD0":
                case "DMTD2":
                case "DMTD20":
                case "DMTD3":
                case "DMTD30":
                    return "DMTD";
 
                default:
                    return listid;
            }
        }

        public static LogInfo GetItem(string listid)
        {
            // Example: " dmkh0 " becomes DMKH0, then DMKH. The first call for DMKH runs the
            // database query, and later calls reuse the cached instance. A null id throws here.
            listid = GetName(listid.ToUpper().Trim());

            //Nếu chưa có log dm này
            if (!List.Any(x => x.Key == listid)) List.Add(listid, new LogInfo(listid));

            return List[listid];
        }

        /// <summary>
        /// An existing entry is kept. The key is ListCode as given, without GetItem's upper-casing
        /// and folding, so GetItem finds it only if the code is already in that form.
        /// </summary>
        public static void AddItem(LogInfo info)
        {
            //Nếu chưa có log dm này
            var listid = info.ListCode;
            if (List.Any(x => x.Key == listid)) return;
            List.Add(listid, info);
        }

        public static LogInfo ItemMasterInfo
        {
            get { return GetItem("Dmvt"); }
        }

        void InitDmvt(string listid)
        {
            SetValue("LISTCODE", listid);
            SetValue("CODEFIELD", "ma_vt");
            SetValue("TABLENAME", "dmvtlog");
            SetValue("NOTEFIELDS", "ma_vt;ten_vt;ten_vt2;dvt;dvt_hai");
            SetValue("FIELDS", "ma_vt;ten_vt;ten_vt2;dvt;dvt_hai;date;time;user_id;user_name");
            SetValue("VBROWSE", "date_log:80:h=Ngày sửa:D;time_log:80:h=Giờ sửa;user_name_log:100:h=Người sửa;ma_vt:100:h=Mã vật tư cũ;ten_vt:250:h=Tên vật tư cũ;dvt:60:h=Đvt cũ;dvt_hai:60:h=Đvt2 cũ");
            SetValue("EBROWSE", "date_log:80:h=Modified date:D;time_log:80:h=Modified time;user_name_log:100:h=User modified;ma_vt:100:h=Old item code;ten_vt2:250:h=Old item name;dvt:60:h=Old UOM;dvt_hai:60:h=Old UOM 2");
        }

        /// <summary>
        /// Each dmlogpro row is one name/value pair, and when a name repeats the last row wins.
        /// With no rows the bag stays empty and every property reads as an empty string.
        /// </summary>
        void LoadLogInfo(string listid)
        {
            SqlCommand wc = new SqlCommand("SELECT * FROM dmlogpro WHERE listid = @id");
            wc.Parameters.Add("@id", SqlDbType.VarChar).Value = listid;

            DataSet ds = Sql.ExcuteReader(wc);
            if (ds.Tables.Count == 0) return;

            foreach (DataRow r in ds.Tables[0].Rows)
                SetValue(r["pro_name"].ToString().Trim().ToUpper(), r["pro_val"].ToString().Trim());
            return;
        }

        /// <summary>
        /// Sets only the list code and fields, without reading the database. CodeField stays empty,
        /// so Dmlog.Write ignores this instance unless CODEFIELD is set afterwards.
        /// </summary>
        public LogInfo(string ma_dm, string writelogfields)
        {
            SetValue("LISTCODE", ma_dm);
            SetValue("FIELDS", writelogfields);
        }

        public string TableName
        {
            get { return GetValue("TABLENAME"); }
            set { SetValue("TABLENAME", value); }
        }

        public string ListCode
        {
            get { return GetValue("LISTCODE"); }
            set { SetValue("LISTCODE", value); }
        }

        public string CodeField
        {
            get { return GetValue("CODEFIELD"); }
            set { SetValue("CODEFIELD", value); }
        }

        public string WritLogFields
        {
            get { return GetValue("FIELDS"); }
            set { SetValue("FIELDS", value); }
        }

        public string this[string name]
        {
            get { return GetValue(name); }
            set { SetValue(name, value); }
        }

        /// <summary>
        /// A missing key reads as an empty string, never null.
        /// </summary>
        public string GetValue(string name)
        {
            if (!Properties.Any(x => x.Key == name)) return ""; else return Properties[name];
        }

        public void SetValue(string name, string value)
        {
            if (!Properties.Any(x => x.Key == name)) Properties.Add(name, value);
            else Properties[name] = value;
        }

        public static bool IsWriteLog
        {
            get
            {
                // "NONE" marks a value not yet read. The variable is then fetched once and kept
                // for the process, and any value other than "0" enables logging.
                if (_writedmlog == "NONE") _writedmlog = StartupBase.SysObj.GetSysVar("M_WRITE_DMLOG").ToString().Trim();

                return _writedmlog != "0";
            }
        }

        /// <summary>
        /// Cache keyed by the folded list code that GetName produces.
        /// </summary>
        static Dictionary<string, LogInfo> List = new Dictionary<string, LogInfo>();

        static string _writedmlog = "NONE";
    }
}
