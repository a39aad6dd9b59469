/*
 * Keeps local copies of the files stored in ct92files under AppPath\Hddv and offers actions on
 * them. The private SynchroFile writes a file's stored bytes to disk unless a local copy with a
 * matching hash already exists. The table overload and both DownloadFile overloads get ids, names
 * and hashes from queries and pass them to it. ShowFile and SaveFile call DownloadFile(int), then
 * open or copy the local file. DeleteFile and CleanFiles remove rows. GetDsHddv returns the
 * listing, and Loc holds the shared filter settings read by FrmTCTLoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using System.Windows;
using DalnoLio;

namespace SeldaVia
{
    public class Hddv
    {
        /// <summary>
        /// One static instance is shared by every form; FrmTCTLoc reads its Filter_Type to choose
        /// its layout.
        /// </summary>
        public static readonly LocInfo Loc = new LocInfo();

        private static void SynchroFile(int id, string filename, string hash)
        {
            // Every error is swallowed, so callers must check File.Exists afterwards, as ShowFile
            // and SaveFile do.
            try
            {
                // A matching hash from Ult.GetInvHash skips the database read; a missing or
                // changed file is rewritten.
                if (File.Exists(filename) && hash == Ult.GetInvHash(filename))
                    return;

                string folder = Path.GetDirectoryName(filename);
                // The folder must exist for File.WriteAllBytes to succeed.
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                SqlCommand cmd = new SqlCommand("SELECT file_contain FROM ct92files WHERE id = @Id");
                cmd.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
                object fdata = DalnoLio.Sql.ExcuteScalar(cmd);
                // A null or DBNull content writes nothing and leaves any existing mismatched file
                // in place.
                if (fdata != null && fdata != DBNull.Value)
                    File.WriteAllBytes(filename, (byte[])fdata);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null when the input has no id_hd column or the procedure finds no files.
        /// Otherwise it returns the procedure's table with stt copied from the input and file_name
        /// rewritten to a full local path.
        /// </summary>
        internal static DataTable SynchroFile(DataTable tbl)
        {
            if (!tbl.Columns.Contains("id_hd"))
                return null;

            // Ids are trimmed and comma-joined, for example "A " and "B" become "A,B".
            string[] lstId_hd = tbl.Rows.Cast<DataRow>().Select(x => x["id_hd"].ToString().Trim()).ToArray();
            SqlCommand cmd = new SqlCommand("EXEC dbo.Hddv_ListImexFiles @LstId_hd");
            cmd.Parameters.Add("@LstId_hd", SqlDbType.VarChar).Value = string.Join(",", lstId_hd);
            DataSet ds = Sql.ExcuteReader(cmd);
            if (ds.Tables[0].Rows.Count == 0)
                return null;

            DataView viewHd = new DataView(tbl);
            // FindRows needs the view sorted on the key being searched.
            viewHd.Sort = "id_hd";

            DataTable result = ds.Tables[0];
            foreach (var r in result.Rows.Cast<DataRow>())
            {
                var foundRows = viewHd.FindRows(r["id_hd"]);
                // When several input rows share an id_hd, the first one's stt is used; with no
                // match, stt keeps the procedure's value.
                if (foundRows.Length > 0)
                    r["stt"] = foundRows[0]["stt"];

                int id = (int)r["id"];
                string hash = r["hash_code"].ToString();
                // A row with no hash is skipped before the path rewrite, so its file_name stays
                // relative and no file is fetched.
                if (string.IsNullOrEmpty(hash))
                    continue;

                string filename = Path.Combine(DalnoLio.Sys.Env.AppPath, "Hddv", r["file_name"].ToString());
                r["file_name"] = filename;

                SynchroFile(id, filename, hash);
            }
            return result;
        }

        /// <summary>
        /// Returns the local path, or "" when no row is found or the query throws. A path is still
        /// returned if the sync failed, so check that the file exists.
        /// </summary>
        public static string DownloadFile(string id_hd, string type)
        {
            string filename = "";
            try
            {
                SqlCommand cmd = new SqlCommand("EXEC dbo.Hddv_GetFile @Id_hd, @Type");
                cmd.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = id_hd;
                cmd.Parameters.Add("@Type", SqlDbType.VarChar).Value = type;
                DataSet ds = Sql.ExcuteReader(cmd);
                if (ds.Tables[0].Rows.Count == 0)
                    return filename;

                DataRow r = ds.Tables[0].Rows[0];
                filename = Path.Combine(DalnoLio.Sys.Env.AppPath, "Hddv", r["file_name"].ToString());
                string hash = r["hash_code"].ToString();

                SynchroFile((int)r["id"], filename, hash);
            }
            catch (Exception)
            {
            }
            return filename;
        }

        public static string DownloadFile(int id)
        {
            string filename = "";
            try
            {
                SqlCommand cmd = new SqlCommand("SELECT file_name, hash_code FROM ct92files WHERE id = @Id");
                // The int id is sent as a VarChar parameter.
                cmd.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
                DataSet ds = Sql.ExcuteReader(cmd);
                if (ds.Tables[0].Rows.Count == 0)
                    return filename;

                DataRow r = ds.Tables[0].Rows[0];
                filename = Path.Combine(DalnoLio.Sys.Env.AppPath, "Hddv", r["file_name"].ToString());
                string hash = r["hash_code"].ToString();

                SynchroFile(id, filename, hash);
            }
            catch (Exception)
            {
            }
            return filename;
        }

        public static void DeleteFile(int id)
        {
            SqlCommand cmd = new SqlCommand("DELETE ct92files WHERE id = @Id");
            cmd.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Deletes every file of id_hd except those in keepIds, for example {3,7} sends "3,7". An
        /// empty or null list does nothing, so this can never clear all of a record's files.
        /// </summary>
        public static void CleanFiles(string id_hd, params int[] keepIds)
        {
            if (keepIds == null || keepIds.Length == 0)
                return;
            SqlCommand cmd = new SqlCommand("DELETE ct92files WHERE Id_hd = @Id_hd AND dbo.InList(id, @Id, ',') = 0");
            cmd.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = id_hd;
            cmd.Parameters.Add("@Id", SqlDbType.VarChar).Value = string.Join(",", keepIds);
            Sql.ExcuteNonQuery(cmd);
        }

        public static void ShowFile(int id)
        {
            var filename = DownloadFile(id);
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return;
            // Only runs when the local copy exists, and passes its path to Process.Start.
            Process.Start(@filename);
        }

        public static void SaveFile(int id)
        {
            try
            {
                string filename = DownloadFile(id);
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                    return;

                string ext = Path.GetExtension(filename);
                string fname = Path.GetFileNameWithoutExtension(filename);

                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "Xml files (*.xml)|*.xml|Web files (*.html)|*.html|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
                dlg.FileName = fname;

                // The filter parts alternate description and pattern. Scanning backwards finds a
                // pattern first, and (i+1)/2 gives the 1-based entry. For ".pdf", i=5 gives 3; an
                // empty extension matches "*.*" at i=9, giving 5.
                var fs = dlg.Filter.Split('|');
                int idxFilter = -1;
                for (int i = fs.Length - 1; i >= 0; i--)
                {
                    if (fs[i].Contains(ext))
                    {
                        idxFilter = (i + 1) / 2;
                        break;
                    }
                }
                // -1 is left when no part contains the extension.
                dlg.FilterIndex = idxFilter;
                dlg.DefaultExt = ext;
                dlg.AddExtension = true;
                dlg.RestoreDirectory = true;

                if (!dlg.ShowDialog().GetValueOrDefault())
                    return;

                // Overwrites the chosen target if it exists; cancelling the dialog returns before
                // this copy.
                File.Copy(filename, dlg.FileName, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null dates are sent as DBNull, and the unit code comes trimmed from SysObj.DvcsCode; the
        /// caller gets the raw DataSet.
        /// </summary>
        public static DataSet GetDsHddv(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
        {
            SqlCommand cmd = new SqlCommand("EXEC dbo.Hddv_GetDsImex @Mst, @Ngay1, @Ngay2, @So_hd, @Ma_dvcs");
            cmd.Parameters.Add("@Mst", SqlDbType.VarChar).Value = mst_ncc;
            cmd.Parameters.Add("@Ngay1", SqlDbType.SmallDateTime).Value = ngay1 == null ? DBNull.Value : (object)ngay1;
            cmd.Parameters.Add("@Ngay2", SqlDbType.SmallDateTime).Value = ngay2 == null ? DBNull.Value : (object)ngay2;
            cmd.Parameters.Add("@So_hd", SqlDbType.VarChar).Value = so_hd;
            cmd.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = DalnoLio.StartupBase.SysObj.DvcsCode.Trim();

            DataSet ds = Sql.ExcuteReader(cmd);
            return ds;
        }
    }
}
