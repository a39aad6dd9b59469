using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using Infragistics.Windows.DataPresenter;
using DalnoLio;

namespace Arttpb
{
    /// <summary>
    /// Removes the allocation of one invoice (recCt) from one receipt voucher (recPh), on the
    /// server through procedure 3 and then in both grids.
    /// </summary>
    class DataF8
    {
        private DataF8()
        {
        }

        public static void Delete(DataRecord recPh, DataRecord recCt)
        {
            DataF8 data = new DataF8();
            data.Ph = recPh;
            data.Ct = recCt;
            data.Delete();
        }

        private DataRecord Ph { get; set; }
        private DataRecord Ct { get; set; }
        string Stt_rec { get; set; }
        string Stt_rec_tt { get; set; }
        decimal Tien_con_pt { get; set; }
        decimal Tien_con_pt0 { get; set; }
        decimal Tien_dt { get; set; }
        string Ma_ct { get; set; }
        string Ma_nt { get; set; }
        string Ma_kh { get; set; }
        string Tk { get; set; }

        private void Delete()
        {
            if (Ph == null || Ct == null)
                return;

            Load();

            // The server returns how many rows it removed; zero leaves the grid as it is.
            if (DeleteOnServer() == 0)
            {
                ExMessageBox.Show(-2675, "Chưa phân bổ hoặc phân bổ đã bị xóa!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            DeleteView();
        }

        private void Load()
        {
            Stt_rec = Ph.Cells["stt_rec"].Value.ToString();
            Stt_rec_tt = Ct.Cells["stt_rec"].Value.ToString();
            Ma_ct = Ph.Cells["ma_ct"].Value.ToString();
            Ma_nt = Ct.Cells["ma_nt"].Value.ToString();
            Ma_kh = Ph.Cells["ma_kh"].Value.ToString();
            Tk = Ph.Cells["tk_i"].Value.ToString();
            Tien_con_pt0 = PhanBo.ToDec(Ct.Cells["tien_con_pt0"].Value);
            Tien_con_pt = PhanBo.ToDec(Ct.Cells["tien_con_pt"].Value);
            Tien_dt = PhanBo.ToDec(Ct.Cells["tien_dt"].Value);
        }

        private int DeleteOnServer()
        {
            SqlCommand CmdQuery = new SqlCommand(StartUp.Procedure[3]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec;
            CmdQuery.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = Stt_rec_tt;
            CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
            CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = Tk;
            CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = Ma_kh;
            object obj = Sql.ExcuteScalar(CmdQuery);
            if (obj == null || obj is DBNull) return 0;
            return (int)obj;
        }

        private void DeleteView()
        {
            DataRowView drvPh = Ph.DataItem as DataRowView;
            DataRowView drv = Ct.DataItem as DataRowView;

            drv["tien_con_pt"] = Tien_con_pt0;
            drv["tien_dt"] = 0;
            drv["tag"] = "";
            // Only this invoice's amount is taken off the voucher's allocated total.
            drvPh["da_pb"] = PhanBo.ToDec(drvPh["da_pb"]) - Tien_dt;
            drvPh["tien_chua_pb"] = PhanBo.ToDec(drvPh["t_tien_nt"]) - PhanBo.ToDec(drvPh["da_pb"]);
            drv["date_pb"] = DBNull.Value;
            drv["time_pb"] = DBNull.Value;
            drv["user_id_pb"] = DBNull.Value;
            drv["user_name_pb"] = DBNull.Value;
        }
    }
}
