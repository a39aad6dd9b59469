using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;

namespace GarriLio.SM.FormBrowseDynamic
{
    /// <summary>
    /// Saves the chosen columns of a dynamic report as a template of dynamicreport (the rows that
    /// FormManageTemplateColumns lists): order, name, currency kind (0 VND, 1 foreign) and code.
    /// A template with the same code, procedure and language is updated in place, so its id and
    /// [default] (and the users' picks of it in dmbcuser) stay.
    /// </summary>
    public class FrmSaveListColumns : Form
    {
        public string v_browse;
        public string select_cols;
        public string join_clauses;
        public bool isSave;
        public NumericTextBox txtstt = new NumericTextBox();
        public TextBox txtName = new TextBox();
        public ComboBox cboxLoai = new ComboBox();
        public TextBox txtMa_mau = new TextBox();

        public FrmSaveListColumns()
        {
            bool vie = StartupBase.M_LAN == "V";
            Title = vie ? "Lưu mẫu" : "Save template";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            cboxLoai.Items.Add("VND");
            cboxLoai.Items.Add(vie ? "Ngoại tệ" : "FC");
            cboxLoai.SelectedIndex = 0;
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(4) };
            var cancel = new Button { Content = vie ? "Hủy" : "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(4) };
            ok.Click += (s, e) => Save();
            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(new Label { Content = vie ? "Stt" : "No." });
            panel.Children.Add(txtstt);
            panel.Children.Add(new Label { Content = vie ? "Mã mẫu" : "Template code" });
            panel.Children.Add(txtMa_mau);
            panel.Children.Add(new Label { Content = vie ? "Tên mẫu" : "Template name" });
            panel.Children.Add(txtName);
            panel.Children.Add(new Label { Content = vie ? "Loại" : "Kind" });
            panel.Children.Add(cboxLoai);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;
        }

        void Save()
        {
            if (txtMa_mau.Text.Trim() == "")
            {
                txtMa_mau.Focus();
                return;
            }
            var cmd = new SqlCommand("UPDATE dynamicreport SET stt = @stt, ten_dstruong = @ten_dstruong, mau = @mau, browse = @browse, " +
                "select_cols = @select_cols, join_clauses = @join_clauses, nhom_mau = @nhom_mau " +
                "WHERE [procedure] = @procedure AND ma_mau = @ma_mau AND LAN = @lan; IF @@ROWCOUNT = 0 " +
                "INSERT INTO dynamicreport([procedure], stt, ma_mau, ten_dstruong, mau, browse, select_cols, join_clauses, nhom_mau, LAN) " +
                "VALUES(@procedure, @stt, @ma_mau, @ten_dstruong, @mau, @browse, @select_cols, @join_clauses, @nhom_mau, @lan)");
            cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure ?? "";
            cmd.Parameters.Add("@stt", SqlDbType.Int).Value = Convert.ToInt32(txtstt.Value ?? 0);
            cmd.Parameters.Add("@ma_mau", SqlDbType.NVarChar).Value = txtMa_mau.Text.Trim();
            cmd.Parameters.Add("@ten_dstruong", SqlDbType.NVarChar).Value = txtName.Text.Trim();
            cmd.Parameters.Add("@mau", SqlDbType.Int).Value = Math.Max(0, cboxLoai.SelectedIndex);
            cmd.Parameters.Add("@browse", SqlDbType.NVarChar).Value = v_browse ?? "";
            cmd.Parameters.Add("@select_cols", SqlDbType.NVarChar).Value = select_cols ?? "";
            cmd.Parameters.Add("@join_clauses", SqlDbType.NVarChar).Value = join_clauses ?? "";
            cmd.Parameters.Add("@nhom_mau", SqlDbType.NVarChar).Value = FormBrowseDynamic.nhom_mau ?? "";
            cmd.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN ?? "";
            Sql.ExcuteNonQuery(cmd);
            isSave = true;
            Close();
        }
    }
}
