#region

using Infragistics.Windows.Controls;
using Infragistics.Windows.Editors;
using DalnoLio;
using ZalveMex;
using GarviDor;
using GarriLio.SM.FormBrowse;
using GarriLio.SM.FormBrowse2;
using GarriLio.SM.FrameBrowse;
using GarriLio.SM.SMFrameBrowse;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Keyboard = System.Windows.Input.Keyboard;

using Infragistics.Windows.DataPresenter;
using SmDataLib;

#endregion

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ListToolBar.xaml
    /// </summary>
    public partial class ListToolBar
    {
        public object FrmBrowse;
        public int StyleFrmBrowse;
        public FrameBrowse frame;
        public FormBrowse form;
        public FormBrowse2 form2;
        public ListToolBar()
        {
            InitializeComponent();


            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));
            Loaded += ListToolBar_Loaded;
        }

        #region Execute
        public delegate void Execute();

        public event Execute Cm_Xem;
        public event Execute Cm_Moi;
        public event Execute Cm_Sua;
        public event Execute Cm_Xoa;
        public event Execute Cm_In;
        public event Execute Cm_Copy;
        public event Execute Cm_DoiMa;
        public event Execute Cm_History;
        public event Execute Cm_SetValue;
        #endregion

        #region Number Record Property
        public static readonly DependencyProperty NumberRecordProperty = DependencyProperty.Register("NumberRecord", typeof(int), typeof(ListToolBar), new PropertyMetadata(-1, OnNumberRecordPropertyChanged));

        public int NumberRecord
        {
            get => (int)GetValue(NumberRecordProperty);
            set => SetValue(NumberRecordProperty, value);
        }

        private static void OnNumberRecordPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var control = (ListToolBar)dependencyObject;
            if (control.NumberRecord > 0)
            {
                (control.FindName("btnEdit") as Button).IsEnabled = true;
                (control.FindName("btnDelete") as Button).IsEnabled = true;
                (control.FindName("btnCopy") as Button).IsEnabled = true;
                (control.FindName("btnView") as Button).IsEnabled = true;
                (control.FindName("btnChange") as Button).IsEnabled = true;
                (control.FindName("btnPrint") as Button).IsEnabled = true;
                (control.FindName("btnSetvalue") as Button).IsEnabled = true;
            }
            else
            {
                (control.FindName("btnEdit") as Button).IsEnabled = false;
                (control.FindName("btnDelete") as Button).IsEnabled = false;
                (control.FindName("btnCopy") as Button).IsEnabled = false;
                (control.FindName("btnView") as Button).IsEnabled = false;
                (control.FindName("btnChange") as Button).IsEnabled = false;
                (control.FindName("btnPrint") as Button).IsEnabled = false;
                (control.FindName("btnSetvalue") as Button).IsEnabled = false;
            }
        }

        #endregion

        #region Event

        private void ListToolBar_Loaded(object sender, RoutedEventArgs e)
        {

            (FindName("btnGetChrErr") as Button).Visibility = Visibility.Collapsed;
            if (StyleFrmBrowse == 1)
            {
                frame = FrmBrowse as FrameBrowse;
                (FindName("btnGetChrErr") as Button).Visibility = Visibility.Visible;
            }
            else if (StyleFrmBrowse == 2)
            {
                form = FrmBrowse as FormBrowse;
                btnSetting.Visibility = Visibility.Collapsed;
            }
            else if (StyleFrmBrowse == 3)
            {
                form2 = FrmBrowse as FormBrowse2;
                btnSetting.Visibility = Visibility.Collapsed;
            }
            else btnSetting.Visibility = Visibility.Collapsed;

            if (Cm_Moi == null) (FindName("btnNew") as Button).Visibility = Visibility.Collapsed;
            if (Cm_Sua == null) (FindName("btnEdit") as Button).Visibility = Visibility.Collapsed;
            if (Cm_Xoa == null) (FindName("btnDelete") as Button).Visibility = Visibility.Collapsed;
            if (Cm_In == null) (FindName("btnPrint") as Button).Visibility = Visibility.Collapsed;
            if (Cm_Copy == null) (FindName("btnCopy") as Button).Visibility = Visibility.Collapsed;
            if (Cm_DoiMa == null) (FindName("btnChange") as Button).Visibility = Visibility.Collapsed;

            //Lich su
            if (frame == null || frame.Listinfo == null) (FindName("btnHistory") as Button).Visibility = Visibility.Collapsed;
            else
            {
                var ma_dm = frame.Listinfo["ma_dm"].ToString();
                if (Cm_History == null && !Smdmlog4.LogInfo.IsUseLog(ma_dm)) (FindName("btnHistory") as Button).Visibility = Visibility.Collapsed;
            }
        }

        private void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is Button)) return;
            var oButton = e.OriginalSource as Button;
            try
            {
                switch (oButton.Name)
                {
                    case "btnNew":
                        if (Cm_Moi != null) Cm_Moi();
                        break;
                    case "btnEdit":
                        {
                            int irecord = 0;
                            if (StyleFrmBrowse == 1)
                            {
                                if (frame.ActiveRecord == null)
                                    break;
                                irecord = frame.frmBrw.GrdBrowse.ActiveRecord.Index;
                            }

                            if (Cm_Sua != null && irecord != -1)
                            {
                                if (frame != null && frame.CheckExistsdm(((frame.frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) == 0)
                                {
                                    ExMessageBox.Show(-470, "Mã không tồn tại!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    frame.frmBrw.ReloadData();
                                    break;
                                }

                                Cm_Sua();

                            }
                            break;
                        }
                    case "btnDelete":
                        if (frame != null &&  frame.ActiveRecord != null && frame.ActiveRecord.DataItemIndex != -1)
                        {
                            if (frame.CheckExistsdm(((frame.frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) == 0)
                            {
                                ExMessageBox.Show(-475, "Mã không tồn tại!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                frame.frmBrw.ReloadData();
                                break;
                            }
                        }


                        if (Cm_Xoa != null) Cm_Xoa();
                        break;
                    case "btnPrint":
                        if (Cm_In != null) Cm_In();
                        break;
                    case "btnCopy":
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                                frame.frmBrw.GrdBrowse.ActiveRecord.RecordType !=
                                RecordType.DataRecord)
                                break;
                        }
                        if (Cm_Copy != null) Cm_Copy();
                        break;
                    case "btnView":
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                                frame.frmBrw.GrdBrowse.ActiveRecord.RecordType !=
                                RecordType.DataRecord)
                                break;
                        }
                        Win32.SendKey(ModifierKeys.None, Key.F2);
                        break;
                    case "btnChange":
                        {
                            var irecord = 0;
                            if (StyleFrmBrowse == 1)
                            {
                                if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                                    frame.frmBrw.GrdBrowse.ActiveRecord.RecordType !=
                                    RecordType.DataRecord)
                                    break;
                                irecord = frame.frmBrw.GrdBrowse.ActiveRecord.Index;
                            }
                            if (Cm_DoiMa != null) Cm_DoiMa();

                            if (StyleFrmBrowse == 1 && irecord != -1)
                            {
                                frame.frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    new Action(() =>
                                    {
                                        if (frame.frmBrw.GrdBrowse.Records.Count > irecord) frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[irecord];
                                        else if (frame.frmBrw.GrdBrowse.Records.Count > 0)
                                            frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[0];
                                    }));
                            }

                            break;
                        }
                    case "btnExport":
                        Win32.SendKey(ModifierKeys.Control, Key.S);
                        break;
                    case "btnGetChrErr":
                        Win32.SendKey(ModifierKeys.Control, Key.G);
                        break;
                    case "btnSetting":
                        if (frame != null && frame.Listinfo != null)
                        {
                            StartupBase.SysObj.SynchroFile(".", "SMDM.exe");
                            StartupBase.SysObj.SynchroFile(@".\Lang\Message", "SMDM.xml");

                            DataRow r = StartupBase.SysObj.GetDmdmInfo("dmdm").Rows[0];
                            object[] p =
                        {
                            ActionTask.View, frame.Listinfo["id"].ToString().Trim()
                            + ";"
                            + frame.Listinfo["ma_dm"].ToString().Trim()
                        };

                            SysFunc.CallModule(r["f3"].ToString(), p);
                        }

                        break;
                    case "btnFeedBack":
                        BrowseHelper.CallFeedback();
                        break;
                    case "btnSetvalue":
                        if (Cm_SetValue != null)
                        {
                            Cm_SetValue();
                            break;
                        }
                        try
                        {
                            FrmFrame newform = this.frame.frmBrw;
                            if (newform.CanUpdateValueFields == null || newform.CanUpdateValueFields.Length == 0)
                                break;
                            if (newform.oBrowse.ActiveCell == null)
                                break;
                            var cell = newform.oBrowse.ActiveCell;
                            var currfield = cell.Field.Label.ToString();
                            var currvalue = "";
                            var fields = newform.oBrowse.FieldLayouts[0].Fields;
                            if (newform.CanUpdateValueFields.Any( x => x == cell.Field.Name)) currvalue = cell.Value.ToString();
                            
                            var f = new FrmSetValue(currfield, currvalue);
                            f.cbField.ItemsProvider = new ComboBoxItemsProvider();
                            foreach (var field in newform.CanUpdateValueFields)
                            {
                                if (fields.Any(x => x.Name == field))
                                    f.cbField.ItemsProvider.Items.Add(new ComboBoxDataItem(field, fields[field].Label.ToString()));
                                else f.cbField.ItemsProvider.Items.Add(new ComboBoxDataItem(field, field));
                            }
                            f.cbField.ValuePath = "Value";
                            if (newform.CanUpdateValueFields.Any(x => x == cell.Field.Name)) f.cbField.Value = cell.Field.Name;
                            else f.cbField.SelectedIndex = 0;

                            if (!(bool)f.ShowDialog()) return;
                            if (f.cbField.Value == null || f.cbField.Value.ToString().Trim() == "") return;
                            var newvalue = f.txtNewValue.Text.Trim();
                            var tablename = frame.Listinfo["table_name"].ToString().Trim();
                            var key = frame.Listinfo["key"].ToString().Trim();
                            var updatefield = f.cbField.Value.ToString();
                            var condition = newform.GetCurrentFilter();
                            condition = newform.defaultfilter + " AND " + condition;
                            condition += " AND loai_vt <> '81'";


                            var sql = new SqlCommand($"UPDATE [{tablename}] SET [{updatefield}] = @Value WHERE {condition}");
                            sql.Parameters.Add("@Value", SqlDbType.VarChar).Value = newvalue;
                            
                            switch (updatefield.Trim())
                            {
                                case "dvt":
                                    var tmp = newvalue;
                                    if (DBUtils.ExistsDVT2(tablename, tmp))
                                    {
                                        var i = -2;
                                        var s = StartupBase.M_LAN.Equals("V") ? "Có vật tư trùng Đvt 2" : "Already exists UOM 2";
                                        ExMessageBox.Show(i, s, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        return;
                                    }
                                    else
                                    {
                                        #region
                                        var dtPhatSinh = DBUtils.GetListVTPhatSinh();
                                        var lstCash = new List<string>();
                                        var subWhere = string.Empty;
                                        if (dtPhatSinh?.Rows.Count > 0)
                                        {
                                            foreach (DataRow row in dtPhatSinh.Rows)
                                            {
                                                lstCash.Add("'" + row["ma_vt"].ToString().Trim().Replace("'", "''") + "'");
                                            }
                                            subWhere = " AND ma_vt NOT IN (" + string.Join(",", lstCash) + ")";
                                        }
                                        if (DBUtils.ExistsLoaiVT81(tablename) || dtPhatSinh?.Rows.Count > 0)
                                        {
                                            if (ExMessageBox.Show(StartupBase.M_LAN.Equals("V") ? "Đã có vật tư phát sinh số liệu, chương trình sẽ không cập nhật đvt cho các vật tư này. Có chắc chắn thực hiện không?" : "There are already data generated materials, the program will not update the unit for these materials. Proceed?", MessageBoxButton.YesNo,
                                                            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                                                return;
                                        }
                                        string sqlUpdateWhere;
                                        sqlUpdateWhere = "UPDATE [" + tablename + "] SET [" + updatefield + "] = @Value WHERE loai_vt <> '81' AND " + condition;
                                        sqlUpdateWhere += subWhere;

                                        sql = new SqlCommand(sqlUpdateWhere);

                                        sql.Parameters.Add("@Value", SqlDbType.NVarChar).Value = newvalue;
                                        #endregion
                                    }
                                    break;
                                case "gia_ton":
                                    sql = new SqlCommand("UPDATE [" + tablename + "] SET [" +
                                                        updatefield + "] = @Value WHERE vt_ton_kho = '1' AND " + condition +
                                                        " ");
                                    sql.Parameters.Add("@Value", SqlDbType.VarChar).Value = f.txtNewValueMasked.Text;
                                    break;
                                case "tk_vt":
                                    {
                                        string newtk = newvalue;
                                        bool ret = DBUtils.IsTkHopLe(newtk, true);

                                        if (!ret)
                                        {
                                            const int i = -1;
                                            string s = StartupBase.M_LAN.Equals("V")
                                                ? "Tk khai báo phải là tk chi tiết nhất"
                                                : "The declared account must be the most detailed account";
                                            ExMessageBox.Show(i, s, MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                                            return;
                                        }

                                        sql = new SqlCommand("UPDATE [" + tablename + "] SET [" +
                                        updatefield + "] = @Value WHERE loai_vt <> '81' AND " + condition + " ");
                                        sql.Parameters.Add("@Value", SqlDbType.VarChar).Value = newvalue;
                                        break;
                                    }
                                case "tk_cl_vt":
                                    {
                                        string newtk = newvalue;
                                        bool ret = DBUtils.IsTkHopLe(newtk, true);

                                        if (!ret)
                                        {
                                            const int i = -4;
                                            string s = StartupBase.M_LAN.Equals("V")
                                                ? "Tk khai báo phải là tk chi tiết nhất"
                                                : "The declared account must be the most detailed account";
                                            ExMessageBox.Show(i, s, MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                                            return;
                                        }
                                        break;
                                    }
                                case "tk_gv":
                                case "tk_dt":
                                    {
                                        string newtk = newvalue;
                                        bool ret = DBUtils.IsTkHopLe(newtk, false);

                                        if (!ret)
                                        {
                                            const int i = -3;
                                            string s = StartupBase.M_LAN.Equals("V")
                                                ? "Tk khai báo không tồn tại hoặc không còn sử dụng"
                                                : "The declared account is not exist or no longer been used";
                                            ExMessageBox.Show(i, s, MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                                            return;
                                        }
                                        break;
                                    }
                            }
                            Sql.ExcuteNonQuery(sql);

                            var filterList = newform.oBrowse.FieldLayouts[0].RecordFilters[updatefield];
                            if (filterList.Conditions.Count > 0)
                            {
                                var Cond = filterList.Conditions[0] as ComparisonCondition;
                                filterList.Conditions.Clear();
                                filterList.Conditions.Add(new ComparisonCondition(Cond.Operator, f.txtNewValue.Text));
                            }
                            frame.frmBrw.timer_Tick(null, null);
                            frame.frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            new Action(() =>
                            {
                                frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[0];
                            }));
                        }
                        catch (Exception) { }
                        break;
                    case "btnCalculator":
                        Process.Start("calc.exe");
                        break;
                    case "btnHistory":
                        if (Cm_History != null) Cm_History();
                        else BrowseHelper.ShowHistory(frame);
                        break;
                    case "btnHelp":
                        if (Keyboard.IsKeyDown(Key.Enter)) return;
                        Win32.SendKey(ModifierKeys.None, Key.F1);
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #endregion

        #region Public Properties

        public ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                    return null;
                var item = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return item;
            }
        }

        public ToolBarButton[] Items
        {
            get
            {
                return tbList.Items.Cast<ToolBarButton>().ToArray();
            }
        }

        public void SetHidden(string[] names)
        {
            if (names == null || names.Length == 0)
                return;
            foreach (var btn in tbList.Items)
            {
                if (!(btn is ToolBarButton) || String.IsNullOrEmpty((btn as ToolBarButton).Name))
                    continue;
                if (names.Any(x => (btn as ToolBarButton).Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    (btn as ToolBarButton).Visibility = Visibility.Collapsed;
            }

        }
        #endregion
    }
}
