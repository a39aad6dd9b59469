/*
 * QsHelper is the database layer behind Soct: each method builds a parameterized SqlCommand and
 * runs it through Sql against the dmqssoct table or stored procedures. Two kinds of data are
 * written. One is a per-document record of so_ct and its parsed number, keyed by stt_rec and
 * ma_ct. The other is a counter kept per (nam, ky, ma_qs) through the Dmqstangso_* procedures,
 * which GetNext and GetLastNum read back. Soct works out the number and period with Func.GetPeriod
 * and Soct.GetNumber before calling in, and UpdateAllLastNum uses the same two helpers to rebuild
 * the counters from the stored documents.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using DalnoLio;

namespace SmqsLib
{
    internal class QsHelper
    {
        #region CRUD

        /// <summary>
        /// Add soct to the other
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma proof</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="so">Number</param>
        public static void Add(string stt_rec, string ma_ct, int nam, int ky, string ma_qs, string so_ct, int so)
        {
            // A null or empty ma_qs makes this a silent no-op, so nothing is written and no error
            // is raised.
            if (string.IsNullOrEmpty(ma_qs))
                return;

            // Both procedures run in one batch: the first stores so_ct and so against stt_rec and
            // ma_ct, the second passes the same so to the counter for the period given by nam and
            // ky.
            SqlCommand cmd = new SqlCommand(@"EXEC AddDmqssoct @Stt_rec, @ma_ct, @Ma_qs, @So_ct, @So;EXEC Dmqstangso_Add @Nam, @Ky, @Ma_qs, @So");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            // Soct passes the result of Func.GetPeriod here, which is (0, 0) when loai_qs is not
            // "2" and (nam, 0) when cach_tang_so is "3".
            cmd.Parameters.Add("@Nam", SqlDbType.Int).Value = nam;
            cmd.Parameters.Add("@Ky", SqlDbType.Int).Value = ky;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="so">Number</param>
        public static void Save(string stt_rec, string ma_ct, string ma_qs, string so_ct, int so)
        {
            if (string.IsNullOrEmpty(ma_qs))
                return;

            // Unlike Add, this runs only AddDmqssoct, so the Dmqstangso counter is not touched by
            // this call and takes no nam or ky.
            SqlCommand cmd = new SqlCommand(@"EXEC AddDmqssoct @Stt_rec, @ma_ct, @Ma_qs, @So_ct, @So;");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma proof</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="so">Number</param>
        public static void Insert(string stt_rec, string ma_ct, int nam, int ky, string ma_qs, string so_ct, int so)
        {
            if (string.IsNullOrEmpty(ma_qs))
                return;

            // Same shape as Add, but the document record goes through InsertDmqssoct before the
            // counter step.
            SqlCommand cmd = new SqlCommand(@"EXEC InsertDmqssoct @Stt_rec, @ma_ct, @Ma_qs, @So_ct, @So;EXEC Dmqstangso_Add @Nam, @Ky, @Ma_qs, @So");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            cmd.Parameters.Add("@Nam", SqlDbType.Int).Value = nam;
            cmd.Parameters.Add("@Ky", SqlDbType.Int).Value = ky;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="so">Number</param>
        public static void Insert(string stt_rec, string ma_ct, string ma_qs, string so_ct, int so)
        {
            if (string.IsNullOrEmpty(ma_qs))
                return;

            // The period-less variant: it runs only InsertDmqssoct and leaves the counter as it
            // is.
            SqlCommand cmd = new SqlCommand(@"EXEC InsertDmqssoct @Stt_rec, @ma_ct, @Ma_qs, @So_ct, @So;");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Add num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="so">Number</param>
        public static void AddLast(int nam, int ky, string ma_qs, string so_ct, int so)
        {
            if (string.IsNullOrEmpty(ma_qs))
                return;

            // Only the counter step of Add, with no document record written for any stt_rec.
            SqlCommand cmd = new SqlCommand(@"EXEC Dmqstangso_Add @Nam, @Ky, @Ma_qs, @So");
            cmd.Parameters.Add("@Nam", SqlDbType.Int).Value = nam;
            cmd.Parameters.Add("@Ky", SqlDbType.Int).Value = ky;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Update all last num
        /// </summary>
        /// <param name="r">Info</param>
        internal static void UpdateAllLastNum(DataRow r)
        {
            // Any exception in the body is caught and dropped, so the caller gets no signal that
            // the rebuild failed or stopped partway.
            try
            {
                // A null r throws here and is swallowed by the catch, so the method simply
                // returns.
                string ma_qs = r["ma_qs"].ToString().Trim();
                if (ma_qs == "")
                    return;

                SqlCommand cmd = new SqlCommand("EXEC dbo.SmqsListSoct @Ma_qs");
                cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
                DataSet ds = Sql.ExcuteReader(cmd, true);

                // A missing result set counts as nothing to rebuild.
                if (ds == null || ds.Tables.Count == 0)
                    return;

                DataTable table = ds.Tables[0];
                string loai_qs = r["loai_qs"].ToString().Trim();
                string cach_tang_so = r["cach_tang_so"].ToString().Trim();
                string strExpr1 = r["expr1"].ToString().Trim();
                string strExpr2 = r["expr2"].ToString().Trim();

                // In-memory work table holding one row per listed document: its period and the
                // number parsed from its so_ct.
                DataTable tblNum = new DataTable("tbl");
                tblNum.Columns.Add("nam", typeof(int));
                tblNum.Columns.Add("ky", typeof(int));
                tblNum.Columns.Add("num", typeof(int));

                foreach (DataRow dr in table.Rows)
                {
                    // The cast requires ngay_ct to hold a DateTime; a DBNull throws, and the catch
                    // then abandons the whole rebuild before any counter is written.
                    DateTime ngay = (DateTime)dr["ngay_ct"];
                    string so_ct = dr["so_ct"].ToString().Trim();

                    //Get period
                    (int nam, int ky) period = Func.GetPeriod(loai_qs, cach_tang_so, ngay);

                    //Get num
                    int num = Soct.GetNumber(ma_qs, so_ct, loai_qs, cach_tang_so, strExpr1, strExpr2);

                    // The period uses this book's loai_qs and cach_tang_so, so with loai_qs "2"
                    // and cach_tang_so "2" a document dated in August lands in ky 3.
                    tblNum.Rows.Add(period.nam, period.ky, num);
                }

                // Keeps the highest number per period. For example, rows (2024, 3, 5), (2024, 3,
                // 9) and (2024, 4, 2) reduce to (2024, 3, 9) and (2024, 4, 2). The boxed keys
                // compare by value inside the anonymous-type key.
                var query = tblNum.Rows.Cast<DataRow>()
                    .GroupBy(g => new { nam = g["nam"], ky = g["ky"] })
                    .Select(g => new { nam = (int)g.Key.nam, ky = (int)g.Key.ky, num = g.Max(m => (int)m["num"]) });

                // Builds one EXEC per period into a single batch. nam, ky and num are integers
                // written straight into the text, while ma_qs goes in as a parameter.
                string strSql = string.Join("\n", query.Select(x => $"EXEC Dmqstangso_Add {x.nam}, {x.ky}, @Ma_qs, {x.num};\n"));

                //Execute
                SqlCommand cmdUpdate = new SqlCommand(strSql);
                // A single @Ma_qs parameter serves every EXEC line in the batch.
                cmdUpdate.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
                Sql.ExcuteNonQuery(cmdUpdate);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Update num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so">Number</param>
        public static void Update(int nam, int ky, string ma_qs, int so)
        {
            // Calls Dmqstangso_Update rather than Dmqstangso_Add, passing the caller's so for the
            // given period.
            if (string.IsNullOrEmpty(ma_qs))
                return;

            SqlCommand cmd = new SqlCommand(@"EXEC Dmqstangso_Update @Nam, @Ky, @Ma_qs, @So");
            cmd.Parameters.Add("@Nam", SqlDbType.Int).Value = nam;
            cmd.Parameters.Add("@Ky", SqlDbType.Int).Value = ky;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So", SqlDbType.Int).Value = so;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Delete so_ct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        public static void Delete(string stt_rec)
        {
            // Removes every dmqssoct row with this stt_rec, whatever its ma_qs; the two-argument
            // overload narrows the delete to one ma_qs.
            if (string.IsNullOrEmpty(stt_rec))
                return;

            SqlCommand cmd = new SqlCommand("DELETE dmqssoct WHERE stt_rec = @Stt_rec");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Delete so_ct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_qs">Ma_qs</param>
        public static void Delete(string stt_rec, string ma_qs)
        {
            // Both keys are required, so an empty ma_qs deletes nothing rather than widening the
            // delete.
            if (string.IsNullOrEmpty(stt_rec) || string.IsNullOrEmpty(ma_qs))
                return;

            SqlCommand cmd = new SqlCommand("DELETE dmqssoct WHERE stt_rec = @Stt_rec AND ma_qs = @Ma_qs");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Check exist
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <returns>True/False</returns>
        public static bool IsExist(string stt_rec, string ma_qs, string so_ct)
        {
            // Any empty argument returns false without querying.
            if (string.IsNullOrEmpty(stt_rec) || string.IsNullOrEmpty(ma_qs) || string.IsNullOrEmpty(so_ct))
                return false;

            //Check exist
            SqlCommand cmd = new SqlCommand("EXEC IsExistSoct @Stt_rec, @Ma_qs, @So_ct");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            cmd.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = so_ct;
            object obj = Sql.ExcuteScalar(cmd);
            // True only when the procedure's scalar converts to exactly 1.
            return DalnoLio.Sys.Data.ToInt(obj) == 1;
        }

        /// <summary>
        /// Get last so_ct
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>So_ct</returns>
        public static string GetLastSoct(string ma_qs)
        {
            // Failures are swallowed and fall through to the empty-string return below.
            try
            {
                SqlCommand cmd = new SqlCommand("EXEC GetLastSoct @Ma_qs");
                cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
                object obj = Sql.ExcuteScalar(cmd);
                // string.Format turns a null result into "", so a book with no documents also
                // yields "".
                string retVal = string.Format("{0}", obj).Trim();
                return retVal;
            }
            catch (Exception) { }

            return "";
        }

        /// <summary>
        /// Get next num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>Number+1</returns>
        public static int GetNext(int nam, int ky, string ma_qs)
        {
            // With no ma_qs this returns 1 without a query.
            if (string.IsNullOrEmpty(ma_qs))
                return 1;

            SqlCommand cmd = new SqlCommand("EXEC Dmqstangso_Next @Nam, @Ky, @Ma_qs");
            cmd.Parameters.Add("@Nam", SqlDbType.Int).Value = nam;
            cmd.Parameters.Add("@Ky", SqlDbType.Int).Value = ky;
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            object obj = Sql.ExcuteScalar(cmd);
            // Soct.GetNext treats a 0 result as "no counter yet" and falls back to the book's
            // so_ct1 column.
            return DalnoLio.Sys.Data.ToInt(obj);
        }

        /// <summary>
        /// Get num
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>Number</returns>
        public static int GetLastNum(string ma_qs)
        {
            // Mirrors GetNext: an empty ma_qs gives 1 without touching the database.
            if (string.IsNullOrEmpty(ma_qs))
                return 1;

            // Takes no nam or ky, so it reads from Dmqstangso_Last across the whole book.
            SqlCommand cmd = new SqlCommand("EXEC Dmqstangso_Last @Ma_qs");
            cmd.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = ma_qs;
            object obj = Sql.ExcuteScalar(cmd);
            return DalnoLio.Sys.Data.ToInt(obj);
        }
        #endregion CRUD
    }
}
