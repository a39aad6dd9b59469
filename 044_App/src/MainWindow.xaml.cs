/*
 * Launches external programs listed in the database for a line code, and fills the footer labels
 * with host, database, version and date text. LoadConnectionDetails builds that label text from
 * the default connection string, the configuration, user and version tables, and
 * application-domain data. ApplyLabelSettings only swaps the prefix in front of text that is
 * already there, so it relies on LoadConnectionDetails having run first. Both methods clamp the
 * window width to the primary screen and call CommandBox.RaiseInvalidated. WireMenuEvents hooks
 * the graphic menu's hot-spot clicks and sets up the context menu, and CheckInItem hit-tests a
 * menu tree.
 */
using ZalveMex;
using Infragistics.Windows.DataPresenter;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        #region LaunchPageProcess
        private void LaunchPageProcess()
        {
            string[] s;

            s = Convert.ToString(AppDomain.CurrentDomain.GetData(StringTable.GetString(278))).Split(';');
            // An unset value reads as "". Split always yields at least one element, so reading s[0]
            // is fine; without a second element there is no line code and nothing is launched.
            if (s[0] != StringTable.GetString(5005) || s.Length < 2)
            {
                return;
            }

            // The window is parked far above the screen while the programs are started, and the
            // saved Top is put back once the config has been reloaded.
            double dTop = this.Top;

            this.Top = -this.Height - 1000;

            SqlCommand SqlComm = new SqlCommand(DB_PROCEDURE.S322.S322_SEL4.NAME);

            // The second ';'-separated part of the application-domain value is the line code
            // passed to the procedure.
            SqlComm.Parameters.Add(DB_PROCEDURE.S322.S322_SEL4.pLINE_CD, SqlDbType.Char).Value = s[1];

            foreach (DataRow row in DB.ProcedureToDatasetSync(SqlComm).Tables[0].Rows)
            {
                DalnoLio.StartupBase.SysObj.WriteLine(StringTable.GetString(2302), row[DB_PROCEDURE.S322.S322_SEL4.BASE_PATH].ToString());
                // Existence is checked under SysObj.M_StartUp_Path, while the process below is
                // started from App2.StartupPath; both are combined with the same BASE_PATH.
                if (File.Exists(DalnoLio.StartupBase.SysObj.M_StartUp_Path + row[DB_PROCEDURE.S322.S322_SEL4.BASE_PATH].ToString()))
                {
                    Process SmStartup = new Process();
                    SmStartup.StartInfo.FileName = string.Concat(new object[]
                    {
                    App2.StartupPath,
                    row[DB_PROCEDURE.S322.S322_SEL4.BASE_PATH].ToString()
                    });
                    SmStartup.StartInfo.Arguments = StringTable.GetString(1625) + row[StringTable.GetString(2024)];
                    SmStartup.Start();
                    // Close frees this Process object's handle; it does not stop the program that
                    // was started.
                    SmStartup.Close();
                }
                else
                {
                    // A missing file only shows a warning for that row, and the loop goes on to
                    // the next row.
                    MessageBox.Show(string.Format(StringTable.GetString(8381), Environment.NewLine, row[StringTable.GetString(2024)], row[DB_PROCEDURE.S322.S322_SEL4.BASE_PATH]), "경고", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }

            // Runs after all rows have been handled, with no parameters; only then is the config
            // saved and reloaded.
            SqlComm = new SqlCommand(DB_PROCEDURE.S322.S322_SEL5.NAME);

            DB.ExecuteNonQuery(SqlComm, true);

            DalnoLio.StartupBase.SysObj.SaveConfig();
            DalnoLio.StartupBase.SysObj.InitConfig();

            this.Top = dTop;
        }
        #endregion

        #region Version 표시
        private void WireMenuEvents()
        {
            GraphicMenu.MapImage = GraphicMenu;
            GraphicMenu.Focusable = false;
            GraphicMenu.IsHitTestVisible = true;
            GraphicMenu.IsEnabled = true;
            GraphicMenu.HotSpotClicked += IMGraphicMenu_HotSpotClicked;

            RefreshMenuOverlay();
        }

        /// <summary>
        /// The first call creates the context menu and sets its border colour; later calls only
        /// refresh its items.
        /// </summary>
        public void RefreshMenuOverlay()
        {
            if (currentSource is null)
            {
                currentSource = new SysContextMenu(this);
                currentSource.BorderBrush = new SolidColorBrush(Color.FromRgb(32, 105, 144));
            }
            else
            {
                currentSource.Items.Refresh();
            }
        }

        private void ApplyLabelSettings()
        {
            string[] s;

            s = HostLabel.Text.Split(':');
            if (s.Length > 1)
                HostLabel.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 IP : " : "IP 주소 :") + s[1].Trim();
            s = DbLabel.Text.Split(':');
            if (s.Length > 1)
                DbLabel.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 DB : " : "DB 서버 :") + s[1].Trim();
            s = UserLabel.Text.Split(' ');
            // Drops only the first space-delimited word and keeps the rest whole, so spaces later
            // in the text survive.
            if (s.Length > 1)
                UserLabel.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 버전 : " : "버전 : ") + UserLabel.Text.Substring(s[0].Length).Trim();
            s = FooterText.Text.Split(':');
            if (s.Length > 1)
                FooterText.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 날짜 : " : "버전 날짜 :") + s[1].Trim();
            s = CopyrightText.Text.Split(':');
            if (s.Length > 1)
                CopyrightText.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "DB 계정 :" : "DB 아이디 :") + s[1].Trim();

            if (SystemParameters.PrimaryScreenWidth < this.Width)
                this.Width = SystemParameters.PrimaryScreenWidth;

            CommandBox.RaiseInvalidated();
        }

        private void LoadConnectionDetails()
        {
            int r;
            DataTable table;
            string version;
            string[] parts;
            string footer, date, suffix;

            // Each ';' part is matched on its trimmed, upper-cased key; keys other than these two
            // are ignored.
            foreach (string data in DalnoLio.StartupBase.SysObj.DEFAULT_CONNECTION_STRING.Split(';'))
            {
                switch (data.Split('=')[0].Trim().ToUpper())
                {
                    case "DATA SOURCE":
                        {
                            string source;
                            string addr;
                            string[] ip;

                            source = data.Split('=')[1].Trim();
                            ip = source.Split(',')[0].Split('\\');
                            addr = ip[ip.Length - 1];

                            HostLabel.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 IP : " : "IP 주소 :") + addr;
                            HostLabel.ToolTip = source;
                        }
                        break;
                    case "INITIAL CATALOG":
                        DbLabel.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 DB : " : "DB 서버 :") + data.Split('=')[1].Trim();
                        DbLabel.ToolTip = DbLabel.Text;
                        break;
                }
            }
            // r stays 3 when ConfigInfo is null. If the value in row 7 does not parse, TryParse
            // sets r to 0.
            r = 3;
            table = DalnoLio.StartupBase.SysObj.ConfigInfo;
            if (table != null)
                int.TryParse(table.Rows[7][StringTable.GetString(1348)].ToString(), out r);

            UserLabel.Text = string.Format(DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? StringTable.GetString(8802) : StringTable.GetString(8771), r, DalnoLio.StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(8831)].ToString().Trim());

            version = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "서버 날짜 : " : "버전 날짜 :") + App2.VersionTable.Rows[0][StringTable.GetString(5038)].ToString().Trim();
            // For a version value "A.B.C", parts is [A, B, C]. The footer becomes A and C joined
            // by the separator string, and date becomes B.
            parts = version.Split('.');
            footer = string.Join(StringTable.GetString(2302), parts.Where((part, index) => index != 1).ToArray());

            date = "";
            if (parts.Length > 1) date = parts[1];

            suffix = Convert.ToString(AppDomain.CurrentDomain.GetData(StringTable.GetString(297))).Trim();
            // A non-empty application-domain suffix is appended to the date between two fixed
            // strings.
            if (suffix != "") date = string.Concat(date, StringTable.GetString(8850), suffix, StringTable.GetString(8855));

            FooterText.Text = footer;
            CopyrightText.Text = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? "DB 계정 :" : "DB 아이디 :") + date;

            if (SystemParameters.PrimaryScreenWidth < this.Width)
                this.Width = SystemParameters.PrimaryScreenWidth;

            CommandBox.RaiseInvalidated();
        }
        #endregion

        /// <summary>
        /// Returns true when the mouse lies inside the item; the left and top edges are excluded
        /// and the right and bottom edges are included.
        /// </summary>
        private bool CheckInItem(MenuItem it, MouseEventArgs e)
        {
            bool r = false;
            Point p = e.GetPosition(it);

            if (p.X > 0 && p.Y > 0 && p.X <= it.ActualWidth && p.Y <= it.ActualHeight)
                r = true;
            else
            {
                // Only searched when the item itself was missed. Each child is cast to MenuItem,
                // so every entry in Items must be one, and a hit in any descendant makes the
                // result true.
                foreach (MenuItem i in it.Items)
                    r |= CheckInItem(i, e);
            }

            return r;
        }
    }
}
