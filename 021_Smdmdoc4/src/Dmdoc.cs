/*
 * Stores files as binary rows in two attachment tables and removes them again: dmdoc, keyed by
 * stt_rec, and dmdoc2, keyed by ma and ma_dm. The upload methods read the target table's column
 * layout and the highest doc_id already stored, then give each readable file the next doc_id and
 * bulk copy the rows. The Delete and Clean methods remove rows by key, by one doc_id, by a list of
 * doc_ids, or all except a kept list. HasExisted checks incoming names against stored ones before
 * an upload.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using DalnoLio;
using Sm = DalnoLio.Sys;
namespace Smdmdoc4
{
    public sealed class Dmdoc
    {
        /// <summary>
        /// Same as the four-argument overload with no replacement names, so each row is named after
        /// its source file.
        /// </summary>
        public static DataTable Upload(string stt_rec, string ma_ct, string[] srcfiles)
        {
            return Upload(stt_rec, ma_ct, srcfiles, null);
        }
        public static DataTable Upload(string stt_rec, string ma_ct, string[] srcfiles, string[] filenames)
        {
            // The first query returns no rows and serves only to give dt the exact column layout
            // of dmdoc. The second fetches the highest doc_id stored for this stt_rec.
            var cmd = new SqlCommand(@"SELECT id,stt_rec,ma_ct,doc_id,file_name,hash_code,file_contain,date_time,[user_id],host FROM dmdoc WHERE 1 = 0; " +
                                    "SELECT MAX(doc_id) FROM dmdoc WHERE stt_rec = @Stt_rec;");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            var ds = Sql.ExcuteReader(cmd);
            var dt = ds.Tables[0];
            var dtMax = ds.Tables[1];
            var doc_id = 1;
            // New doc_ids continue after the stored maximum. For example, a maximum of 4 and two
            // files give doc_ids 5 and 6.
            if (dtMax.Rows.Count > 0) doc_id = Sm.Data.ToInt(dtMax.Rows[0][0]) + 1;
            try
            {
                // ExcuteBulkCopy receives only the DataTable, so the table is named after its
                // target before the rows are sent.
                dt.TableName = "dmdoc";
                int index = -1;
                foreach (string f in srcfiles)
                {
                    // index advances before the existence check. This keeps filenames aligned with
                    // srcfiles even when a file is skipped. With srcfiles [a, missing, c] and
                    // filenames [x, y, z], a is stored as x and c as z.
                    index++;
                    if (!System.IO.File.Exists(f)) continue;
                    var name = System.IO.Path.GetFileName(f);
                    // A replacement name is used only when filenames has an entry at this
                    // position. Otherwise the source file name is kept.
                    if (filenames != null && filenames.Length > index) name = filenames[index];
                    var hash = Sm.Data.GetMD5HashFromFile(f);
                    DataRow r = dt.NewRow();
                    r["stt_rec"] = stt_rec;
                    r["ma_ct"] = ma_ct;
                    // doc_id grows only for files actually added, so stored numbers stay
                    // consecutive across skipped paths.
                    r["doc_id"] = doc_id++;
                    r["file_name"] = name;
                    r["hash_code"] = hash;
                    r["file_contain"] = System.IO.File.ReadAllBytes(f);
                    r["date_time"] = DateTime.Now;
                    r["user_id"] = Sm.User.M_User_Id;
                    r["host"] = Environment.MachineName;
                    dt.Rows.Add(r);
                }
                // then put them into database
                Sql.ExcuteBulkCopy(dt);
            }
            catch (Exception ex)
            {
                // Errors from reading files or from the bulk copy are shown to the user and turn
                // into a null result. An exception from the initial query comes before the try
                // block and is not caught here.
                MessageBox.Show(ex.Message);
                return null;
            }
            // The returned table holds the inserted rows with their file bytes. The id column was
            // never assigned in this code.
            return dt;
        }
        /// <summary>
        /// Works like Upload but against dmdoc2, with a maximum doc_id scoped to the ma and ma_dm
        /// pair. It has no replacement-names parameter, so every row takes its source file name.
        /// </summary>
        public static DataTable Upload2(string ma_dm, string ma, string[] srcfiles)
        {
            var cmd = new SqlCommand(@"SELECT id,ma_dm,ma,doc_id,file_name,hash_code,file_contain,date_time,[user_id],host FROM dmdoc2 WHERE 1 = 0; " +
                                    "SELECT MAX(doc_id) FROM dmdoc2 WHERE ma = @Ma AND ma_dm = @Ma_dm;");
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            var ds = Sql.ExcuteReader(cmd);
            var dt = ds.Tables[0];
            var dtMax = ds.Tables[1];
            var doc_id = 1;
            if (dtMax.Rows.Count > 0) doc_id = Sm.Data.ToInt(dtMax.Rows[0][0]) + 1;
            try
            {
                dt.TableName = "dmdoc2";
                foreach (string f in srcfiles)
                {
                    if (!System.IO.File.Exists(f)) continue;
                    var hash = Sm.Data.GetMD5HashFromFile(f);
                    DataRow r = dt.NewRow();
                    
                    r["ma"] = ma;
                    r["ma_dm"] = ma_dm;
                    r["doc_id"] = doc_id++;
                    r["file_name"] = System.IO.Path.GetFileName(f);
                    r["hash_code"] = hash;
                    r["file_contain"] = System.IO.File.ReadAllBytes(f);
                    r["date_time"] = DateTime.Now;
                    r["user_id"] = Sm.User.M_User_Id;
                    r["host"] = Environment.MachineName;
                    dt.Rows.Add(r);
                }
                // then put them into database
                Sql.ExcuteBulkCopy(dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
            return dt;
        }
        public static void Delete(string stt_rec)
        {
            // Removes every attachment of the stt_rec.
            var query = string.Format(@"DELETE dmdoc WHERE stt_rec = @Stt_rec;");
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            Sql.ExcuteNonQuery(cmd);
        }
        public static void Delete(string stt_rec, int doc_id)
        {
            var query = @"DELETE dmdoc WHERE stt_rec = @Stt_rec AND doc_id = @Doc_id;";
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// The ids are ints formatted straight into the IN list. Only stt_rec goes through a
        /// parameter.
        /// </summary>
        public static void Delete(string stt_rec, int[] doc_id_list)
        {
            string conds = string.Join(",", doc_id_list.Select(x => string.Format("{0}", x)).ToArray());
            var query = string.Format(@"DELETE dmdoc WHERE stt_rec = @Stt_rec AND doc_id IN ({0});", conds);
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Removes every dmdoc2 attachment of the ma and ma_dm pair.
        /// </summary>
        public static void Delete2(string ma_dm, string ma)
        {
            var query = string.Format(@"DELETE dmdoc2 WHERE ma = @Ma AND ma_dm = @Ma_dm;");
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            Sql.ExcuteNonQuery(cmd);
        }
        public static void Delete2(string ma_dm, string ma, int doc_id)
        {
            var query = @"DELETE dmdoc2 WHERE ma = @Ma AND ma_dm = @Ma_dm AND doc_id = @Doc_id;";
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Builds its IN list the same way as Delete with an id list, and scopes it by both ma and
        /// ma_dm.
        /// </summary>
        public static void Delete2(string ma_dm, string ma, int[] doc_id_list)
        {
            string conds = string.Join(",", doc_id_list.Select(x => string.Format("{0}", x)).ToArray());
            var query = string.Format(@"DELETE dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm AND doc_id IN ({0});", conds);
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// keep_ids is a '\r'-separated list of doc_ids, for example "3\r5". It becomes [3, 5] and
        /// keeps only those two rows. A null or empty string becomes an empty array, which deletes
        /// every row of the stt_rec.
        /// </summary>
        public static void Clean(string stt_rec, string keep_ids)
        {
            int[] id_list = new int[] { };
            if (!string.IsNullOrEmpty(keep_ids))
                id_list = (keep_ids.Split('\r')).Select(x => Sm.Data.TryToInt(x)).ToArray();
            Clean(stt_rec, id_list);
        }
        public static void Clean(string stt_rec, int[] keep_ids)
        {
            // An empty stt_rec ends the call with nothing deleted.
            if (string.IsNullOrEmpty(stt_rec)) return;
            // The null-coalescing step lets string.Join run even when keep_ids is null. Its result
            // is then replaced below.
            string conds = string.Join(",", (keep_ids ?? new int[0]).Select(x => string.Format("{0}", x)).ToArray());
            var query = string.Format(@"DELETE dmdoc WHERE stt_rec = @Stt_rec AND doc_id NOT IN ({0});", conds);
            // With nothing to keep, the NOT IN query would have an empty list, so a plain delete
            // of all rows for the key is used instead.
            if (keep_ids == null || keep_ids.Length == 0)
                query = @"DELETE dmdoc WHERE stt_rec = @Stt_rec;";
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Parses keep_ids the same way as Clean, then applies the result to dmdoc2 for the ma and
        /// ma_dm pair.
        /// </summary>
        public static void Clean2(string ma_dm, string ma, string keep_ids)
        {
            int[] id_list = new int[] { };
            if (!string.IsNullOrEmpty(keep_ids))
                id_list = (keep_ids.Split('\r')).Select(x => Sm.Data.TryToInt(x)).ToArray();
            Clean2(ma_dm, ma, id_list);
        }
        public static void Clean2(string ma_dm, string ma, int[] keep_ids)
        {
            // Only ma is checked for emptiness here. ma_dm is passed on as given.
            if (string.IsNullOrEmpty(ma)) return;
            string conds = string.Join(",", (keep_ids ?? new int[0]).Select(x => string.Format("{0}", x)).ToArray());
            var query = string.Format(@"DELETE dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm AND doc_id NOT IN ({0});", conds);
            if (keep_ids == null || keep_ids.Length == 0)
                query = string.Format(@"DELETE dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm;");
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Returns the names in filenames that already exist for stt_rec, after showing them to the
        /// user. It returns null when there is no input, no stored file, or no match.
        /// </summary>
        internal static string[] HasExisted(string stt_rec, string[] filenames)
        {
            if (filenames == null || filenames.Length == 0) return null;
            // Incoming entries are trimmed and cut to the bare file name. A full path like a
            // folder path ending in x.pdf is compared as x.pdf.
            filenames = filenames.Select(x => System.IO.Path.GetFileName(x.Trim())).ToArray();
            var cmd = new SqlCommand(@"SELECT file_name FROM dmdoc WHERE stt_rec = @Stt_rec");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            var ds = Sql.ExcuteReader(cmd);
            if (ds.Tables[0].Rows.Count == 0) return null;
            var files = ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString().Trim()).ToArray();
            // Matching ignores case, and stored names are trimmed too. So "Report.PDF" matches a
            // stored "report.pdf ".
            var arr = filenames.Where(a => files.Any(b => b.Equals(a, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (arr.Length == 0) return null;
            var msg = string.Format("Tệp '{0}' đã có!", string.Join(", ", arr));
            // The message text is chosen by StartupBase.IsVie, and both variants list the
            // duplicates separated by commas.
            if (!StartupBase.IsVie) msg = string.Format("File '{0}' is already existed!", string.Join(", ", arr));
            ExMessageBox.Show(StartupBase.M_LAN, msg, Sm.Var.M_FAST_VER,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return arr;
        }
        /// <summary>
        /// Same check as HasExisted but against dmdoc2 rows for the ma and ma_dm pair.
        /// </summary>
        internal static string[] HasExisted2(string ma_dm, string ma, string[] filenames)
        {
            if (filenames == null || filenames.Length == 0) return null;
            filenames = filenames.Select(x => System.IO.Path.GetFileName(x.Trim())).ToArray();
            var cmd = new SqlCommand(@"SELECT file_name FROM dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm");
            cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
            cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
            var ds = Sql.ExcuteReader(cmd);
            if (ds.Tables[0].Rows.Count == 0) return null;
            var files = ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString().Trim()).ToArray();
            var arr = filenames.Where(a => files.Any(b => b.Equals(a, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (arr.Length == 0) return null;
            var msg = string.Format("Tệp '{0}' đã có!", string.Join(", ", arr));
            if (!StartupBase.IsVie) msg = string.Format("File '{0}' is already existed!", string.Join(", ", arr));
            ExMessageBox.Show(StartupBase.M_LAN, msg, Sm.Var.M_FAST_VER,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return arr;
        }
    }
}
