/*
 * Records changes to list rows in an audit table. The Write entry points receive an old and a new
 * DataRow and a LogInfo describing the list. For edits (F3) and code changes (F6), a note of
 * changed fields is built and one row is inserted into that list's log table. InsertLog turns the
 * configured FIELDS entries into column/value pairs, adds log time, user, function code and the
 * note, then runs a parameterized INSERT. ShowBrowse reads the same log table back newest first
 * and shows it in a browse dialog. Write, InsertLog and ShowBrowse swallow their exceptions, so a
 * logging failure does not reach their caller.
 */
using DalnoLio;
using ZalveMex;
using GarriLio.SM.FormBrowse;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace Smdmlog4
{
    public class Dmlog
    {
        static string sql;
        /// <summary>
        /// Only modes in this array get past the filter in Write, so calls with Add or Delete
        /// return without logging anything.
        /// </summary>
        static ActionTask[] modes = { ActionTask.Edit, ActionTask.ChangeCode };

        /// <summary>
        /// The F3/F4/F6/F8 pairs map a function key to an ActionTask. Each takes either a list id,
        /// resolved and cached through LogInfo.GetItem, or a ready LogInfo.
        /// </summary>
        public static void WriteF3(string listid, DataRow oldRow, DataRow newRow)
        {
            Write(LogInfo.GetItem(listid), oldRow, newRow, ActionTask.Edit);
        }

        public static void WriteF3(LogInfo info, DataRow oldRow, DataRow newRow)
        {
            Write(info, oldRow, newRow, ActionTask.Edit);
        }

        public static void WriteF4(string listid, DataRow newRow)
        {
            Write(LogInfo.GetItem(listid), null, newRow, ActionTask.Add);
        }

        public static void WriteF4(LogInfo info, DataRow newRow)
        {
            Write(info, null, newRow, ActionTask.Add);
        }

        public static void WriteF6(string listid, DataRow oldRow, DataRow newRow)
        {
            Write(LogInfo.GetItem(listid), oldRow, newRow, ActionTask.ChangeCode);
        }

        public static void WriteF6(LogInfo info, DataRow oldRow, DataRow newRow)
        {
            Write(info, oldRow, newRow, ActionTask.ChangeCode);
        }

        public static void WriteF8(string listid, DataRow oldRow)
        {
            Write(LogInfo.GetItem(listid), oldRow, null, ActionTask.Delete);
        }

        public static void WriteF8(LogInfo info, DataRow oldRow)
        {
            Write(info, oldRow, null, ActionTask.Delete);
        }

        /// <summary>
        /// Guards run in this order: global switch, mode filter, null info, then empty FIELDS or
        /// CODEFIELD settings. A LogInfo built only from a list code and fields has no CODEFIELD
        /// and logs nothing.
        /// </summary>
        public static void Write(LogInfo info, DataRow oldRow, DataRow newRow, ActionTask mode)
        {
            // Any exception raised while logging is swallowed here, so the caller's own save
            // carries on.
            try
            {
                if (!LogInfo.IsWriteLog) return;
                if (!modes.Contains(mode)) return;
                if (info == null) return;

                if (string.IsNullOrEmpty(info.WritLogFields)) return;
                if (string.IsNullOrEmpty(info.CodeField)) return;

                switch (mode)
                {
                    case ActionTask.Add:
                        break;

                    case ActionTask.Edit:
                        WriteEdit(info, oldRow, newRow);
                        break;

                    case ActionTask.Delete:
                        break;

                    case ActionTask.ChangeCode:
                        WriteChangeCode(info, oldRow, newRow);
                        break;
                }

            }
            catch (System.Exception)
            {
            }

        }

        /// <summary>
        /// Needs both rows, and the code column in the new row's table. Only NOTEFIELDS entries
        /// present in both tables are compared; others are dropped. When none of them changed, the
        /// note is empty and InsertLog writes no row.
        /// </summary>
        static void WriteEdit(LogInfo info, DataRow oldRow, DataRow newRow)
        {

            if (oldRow == null) return;
            if (newRow == null) return;
            if (!newRow.Table.Columns.Contains(info.CodeField)) return;
            var NoteFields = from x in info["NOTEFIELDS"].Split(';') where oldRow.Table.Columns.Contains(x) && newRow.Table.Columns.Contains(x) select x;

            string[] fields = NoteFields.ToArray();
            var NoteContent = GetChangedContent(fields, oldRow, newRow);
            InsertLog(info.TableName, info.CodeField, info.WritLogFields, oldRow, newRow, "F3", NoteContent);
        }

        static void WriteAdd(LogInfo info, DataRow newRow)
        {
            if (newRow == null) return;
            if (!newRow.Table.Columns.Contains(info.CodeField)) return;

            var NoteFields = from x in info.WritLogFields.Split(';') where newRow.Table.Columns.Contains(x) select x;

            string[] fields = NoteFields.ToArray();
            if (fields.Length == 0) return;

            string[] value = ((from x in fields select string.Format("{0}", newRow[x].ToString().Trim()))).ToArray();
            string NoteContent = string.Join("\n", value);
        }

        /// <summary>
        /// Works like WriteEdit but tags the row F6 and does not check for the code column in the
        /// new row's table.
        /// </summary>
        static void WriteChangeCode(LogInfo info, DataRow oldRow, DataRow newRow)
        {
            if (oldRow == null) return;
            if (newRow == null) return;
            var NoteFields = from x in info["NOTEFIELDS"].Split(';') where oldRow.Table.Columns.Contains(x) && newRow.Table.Columns.Contains(x) select x;

            string[] fields = NoteFields.ToArray();

            //Lấy ghi chú
            var NoteContent = GetChangedContent(fields, oldRow, newRow);
            //Ghi log
            InsertLog(info.TableName, info.CodeField, info.WritLogFields, oldRow, newRow, "F6", NoteContent);
        }

        static void WriteDel(LogInfo info, DataRow oldRow)
        {
            if (oldRow == null) return;
            if (!oldRow.Table.Columns.Contains(info.CodeField)) return;

            var NoteFields = from x in info.WritLogFields.Split(';') where oldRow.Table.Columns.Contains(x) select x;

            string[] fields = NoteFields.ToArray();
            if (fields.Length == 0) return;

            string[] value = ((from x in fields select string.Format("{0}", oldRow[x].ToString().Trim()))).ToArray();
            string NoteContent = string.Join("\n", value);
        }

        // Lấy ghi chú
        static string GetChangedContent(string[] fields, DataRow oldRow, DataRow newRow)
        {
            // Values are compared as trimmed strings, so DBNull and a blank string count as equal.
            // Example: ten_vt going from "Pen " to "Pencil" with dvt unchanged gives
            // 'ten_vt':'Pen' => 'Pencil'; a second change is appended after a comma with no space.
            List<string> NoteList = new List<string>();

            foreach (string item in fields)
            {

                string oldValue = oldRow[item].ToString().Trim();
                string newValue = newRow[item].ToString().Trim();

                if (oldValue == newValue) continue;

                NoteList.Add(string.Format("'{0}':'{1}' => '{2}'", item, oldValue, newValue));
            }
            var result = string.Join(",", NoteList.ToArray());
            return result;
        }

        static void AddLogTime(List<string> fieldlist, List<string> valuelist)
        {
            //Add log fields
            string date_log = string.Format("{0:yyyyMMdd}", DateTime.Now.Date);
            // Both lists get four entries in the same order, which keeps them parallel for
            // InsertLog. The date is yyyyMMdd text, not a DateTime, and the time is 24-hour text.
            string time_log = DateTime.Now.ToString("HH:mm:ss");

            // User id and name come from the first row of the session's UserInfo table. An empty
            // table throws, which InsertLog's catch absorbs, and then no log row is written.
            string user_id_log = string.Format("{0}", StartupBase.SysObj.UserInfo.Rows[0]["user_id"]);
            string user_name_log = StartupBase.SysObj.UserInfo.Rows[0]["user_name"].ToString().Trim();

            //Argument
            fieldlist.AddRange(new string[] { "date_log", "time_log", "user_id_log", "user_name_log" });
            valuelist.AddRange(new string[] { date_log, time_log, user_id_log, user_name_log });
        }

        /// <summary>
        /// Stops quietly when the list has no log table or no browse spec for the current language
        /// (VBROWSE when M_LAN is "V", otherwise EBROWSE). The spec string is passed to FormBrowse
        /// as its second argument.
        /// </summary>
        public static void ShowBrowse(string listid)
        {
            // A missing log table or a failing query ends here without showing anything.
            try
            {
                LogInfo info = LogInfo.GetItem(listid);
                if (info.TableName.Trim() == "") return;

                string strCapt = "";
                if (StartupBase.M_LAN == "V") strCapt = info["VBROWSE"].Trim(); else strCapt = info["EBROWSE"].Trim();

                if (strCapt == "") return;

                DataTable adt = null;


                // stt numbers rows from 1 in the same newest-first order they are returned.
                // date_log is yyyyMMdd text and time_log is HH:mm:ss text, so both sort correctly
                // as strings.
                string sql = string.Format("SELECT ROW_NUMBER() OVER(ORDER BY date_log DESC, time_log DESC) as stt, * FROM {0} ORDER BY date_log DESC, time_log DESC;", info.TableName);

                DataSet wds = Sql.ExcuteReader(new SqlCommand(sql));

                adt = wds.Tables[0];


                var form = new GarriLio.SM.FormBrowse.FormBrowse(adt.DefaultView, strCapt);
                form.frmBrw.LanguageID = "Smdmlog4_Brw";
                //Đặt lại Caption cho Form (Lich su sửa doi )
                if (StartupBase.M_LAN == "V") form.frmBrw.Title = GarriLio.SysFunc.Cat_Dau("Xem lịch sử sửa đổi"); else form.frmBrw.Title = GarriLio.SysFunc.Cat_Dau("View edit history");
                form.ShowDialog();
            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Returns early without a table name, an old row or a note. Each FIELDS entry is either a
        /// plain column name, stored as its old value, or "column=logcolumn", which stores the new
        /// value in column and the old value in logcolumn.
        /// </summary>
        static void InsertLog(string tablename, string keyfield, string fields, DataRow oldRow, DataRow newRow, string func_log, string ghi_chu_log)
        {
            if (string.IsNullOrEmpty(tablename)) return;
            if (oldRow == null) return;
            if (string.IsNullOrEmpty(ghi_chu_log)) return;

            var ct = Thread.CurrentThread.CurrentCulture;
            // While values are turned into text, the culture is en-US with "." as decimal
            // separator and no grouping; the finally block below restores it.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator = "";


            var Cols = oldRow.Table.Columns;

            // Distinct drops repeated entries, so the same entry does not produce the same INSERT
            // column twice.
            var FN = fields.Split(';').AsEnumerable().Distinct();

            //Get mảng tên trường logF3
            var wFields = FN.ToArray();
            int n = wFields.Length;

            List<string> f = new List<string>();
            List<object> v = new List<object>();

            object oldValue, newValue;
            Type fDataType;
            object valStr = null;

            foreach (string _f in wFields)
            {
                // A failing entry is skipped on its own. If it fails after its name reached f but
                // before its value reached v, the counts differ and the insert is abandoned at the
                // check below.
                try
                {
                    var L = (from x in _f.Split('=') select x.Trim()).ToArray();

                    string fieldname = L[0];
                    string logfieldname = fieldname;

                    // Only columns of the old row's table are logged; the new row is read under
                    // the same name.
                    if (!Cols.Contains(fieldname)) { continue; }
                    oldValue = oldRow[fieldname];
                    newValue = newRow[fieldname];
                    fDataType = Cols[fieldname].DataType;


                    //Xử lý logF3, nếu fields có đường dẫn thì tách ra = dấu bằng
                    if (L.Length > 1)
                    {
                        // Example: "ma_vt=ma_vt_cu" with old A1 and new A2 writes ma_vt=A2 and
                        // ma_vt_cu=A1. If both trim to A1, ma_vt gets NULL and ma_vt_cu still gets
                        // A1.
                        logfieldname = L[1];

                        //Nếu oldnew giống nhau thì ko lưu
                        string fNewValue = string.Format("{0}", newValue).Trim();
                        string fOldValue = string.Format("{0}", oldValue).Trim();
                        if (fNewValue == fOldValue) newValue = DBNull.Value;


                        //Add mã
                        f.Add(fieldname);
                        v.Add(ToSqlParamValue(fDataType, newValue));

                        //Add value
                        f.Add(logfieldname);
                        v.Add(ToSqlParamValue(fDataType, oldValue));
                    }
                    else
                    {
                        valStr = DBNull.Value;
                        //Khi database insert NULL cho trường numeric nếu có khoảng trắng => lỗi
                        if (oldValue == null) oldValue = DBNull.Value;
                        if (newValue == null) newValue = DBNull.Value;

                        // The key field always keeps its old value; any other column whose trimmed
                        // old and new text match is stored as NULL. Example: ten_vt "Pen" to "Pen
                        // " logs NULL, while ma_vt A1 logs A1 even when unchanged.
                        if (fieldname != keyfield)
                        {
                            if (oldValue.ToString().Trim() == newValue.ToString().Trim()) oldValue = DBNull.Value;
                        }

                        valStr = ToSqlParamValue(fDataType, oldValue);

                        f.Add(fieldname);
                        v.Add(valStr);
                    }

                }
                catch (Exception)
                {
                }
            }

            // Sau khi xử lý có thể đếm ko bằng, bỏ qua
            try
            {
                // Nothing is written when no configured column matched, or when an entry failed
                // between adding its name and its value.
                if (!f.Any() || !v.Any()) return;
                if (f.Count != v.Count) return;

                //Thêm field log time
                List<string> timeFields = new List<string>();
                List<string> timeValues = new List<string>();
                // After the data columns come date_log, time_log, user_id_log, user_name_log,
                // func_log and ghi_chu_log, so the log table must have all six.
                AddLogTime(timeFields, timeValues);
                f.AddRange(timeFields);
                v.AddRange(timeValues);

                f.Add("func_log");
                v.Add(func_log);


                f.Add("ghi_chu_log");
                v.Add(ghi_chu_log);

                SqlCommand cmd = new SqlCommand();
                List<string> pNames = new List<string>();
                // Parameters are numbered by position, so @pi binds to the i-th name in f.
                // Example: two data columns plus the six log columns give eight names and @p0 to
                // @p7.
                for (int i = 0; i < v.Count; i++)
                {
                    string pName = "@p" + i;
                    pNames.Add(pName);
                    cmd.Parameters.AddWithValue(pName, v[i] ?? DBNull.Value);
                }

                string fd_list = string.Join(", ", f.ToArray());
                string vals = string.Join(", ", pNames.ToArray());

                string sql = string.Format("INSERT INTO {0}({1}) VALUES ({2})", tablename, fd_list, vals);
                cmd.CommandText = sql;
                Sql.ExcuteNonQuery(cmd);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every exit from the try, including both early returns above.
                Thread.CurrentThread.CurrentCulture = ct;
            }

        }

        /// <summary>
        /// Null and DBNull become DBNull, and DateTime columns keep only the date part. For int,
        /// decimal and double, blank text becomes 0 and any other value passes through unchanged.
        /// Every other type is sent as its ToString() text, formatted under the en-US culture that
        /// InsertLog sets.
        /// </summary>
        static object ToSqlParamValue(Type datatype, object value)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            else if (datatype == typeof(DateTime)) return Convert.ToDateTime(value).Date;
            else if ((datatype == typeof(int)) || (datatype == typeof(decimal)) || (datatype == typeof(double)))
            {
                if (value.ToString().Trim() == "") return 0;

                return value;
            }
            else return value.ToString();
        }

        static string ToSqlStringValue(Type datatype, object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            else if (datatype == typeof(DateTime)) return string.Format("'{0:yyyyMMdd}'", value);
            else if ((datatype == typeof(int)) || (datatype == typeof(decimal)) || (datatype == typeof(double)))
            {
                var s = value.ToString().Trim();

                if (s == "") s = "0";

                return s;
            }
            else return string.Format("N'{0}'", value.ToString().Replace("'", "''"));
        }
    }
}
