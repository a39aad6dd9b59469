using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using DalnoLio;
using System.IO.Compression;
using ZalveMex;
using System.Drawing;

namespace App
{
    public partial class LicenseActivationWindow : DalnoLio.Form
    {
        internal static string CipherKey = "";
        internal static int CipherFlags = 0;
        internal static int LogType = 2;

        internal LicenseActivationWindow()
        {
            InitializeComponent();

            this.DeviceNameTextBox.Text = "";
        }

        #region Basic
        internal static string GetLogSource()
        {
            return StringTable.GetString(11508);
        }
        #endregion

        private void FDetail_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850) ? StringTable.GetString(11606) : StringTable.GetString(11551))
                + App2.VersionTable.Rows[0][StringTable.GetString(6951)].ToString();

            this.FilePathTextBox.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringTable.GetString(11665));
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(this.FilePathTextBox.Text.Trim()))
            {
                MessageBoxResult err = ExMessageBox.Show(312, StringTable.GetString(11682), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!DeviceNameTextBox.IsEnabled)
                return;

            string vRet = "";
            byte[] arrlogo = System.IO.File.ReadAllBytes(this.FilePathTextBox.Text);
            arrlogo = DecompressBytes(arrlogo);

            if(arrlogo == null)
            {
                MessageBoxResult err = ExMessageBox.Show(210, StringTable.GetString(11735), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            String vMD5 = TextCodec.ComputeMd5Hex(arrlogo);

            SqlCommand myComm;
            DateTime start;
            double start_tick;
            string vUpTime;
            DataTable vTable;
            long vDays;
            string vDaysStr, vSql;

            #region 写入校验文件
            try
            {
                File.WriteAllText(System.IO.Path.Combine(Directory.GetCurrentDirectory(), StringTable.GetString(1754)), vMD5);
            }
            catch (Exception ) { }
            #endregion

            string vMe = "";
            try
            {
                DataTable vTable2 = ParseRegInfo(arrlogo);
                int vRetValue = ValidateRegistrationTable(vTable2);

                if (ShowValidationError(vRetValue)) return;

                vMe = vTable2.Rows[12][StringTable.GetString(1348)].ToString().Trim();
                string vState = vTable2.Rows[13][StringTable.GetString(1348)].ToString().Trim();

                if (vState.Contains(StringTable.GetString(11802)))
                    vMe = "";
                App2.IsRegistered = vState.Contains(StringTable.GetString(11817));

                vRet = Reporting.RemoteApi.GetSetting(vMD5);
            }
            catch (Exception)
            {
                ExMessageBox.Show(30, StringTable.GetString(11875), MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
                return;
            }

            string[] arrWzkpr = vRet.Split(new char[] { '|' });
            if (arrWzkpr[0] != vMD5 || arrWzkpr.Length < 3)
            {
                MessageBoxResult err1 = ExMessageBox.Show(30, StringTable.GetString(11875), "", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
                return;
            }

            int vTotal = 0, vUsed = 0;
            Int32.TryParse(arrWzkpr[1], out vTotal);
            Int32.TryParse(arrWzkpr[2], out vUsed);

            if (vUsed > vTotal)
            {
                MessageBoxResult err1 = ExMessageBox.Show(40, StringTable.GetString(11968), "", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
                return;
            }

            myComm = new SqlCommand();
            myComm.CommandText = StringTable.GetString(12112);
            vTable = SqlHelper.ExecuteDataset(myComm).Tables[0];
            start = (DateTime)vTable.Rows[0][StringTable.GetString(4614)];
            start_tick = start.Day * 365 + start.Month * 59 + start.Year + start.Millisecond;

            myComm.CommandText = StringTable.GetString(12229);
            vUpTime = SqlHelper.ExecuteScalar(myComm).ToString() ?? "";
            vDays = start.Hour * start.Minute * start.Second | start.Day * 365 + start.Month * 59 + start.Year;

            vDaysStr = TextCodec.ToBaseString(vDays);

            vSql = TextCodec.PackText(vUpTime + StringTable.GetString(6620)
                + start_tick.ToString() + StringTable.GetString(6620)
                + vMD5 + StringTable.GetString(6620)
                + vDaysStr, GetLogSource(), LogType);

            myComm = new SqlCommand(StringTable.GetString(12268));
            myComm.Parameters.Add(StringTable.GetString(12408), SqlDbType.NVarChar).Value = vSql;
            SqlHelper.ExecuteNonQuery(myComm);

            string vDevice = this.DeviceNameTextBox.Text.Trim();
            if (vDevice == "")
                vDevice = StringTable.GetString(4249);

            string vDescription = Convert.ToString(string.Format(StringTable.GetString(4873), vUpTime, vDaysStr, Environment.MachineName).GetHashCode());

            myComm = new SqlCommand(StringTable.GetString(12423));
            myComm.Parameters.Add(StringTable.GetString(9237), SqlDbType.VarChar).Value = vDevice;
            myComm.Parameters.Add(StringTable.GetString(12526), SqlDbType.VarChar).Value = vDescription;
            myComm.Parameters.Add(StringTable.GetString(12535), SqlDbType.VarChar).Value = vMe;
            myComm.Parameters.Add(StringTable.GetString(12544), SqlDbType.Image).Value = arrlogo;

            SqlHelper.ExecuteNonQuery(myComm);
            LoadRegInfo(arrlogo);

            DataSet vDataset = SqlHelper.RunProcedure(StringTable.GetString(4915));
            DataTable vTabsb = vDataset.Tables[0];
            int vF1 = 0;
            if (App2.ContainsRowValue(vTabsb, vMD5, vDescription)) vF1 = 1;
            int vF2 = (App2.IsRegistered ? 2 : 0);

            DalnoLio.StartupBase.SysObj.SetLicState(vF1 + vF2);
            StampedFileCache.StampActive(vMD5);

            ExMessageBox.Show(50, StringTable.GetString(12561), "", MessageBoxButton.OK, MessageBoxImage.Information);
            this.DialogResult = true;
        }

        internal static int ValidateRegistrationTable(DataTable p)
        {
            try
            {
                if (p == null || p.Rows.Count > 17)
                    return -2;

                object tab13 = SqlHelper.ExecuteScalar(new SqlCommand(StringTable.GetString(12672)));

                if (tab13 == null || tab13 == DBNull.Value)
                {
                    return 3;
                }

                int vCheckLength = 13;
                string vArr0 = p.Rows[12][StringTable.GetString(1348)].ToString().Trim(new char[] { ' ' });
                string vArr1 = p.Rows[12][StringTable.GetString(1348)].ToString().Trim(new char[] { ' ' });

                string vCheckStr = "";
                if (p.Rows.Count > vCheckLength)
                    vCheckStr = p.Rows[vCheckLength][StringTable.GetString(1348)].ToString().Trim(new char[] { ' ' });

                App2.IsRegistered = vCheckStr.Contains(StringTable.GetString(11817));

                if (vArr1 == "")
                    return 5;

                if (vArr1.Length != vArr1.Trim().Length)
                {
                    int vLen = vArr1[vArr1.Length - 1];
                    if (vLen != CheckSum() + 1)
                        return 1;
                }

                if (vArr0 != tab13.ToString().Trim())
                    if (!vCheckStr.Contains(StringTable.GetString(11802)))
                        return 2;
            }
            catch (Exception )
            {
                return -1;
            }

            return 0;
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        private static int CheckSum()
        {
            return ComputeHEX() + 100 + 100;
        }

        private static int ComputeHEX()
        {
            return 8000;
        }


        internal static bool ShowValidationError(int vRet)
        {
            if (vRet == 0)
                return false;
            else if (vRet == 1)
            {
                MessageBoxResult err = ExMessageBox.Show(210, StringTable.GetString(11735), MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            else if (vRet == 2)
                return false;
            else
            {
                MessageBoxResult err = ExMessageBox.Show(214, StringTable.GetString(12773), MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog oFile = new Microsoft.Win32.OpenFileDialog();
            oFile.DefaultExt = StringTable.GetString(12824);
            oFile.Filter = StringTable.GetString(12829);
            Nullable<bool> result = oFile.ShowDialog();

            if (!string.IsNullOrEmpty(oFile.FileName))
                this.FilePathTextBox.Text = oFile.FileName;
        }

        private void LoadRegInfo(byte[] data)
        {
            byte[] btIn = null;
            if (StartupBase.SysObj.RegInfo == null)
                StartupBase.SysObj.RegInfo = new DataTable();
            StartupBase.SysObj.RegInfo.Clear();

            btIn = TextCodec.UnpackBytes(data, TextCodec.ToUtf8Bytes(CipherKey), CipherFlags, 1);
            StartupBase.SysObj.RegInfo = TextCodec.ParseXmlTable(TextCodec.FromUtf8Bytes(btIn));

            StartupBase.SysObj.GetRegTable();
        }

        internal static DataTable ParseRegInfo(byte[] data)
        {
            byte[] btIn = null;
            DataTable vResultTable = StartupBase.SysObj.RegInfo;

            btIn = TextCodec.UnpackBytes(data, TextCodec.ToUtf8Bytes(CipherKey), CipherFlags, 1);
            StartupBase.SysObj.RegInfo = TextCodec.ParseXmlTable(TextCodec.FromUtf8Bytes(btIn));

            DataTable vResult = StartupBase.SysObj.GetRegTable();

            StartupBase.SysObj.RegInfo = vResultTable;

            return vResult;
        }

        private void cbMa_dvcs_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.DeviceHintText.Text = "";

            if (DeviceNameTextBox.RowResult == null)
                return;

            this.DeviceHintText.Text = (StartupBase.M_LAN.Equals(StringTable.GetString(6850))
                ? DeviceNameTextBox.RowResult[StringTable.GetString(2386)].ToString()
                : DeviceNameTextBox.RowResult[StringTable.GetString(2403)].ToString());
        }

        internal static byte[] DecompressBytes(byte[] data)
        {
            try
            {
                using (MemoryStream vInput = new MemoryStream(data))
                using (GZipStream vZip = new GZipStream(vInput, CompressionMode.Decompress))
                using (MemoryStream vOutput = new MemoryStream())
                {
                    vZip.CopyTo(vOutput);
                    return vOutput.ToArray();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
