/*
 * Lists invdatalogs rows in lstDanhsach and shows the selected row's inv_data as text in txtlog.
 * Update copies xml_inv from ph81 and ph21 into invdatalogs, storing each value as a BinaryWriter
 * length-prefixed string. Selection reads it back with BinaryReader.ReadString, so both sides must
 * keep that format. Every query goes through App.SysObj, which OnStartup must have set before the
 * window loads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace RalmeNix
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Holds the last Refresh result, whose first table backs the list; Update declares its own
        /// local and leaves this field alone.
        /// </summary>
        DataSet ds = null;

        public Window1()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Refresh ignores both arguments, so nulls are enough to fill the list on load.
            btnRefresh_Click(null, null);
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            string[] invoiceTables = { "ph81", "ph21" };
            // {0} takes a table name from invoiceTables, not user input. Rows already in invdatalogs are
            // skipped, so running Update twice inserts nothing new.
            string selectSql = @"SELECT stt_rec, ma_ct, ma_qs, ngay_ct, so_ct, xml_inv
	                        FROM {0} a
	                        WHERE ISNULL(xml_inv, '') != ''
		                        AND NOT EXISTS(SELECT 1 FROM invdatalogs b WHERE a.stt_rec = b.stt_rec)";
            string insertSql = @"INSERT INTO invdatalogs(stt_rec, ma_ct, ma_qs, ngay_ct, so_ct, inv_data) 
                                    VALUES(@Stt_rec, @Ma_ct, @Ma_qs, @Ngay_ct, @So_ct, @Inv_data);";

            SqlCommand sqlCmdSelect = new SqlCommand("");
            SqlCommand sqlCmdInsert = new SqlCommand(insertSql);
            System.Data.DataSet ds = new System.Data.DataSet();
            // One stream and writer serve every row, so the stream is reset before each write.
            MemoryStream memstr = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memstr);
            foreach (string table in invoiceTables)
            {
                // An exception skips the rest of that table's rows, but the loop still moves on to
                // the next table.
                try
                {
					sqlCmdSelect.CommandText = string.Format(selectSql, table);
					ds = App.SysObj.ExcuteReader(sqlCmdSelect);
                    foreach (DataRow r in ds.Tables[0].Rows)
                    {
						// Without this reset, the second row's bytes would also carry the first
						// row's string.
						memstr.SetLength(0);
						memstr.Position = 0;
						// A 5-character ASCII string is written as 6 bytes: a one-byte length,
						// then UTF-8 data.
						writer.Write(r["xml_inv"].ToString());						
						
						// The insert command is reused for each row, so names added for the
						// previous row are cleared first.
						sqlCmdInsert.Parameters.Clear();
						sqlCmdInsert.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = r["stt_rec"];
						sqlCmdInsert.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = r["ma_ct"];
						sqlCmdInsert.Parameters.Add("@Ma_qs", SqlDbType.VarChar).Value = r["ma_qs"];
						sqlCmdInsert.Parameters.Add("@Ngay_ct", SqlDbType.SmallDateTime).Value = r["ngay_ct"];
						sqlCmdInsert.Parameters.Add("@So_ct", SqlDbType.VarChar).Value = r["so_ct"];
						sqlCmdInsert.Parameters.Add("@Inv_data", SqlDbType.Image).Value = memstr.ToArray();
						App.SysObj.ExcuteNonQuery(sqlCmdInsert);
					}
                }
                catch (Exception) { }
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
			SqlCommand sqlCmd = new SqlCommand("SELECT stt_rec, ma_ct, ma_qs, ngay_ct, so_ct, inv_data FROM invdatalogs ORDER BY ma_qs, ngay_ct DESC, so_ct");
            ds = App.SysObj.ExcuteReader(sqlCmd);
            lstDanhsach.ItemsSource = ds.Tables[0].DefaultView;
        }

        private void lstDanhsach_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstDanhsach.SelectedItem == null)
            {
                txtlog.Text = "";
            }
            else
            {
                DataRowView r = lstDanhsach.SelectedItem as DataRowView;
                try
                {
                    MemoryStream memstr = new MemoryStream();
                    BinaryReader reader = new BinaryReader(memstr);
                    byte[] data = (byte[])r["inv_data"];
                    memstr.Write(data, 0, data.Length);
                    // Rewinding after the write lets ReadString start at the length prefix.
                    memstr.Position = 0;
                    txtlog.Text = reader.ReadString();
                }
                catch (Exception) { }
            }
        }
    }
}
