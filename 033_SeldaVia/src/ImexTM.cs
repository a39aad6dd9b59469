/*
 * Imports one or more purchase invoices into a voucher DataSet: table 0 holds master rows, table 1
 * holds detail rows, and an optional table 2 receives tax lines. Import reads each source as a
 * local file through Mapping, or from the Hddv_GetImexData procedure when no such file exists. It
 * stamps every detail with its invoice header and merges all invoices into a schema clone of the
 * caller's tables. A Calculate method chosen by ma_ct converts amounts, reconciles detail sums
 * with master totals per hash_inv, builds tax lines and may collapse details; AddFee then appends
 * fee rows for codes other than PK1 and PN9. After the dialog confirms, UpdatePK1 or UpdatePC1
 * fills account and customer links using the static Mst_count left by the Calculate step, so the
 * calculation must run first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DalnoLio;
using static DalnoLio.Sys;
using GarriLio;
using Smdmdoc4;
using System.Collections.Generic;

namespace SeldaVia
{
    /// <summary>
    /// Static-only helper; its one piece of state is Mst_count, written during calculation and read
    /// during the post-dialog update, so concurrent imports would share it.
    /// </summary>
    class ImexTM
    {
        /// <summary>
        /// Number of distinct mst_inv keys among detail rows, DBNull counted as one key. Each
        /// Calculate method sets it only when detail rows survive its early returns, so a value
        /// from an earlier import remains when a voucher has no details.
        /// </summary>
        internal static int Mst_count;

        #region import tu mau tu dong

        /// <summary>
        /// Dữ liệu khởi tạo gồm 3 table theo thứ tự:
        /// - 0: Master chứng từ
        /// - 1: Detail chứng từ
        /// - 2: Fee detail (Optional)
        /// filename: Mảng đường dẫn các file nhập hóa đơn.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // At least a master and a detail table are required. A null return is the single
            // failure signal used throughout, so callers cannot tell which check failed.
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;

            // Lower-casing before taking the extension means ".HTML" is dropped as well as
            // ".html". Only the filtered list is read and hashed, but the unfiltered filenames
            // array is what gets uploaded at the end.
            var files = filenames.Where(x => Path.GetExtension(x.ToLower()) != ".html").ToArray();
            if (files.Length == 0) return null;

            // Collects the LPhi fee tables from every file source so that AddFee can turn them
            // into detail rows after calculation.
            var dsinv = new DataSet();
            // AddColumn adds missing columns to the caller's own tables. The clone that follows
            // copies that widened schema without rows, so the returned DataSet is a new object and
            // the caller's rows stay untouched.
            AddColumn(ds); ds = ds.Clone();

            // With no primary key, DataTable.Merge appends incoming rows instead of matching and
            // overwriting them, so several invoices can all add rows to the same tables.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;

            // The same Detector instance is used at three points: hashes are checked before any
            // source is read, CheckInvoice runs after all invoices are merged, and DetectDV runs
            // after amounts are calculated.
            var det = new Detector(ds);
            // Hashes for all sources are computed up front. A false from CheckHash aborts the
            // whole import before any file is read.
            var hashes = files.Select(x => Ult.GetInvHash(x)).ToArray();

            if (det.CheckHash(hashes) == false) return null;

            // Each source gets its own empty dsin clone, so the header-to-detail copying below
            // touches only that invoice's rows before they join ds.
            foreach (var f in files)
            {
                var dsin = ds.Clone();
                // A path that exists is read as a file. Any other string is treated as an invoice
                // id for the stored procedure, so a misspelt path silently goes down the server
                // branch.
                if (System.IO.File.Exists(f))
                {
                    // A null read aborts the whole import and discards invoices already merged
                    // from earlier files.
                    var fileDataSet = Ult.ReadXml(f);
                    if (fileDataSet == null) return null;

                    // Mapping receives the caller's stt_rec and ma_ct, whereas the server branch
                    // stamps Imex.Ma_ct, so the two branches can tag rows with different codes if
                    // those differ.
                    var map = new Mapping(stt_rec, ma_ct, fileDataSet, dsin);
                    map.Map(); // Ánh xạ dữ liệu lên bảng tạm.

                    // Mapping that yields no master row is reported with message 21, and the
                    // import stops there.
                    if (dsin.Tables[0].Rows.Count == 0)
                    {
                        Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                        return null;
                    }

                    // Sets Imex.HasFee, which is never reset here. The first LPhi table is copied
                    // with its schema; later ones merge into it and drop unknown columns. The
                    // Tables.Count test works only because LPhi is the sole table ever added to
                    // dsinv.
                    if (fileDataSet.Tables.Contains("LPhi"))
                    {
                        Imex.HasFee = true;
                        if (dsinv.Tables.Count == 0)
                            dsinv.Tables.Add(fileDataSet.Tables["LPhi"].Copy());
                        else
                            dsinv.Tables["LPhi"].Merge(fileDataSet.Tables["LPhi"], true, MissingSchemaAction.Ignore);
                    }
                }
                else // Truy vấn từ ws
                {
                    // The invoice id and voucher code are passed as parameters rather than spliced
                    // into the SQL text; the code sent is Imex.Ma_ct, not the ma_ct argument.
                    SqlCommand sc = new SqlCommand("EXEC [Hddv_GetImexData] @Id_hd, @Ma_ct");
                    sc.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = f;
                    sc.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Imex.Ma_ct;
                    DataSet serverData = DalnoLio.Sql.ExcuteReader(sc);
                    // The server result needs a master and a detail table and at least one master
                    // row; anything less aborts the whole import.
                    if (serverData == null || serverData.Tables.Count < 2 || serverData.Tables[0].Rows.Count == 0) return null;

                    // These columns are added without a type and so hold strings. They link server
                    // rows to the voucher being built: stt_rec comes from the caller, and ma_ct
                    // from Imex.Ma_ct.
                    serverData.Tables[0].Columns.Add("stt_rec");
                    serverData.Tables[0].Columns.Add("ma_ct");
                    serverData.Tables[1].Columns.Add("stt_rec");
                    serverData.Tables[1].Columns.Add("stt_rec0");
                    serverData.Tables[1].Columns.Add("ma_ct");

                    foreach (DataRow r in serverData.Tables[0].Rows)
                    {
                        r["stt_rec"] = stt_rec;
                        r["ma_ct"] = Imex.Ma_ct;
                    }

                    // Line numbers start at 1 for each server invoice and are formatted with
                    // Var.M_FORMAT_STT_REC0. With several server invoices, the merged detail table
                    // can therefore hold repeated stt_rec0 values.
                    int i = 1;
                    foreach (DataRow r in serverData.Tables[1].Rows)
                    {
                        r["stt_rec"] = stt_rec;
                        r["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i++);
                        r["ma_ct"] = Imex.Ma_ct;
                    }

                    // This Merge overload adds server columns that dsin lacks. The later merge
                    // into ds uses MissingSchemaAction.Ignore, so those extra columns go no
                    // further.
                    dsin.Tables[0].Merge(serverData.Tables[0]);
                    dsin.Tables[1].Merge(serverData.Tables[1]);
                }

                // For a server id this hashes the id string, the same call used for CheckHash
                // above, so the value matches what the detector saw.
                string hash = Ult.GetInvHash(f);

                var v = dsin.Tables[0].Rows[0];
                v["hash_inv"] = hash;

                // Copies header identity (hash, tax code, name, address, invoice form, date,
                // series, number) onto each detail. Once all invoices share table 1, grouping by
                // hash_inv or mst_inv relies on these copies; the master dia_chi lands in
                // dia_chi_t.
                foreach (DataRow r in dsin.Tables[1].Rows)
                {
                    r["hash_inv"] = hash;
                    r["mst_inv"] = v["mst_inv"];
                    r["ten_kh_inv"] = v["ten_kh_inv"];
                    r["dia_chi_t"] = v["dia_chi"];
                    r["kh_mau_hd"] = v["kh_mau_hd"];
                    r["ngay_ct0"] = v["ngay_ct0"];
                    r["so_seri0"] = v["so_seri0"];
                    r["so_ct0"] = v["so_ct0"];
                }

                // Tables are matched by name, because dsin is a clone of ds.
                // MissingSchemaAction.Ignore keeps the schema that AddColumn built.
                foreach (DataTable dt in dsin.Tables)
                {
                    var d = ds.Tables[dt.TableName];
                    d.Merge(dt, true, MissingSchemaAction.Ignore);
                }

            }

            // The first master row supplies ma_nt and ty_gia to the Calculate methods and receives
            // doc_ids and doc_files after upload.
            var dt0 = ds.Tables[0];
            if (dt0.Rows.Count == 0) return null;
            var first = dt0.Rows[0];

            if (det.CheckInvoice() == false) return null;

            // PK1 and PN9 use Calculate_PK1 and get no fee rows. BN1 and PC1 use Calculate_PC1,
            // and every other code uses Calculate_PN2; both add fees afterwards. AddFee runs after
            // any grouping, so fee rows are never folded into grouped lines.
            switch(ma_ct)
            {
                case "PK1":
                case "PN9":
                    Calculate_PK1(ds);
                    break;
                case "BN1":
                case "PC1":
                    Calculate_PC1(ds);
                    AddFee(dsinv, ds);
                    break;
                default:
                    Calculate_PN2(ds);
                    AddFee(dsinv, ds);
                    break;
            }
                
            // Runs after fee rows exist and amounts are final, so it sees the complete detail
            // table.
            det.DetectDV();

            // The form gets the same DataSet reference, so edits made in the dialog are part of
            // what Import returns. A false or null result cancels the import.
            FrmInvTM frm = new FrmInvTM();
            frm.DataSource = ds; //Tham chiếu kiểu

            if (frm.ShowDialog() != true) return null;

            // Only PK1 and PN9 take UpdatePK1; every other code, including PN2, takes UpdatePC1.
            // Both read Mst_count as left by the Calculate step above.
            switch(ma_ct)
            {
                case "PK1":
                case "PN9":
                    UpdatePK1(ds);
                    break;
                default:
                    UpdatePC1(ds);
                    break;
            }

            // Names are taken from the unfiltered array, so html files and server ids are uploaded
            // along with the parsed files.
            var fnames = filenames.Select(x => Path.GetFileName(x)).ToArray();

            // A null result from the upload leaves doc_ids and doc_files empty but still returns
            // the calculated DataSet.
            var doc = Doc.UploadFiles(stt_rec, ma_ct, filenames, fnames);
            if (doc != null)
            {
                first["doc_ids"] = doc.Doc_Ids;
                first["doc_files"] = doc.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Ensures every column that Import and the Calculate methods write exists before ds is
        /// cloned. Missing amounts are added as decimal, ngay_ct0 as DateTime and sua_thue as int;
        /// untyped adds become string columns. A column that already exists keeps its original
        /// type.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            var dt = ds.Tables[0];
            var dt1 = ds.Tables[1];

            if (dt.Columns.Contains("ma_kh") == false) dt.Columns.Add("ma_kh");
            if (dt.Columns.Contains("ten_kh") == false) dt.Columns.Add("ten_kh");
            if (dt.Columns.Contains("ten_kh2") == false) dt.Columns.Add("ten_kh2");
            if (dt.Columns.Contains("ma_nx") == false) dt.Columns.Add("ma_nx");
            if (dt.Columns.Contains("ma_so_thue") == false) dt.Columns.Add("ma_so_thue");

            if (dt.Columns.Contains("ten_kh_inv") == false) dt.Columns.Add("ten_kh_inv");
            if (dt.Columns.Contains("mst_inv") == false) dt.Columns.Add("mst_inv");
            if (dt.Columns.Contains("hash_inv") == false) dt.Columns.Add("hash_inv");

            if (dt.Columns.Contains("dia_chi") == false) dt.Columns.Add("dia_chi");
            if (dt.Columns.Contains("ngay_ct0") == false) dt.Columns.Add("ngay_ct0", typeof(DateTime));
            if (dt.Columns.Contains("kh_mau_hd") == false) dt.Columns.Add("kh_mau_hd");
            if (dt.Columns.Contains("so_seri0") == false) dt.Columns.Add("so_seri0");
            if (dt.Columns.Contains("so_ct0") == false) dt.Columns.Add("so_ct0");

            if (dt.Columns.Contains("t_ck_nt") == false) dt.Columns.Add("t_ck_nt", typeof(decimal));
            if (dt.Columns.Contains("t_ck") == false) dt.Columns.Add("t_ck", typeof(decimal));

            if (dt.Columns.Contains("t_thue_nt") == false) dt.Columns.Add("t_thue_nt", typeof(decimal));
            if (dt.Columns.Contains("t_thue") == false) dt.Columns.Add("t_thue", typeof(decimal));

            if (dt.Columns.Contains("sua_thue") == false) dt.Columns.Add("sua_thue", typeof(int));


            //dt1

            if (dt1.Columns.Contains("hash_inv") == false) dt1.Columns.Add("hash_inv");
            if (dt1.Columns.Contains("mst_inv") == false) dt1.Columns.Add("mst_inv");
            if (dt1.Columns.Contains("ten_kh_inv") == false) dt1.Columns.Add("ten_kh_inv");

            if (dt1.Columns.Contains("dia_chi_t") == false) dt1.Columns.Add("dia_chi_t");
            
            // The _inv columns hold the item code, name and unit as read from the invoice. The
            // Calculate methods copy ten_vt_inv into dien_giaii and dvt_inv into dvt.
            if (dt1.Columns.Contains("ma_vt_inv") == false) dt1.Columns.Add("ma_vt_inv");
            if (dt1.Columns.Contains("ten_vt_inv") == false) dt1.Columns.Add("ten_vt_inv");
            if (dt1.Columns.Contains("dvt_inv") == false) dt1.Columns.Add("dvt_inv");

            if (dt1.Columns.Contains("dvt") == false) dt1.Columns.Add("dvt");
            if (dt1.Columns.Contains("kh_mau_hd") == false) dt1.Columns.Add("kh_mau_hd");
            if (dt1.Columns.Contains("tchat") == false) dt1.Columns.Add("tchat");

            // Decimal amount columns for both currencies: the _nt columns carry the invoice
            // currency and the plain ones the local value after conversion.
            if (dt1.Columns.Contains("tien_tt") == false) dt1.Columns.Add("tien_tt", typeof(decimal));
            if (dt1.Columns.Contains("ma_thue_i") == false) dt1.Columns.Add("ma_thue_i");
            if (dt1.Columns.Contains("thue_suati") == false) dt1.Columns.Add("thue_suati", typeof(decimal));
            if (dt1.Columns.Contains("tien_truoc_ck") == false) dt1.Columns.Add("tien_truoc_ck", typeof(decimal));

            if (dt1.Columns.Contains("so_luong") == false) dt1.Columns.Add("so_luong", typeof(decimal));
            if (dt1.Columns.Contains("gia_nt") == false) dt1.Columns.Add("gia_nt", typeof(decimal));
            if (dt1.Columns.Contains("gia") == false) dt1.Columns.Add("gia", typeof(decimal));
            if (dt1.Columns.Contains("ck_nt") == false) dt1.Columns.Add("ck_nt", typeof(decimal));
            if (dt1.Columns.Contains("ck") == false) dt1.Columns.Add("ck", typeof(decimal));

            if (dt1.Columns.Contains("tien_sau_ck_nt") == false) dt1.Columns.Add("tien_sau_ck_nt", typeof(decimal));
            if (dt1.Columns.Contains("tien_sau_ck") == false) dt1.Columns.Add("tien_sau_ck", typeof(decimal));

            if (dt1.Columns.Contains("tien_nt") == false) dt1.Columns.Add("tien_nt", typeof(decimal));
            if (dt1.Columns.Contains("tien") == false) dt1.Columns.Add("tien", typeof(decimal));

            if (dt1.Columns.Contains("thue_nt") == false) dt1.Columns.Add("thue_nt", typeof(decimal));
            if (dt1.Columns.Contains("thue") == false) dt1.Columns.Add("thue", typeof(decimal));
  
            if (dt1.Columns.Contains("tt_nt") == false) dt1.Columns.Add("tt_nt", typeof(decimal));
            if (dt1.Columns.Contains("tt") == false) dt1.Columns.Add("tt", typeof(decimal));
        }

        /// <summary>
        /// Used for PN2 and every code without its own case. It converts master totals, recomputes
        /// each detail in invoice and local currency, forces detail sums to match master totals per
        /// invoice, folds discount and optionally tax into amounts, builds tax lines in table 2 and
        /// then groups details according to Hddv.Loc.Gop_ht.
        /// </summary>
        private static void Calculate_PN2(DataSet ds)
        {
            var dt0 = ds.Tables[0];
            var dt1 = ds.Tables[1];

            if (dt0.Rows.Count == 0) return;
            var first = dt0.Rows[0];

            // Trimmed currency code; equality with StartupBase.M_MA_NT0 selects the local-currency
            // branches throughout the method.
            var ma_nt = first["ma_nt"].ToString().Trim();

            // The rate read from the invoice is kept in ty_giaf, then ty_gia is replaced by
            // whatever Dmnt.GetRate returns for this currency, given that invoice rate. Only the
            // first master row is changed, but its rate converts every row.
            first["ty_giaf"] = first["ty_gia"];
            var fee_ty_gia = Sys.Data.ToDec(first["ty_gia"]);

            var ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, fee_ty_gia);
            first["ty_gia"] = ty_gia;

            // Per master row, the tax code is copied from the invoice and both voucher dates take
            // the invoice date ngay_ct0.
            foreach (DataRow r in dt0.Rows)
            {
                r["ma_so_thue"] = r["mst_inv"].ToString().Trim();
                r["ngay_lct"] = r["ngay_ct"] = r["ngay_ct0"];

                decimal __t_tien = Sys.Data.ToDec(r["t_tien"]);
                decimal __t_thue = Sys.Data.ToDec(r["t_thue"]);
                decimal __t_ck = Sys.Data.ToDec(r["t_ck"]);

                // For a foreign currency, the invoice totals move to the _nt columns and the local
                // totals are converted. Example: t_tien 100 with ty_gia 25000 gives t_tien_nt 100
                // and t_tien 2,500,000, rounded to Var.M_ROUND.
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    r["t_tien_nt"] = r["t_tien"];
                    r["t_thue_nt"] = r["t_thue"];
                    r["t_ck_nt"] = r["t_ck"];

                    r["t_tien"] = SysFunc.Round(__t_tien * ty_gia, Var.M_ROUND);
                    r["t_thue"] = SysFunc.Round(__t_thue * ty_gia, Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round(__t_ck * ty_gia, Var.M_ROUND);
                }
                else
                {
                    // For local currency, both columns get the same rounded value, so later
                    // comparisons between nt and local sums agree.
                    r["t_tien_nt"] = r["t_tien"] = SysFunc.Round(__t_tien, Var.M_ROUND);
                    r["t_thue_nt"] = r["t_thue"] = SysFunc.Round(__t_thue, Var.M_ROUND);
                    r["t_ck_nt"] = r["t_ck"] = SysFunc.Round(__t_ck, Var.M_ROUND);
                }
            }

            // Master totals are converted even when there are no details; with no details,
            // Mst_count, tax lines and grouping are all skipped.
            if (dt1.Rows.Count == 0) return;

            // Rows whose trimmed tchat appears in Detector.ds_tchat_ck are removed before any
            // detail arithmetic, so they count in none of the sums below. AcceptChanges then
            // commits the remaining rows' pending changes.
            DataRow[] s_rows = dt1.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();

            if (s_rows.Any())
            {
                foreach (var r in s_rows) dt1.Rows.Remove(r);
                dt1.AcceptChanges();
            }

            // Both run on the whole DataSet before the per-line loop, which reads ck, thue and
            // thue_suati as these calls leave them; discount comes first, then tax.
            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            foreach (DataRow r in dt1.Rows)
            {
                // The invoice description and unit become the voucher's description and unit for
                // every line.
                r["dien_giaii"] = r["ten_vt_inv"];
                r["dvt"] = r["dvt_inv"];

                decimal __so_luong = Sys.Data.ToDec(r["so_luong"]);
                decimal __gia = Sys.Data.ToDec(r["gia"]);
                decimal __tien = Sys.Data.ToDec(r["tien"]);

                decimal __thue = Sys.Data.ToDec(r["thue"]);
                decimal __thue_suati = Sys.Data.ToDec(r["thue_suati"]);

                decimal __ck = Sys.Data.ToDec(r["ck"]);

                // Rounding local values first means the before-or-after-discount test below
                // compares rounded numbers.
                if (ma_nt == StartupBase.M_MA_NT0)
                {   // Hàng Nội tệ làm tròn lại (hóa đơn đã tính chiết khấu trên tổng)
                    r["tien"] = __tien = SysFunc.Round(__tien, Var.M_ROUND);
                    r["thue"] = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                    r["ck"] = __ck = SysFunc.Round(__ck, Var.M_ROUND);
                }

                // Decides whether tien is the amount before or after discount. The reference is
                // tien_truoc_ck or, when that is zero, so_luong times gia. Example: so_luong 2,
                // gia 50, ck 10, tien 90 gives a reference of 100; 100 minus 10 equals 90, so tien
                // becomes 100. With tien 100 already, nothing changes.
                if (__ck != decimal.Zero)
                {
                    decimal __ck_tt = Sys.Data.ToDec(r["tien_truoc_ck"]);

                    if (__ck_tt == decimal.Zero && __so_luong != decimal.Zero && __gia != decimal.Zero)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0) __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND);
                        else __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND_NT);
                    }

                    if (__ck_tt - __ck == __tien) r["tien"] = __tien = __ck_tt;
                }

                if (__thue_suati < 0)
                {
                    __thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (__thue == 0 && __thue_suati != 0)
                {
                    __thue = ((__tien - __ck) * (__thue_suati) / 100);
                }

                // When there is a discount, the unit price becomes net: (100 - 10) / 2 gives 45.
                // Without a quantity the invoice price is kept.
                if (__so_luong != 0 && __ck != 0) __gia = (__tien - __ck) / __so_luong;

                // Values computed so far are in invoice currency. They are kept as the _nt side
                // before any conversion.
                decimal __tien_truoc_ck = __tien;
                decimal __tien_sau_ck = __tien - __ck;
                decimal __tien_sau_ck_nt = __tien_sau_ck;

                decimal __gia_nt = __gia;
                decimal __thue_nt = __thue;
                decimal __ck_nt = __ck;

                // Local currency only rounds tax, so both sides stay equal. Foreign currency
                // rounds the nt tax with M_ROUND_NT and converts each amount separately. Example
                // at rate 25000: tien_nt 100 gives 2,500,000 and ck_nt 10 gives 250,000, so
                // tien_sau_ck is their difference, 2,250,000.
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    __thue_nt = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                }
                else
                {
                    __thue_nt = SysFunc.Round(__thue, Var.M_ROUND_NT);
                    __tien = SysFunc.Round(__tien_truoc_ck * ty_gia, Var.M_ROUND);
                    __gia = SysFunc.Round(__gia_nt * ty_gia, Var.M_ROUND);
                    __thue = SysFunc.Round(__thue_nt * ty_gia, Var.M_ROUND);
                    __ck = SysFunc.Round(__ck_nt * ty_gia, Var.M_ROUND);
                    __tien_sau_ck = __tien - __ck;
                }

                // tien_nt keeps the pre-discount amount, while tt_nt is after discount plus tax:
                // 100, 90 and 99 in the running example.
                r["tien_nt"] = __tien_truoc_ck;
                r["tien_sau_ck_nt"] = __tien_sau_ck_nt;
                r["thue_nt"] = __thue_nt;
                r["ck_nt"] = __ck_nt;
                r["gia_nt"] = __gia_nt;
                r["tt_nt"] = __tien_sau_ck_nt + __thue_nt;

                // tien_tt takes the local pre-discount amount; the reconciliation below may
                // overwrite it with tt.
                r["tien_tt"] = r["tien"] = __tien;
                r["tien_sau_ck"] = __tien_sau_ck;

                r["thue"] = __thue;
                r["ck"] = __ck;

                r["tien_sau_ck"] = __tien_sau_ck;
                r["gia"] = __gia;

                r["tt"] = __tien_sau_ck + __thue;

                // Lines with tchat "4" get loai_hd "0" and lose every invoice reference field. All
                // other lines get loai_hd "1", the current ma_ms, the supplier fields from the
                // invoice, a tax account looked up from ma_thue_i, and a rate that is never below
                // zero.
                if (r["tchat"].ToString() == "4")
                {
                    r["loai_hd"] = "0";
                    r["ma_ms"] = "";

                    r["thue_suat"] = DBNull.Value;
                    r["mst_t"] = "";
                    r["ten_vt_t"] = "";
                    r["tk_thue_i"] = "";

                    r["ten_kh_t"] = "";
                    r["dia_chi_t"] = "";
                    r["ngay_ct0"] = DBNull.Value;
                    r["so_seri0"] = "";
                    r["so_ct0"] = "";
                }
                else
                {
                    r["loai_hd"] = "1";
                    r["ma_ms"] = Hddv.Loc.Ma_ms;

                    r["ten_kh_t"] = r["ten_kh_inv"];
                    r["mst_t"] = r["mst_inv"];
                    r["ten_vt_t"] = r["ten_vt_inv"];
                    r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString().Trim());
                    r["thue_suat"] = __thue_suati < 0 ? 0 : __thue_suati;
                }
            }

            // Negative rates were rewritten to 0 above, so this test passes whenever a detail row
            // remains.
            if (dt1.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                // Master totals per hash_inv; each invoice contributes one master row, so each
                // group is normally that single row.
                var sumDetailT0 = dt0.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                    t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                    t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                    t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                    t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                    t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                }).ToArray();

                // Detail sums per invoice. tong_thue is the unrounded tax implied by each line's
                // rate on its discounted amount, used only to decide sua_thue.
                var sumDetailT1 = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"])
                .Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    t_tien_nt = d.Sum(x => Sys.Data.ToDec(x["tien_nt"])),
                    t_tien = d.Sum(x => Sys.Data.ToDec(x["tien"])),
                    t_thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                    t_ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                    t_ck = d.Sum(x => Sys.Data.ToDec(x["ck"])),

                    tong_thue = d.Sum(x => (Sys.Data.ToDec(x["tien"]) - Sys.Data.ToDec(x["ck"])) * Sys.Data.ToDec(x["thue_suati"]) / 100)

                }).ToArray();

                DataRow r1 = null;
                foreach (var r in sumDetailT1)
                {
                    // The master group with the same hash_inv value as this detail group.
                    var v = sumDetailT0.FirstOrDefault(y => y.hash_inv == r.hash_inv);

                    // Flags sua_thue whenever the master tax differs from the rate-derived tax,
                    // even if every sum below matches. Example: a discounted amount of 2,500,005
                    // at 10 percent gives 250,000.5, which differs from a master t_thue of
                    // 250,001, so the flag is set.
                    if (v.t_thue != r.tong_thue) first["sua_thue"] = 1;

                    // When the amount and tax sums already agree in both currencies, this invoice
                    // needs no adjustment.
                    if (v.t_tien_nt == r.t_tien_nt && v.t_tien == r.t_tien && v.t_thue_nt == r.t_thue_nt && v.t_thue == r.t_thue) continue;

                    // A zero master tax strips tax from every line of this invoice, and each tt
                    // falls by the tax it carried.
                    if (v.t_thue == 0)
                    {
                        foreach (DataRow x in dt1.Rows)
                        {
                            if (x["hash_inv"].ToString() != r.hash_inv) continue;

                            x["tt_nt"] = Sys.Data.ToDec(x["tt_nt"]) - Sys.Data.ToDec(x["thue_nt"]);
                            x["tt"] = Sys.Data.ToDec(x["tt"]) - Sys.Data.ToDec(x["thue"]);
                            x["thue_nt"] = 0;
                            x["thue"] = 0;
                        }
                    }

                    else
                    {
                        // Otherwise the whole tax difference goes onto the line with the largest
                        // tax. Example: master 1,000 against lines of 600 and 399 adds 1, so the
                        // 600 line becomes 601 and tien_tt is set to its new tt.
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            r1["thue_nt"] = Sys.Data.ToDec(r1["thue_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            r1["thue"] = Sys.Data.ToDec(r1["thue"]) + (v.t_thue - r.t_thue);

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            r1["tien_tt"] = r1["tt"] = Sys.Data.ToDec(r1["tt"]) + (v.t_thue - r.t_thue);
                        }
                    }

                    // Amount correction applies only when the master has both amount and discount
                    // and a sum differs. Master t_tien plus t_ck is treated as the pre-discount
                    // total. Example: 900 + 100 - 999 adds 1 to the line with the largest tien,
                    // and to its after-discount and total columns.
                    if (v.t_tien_nt != 0 && v.t_ck_nt != 0 && (v.t_tien_nt != r.t_tien_nt || v.t_ck_nt != r.t_ck_nt))
                    {
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["tien"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            var my_t_tien_nt = v.t_tien_nt + v.t_ck_nt - r.t_tien_nt;
                            var my_t_tien = v.t_tien + v.t_ck - r.t_tien;
                            r1["tien_nt"] = Sys.Data.ToDec(r1["tien_nt"]) + my_t_tien_nt;
                            r1["tien"] = Sys.Data.ToDec(r1["tien"]) + my_t_tien;
                            r1["ck_nt"] = Sys.Data.ToDec(r1["ck_nt"]) + (v.t_ck_nt - r.t_ck_nt);
                            r1["ck"] = Sys.Data.ToDec(r1["ck"]) + (v.t_ck - r.t_ck);
                            r1["tien_sau_ck_nt"] = Sys.Data.ToDec(r1["tien_sau_ck_nt"]) + my_t_tien_nt;
                            r1["tien_sau_ck"] = Sys.Data.ToDec(r1["tien_sau_ck"]) + my_t_tien;

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + my_t_tien_nt;
                            r1["tien_tt"] = r1["tt"] = Sys.Data.ToDec(r1["tt"]) + my_t_tien;
                        }
                    }
                }
            }

            // Loại bỏ những mặt hàng chiết khấu (hóa đơn đã tính trên tổng)
            foreach (var v in dt1.Rows.Cast<DataRow>())
            {
                // From here on, a line's tien equals its after-discount amount and ck is 0.
                // Example: tien 100 with ck 10 becomes tien 90 and ck 0. Group1 and Group2 later
                // sum these zeroed discounts.
                var v_ck = Sys.Data.ToDec(v["ck"]);
                if (v_ck == decimal.Zero) continue;

                v["tien_nt"] = v["tien_sau_ck_nt"];
                v["tien"] = v["tien_sau_ck"];
                v["ck_nt"] = v["ck"] = 0;
            }

            // With Gop_thue "1", tax is folded into each amount and the line is moved to tax code
            // "00" with rate 0. Example: tien 90 and thue 9 become tien 99 and thue 0.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow r in dt1.Rows)
                {
                    r["tien_nt"] = Sys.Data.ToDec(r["tien_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien"] = Sys.Data.ToDec(r["tien"]) + Sys.Data.ToDec(r["thue"]);
                    r["tien_sau_ck_nt"] = Sys.Data.ToDec(r["tien_sau_ck_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien_sau_ck"] = Sys.Data.ToDec(r["tien_sau_ck"]) + Sys.Data.ToDec(r["thue"]);
                    r["thue_nt"] = 0;
                    r["thue"] = 0;
                    r["ma_thue_i"] = "00";
                    r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString());
                    r["thue_suat"] = 0;
                    r["thue_suati"] = 0;
                }
            }

            // Computed after any tax folding but before grouping, from every detail row left in
            // the table.
            Mst_count = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();

            // A tax line is one group of details sharing invoice identity, tax code and rate. Text
            // fields and stt_rec0 come from the group's first row; amounts sum the after-discount
            // columns; rates below zero become 0; lines are ordered by that first stt_rec0.
            var taxLines = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                            .Select(b => new
                            {
                                stt_rec0 = b.First()["stt_rec0"],

                                hash_inv = b.Key.hash_inv,
                                mst_inv = b.Key.mst_inv,

                                ten_kh_inv = b.First()["ten_kh_inv"],
                                dia_chi_t = b.First()["dia_chi_t"],

                                ten_vt_inv = b.First()["ten_vt_inv"],

                                kh_mau_hd = b.Key.kh_mau_hd,
                                ngay_ct0 = b.Key.ngay_ct0,
                                so_seri0 = b.Key.so_seri0,
                                so_ct0 = b.Key.so_ct0,

                                t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                                t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),

                                ma_thue = b.Key.ma_thue,
                                thue_suat = Sys.Data.ToDec(b.Key.thue_suat) < 0 ? 0 : Sys.Data.ToDec(b.Key.thue_suat),
                                t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                                t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                            })
                            .OrderBy(c => c.stt_rec0)
                            .ToArray();

            // With no braces, this test guards the whole foreach that follows; without table 2,
            // tax lines are computed and then discarded.
            if (ds.Tables.Count > 2)
            foreach (var v in taxLines)
            {
                // Each row is linked to the voucher through the first master's stt_rec, and its
                // ma_ct comes from Imex.Ma_ct.
                var r = ds.Tables[2].NewRow();

                r["stt_rec"] = first["stt_rec"];
                r["stt_rec0"] = v.stt_rec0;

                r["hash_inv"] = v.hash_inv;
                r["ma_ct"] = Imex.Ma_ct;
                r["ma_ms"] = Hddv.Loc.Ma_ms;
                r["kh_mau_hd"] = v.kh_mau_hd;
                r["ngay_ct0"] = v.ngay_ct0;
                r["so_seri0"] = v.so_seri0;
                r["so_ct0"] = v.so_ct0;
                r["ten_kh"] = v.ten_kh_inv;
                r["dia_chi"] = v.dia_chi_t;
                r["ten_vt"] = v.ten_vt_inv;
                r["ma_so_thue"] = v.mst_inv;
                r["ma_thue"] = v.ma_thue;
                r["tk_thue_no"] = Dmthue.GetTk_thue(v.ma_thue);

                r["t_tien_nt"] = v.t_tien_nt;
                r["t_tien"] = v.t_tien;
                r["thue_suat"] = v.thue_suat;

                r["t_thue_nt"] = v.t_thue_nt;
                r["t_thue"] = v.t_thue;

                r["t_tt_nt"] = v.t_tien_nt + v.t_thue_nt;
                r["t_tt"] = v.t_tien + v.t_thue;

                // For foreign currency, local tax is recomputed from the rate and the summed local
                // amount instead of summing per-line converted tax. Example: 10 percent of
                // 2,250,000 gives 225,000. t_thue_nt keeps the summed value.
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    decimal new_thue = SysFunc.Round(v.thue_suat * v.t_tien / 100, Var.M_ROUND);
                    r["t_thue"] = new_thue;
                    r["t_tt"] = v.t_tien + new_thue;
                }

                ds.Tables[2].Rows.Add(r);
            }

            // Grouping needs at least one detail, since Group1 and Group2 take the largest line.
            // Gop_ht "1" collapses everything into one line, "2" collapses per invoice and tax
            // group, "3" only clears invoice fields, and any other value leaves lines unchanged.
            if (ds.Tables[1].Rows.Count == 0) return;

            switch (Hddv.Loc.Gop_ht)
            {
                case "1":
                    Group1(ds);
                    break;
                case "2":
                    Group2(ds);
                    break;
                case "3":
                    Group3(ds);
                    break;
            }
        }

        /// <summary>
        /// This is the same flow as Calculate_PN2 for PK1 and PN9 vouchers. It differs in that it
        /// sets no tax-invoice fields on details, flags sua_thue on any total mismatch, does not
        /// clear negative rates on tax lines, and never groups details.
        /// </summary>
        private static void Calculate_PK1(DataSet ds)
        {
            var dt0 = ds.Tables[0];
            var dt1 = ds.Tables[1];

            if (dt0.Rows.Count == 0) return;
            var first = dt0.Rows[0];

            var ma_nt = first["ma_nt"].ToString().Trim();

            first["ty_giaf"] = first["ty_gia"];
            var fee_ty_gia = Sys.Data.ToDec(first["ty_gia"]);

            var ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, fee_ty_gia);
            first["ty_gia"] = ty_gia;

            foreach (DataRow r in dt0.Rows)
            {
                // Unlike Calculate_PN2, the master's ma_so_thue is not filled from mst_inv here.
                r["ngay_lct"] = r["ngay_ct"] = r["ngay_ct0"];

                decimal __t_tien = Sys.Data.ToDec(r["t_tien"]);
                decimal __t_thue = Sys.Data.ToDec(r["t_thue"]);
                decimal __t_ck = Sys.Data.ToDec(r["t_ck"]);

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    r["t_tien_nt"] = r["t_tien"];
                    r["t_thue_nt"] = r["t_thue"];
                    r["t_ck_nt"] = r["t_ck"];

                    r["t_tien"] = SysFunc.Round(__t_tien * ty_gia, Var.M_ROUND);
                    r["t_thue"] = SysFunc.Round(__t_thue * ty_gia, Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round(__t_ck * ty_gia, Var.M_ROUND);
                }
                else
                {
                    r["t_tien_nt"] = r["t_tien"] = SysFunc.Round(__t_tien, Var.M_ROUND);
                    r["t_thue_nt"] = r["t_thue"] = SysFunc.Round(__t_thue, Var.M_ROUND);
                    r["t_ck_nt"] = r["t_ck"] = SysFunc.Round(__t_ck, Var.M_ROUND);
                }
            }

            if (dt1.Rows.Count == 0) return;

            // The same ds_tchat_ck filter as Calculate_PN2, so discount rows are never present
            // when Pb.Ck and Pb.Thue run.
            DataRow[] s_rows = dt1.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();

            if (s_rows.Any())
            {
                foreach (var r in s_rows) dt1.Rows.Remove(r);
                dt1.AcceptChanges();
            }


            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            foreach (DataRow r in dt1.Rows)
            {
                r["dien_giaii"] = r["ten_vt_inv"];
                r["dvt"] = r["dvt_inv"];

                decimal __so_luong = Sys.Data.ToDec(r["so_luong"]);
                decimal __gia = Sys.Data.ToDec(r["gia"]);
                decimal __tien = Sys.Data.ToDec(r["tien"]);

                decimal __thue = Sys.Data.ToDec(r["thue"]);
                decimal __thue_suati = Sys.Data.ToDec(r["thue_suati"]);

                decimal __ck = Sys.Data.ToDec(r["ck"]);

                if (ma_nt == StartupBase.M_MA_NT0)
                {   // Hàng Nội tệ làm tròn lại (hóa đơn đã tính chiết khấu trên tổng)
                    r["tien"] = __tien = SysFunc.Round(__tien, Var.M_ROUND);
                    r["thue"] = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                    r["ck"] = __ck = SysFunc.Round(__ck, Var.M_ROUND);
                }

                if (__ck != decimal.Zero)
                {
                    decimal __ck_tt = Sys.Data.ToDec(r["tien_truoc_ck"]);

                    if (__ck_tt == decimal.Zero && __so_luong != decimal.Zero && __gia != decimal.Zero)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0) __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND);
                        else __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND_NT);
                    }

                    // Example: tien_truoc_ck 0, so_luong 4, gia 25 and ck 20 give a reference of
                    // 100. With tien 80 the line is lifted to 100; with tien 100 it stays.
                    if (__ck_tt - __ck == __tien) r["tien"] = __tien = __ck_tt;
                }

                if (__thue_suati < 0)
                {
                    __thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (__thue == 0 && __thue_suati != 0)
                {
                    __thue = ((__tien - __ck) * (__thue_suati) / 100);
                }

                if (__so_luong != 0 && __ck != 0) __gia = (__tien - __ck) / __so_luong;

                decimal __tien_truoc_ck = __tien;
                decimal __tien_sau_ck = __tien - __ck;

                decimal __tien_nt = __tien_truoc_ck;
                decimal __gia_nt = __gia;
                decimal __thue_nt = __thue;
                decimal __ck_nt = __ck;
                decimal __tien_sau_ck_nt = __tien_sau_ck;

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    __thue_nt = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                }
                else
                {
                    __thue_nt = SysFunc.Round(__thue, Var.M_ROUND_NT);

                    __tien = SysFunc.Round(__tien_nt * ty_gia, Var.M_ROUND);
                    __gia = SysFunc.Round(__gia_nt * ty_gia, Var.M_ROUND);
                    __thue = SysFunc.Round(__thue_nt * ty_gia, Var.M_ROUND);
                    __ck = SysFunc.Round(__ck_nt * ty_gia, Var.M_ROUND);
                    __tien_sau_ck = __tien - __ck;
                }

                // No invoice or tax account fields are set on details here, and tien_tt is left
                // untouched.
                r["tien_nt"] = __tien_nt;
                r["gia_nt"] = __gia_nt;
                r["thue_nt"] = __thue_nt;
                r["ck_nt"] = __ck_nt;
                r["tien_sau_ck_nt"] = __tien_sau_ck_nt;
                r["tt_nt"] = __tien_sau_ck_nt + __thue_nt;

                r["tien"] = __tien;
                r["gia"] = __gia;
                r["thue"] = __thue;
                r["ck"] = __ck;
                r["tien_sau_ck"] = __tien_sau_ck;
                r["tt"] = __tien_sau_ck + __thue;
            }

            if (dt1.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                var sumDetailT0 = dt0.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                    t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                    t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                    t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                    t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                    t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                }).ToArray();

                // Unlike the other two methods, there is no rate-derived tax sum, since sua_thue
                // here depends only on whether the totals match.
                var sumDetailT1 = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"])
                .Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    t_tien_nt = d.Sum(x => Sys.Data.ToDec(x["tien_nt"])),
                    t_tien = d.Sum(x => Sys.Data.ToDec(x["tien"])),
                    t_thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                    t_ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                    t_ck = d.Sum(x => Sys.Data.ToDec(x["ck"]))
                })
                .ToArray();

                DataRow r1 = null;
                foreach (var r in sumDetailT1)
                {
                    var v = sumDetailT0.FirstOrDefault(y => y.hash_inv == r.hash_inv);

                    if (v.t_tien_nt == r.t_tien_nt && v.t_tien == r.t_tien && v.t_thue_nt == r.t_thue_nt && v.t_thue == r.t_thue) continue;

                    first["sua_thue"] = 1;

                    if (v.t_thue == 0)
                    {
                        foreach (DataRow x in dt1.Rows)
                        {
                            if (x["hash_inv"].ToString() != r.hash_inv) continue;

                            x["tt_nt"] = Sys.Data.ToDec(x["tt_nt"]) - Sys.Data.ToDec(x["thue_nt"]);
                            x["tt"] = Sys.Data.ToDec(x["tt"]) - Sys.Data.ToDec(x["thue"]);
                            x["thue_nt"] = 0;
                            x["thue"] = 0;
                        }
                    }

                    else
                    {
                        // The tax difference lands on the line with the largest tax; only tt and
                        // tt_nt move with it, and tien_tt is not touched.
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            r1["thue_nt"] = Sys.Data.ToDec(r1["thue_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            r1["thue"] = Sys.Data.ToDec(r1["thue"]) + (v.t_thue - r.t_thue);

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            r1["tt"] = Sys.Data.ToDec(r1["tt"]) + (v.t_thue - r.t_thue);
                        }
                    }

                    if (v.t_tien_nt != 0 && v.t_ck_nt != 0 && (v.t_tien_nt != r.t_tien_nt || v.t_ck_nt != r.t_ck_nt))
                    {
                        // Same amount correction as Calculate_PN2. Example: master t_tien_nt 950
                        // with t_ck_nt 50 against detail tien_nt 999 adds 1 to the largest line.
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["tien"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            var my_t_tien_nt = v.t_tien_nt + v.t_ck_nt - r.t_tien_nt;
                            var my_t_tien = v.t_tien + v.t_ck - r.t_tien;
                            r1["tien_nt"] = Sys.Data.ToDec(r1["tien_nt"]) + my_t_tien_nt;
                            r1["tien"] = Sys.Data.ToDec(r1["tien"]) + my_t_tien;
                            r1["tien_sau_ck_nt"] = Sys.Data.ToDec(r1["tien_sau_ck_nt"]) + my_t_tien_nt;
                            r1["tien_sau_ck"] = Sys.Data.ToDec(r1["tien_sau_ck"]) + my_t_tien;
                            r1["ck_nt"] = Sys.Data.ToDec(r1["ck_nt"]) + (v.t_ck_nt - r.t_ck_nt);
                            r1["ck"] = Sys.Data.ToDec(r1["ck"]) + (v.t_ck - r.t_ck);

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + my_t_tien_nt;
                            r1["tt"] = Sys.Data.ToDec(r1["tt"]) + my_t_tien;
                        }
                    }
                }
            }

            // Loại bỏ những mặt hàng chiết khấu (hóa đơn đã tính trên tổng)
            foreach (var v in dt1.Rows.Cast<DataRow>())
            {
                var v_ck = Sys.Data.ToDec(v["ck"]);
                if (v_ck == decimal.Zero) continue;

                v["tien_nt"] = v["tien_sau_ck_nt"];
                v["tien"] = v["tien_sau_ck"];
                v["ck_nt"] = v["ck"] = 0;
            }

            // Folds tax into amounts as in Calculate_PN2, but neither tk_thue_i nor thue_suat is
            // reset here.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow r in dt1.Rows)
                {
                    r["tien_nt"] = Sys.Data.ToDec(r["tien_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien"] = Sys.Data.ToDec(r["tien"]) + Sys.Data.ToDec(r["thue"]);
                    r["tien_sau_ck_nt"] = Sys.Data.ToDec(r["tien_sau_ck_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien_sau_ck"] = Sys.Data.ToDec(r["tien_sau_ck"]) + Sys.Data.ToDec(r["thue"]);
                    r["thue_nt"] = 0;
                    r["thue"] = 0;
                    r["ma_thue_i"] = "00";
                    r["thue_suati"] = 0;
                }
            }

            Mst_count = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();
            // Without table 2, the method stops after setting Mst_count; no tax lines are built.
            if (ds.Tables.Count < 3) return;

            var taxLines = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                            .Select(b => new
                            {
                                stt_rec0 = b.First()["stt_rec0"],

                                hash_inv = b.Key.hash_inv,
                                mst_inv = b.Key.mst_inv,

                                ten_kh_inv = b.First()["ten_kh_inv"],
                                dia_chi_t = b.First()["dia_chi_t"],

                                ten_vt_inv = b.First()["ten_vt_inv"],

                                kh_mau_hd = b.Key.kh_mau_hd,
                                ngay_ct0 = b.Key.ngay_ct0,
                                so_seri0 = b.Key.so_seri0,
                                so_ct0 = b.Key.so_ct0,

                                t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                                t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),

                                ma_thue = b.Key.ma_thue,
                                thue_suat = Sys.Data.ToDec(b.Key.thue_suat),
                                t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                                t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                            })
                            .OrderBy(c => c.stt_rec0)
                            .ToArray();

            // Each tax line is added to table 2 with the same fields and foreign-currency tax
            // recomputation as in Calculate_PN2.
            foreach (var v in taxLines)
            {
                var r = ds.Tables[2].NewRow();

                r["stt_rec"] = first["stt_rec"];
                r["stt_rec0"] = v.stt_rec0;

                r["hash_inv"] = v.hash_inv;
                r["ma_ct"] = Imex.Ma_ct;
                r["ma_ms"] = Hddv.Loc.Ma_ms;
                r["kh_mau_hd"] = v.kh_mau_hd;
                r["ngay_ct0"] = v.ngay_ct0;
                r["so_seri0"] = v.so_seri0;
                r["so_ct0"] = v.so_ct0;
                r["ten_kh"] = v.ten_kh_inv;
                r["dia_chi"] = v.dia_chi_t;
                r["ten_vt"] = v.ten_vt_inv;
                r["ma_so_thue"] = v.mst_inv;
                r["ma_thue"] = v.ma_thue;
                r["tk_thue_no"] = Dmthue.GetTk_thue(v.ma_thue);

                r["t_tien_nt"] = v.t_tien_nt;
                r["t_tien"] = v.t_tien;
                r["thue_suat"] = v.thue_suat;

                r["t_thue_nt"] = v.t_thue_nt;
                r["t_thue"] = v.t_thue;

                r["t_tt_nt"] = v.t_tien_nt + v.t_thue_nt;
                r["t_tt"] = v.t_tien + v.t_thue;

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    decimal new_thue = SysFunc.Round(v.thue_suat * v.t_tien / 100, Var.M_ROUND);
                    r["t_thue"] = new_thue;
                    r["t_tt"] = v.t_tien + new_thue;
                }

                ds.Tables[2].Rows.Add(r);
            }
        }

        /// <summary>
        /// This is the flow for BN1 and PC1 vouchers. It matches Calculate_PN2.
        /// </summary>
        private static void Calculate_PC1(DataSet ds)
        {
            var dt0 = ds.Tables[0];
            var dt1 = ds.Tables[1];

            if (dt0.Rows.Count == 0) return;
            var first = dt0.Rows[0];

            var ma_nt = first["ma_nt"].ToString().Trim();

            first["ty_giaf"] = first["ty_gia"];
            var fee_ty_gia = Sys.Data.ToDec(first["ty_gia"]);

            var ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, fee_ty_gia);
            first["ty_gia"] = ty_gia;

            foreach (DataRow r in dt0.Rows)
            {
                // Same master pass as Calculate_PN2, including copying mst_inv into ma_so_thue and
                // the invoice date into both voucher dates.
                r["ma_so_thue"] = r["mst_inv"].ToString().Trim();
                r["ngay_lct"] = r["ngay_ct"] = r["ngay_ct0"];

                decimal __t_tien = Sys.Data.ToDec(r["t_tien"]);
                decimal __t_thue = Sys.Data.ToDec(r["t_thue"]);
                decimal __t_ck = Sys.Data.ToDec(r["t_ck"]);

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    r["t_tien_nt"] = r["t_tien"];
                    r["t_thue_nt"] = r["t_thue"];
                    r["t_ck_nt"] = r["t_ck"];

                    // Example: an invoice total of 40 at a rate of 24000 gives t_tien_nt 40 and
                    // t_tien 960,000.
                    r["t_tien"] = SysFunc.Round(__t_tien * ty_gia, Var.M_ROUND);  
                    r["t_thue"] = SysFunc.Round(__t_thue * ty_gia, Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round(__t_ck * ty_gia, Var.M_ROUND);
                }
                else
                {
                    r["t_tien_nt"] = r["t_tien"] = SysFunc.Round(__t_tien, Var.M_ROUND);
                    r["t_thue_nt"] = r["t_thue"] = SysFunc.Round(__t_thue, Var.M_ROUND);
                    r["t_ck_nt"] = r["t_ck"] = SysFunc.Round(__t_ck, Var.M_ROUND);
                }
            }

            if (dt1.Rows.Count == 0) return;

            // Lines whose tchat is in Detector.ds_tchat_ck are dropped before allocation, so their
            // amounts never reach the reconciliation sums.
            DataRow[] s_rows = dt1.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();

            if (s_rows.Any())
            {
                foreach (var r in s_rows) dt1.Rows.Remove(r);
                dt1.AcceptChanges();
            }


            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            foreach (DataRow r in dt1.Rows)
            {
                r["dien_giaii"] = r["ten_vt_inv"];
                r["dvt"] = r["dvt_inv"];

                decimal __so_luong = Sys.Data.ToDec(r["so_luong"]);
                decimal __gia = Sys.Data.ToDec(r["gia"]);
                decimal __tien = Sys.Data.ToDec(r["tien"]);

                decimal __thue = Sys.Data.ToDec(r["thue"]);
                decimal __thue_suati = Sys.Data.ToDec(r["thue_suati"]);

                decimal __ck = Sys.Data.ToDec(r["ck"]);

                if (ma_nt == StartupBase.M_MA_NT0)
                {   // Hàng Nội tệ làm tròn lại (hóa đơn đã tính chiết khấu trên tổng)
                    r["tien"] = __tien = SysFunc.Round(__tien, Var.M_ROUND);
                    r["thue"] = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                    r["ck"] = __ck = SysFunc.Round(__ck, Var.M_ROUND);
                }

                if (__ck != decimal.Zero)
                {
                    decimal __ck_tt = Sys.Data.ToDec(r["tien_truoc_ck"]);

                    if (__ck_tt == decimal.Zero && __so_luong != decimal.Zero && __gia != decimal.Zero)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0) __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND);
                        else __ck_tt = SysFunc.Round(__so_luong * __gia, Var.M_ROUND_NT);
                    }

                    // The same before-or-after-discount test as Calculate_PN2. Foreign references
                    // are rounded with M_ROUND_NT, so the test compares invoice-currency values.
                    if (__ck_tt - __ck == __tien) r["tien"] = __tien = __ck_tt;
                }

                if (__thue_suati < 0)
                {
                    __thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (__thue == 0 && __thue_suati != 0)
                {
                    __thue = ((__tien - __ck) * (__thue_suati) / 100);
                }

                if (__so_luong != 0 && __ck != 0) __gia = (__tien - __ck) / __so_luong;

                decimal __tien_truoc_ck = __tien;
                decimal __tien_sau_ck = __tien - __ck;
                decimal __tien_sau_ck_nt = __tien_sau_ck;

                decimal __gia_nt = __gia;
                decimal __thue_nt = __thue;
                decimal __ck_nt = __ck;

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    __thue_nt = __thue = SysFunc.Round(__thue, Var.M_ROUND);
                }
                else
                {
                    __thue_nt = SysFunc.Round(__thue, Var.M_ROUND_NT);

                    __tien = SysFunc.Round(__tien_truoc_ck * ty_gia, Var.M_ROUND);
                    __gia = SysFunc.Round(__gia_nt * ty_gia, Var.M_ROUND);
                    __thue = SysFunc.Round(__thue_nt * ty_gia, Var.M_ROUND);
                    __ck = SysFunc.Round(__ck_nt * ty_gia, Var.M_ROUND);
                    __tien_sau_ck = __tien - __ck;
                }

                r["tien_nt"] = __tien_truoc_ck;
                r["tien_sau_ck_nt"] = __tien_sau_ck_nt;
                r["thue_nt"] = __thue_nt;
                r["ck_nt"] = __ck_nt;
                r["gia_nt"] = __gia_nt;
                r["tt_nt"] = __tien_sau_ck_nt + __thue_nt;

                r["tien_tt"] = r["tien"] = __tien;
                r["tien_sau_ck"] = __tien_sau_ck;

                r["thue"] = __thue;
                r["ck"] = __ck;
                r["gia"] = __gia;

                r["tt"] = __tien_sau_ck + __thue;

                // As in Calculate_PN2, tchat "4" lines get loai_hd "0" and lose their invoice
                // links, while others keep the invoice supplier and tax fields.
                if (r["tchat"].ToString() == "4")
                {
                    r["loai_hd"] = "0";
                    r["ma_ms"] = "";

                    r["thue_suat"] = DBNull.Value;
                    r["mst_t"] = "";
                    r["ten_vt_t"] = "";
                    r["tk_thue_i"] = "";

                    r["ten_kh_t"] = "";
                    r["dia_chi_t"] = "";
                    r["ngay_ct0"] = DBNull.Value;
                    r["so_seri0"] = "";
                    r["so_ct0"] = "";
                }
                else
                {
                    r["loai_hd"] = "1";
                    r["ma_ms"] = Hddv.Loc.Ma_ms;

                    r["ten_kh_t"] = r["ten_kh_inv"];
                    r["mst_t"] = r["mst_inv"];
                    r["ten_vt_t"] = r["ten_vt_inv"];
                    r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString().Trim());
                    r["thue_suat"] = __thue_suati < 0 ? 0 : __thue_suati;
                }
            }

            if (dt1.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                var sumDetailT0 = dt0.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                    t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                    t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                    t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                    t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                    t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                }).ToArray();

                var sumDetailT1 = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"])
                .Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    t_tien_nt = d.Sum(x => Sys.Data.ToDec(x["tien_nt"])),
                    t_tien = d.Sum(x => Sys.Data.ToDec(x["tien"])),
                    t_thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                    t_ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                    t_ck = d.Sum(x => Sys.Data.ToDec(x["ck"])),

                    tong_thue = d.Sum(x => (Sys.Data.ToDec(x["tien"]) - Sys.Data.ToDec(x["ck"])) * Sys.Data.ToDec(x["thue_suati"]) / 100)

                }).ToArray();

                DataRow r1 = null;
                foreach (var r in sumDetailT1)
                {
                    var v = sumDetailT0.FirstOrDefault(y => y.hash_inv == r.hash_inv);

                    // The same rate-based tax check as Calculate_PN2; one mismatching invoice sets
                    // the flag on the first master row for the whole voucher.
                    if (v.t_thue != r.tong_thue) first["sua_thue"] = 1;

                    if (v.t_tien_nt == r.t_tien_nt && v.t_tien == r.t_tien && v.t_thue_nt == r.t_thue_nt && v.t_thue == r.t_thue) continue;

                    if (v.t_thue == 0)
                    {
                        foreach (DataRow x in dt1.Rows)
                        {
                            if (x["hash_inv"].ToString() != r.hash_inv) continue;

                            x["tt_nt"] = Sys.Data.ToDec(x["tt_nt"]) - Sys.Data.ToDec(x["thue_nt"]);
                            x["tt"] = Sys.Data.ToDec(x["tt"]) - Sys.Data.ToDec(x["thue"]);
                            x["thue_nt"] = 0;
                            x["thue"] = 0;
                        }
                    }

                    else
                    {
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            r1["thue_nt"] = Sys.Data.ToDec(r1["thue_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            r1["thue"] = Sys.Data.ToDec(r1["thue"]) + (v.t_thue - r.t_thue);

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + (v.t_thue_nt - r.t_thue_nt);
                            // tien_tt follows tt after the tax correction, matching Calculate_PN2.
                            r1["tien_tt"] = r1["tt"] = Sys.Data.ToDec(r1["tt"]) + (v.t_thue - r.t_thue);
                        }
                    }

                    if (v.t_tien_nt != 0 && v.t_ck_nt != 0 && (v.t_tien_nt != r.t_tien_nt || v.t_ck_nt != r.t_ck_nt))
                    {
                        r1 = dt1.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == r.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["tien"])).FirstOrDefault();
                        if (r1 != null)
                        {
                            var my_t_tien_nt = v.t_tien_nt + v.t_ck_nt - r.t_tien_nt;
                            var my_t_tien = v.t_tien + v.t_ck - r.t_tien;
                            r1["tien_nt"] = Sys.Data.ToDec(r1["tien_nt"]) + my_t_tien_nt;
                            r1["tien"] = Sys.Data.ToDec(r1["tien"]) + my_t_tien;
                            r1["ck_nt"] = Sys.Data.ToDec(r1["ck_nt"]) + (v.t_ck_nt - r.t_ck_nt);
                            r1["ck"] = Sys.Data.ToDec(r1["ck"]) + (v.t_ck - r.t_ck);
                            r1["tien_sau_ck_nt"] = Sys.Data.ToDec(r1["tien_sau_ck_nt"]) + my_t_tien_nt;
                            r1["tien_sau_ck"] = Sys.Data.ToDec(r1["tien_sau_ck"]) + my_t_tien;

                            r1["tt_nt"] = Sys.Data.ToDec(r1["tt_nt"]) + my_t_tien_nt;
                            r1["tien_tt"] = r1["tt"] = Sys.Data.ToDec(r1["tt"]) + my_t_tien;
                        }
                    }
                }
            }

            // Loại bỏ những mặt hàng chiết khấu (hóa đơn đã tính trên tổng)
            foreach (var v in dt1.Rows.Cast<DataRow>())
            {
                // Discounted lines switch to their after-discount amounts here, before tax folding
                // and grouping.
                var v_ck = Sys.Data.ToDec(v["ck"]);
                if (v_ck == decimal.Zero) continue;

                v["tien_nt"] = v["tien_sau_ck_nt"];
                v["tien"] = v["tien_sau_ck"];
                v["ck_nt"] = v["ck"] = 0;

            }

            // With Gop_thue "1", tax is folded into amounts, and code "00" with rate 0 is set
            // before the tax account is looked up for that code.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow r in dt1.Rows)
                {
                    r["tien_nt"] = Sys.Data.ToDec(r["tien_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien"] = Sys.Data.ToDec(r["tien"]) + Sys.Data.ToDec(r["thue"]);
                    r["tien_sau_ck_nt"] = Sys.Data.ToDec(r["tien_sau_ck_nt"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien_sau_ck"] = Sys.Data.ToDec(r["tien_sau_ck"]) + Sys.Data.ToDec(r["thue"]);
                    r["thue_nt"] = 0;
                    r["thue"] = 0;
                    r["ma_thue_i"] = "00";
                    r["thue_suat"] = 0;
                    r["thue_suati"] = 0;
                    r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString());
                }
            }

            // Counted from every remaining detail row; UpdatePC1 later adds ma_kh links only when
            // this is 1.
            Mst_count = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();

            var taxLines = dt1.DefaultView.Cast<DataRowView>().GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                            .Select(b => new
                            {
                                stt_rec0 = b.First()["stt_rec0"],

                                hash_inv = b.Key.hash_inv,
                                mst_inv = b.Key.mst_inv,

                                ten_kh_inv = b.First()["ten_kh_inv"],
                                dia_chi_t = b.First()["dia_chi_t"],

                                ten_vt_inv = b.First()["ten_vt_inv"],

                                kh_mau_hd = b.Key.kh_mau_hd,
                                ngay_ct0 = b.Key.ngay_ct0,
                                so_seri0 = b.Key.so_seri0,
                                so_ct0 = b.Key.so_ct0,

                                t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                                t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),

                                ma_thue = b.Key.ma_thue,
                                thue_suat = Sys.Data.ToDec(b.Key.thue_suat) < 0 ? 0 : Sys.Data.ToDec(b.Key.thue_suat),
                                t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                                t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                            })
                            .OrderBy(c => c.stt_rec0)
                            .ToArray();

            // Like Calculate_PN2, the if without braces guards the whole foreach.
            if (ds.Tables.Count > 2)
            foreach (var v in taxLines)
            {
                var r = ds.Tables[2].NewRow();

                r["stt_rec"] = first["stt_rec"];
                r["stt_rec0"] = v.stt_rec0;

                r["hash_inv"] = v.hash_inv;
                r["ma_ct"] = Imex.Ma_ct;
                r["ma_ms"] = Hddv.Loc.Ma_ms;
                r["kh_mau_hd"] = v.kh_mau_hd;
                r["ngay_ct0"] = v.ngay_ct0;
                r["so_seri0"] = v.so_seri0;
                r["so_ct0"] = v.so_ct0;
                r["ten_kh"] = v.ten_kh_inv;
                r["dia_chi"] = v.dia_chi_t;
                r["ten_vt"] = v.ten_vt_inv;
                r["ma_so_thue"] = v.mst_inv;
                r["ma_thue"] = v.ma_thue;
                r["tk_thue_no"] = Dmthue.GetTk_thue(v.ma_thue);

                r["t_tien_nt"] = v.t_tien_nt;
                r["t_tien"] = v.t_tien;
                r["thue_suat"] = v.thue_suat;

                r["t_thue_nt"] = v.t_thue_nt;
                r["t_thue"] = v.t_thue;

                r["t_tt_nt"] = v.t_tien_nt + v.t_thue_nt;
                r["t_tt"] = v.t_tien + v.t_thue;

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    // Local tax for a foreign-currency tax line is the rate applied to the summed
                    // local amount, rounded to M_ROUND.
                    decimal new_thue = SysFunc.Round(v.thue_suat * v.t_tien / 100, Var.M_ROUND);
                    r["t_thue"] = new_thue;
                    r["t_tt"] = v.t_tien + new_thue;
                }

                ds.Tables[2].Rows.Add(r);
            }

            if (ds.Tables[1].Rows.Count == 0) return;

            // The same Gop_ht dispatch as Calculate_PN2; fee rows are added by AddFee only after
            // this returns.
            switch (Hddv.Loc.Gop_ht)
            {
                case "1":
                    Group1(ds);
                    break;
                case "2":
                    Group2(ds);
                    break;
                case "3":
                    Group3(ds);
                    break;
            }
        }

        /// <summary>
        /// Keeps every detail line and its amounts but removes invoice references, sets loai_hd "0"
        /// and thue_suat 0. thue_suati is left as it was, so table 2 tax lines built earlier are
        /// unaffected.
        /// </summary>
        private static void Group3(DataSet ds)
        {
            foreach (DataRow r in ds.Tables[1].Rows)
            {
                r["loai_hd"] = "0";
                r["ma_ms"] = "";
                r["ngay_ct0"] = DBNull.Value;
                r["so_seri0"] = "";
                r["so_ct0"] = "";
                r["kh_mau_hd"] = "";
                r["thue_suat"] = 0;
                r["ten_kh_t"] = "";
                r["dia_chi_t"] = "";
                r["mst_t"] = "";
                r["ten_vt_t"] = "";
                r["ma_thue_i"] = "";
                r["tk_thue_i"] = "";
            }
        }

        /// <summary>
        /// Collapses all details into one line modelled on the line with the largest tien, carrying
        /// summed amounts and no invoice references.
        /// </summary>
        private static void Group1(DataSet ds)
        {
            // First needs at least one row; both callers return before grouping when table 1 is
            // empty.
            DataRow largestLine = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien"]).First();

            // The ItemArray snapshot is taken before Clear, so the template values survive removal
            // of the rows.
            object[] largestValues = largestLine.ItemArray;
            string dvt_inv = largestLine["dvt_inv"].ToString();

            bool same_dvt = true;

            decimal so_luong = 0;
            decimal tien_nt = 0;
            decimal tien = 0;
            decimal thue_nt = 0;
            decimal thue = 0;
            decimal ck_nt = 0;
            decimal ck = 0;
            decimal tt_nt = 0;
            decimal tt = 0;

            foreach (DataRow r in ds.Tables[1].Rows)
            {
                // Units are compared ignoring case; a single mismatch anywhere disables quantity
                // and price on the combined line.
                if (dvt_inv.Equals(r["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase) == false) same_dvt = false;

                so_luong += Sys.Data.ToDec(r["so_luong"]);
                tien_nt += Sys.Data.ToDec(r["tien_nt"]);
                tien += Sys.Data.ToDec(r["tien"]);

                thue_nt += Sys.Data.ToDec(r["thue_nt"]);
                thue += Sys.Data.ToDec(r["thue"]);

                ck_nt += Sys.Data.ToDec(r["ck_nt"]);
                ck += Sys.Data.ToDec(r["ck"]);

                tt_nt += Sys.Data.ToDec(r["tt_nt"]);
                tt += Sys.Data.ToDec(r["tt"]);
            }

            // Clear removes every detail row, and the snapshot is re-added as the only row, so
            // l_row is row 0.
            ds.Tables[1].Clear();

            ds.Tables[1].Rows.Add(largestValues);

            var l_row = ds.Tables[1].Rows[0];
            l_row["loai_hd"] = "0";
            l_row["ma_ms"] = "";
            l_row["ngay_ct0"] = DBNull.Value;
            l_row["so_seri0"] = "";
            l_row["so_ct0"] = "";
            l_row["kh_mau_hd"] = "";
            l_row["thue_suat"] = 0;
            l_row["ten_kh_t"] = "";
            l_row["dia_chi_t"] = "";
            l_row["mst_t"] = "";
            l_row["ten_vt_t"] = "";
            l_row["ma_thue_i"] = "";
            l_row["tk_thue_i"] = "";

            // Quantities in different units cannot be summed meaningfully, so so_luong becomes 0
            // and, below, price and unit are blanked.
            if (same_dvt == false) so_luong = 0;

            var m_first = ds.Tables[0].Rows[0];
            var ma_nt = m_first["ma_nt"].ToString().Trim();

            l_row["so_luong"] = so_luong;
            l_row["tien_nt"] = tien_nt;
            l_row["tien"] = tien;

            if (same_dvt)
            {
                // Example with matching units: 2 items worth 100 plus 3 worth 200 give so_luong 5,
                // tien 300 and gia 60, rounded with M_ROUND_GIA. For local currency both prices
                // come from local tien.
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    if (so_luong != decimal.Zero) l_row["gia_nt"] = l_row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                }
                else
                {
                    if (so_luong != decimal.Zero)
                    {
                        l_row["gia_nt"] = SysFunc.Round(tien_nt / so_luong, Var.M_ROUND_GIA_NT);
                        l_row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                l_row["so_luong"] = l_row["gia_nt"] = l_row["gia"] = 0;
                l_row["dvt"] = "";
            }

            // When called from Calculate_PN2 or Calculate_PC1, discounts were zeroed earlier, so
            // ck and ck_nt sum to 0 here.
            l_row["thue_nt"] = thue_nt;
            l_row["thue"] = thue;

            l_row["ck_nt"] = ck_nt;
            l_row["ck"] = ck;

            l_row["tt_nt"] = tt_nt;
            l_row["tt"] = tt;

            // After-discount and payable amounts equal the summed amounts, because discounts were
            // already folded into tien.
            l_row["tien_sau_ck_nt"] = l_row["tien_nt"] = tien_nt;
            l_row["tien_tt"] = l_row["tien_sau_ck"] = l_row["tien"] = tien;

            l_row["tk_thue_i"] = Dmthue.GetTk_thue(l_row["ma_thue_i"].ToString());
        }

        /// <summary>
        /// Merges details that share supplier tax code, invoice date, series, number, tax code and
        /// rate into one line each. Lines stay tied to their invoice, with loai_hd "1" and the
        /// template line's invoice fields.
        /// </summary>
        private static void Group2(DataSet ds)
        {
            // GroupBy runs lazily, so it is built over a copy of the table; the Clear below would
            // otherwise empty the rows before they are enumerated.
            var group_fields = ds.Tables[1].Copy().Rows.Cast<DataRow>()
                .GroupBy(a => new
                {
                    mst_inv = a["mst_inv"],

                    ngay_ct0 = a["ngay_ct0"],
                    so_seri0 = a["so_seri0"],
                    so_ct0 = a["so_ct0"],

                    ma_thue = a["ma_thue_i"].ToString().Trim(),
                    thue_suat = a["thue_suati"] // Chi tiết thuế khác nhau thì không cộng hết lại
                });

            ds.Tables[1].Clear();

            foreach (var g in group_fields)
            {
                // Each group's template is its line with the largest tien; text fields such as dvt
                // and ten_vt_inv come from that line.
                DataRow largestLine = g.OrderByDescending(x => x["tien"]).First();

                object[] largestValues = largestLine.ItemArray;
                string dvt_inv = largestLine["dvt_inv"].ToString();

                bool same_dvt = true;

                decimal so_luong = 0;
                decimal tien_nt = 0;
                decimal tien = 0;
                decimal thue_nt = 0;
                decimal thue = 0;
                decimal ck_nt = 0;
                decimal ck = 0;
                decimal tt_nt = 0;
                decimal tt = 0;

                // Example: lines of 10 kg worth 50 and 5 kg worth 30 in one group give so_luong
                // 15, tien 80 and gia 5.33, subject to M_ROUND_GIA.
                foreach (DataRow r in g)
                {
                    if (dvt_inv.Equals(r["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase) == false) same_dvt = false;

                    so_luong += Sys.Data.ToDec(r["so_luong"]);
                    tien_nt += Sys.Data.ToDec(r["tien_nt"]);
                    tien += Sys.Data.ToDec(r["tien"]);

                    thue_nt += Sys.Data.ToDec(r["thue_nt"]);
                    thue += Sys.Data.ToDec(r["thue"]);

                    ck_nt += Sys.Data.ToDec(r["ck_nt"]);
                    ck += Sys.Data.ToDec(r["ck"]);

                    tt_nt += Sys.Data.ToDec(r["tt_nt"]);
                    tt += Sys.Data.ToDec(r["tt"]);
                }

                // NewRow plus ItemArray gives a fresh row with the template values, added before
                // its amounts are overwritten.
                var l_row = ds.Tables[1].NewRow();
                l_row.ItemArray = largestValues;
                ds.Tables[1].Rows.Add(l_row);

                if (same_dvt == false) so_luong = 0;

                var m_first = ds.Tables[0].Rows[0];
                var ma_nt = m_first["ma_nt"].ToString().Trim();

                // Unlike Group1, the merged line keeps its invoice link with loai_hd "1".
                l_row["loai_hd"] = "1";

                l_row["so_luong"] = so_luong;
                l_row["tien_nt"] = tien_nt;
                l_row["tien"] = tien;

                if (same_dvt)
                {
                    if (ma_nt == StartupBase.M_MA_NT0)
                    {
                        if (so_luong != decimal.Zero)
                        {
                            l_row["gia_nt"] = l_row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                        }
                    }
                    else
                    {
                        if (so_luong != decimal.Zero)
                        {
                            l_row["gia_nt"] = SysFunc.Round(tien_nt / so_luong, Var.M_ROUND_GIA_NT);
                            l_row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    l_row["so_luong"] = l_row["gia_nt"] = l_row["gia"] = 0;
                    l_row["dvt"] = "";
                }

                l_row["thue_nt"] = thue_nt;
                l_row["thue"] = thue;

                l_row["ck_nt"] = ck_nt;
                l_row["ck"] = ck;

                l_row["tt_nt"] = tt_nt;
                l_row["tt"] = tt;

                l_row["tien_sau_ck_nt"] = l_row["tien_nt"] = tien_nt;
                l_row["tien_sau_ck"] = l_row["tien_tt"] = l_row["tien"] = tien;

                // The tax account is looked up again from the template's tax code, which Gop_thue
                // folding may have changed to "00".
                l_row["tk_thue_i"] = Dmthue.GetTk_thue(l_row["ma_thue_i"].ToString());
            }
        }

        /// <summary>
        /// Post-dialog step for every code except PK1 and PN9. It sets the master offset account
        /// from the customer's record, links single-supplier invoice lines to the master customer
        /// and copies master values into each table 2 row.
        /// </summary>
        private static void UpdatePC1(DataSet ds)
        {
            var dt0 = ds.Tables[0];
            if (dt0.Rows.Count == 0) return;
            var r0 = dt0.Rows[0];

            // The account comes from the first row returned for the master's trimmed ma_kh; with
            // no rows, ma_nx keeps whatever the dialog left.
            var tkdt = Dmkh.GetListBykh(r0["ma_kh"].ToString().Trim());
            if (tkdt.Rows.Count > 0) r0["ma_nx"] = tkdt.Rows[0]["tk"];

            var tdetail = ds.Tables[1];

            // With exactly one supplier tax code among details, every invoice-linked line (loai_hd
            // "1") takes the master customer as its ma_kh_t.
            if(Mst_count == 1)
            {
                foreach (DataRow r in tdetail.Rows)
                {
                    var loai_hd = r["loai_hd"].ToString().Trim();
                    if (loai_hd != "1") continue;
                    r["ma_kh_t"] = r0["ma_kh"];
                }
            }

            if (ds.Tables.Count < 3) return;
            var tfee = ds.Tables[2];

            // Maps each table 2 column to the master column it copies. tk_du takes ma_nx whenever
            // the column exists.
            var feeColumns = new Dictionary<string, string>();
            if (tfee.Columns.Contains("tk_du")) feeColumns.Add("tk_du", "ma_nx");

            // ma_kh is mapped for PN2, PC1 and BN1 only when Mst_count is 1. The two tests cover
            // different codes, so Dictionary.Add never meets a duplicate key.
            if(Mst_count == 1 && Imex.Ma_ct == "PN2")
            {
                if (tfee.Columns.Contains("ma_kh")) feeColumns.Add("ma_kh", "ma_kh");
            }

            if (Imex.Ma_ct == "PC1" || Imex.Ma_ct == "BN1")
            {
                if ( Mst_count == 1 && tfee.Columns.Contains("ma_kh")) feeColumns.Add("ma_kh", "ma_kh");
            }
  
            // Applies to every row in table 2, which at this point holds the tax lines built
            // during calculation.
            foreach (DataRow r in tfee.Rows)
            {
                foreach (var m in feeColumns) r[m.Key] = r0[m.Value];
            }
        }

        /// <summary>
        /// Post-dialog step for PK1 and PN9. Like UpdatePC1 it sets ma_nx and fills table 2, but it
        /// sets no ma_kh_t on details, and the ma_kh mapping depends on Imex.Ma_cts_PKT.
        /// </summary>
        private static void UpdatePK1(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return;
            var t0 = ds.Tables[0];
            if (t0.Rows.Count == 0) return;
            var r0 = t0.Rows[0];

            // Lookup is skipped only when both ma_kh and ma_nx are absent from the master table.
            if (t0.Columns.Contains("ma_kh") == false && t0.Columns.Contains("ma_nx") == false) return;
            var tkdt = Dmkh.GetListBykh(r0["ma_kh"].ToString().Trim());
            if (tkdt.Rows.Count > 0) r0["ma_nx"] = tkdt.Rows[0]["tk"];

            if (ds.Tables.Count < 3) return;
            var tfee = ds.Tables[2];

            var feeColumns = new Dictionary<string, string>();
            if (tfee.Columns.Contains("tk_du")) feeColumns.Add("tk_du", "ma_nx");

            // ma_kh is copied into table 2 only for a single supplier tax code and a current code
            // listed in Imex.Ma_cts_PKT.
            if (Mst_count == 1 && Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct)))
            {
                if (tfee.Columns.Contains("ma_kh")) feeColumns.Add("ma_kh", "ma_kh");
            }

            foreach (DataRow r in tfee.Rows)
            {
                foreach (var m in feeColumns) r[m.Key] = r0[m.Value];
            }
        }

        /// <summary>
        /// Turns the fee rows collected from the invoice files into extra detail lines of the
        /// transaction DataSet. Each line gets the next free stt_rec0, and its amount goes into
        /// every amount column without conversion.
        /// </summary>
        private static void AddFee(DataSet dsinv, DataSet dstrans)
        {
            if (dstrans.Tables.Count < 2) return;
            // With M_THU_HO_NCT "1", the is_tlphi column is removed and recreated as a bool
            // defaulting to false, so earlier values are discarded even when no fees follow.
            var isNCT = Imex.M_THU_HO_NCT == "1";

            if (isNCT)
            {
                if (dstrans.Tables[1].Columns.Contains("is_tlphi")) dstrans.Tables[1].Columns.Remove("is_tlphi");
                var dc = new DataColumn("is_tlphi", typeof(bool));
                dc.DefaultValue = false; dstrans.Tables[1].Columns.Add(dc);
            }

            // No LPhi table means no fee rows; the is_tlphi reset above still takes effect.
            if (dsinv.Tables.Contains("LPhi") == false) return;

            var tLPhi = dsinv.Tables["LPhi"];
            var t1 = dstrans.Tables[0];
            var t2 = dstrans.Tables[1];

            if (t1.Rows.Count == 0) return; // Trả về khi lưới 1 chưa có dòng

            // Both the fee name column TLPhi and the amount column TPhi must exist; otherwise no
            // fee line is added.
            if (tLPhi.Columns.Contains("TLPhi") == false || tLPhi.Columns.Contains("TPhi") == false) return;

            var hasThuHo = false;

            // Collection amounts are set only when both thu_ho columns exist on the detail table.
            if (t2.Columns.Contains("thu_ho") && t2.Columns.Contains("thu_ho_nt"))  hasThuHo = true;

            var master = t1.Rows[0];
            var stt_rec = master["stt_rec"].ToString();

            // The highest stt_rec0 is taken as a string maximum, which matches numeric order only
            // when values have equal width. TryToInt plus one gives the next number; for a maximum
            // of 7 the first fee line uses 8.
            var max_stt_rec0 = t2.Rows.Cast<DataRow>().Select(x => x["stt_rec0"].ToString()).Max();
            int stt_rec0 = Sys.Data.TryToInt(max_stt_rec0) + 1;

            foreach (DataRow r in tLPhi.Rows)
            {
                // Thông tư 134 - thu hộ các khoản phí người mua trong hóa đơn trị giá gia tăng.
                var fee = r["TPhi"];
                // Fees that are null, DBNull or an empty string produce no line; the cast assumes
                // TPhi holds strings.
                if (fee == null || fee == DBNull.Value || ((string)fee) == string.Empty) continue;

                var m = t2.NewRow();
                m["stt_rec"] = stt_rec;
                m["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, stt_rec0++);

                m["ma_ct"] = Imex.Ma_ct;

                // Fee lines get loai_hd "0", so they carry no invoice reference and do not take
                // ma_kh_t in UpdatePC1.
                m["loai_hd"] = "0";

                m["dien_giaii"] = m["ten_vt_inv"] = r["TLPhi"];

                // The fee text is parsed by Mapping.ToDec and used unchanged for both currencies.
                // Quantity is 1 and unit price equals the amount, so a fee of 15,000 gives
                // so_luong 1, gia 15,000 and tt 15,000.
                m["tien_nt"] = m["tien"] = m["tt_nt"] = m["tt"] = Mapping.ToDec(fee.ToString());
                m["tien_sau_ck_nt"] = m["tien_sau_ck"] = m["tien"];
                m["gia"] = m["gia_nt"] = m["tien"];
                m["so_luong"] = 1;

                if (hasThuHo)
                {
                    // The collection columns repeat the fee amount in both currencies.
                    m["thu_ho"] = m["thu_ho_nt"] = m["tien_nt"];
                }

                if(isNCT)
                {
                    // Marks the line as a fee row in the column recreated at the start of this
                    // method.
                    m["is_tlphi"] = true;
                }

                // Rows are appended after grouping and after the tax lines were built, so fees
                // appear in neither.
                t2.Rows.Add(m);
            }
        }

        #endregion import tu mau tu dong

    }

}
