using System.Data;
using System.Data.SqlClient;
using System.Windows;
using DalnoLio;
using Infragistics.Windows.DataPresenter;
using Microsoft.Win32;

namespace SmOptions
{
    /// <summary>
    /// The options list (table options, one row a name and its value). The value of the active
    /// option is edited in txtValue; the buttons save it, put back the option's default value,
    /// export the list to Excel or close the window.
    /// </summary>
    public partial class FrmOptions : Form
    {
        public FrmOptions()
        {
            InitializeComponent();
            Title = StartupBase.GetMenuName(StartupBase.Menu_Id);
            grpButtons.OnEdit += (s, e) => Save(false);
            grpButtons.OnDefault += (s, e) => Save(true);
            grpButtons.OnExport += grpButtons_OnExport;
            grpButtons.OnExit += (s, e) => Close();
            grdOptions.RecordActivated += (s, e) => txtValue.Text = ActiveRow == null ? "" : ActiveRow["value"].ToString();
        }

        void Form_Loaded(object sender, RoutedEventArgs e)
        {
            grdOptions.DataSource = Sql.ExcuteReader(new SqlCommand("SELECT * FROM options ORDER BY name")).Tables[0].DefaultView;
        }

        DataRow ActiveRow
        {
            get
            {
                DataRecord record = grdOptions.ActiveRecord as DataRecord;
                return record == null ? null : ((DataRowView)record.DataItem).Row;
            }
        }

        /// <summary>Writes the typed value, or the default one, to the table and to the session's options.</summary>
        void Save(bool toDefault)
        {
            DataRow row = ActiveRow;
            if (row == null) return;
            string value = toDefault ? row["default_value"].ToString() : txtValue.Text;
            SqlCommand cmd = new SqlCommand("UPDATE options SET value = @value WHERE name = @name");
            cmd.Parameters.AddWithValue("@value", value);
            cmd.Parameters.AddWithValue("@name", row["name"]);
            Sql.ExcuteNonQuery(cmd);
            row["value"] = value;
            txtValue.Text = value;
            StartupBase.SysObj.SetOption(row["name"].ToString().Trim(), value);
        }

        void grpButtons_OnExport(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx|Excel 97-2003 (*.xls)|*.xls" };
            if (dialog.ShowDialog() == true) new GarriLio.GridViewExporter().Export(grdOptions, dialog.FileName, true);
        }
    }
}
