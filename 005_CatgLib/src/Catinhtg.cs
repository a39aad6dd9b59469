/*
 * Recalculates foreign-currency exchange rates on a voucher header and its detail rows, then
 * refreshes the local-currency amounts on those rows. Catinhtg.Tinh is the entry point and creates
 * a new Tggs for each call. Tggs keeps the header (Ph) and the rows (Ct) for that run and calls
 * TinhPh and then TinhCt. Both of those get rates from GetTggs, which runs the stored procedure
 * "Catinhtg" through one command object that is built once and reused. TinhCt also reads each line
 * account's debit or credit difference type from dmtk.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Infragistics.Windows.DataPresenter;
using GarriLio;
using DalnoLio;
using ArapLib;
namespace CatgLib
{
    public static class Catinhtg
    {
        /// <summary>
        /// Does nothing when Sua_tggs is 1. Because a new Tggs is created on every call, its cached
        /// command never keeps header parameters from an earlier document.
        /// </summary>
        public static void Tinh(RecordCollectionBase ctRows, IPhValue phInfo)
        {
            if (phInfo.Sua_tggs == 1) return;
            new Tggs().Tinh(ctRows, phInfo);
        }
    }
    internal class Tggs
    {
        SqlCommand CmdTggs { get; set; }
        IPhValue Ph { get; set; }
        RecordCollectionBase _ctRows;
        /// <summary>
        /// Keeps the rows and header for Exec, and does nothing if either is null or if Ma_nt
        /// equals M_Ma_nt0.
        /// </summary>
        internal void Tinh(RecordCollectionBase ctRows, IPhValue phInfo)
        {
           if (ctRows == null || phInfo == null) return;
           Ct = ctRows;
           Ph = phInfo;
           if (Ph.Ma_nt == phInfo.M_Ma_nt0) return;
           Exec();
        }
        RecordCollectionBase Ct
        {
            get
            {
                return _ctRows;
            }
            set 
            {
                _ctRows = value;
            }
        }

        void Exec()
        {
            if (Ph.Ma_nt == Ph.M_Ma_nt0) return;
            TinhPh();
            TinhCt();
        }
        /// <summary>
        /// Recalculates the header rate from the header account Tk on the CO side. PT1 and BC1
        /// headers are skipped here, but TinhCt still processes their lines.
        /// </summary>
        void TinhPh()
        {
            
            if (Ph.Ma_ct == "PT1" || Ph.Ma_ct == "BC1") return;
            decimal  oriTggs;
            if (Ph.Ma_gd == "8" || Ph.Ma_gd == "9")
            {
                // When Ma_gd is 8 or 9 and the header's loai_cl_co is "5", the stored Ty_gia_ht
                // pair is copied back and no query is run.
                object objCl = Ph.GetPhValue("loai_cl_co");
                if (objCl != null && objCl.ToString().Trim() == "5")
                {
                    Ph.Ty_giaf = Ph.Ty_gia_htf;
                    Ph.Ty_gia = Ph.Ty_gia_ht;
                    Ph.UpdateChanged();
                    return;
                }
            }

            oriTggs = GetTggs(Ph.Tk, Ph.Ty_gia, "CO");
            // If the rate is unchanged, UpdateChanged is not called.
            if (Ph.Ty_gia == oriTggs) return;
            
            // Ty_giaf gets the rate unchanged when mLoai_tg is 1, and otherwise its reciprocal
            // rounded to M_ROUND_TY_GIA; for example 25000 gives 1/25000 = 0.00004 before
            // rounding. A rate of 0 stays 0 so there is no division by zero.
            Ph.Ty_giaf = Ph.mLoai_tg == 1 ? oriTggs : oriTggs == 0 ? 0 : SysFunc.Round(1 / oriTggs, Ph.M_ROUND_TY_GIA);
            Ph.Ty_gia = oriTggs;
            Ph.UpdateChanged();
        }
        void TinhCt()
        {
            // Only Ma_gd "2" gets past these checks.
            if (Ph.Ma_gd == "1") return;
            if (Ph.Ma_gd != "2") return; // xu ly chenh lech cho CT thu

            decimal storedRate, lineRate, displayRate;           
            string lineAccount;
            int loai_cl = -1;
            FieldCollection fCol = Ct.FieldLayout.Fields;
            foreach (DataRecord row in Ct)
            {
                lineAccount = row.Cells["tk_i"].Value.ToString().Trim();
                // An empty tk_i ends the whole loop, so the rows after it keep their current
                // values.
                if (lineAccount == "") return;

                // Read from the bound DataRowView rather than a cell, so it works even when
                // ty_gia_ht2 is not a grid field. GetTggs returns this value when it falls back.
                storedRate = Sys.Data.ToDec((row.Cells.Record.DataItem as DataRowView)["ty_gia_ht2"]);
                // PT1 and BC1 lines use the credit side and all other lines use the debit side,
                // both for the rate lookup and for the difference-type check.
                if (Ph.Ma_ct == "PT1" || Ph.Ma_ct == "BC1")
                {
                    lineRate = GetTggs(lineAccount, storedRate, "CO");
                    loai_cl = GetLoaicl_no_co(lineAccount, "CO");
                }
                else {
                    lineRate = GetTggs(lineAccount, storedRate, "NO");
                    loai_cl = GetLoaicl_no_co(lineAccount, "NO");
                }
                // Rows whose type is 2 are skipped; -1 (account not found) is still processed.
                if (loai_cl == 2) continue;
                DataRowView drv = row.DataItem as DataRowView;
                displayRate = Ph.mLoai_tg == 1 ? lineRate : lineRate == 0 ? 0 : SysFunc.Round(1 / lineRate, Ph.M_ROUND_TY_GIA);
                // Writes through the cell when the layout has the field, so the grid sees the
                // change; otherwise writes straight into the bound row.
                if (row.FieldLayout.Fields.Any(x => x.Name == "ty_giahtf2"))
                    row.Cells["ty_giahtf2"].Value = displayRate;
                else
                    drv["ty_giahtf2"] = displayRate;
                if (row.FieldLayout.Fields.Any(x => x.Name == "ty_gia_ht2"))
                    row.Cells["ty_gia_ht2"].Value = lineRate;
                else
                    drv["ty_gia_ht2"] = lineRate;
                // Unless Sua_tien is 1, tien = tien_nt × lineRate rounded to M_Round; for example
                // 100 × 23500 = 2,350,000.
                if (Ph.Sua_tien != 1)
                {
                    decimal tien_nt = Sys.Data.ToDec(row.Cells["tien_nt"].Value);                     

                    row.Cells["tien"].Value = SysFunc.Round(tien_nt * lineRate, Ph.M_Round);
                }
            }
        }
        /// <summary>
        /// Returns the first table's ty_gia, or the ty_gia passed in as a fallback. It falls back
        /// when nothing comes back. When there are several tables and the last one has rows, its
        /// first row decides the result: an M_Ma_nt0 currency, or a side type of 0, 2 or anything
        /// other than 1, 4 or 5, gives the fallback; 5 gives the header Ty_gia; 1 and 4 use the
        /// queried rate. With only one table, the queried rate is used directly.
        /// </summary>
        decimal GetTggs(string tk, decimal ty_gia, string loai_cl)
        {

            DataSet ds = Sql.ExcuteReader(GetCommandTggs(tk), true);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return ty_gia;

            if (ds != null && ds.Tables.Count > 1 && ds.Tables[ds.Tables.Count - 1].Rows.Count > 0)
            {
                int iOriLoaiCl_no = ToInt(ds.Tables[ds.Tables.Count - 1].Rows[0]["loai_cl_no"]);
                int iOriLoaiCl_co = ToInt(ds.Tables[ds.Tables.Count - 1].Rows[0]["loai_cl_co"]);
                if (ds.Tables[ds.Tables.Count - 1].Rows[0]["ma_nt"].ToString() == Ph.M_Ma_nt0)
                    return ty_gia;

                int loai_cl_thaoTac = loai_cl == "NO" ? iOriLoaiCl_no : iOriLoaiCl_co;

                switch (loai_cl_thaoTac)
                {

                    case 0: //Không chenhlech
                        return ty_gia;
                    case 5://Dung ty gia hach toan
                        return Ph.Ty_gia;
                    case 2:  //KHông đánh giá chênh lệch
                        return ty_gia;
                    default:
                        if (loai_cl_thaoTac != 1 && loai_cl_thaoTac != 4)
                            return ty_gia;//KHÔNG PHẢI 1, 4
                        break;
                }
            }

            return Sys.Data.ToDec(ds.Tables[0].Rows[0]["ty_gia"]);
        }
        SqlCommand GetCommandTggs(string tk)
        {
            if (CmdTggs != null)
            {
                CmdTggs.Parameters["@Tk"].Value = tk;
                return CmdTggs;
            }
            CmdTggs = new SqlCommand("Catinhtg");
            CmdTggs.CommandType = CommandType.StoredProcedure;

            CmdTggs.Parameters.Add("@Ngay_ct", SqlDbType.SmallDateTime).Value = Ph.Ngay_ct;
            CmdTggs.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk;
            CmdTggs.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = Ph.Ma_kh;
            CmdTggs.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = Ph.Ma_dvcs;
            CmdTggs.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Ph.Stt_rec;
            CmdTggs.Parameters.Add("@Get_cl", SqlDbType.Int).Value = 1;
            return CmdTggs;
        }

        /// <summary>
        /// Null, DBNull and text that does not parse as an integer all give 0.
        /// </summary>
        public static int ToInt(Object value)
        {
            if (value == null || value is DBNull)
                return 0;
            int i = 0;
            Int32.TryParse(value.ToString(), out i);
            return i;
        }

        /// <summary>
        ///     <para> thực hiện tìm kiếm loại chênh lệch nợ/có. Nếu không tìm thấy trả về giá trị -1</para>
        /// </summary>
        public int GetLoaicl_no_co(string tk, string sloai_cl)
        {
            // Stays -1 when the account has no matching row or its value is null.
            int return_value = -1;
            SqlCommand command = new SqlCommand();
            command.CommandType = System.Data.CommandType.Text;
            if (sloai_cl.Equals("NO"))
                command.CommandText = "Select loai_cl_no From dmtk Where tk like @tk";
            else
                command.CommandText = "Select loai_cl_co From dmtk Where tk like @tk";
            command.Parameters.Add("@tk", SqlDbType.VarChar).Value = tk.Trim();
            object value = Sql.ExcuteScalar(command);
            if (value == null || value is DBNull)
                return return_value;

            // Unlike ToInt, non-numeric text throws here.
            return_value = Convert.ToInt32(value.ToString());
            return return_value;
        }
        string[] gsList = new string[] { "1", "2", "4","5", "6", "7", "8", "9" };
    }
}
