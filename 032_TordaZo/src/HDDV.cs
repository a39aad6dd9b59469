/*
 * Keeps a local cache, under Env.AppPath\Hddv, of files stored as binary in the ct92files table.
 * Each lookup, whether by id, by id_hd and type, or by a table of id_hd values, reads the file
 * name and hash and passes them to the private SynchroFile. SynchroFile downloads the bytes only
 * when the local copy is missing or its MD5 differs. ShowFile and SaveFile call DownloadFile(int)
 * and then open or copy the local file. DeleteFile and CleanFiles remove rows, and GetDsHddv runs
 * the search procedure. The download paths swallow exceptions, so callers receive an empty or
 * unchanged path instead of an error.
 */
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TordaZo
{
    public class Hddv
    {
        public static readonly LocInfo Loc = new LocInfo();

        /// <summary>
        /// Đồng bộ file tải về
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        private static void SynchroFile(int id, string filename, string hash)
        {
            try
            {
                // The cached file is reused only when its MD5 string equals the stored hash
                // exactly; any other case triggers a fresh download.
                if (File.Exists(filename) && hash == Sys.Data.GetMD5HashFromFile(filename)) return;

                //Download files
                var dir = Path.GetDirectoryName(filename);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                SqlCommand cmm = new SqlCommand("SELECT file_contain FROM ct92files WHERE id = @Id");
                cmm.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
                var contain = Sql.ExcuteScalar(cmm);
                // When the query returns null or DBNull, nothing is written, so callers checking
                // File.Exists treat the file as absent.
                if (contain != null && contain != DBNull.Value) File.WriteAllBytes(filename, (byte[])contain);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Đồng bộ file từ tblData (theo Id_hd)
        /// </summary>
        /// <param name="tbl"></param>
        /// <returns></returns>
        internal static DataTable SynchroFile(DataTable tbl)
        {
            // Returns null both when the table has no id_hd column and when no matching file rows
            // exist.
            if (!tbl.Columns.Contains("id_hd")) return null;

            // Each row's id_hd is trimmed and the values are joined with commas, forming the list
            // that dbo.InList matches against.
            string[] arr = (from x in tbl.Rows.Cast<DataRow>() select x["id_hd"].ToString().Trim()).ToArray();

            // stt is selected as 0 as a placeholder and filled in from the caller's table below.
            SqlCommand cmm = new SqlCommand("SELECT id, CAST(0 as INT) as stt, id_hd, file_name, hash_code FROM ct92files WHERE file_type IN ('1' , '2') AND dbo.InList(id_hd, @LstId_hd, ',') = 1");
            cmm.Parameters.Add("@LstId_hd", SqlDbType.VarChar).Value = string.Join(",", arr);
            DataSet ds = Sql.ExcuteReader(cmm);
            if (ds.Tables[0].Rows.Count == 0) return null;

            //Add cột 'stt'
            DataView dv = new DataView(tbl);
            // FindRows searches on the sort key, so sorting by id_hd is required for the lookup
            // below.
            dv.Sort = "id_hd";
            var tblCt92 = ds.Tables[0];
            foreach (DataRow row in tblCt92.Rows)
            {
                int id = (int)row["id"];
                string hash = row["hash_code"].ToString();
                // file_name is overwritten with the full local path, so the returned table gives
                // callers paths they can open.
                string filename = Path.Combine(Env.AppPath, "Hddv", row["file_name"].ToString());
                row["file_name"] = filename;

                //Update STT
                var finds = dv.FindRows(row["id_hd"]);
                // Copies stt from the first caller row with the same id_hd, which means tbl must
                // have an stt column. For example, a caller row with id_hd "A" and stt 3 gives
                // every file row of "A" stt 3; if no caller row matches, stt stays 0.
                if (finds.Length > 0) row["stt"] = finds[0]["stt"];

                //Download file
                SynchroFile(id, filename, hash);
            }
            return tblCt92;
        }

        /// <summary>
        /// Download file, trả đường dẫn file
        /// </summary>
        /// <param name="id_hd"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string DownloadFile(string id_hd, string type)
        {
            // Returns "" when the procedure finds no row; after a failure it returns whatever path
            // had already been set.
            string filename = "";
            try
            {
                SqlCommand cmm = new SqlCommand("EXEC dbo.Hddv_GetFile @Id_hd, @Type");
                cmm.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = id_hd;
                cmm.Parameters.Add("@Type", SqlDbType.VarChar).Value = type;
                DataSet ds = Sql.ExcuteReader(cmm);
                if (ds.Tables[0].Rows.Count == 0) return filename;

                // Only the first row returned by dbo.Hddv_GetFile for this id_hd and type is used.
                DataRow row = ds.Tables[0].Rows[0];
                filename = Path.Combine(Env.AppPath, "Hddv", row["file_name"].ToString());
                string hash = row["hash_code"].ToString();
                SynchroFile((int)row["id"], filename, hash);
            }
            catch (Exception) { }
            return filename;
        }

        /// <summary>
        /// Download file, trả đường dẫn file
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string DownloadFile(int id)
        {
            string filename = "";
            try
            {
                SqlCommand cmm = new SqlCommand("SELECT file_name, hash_code FROM ct92files WHERE id = @Id");
                cmm.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
                DataSet ds = Sql.ExcuteReader(cmm);
                // An unknown id returns "" without touching the cache folder.
                if (ds.Tables[0].Rows.Count == 0) return filename;

                DataRow row = ds.Tables[0].Rows[0];
                filename = Path.Combine(Env.AppPath, "Hddv", row["file_name"].ToString());
                string hash = row["hash_code"].ToString();
                SynchroFile(id, filename, hash);
            }
            catch (Exception) { }
            return filename;
        }

        /// <summary>
        /// Xóa file Id
        /// </summary>
        /// <param name="id"></param>
        public static void DeleteFile(int id)
        {
            // Removes only the database row; any cached copy under Hddv stays on disk.
            SqlCommand cmm = new SqlCommand("DELETE ct92files WHERE id = @Id");
            cmm.Parameters.Add("@Id", SqlDbType.VarChar).Value = id;
            Sql.ExcuteNonQuery(cmm);
        }

        /// <summary>
        /// Xóa file bảng ct92files có Id_hd và Id != Id kem
        /// </summary>
        /// <param name="Id_hd"></param>
        /// <param name="kipIds"></param> ngoại trừ danh sách id này
        public static void CleanFiles(string id_hd, params int[] kipIds)
        {
            // Without this return, an empty keep list would make InList return 0 for every id and
            // delete all files of this id_hd.
            if (kipIds == null || kipIds.Length == 0) return;//Sẽ xóa toàn bộ file nếu kiip bỏ trống.

            // For example, with id_hd "X" and kipIds 5 and 7, every ct92files row of "X" except
            // ids 5 and 7 is deleted.
            SqlCommand cmm = new SqlCommand("DELETE ct92files WHERE Id_hd = @Id_hd AND dbo.InList(id, @Id, ',') = 0");
            cmm.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = id_hd;
            cmm.Parameters.Add("@Id", SqlDbType.VarChar).Value = string.Join(",", kipIds);
            Sql.ExcuteNonQuery(cmm);
        }

        /// <summary>
        /// Download file and open file
        /// </summary>
        /// <param name="id"></param>
        public static void ShowFile(int id)
        {
            var filename = DownloadFile(id);
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return;
            // Opens the file with the application the shell associates with its extension;
            // exceptions from this call are not caught here.
            Process.Start(filename);
        }

        /// <summary>
        /// Download file and save a copy
        /// </summary>
        /// <param name="id"></param>
        public static void SaveFile(int id)
        {
            try
            {
                var filename = DownloadFile(id);
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return;

                //Copy file to
                string ext = Path.GetExtension(filename);
                string name = Path.GetFileNameWithoutExtension(filename);
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "Xml files (*.xml)|*.xml|Web files (*.html)|*.html|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
                sfd.FileName = name;

                // The filter splits into alternating description and pattern entries, so an entry
                // at index i belongs to the 1-based filter (i+1)/2.
                string[] filterlist = sfd.Filter.Split('|');
                int filterindex = -1;
                // Scanning from the end finds pattern entries before descriptions. For ".pdf",
                // index 5 ("*.pdf") matches first, giving FilterIndex 3. An empty extension
                // matches index 9 ("*.*"), giving 5.
                for (int i = filterlist.Length - 1; i >= 0; i--)
                    if (filterlist[i].Contains(ext))
                    {
                        filterindex = (i + 1) / 2;
                        break;
                    }
                sfd.FilterIndex = filterindex;
                sfd.DefaultExt = ext;
                sfd.AddExtension = true;
                sfd.RestoreDirectory = true;

                // Cancelling the dialog leaves nothing copied.
                if (sfd.ShowDialog() != true) return;
                // Overwrites an existing file at the chosen location.
                File.Copy(filename, sfd.FileName, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Thủ tục lọc hóa đơn
        /// </summary>
        /// <param name="ngay1"></param>
        /// <param name="ngay2"></param>
        /// <returns></returns>
        public static DataSet GetDsHddv(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
        {
            SqlCommand cmm = new SqlCommand("EXEC dbo.Hddv_GetDsImex @Mst, @Ngay1, @Ngay2, @So_hd, @Ma_dvcs");
            cmm.Parameters.Add("@Mst", SqlDbType.VarChar).Value = mst_ncc;
            // A missing date is sent as DBNull, leaving that end of the range unset for the
            // procedure.
            cmm.Parameters.Add("@Ngay1", SqlDbType.SmallDateTime).Value = ngay1.HasValue ? ngay1 : (object)DBNull.Value;
            cmm.Parameters.Add("@Ngay2", SqlDbType.SmallDateTime).Value = ngay2.HasValue ? ngay2 : (object)DBNull.Value;
            cmm.Parameters.Add("@So_hd", SqlDbType.VarChar).Value = so_hd;
            // The unit code comes from the startup settings and is trimmed before it is passed to
            // the procedure.
            cmm.Parameters.Add("@Ma_dvcs", System.Data.SqlDbType.VarChar).Value = StartupBase.SysObj.M_ma_dvcs.Trim();
            DataSet ds = Sql.ExcuteReader(cmm);
            return ds;
        }
    }
}
