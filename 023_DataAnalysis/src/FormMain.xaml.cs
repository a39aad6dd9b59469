/*
 * Main window of a SQL Server maintenance and analysis tool. It filters opening balances and
 * transactions by account, customer or item, runs typed SQL into grids built at run time, widens
 * column and user-defined type lengths with generated scripts, compares live column types with a
 * JSON baseline, and manages e-invoice options, connection accounts, keys and invoice book
 * conversion. Handlers read controls, build SqlCommand objects and pass them to the Startup, Sql
 * or DalnoLio helpers, then bind the returned tables to XamDataGrid views. Shared fields carry
 * state between clicks: the filter date strings, the last result sets that later buttons replay,
 * and a cached Azure flag that stops writes to the companion database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using DalnoLio;
using System.Net;
using Infragistics.Windows.DataPresenter;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using GarriLio;
using Infragistics.Windows.Editors;
using Infragistics.Windows.DataPresenter.Events;
using System.Windows.Documents;
using System.Diagnostics;
using System.Windows.Media;
using System.Threading;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Reflection;

namespace DataAnalysis
{
    public partial class FormMain : Form
    {
        #region Loc
        /// <summary>
        /// One command field is reused by most handlers. Each handler assigns a new SqlCommand
        /// before running it, so it only ever holds the most recent command and nothing reads an
        /// earlier one.
        /// </summary>
        private SqlCommand cmd = null;
        /// <summary>
        /// Holds the last single table returned by a filter button. The transaction query
        /// overwrites it right after the balance query, which is harmless because each grid keeps
        /// its own DefaultView of the table it was given.
        /// </summary>
        private DataTable TableResult = null;
        /// <summary>
        /// Last multi-table result from the free query, function list, column-width or procedure
        /// buttons. Button_Click reads Tables[3] from it, so that button must follow the
        /// column-width query with no other query run in between, or it reads the wrong tables.
        /// </summary>
        private DataSet dsResult = null;
        private Key preKey = new Key();

        #region Chuyển đổi quyển
        /// <summary>
        /// Portal settings filled by LoadPortalInfo after DES decryption and written back,
        /// re-encrypted, by btnFEILuu_Click. NetworkKey is read from the table but never decrypted,
        /// shown or saved.
        /// </summary>
        private string PortalPublicKey;
        private string ProxyPublicKey;
        private string ProxyPrivateKey;
        private string ProxyCode;
        private string ClientCode;
        private string NetworkKey;
        private string desKey;
        /// <summary>
        /// Set by Load_tkhddt after its first successful load, so the connection combo is filled
        /// only once while the window is open.
        /// </summary>
        private bool isPortalLoaded = false;
        #endregion

        /// <summary>
        /// Eight-digit strings in year, month, day order, set by each filter button after
        /// CheckValid passes. GetAdvancePS reads them, so they must be set before it is called. The
        /// format is one SQL Server accepts as a date literal whatever the session's language
        /// settings.
        /// </summary>
        private string sdate;
        private string edate;
        #endregion
        /// <summary>
        /// Result of the UDT-widening procedure. Tables 0, 1, 2, 4 and 6 are read. getQuery and
        /// Button_Click_2 both need it non-null, and Button_Click_2 checks that first.
        /// </summary>
        private DataSet dsModifyUdt;
        /// <summary>
        /// Rows of the connection-account table shown in GrdInfo, reloaded after each insert or
        /// update.
        /// </summary>
        private DataTable dtedmkh;
        /// <summary>
        /// Invoice books linked to e-invoice templates. Combo items are added in row order, so
        /// txtma_qs.SelectedIndex is also a row index into this table.
        /// </summary>
        private DataTable dtqshddt;
        /// <summary>
        /// Table whose first column holds SQL statements returned by the book conversion filter.
        /// ChuyenDoi runs them in row order.
        /// </summary>
        private DataTable dtcommandqs;
        /// <summary>
        /// Cache for IsAzure: -1 means not read yet, 0 or 1 is the stored answer.
        /// </summary>
        private int _azure = -1;
        /// <summary>
        /// Option and system-variable rows from HddtOptionSysvar. Each combo is built from these
        /// rows, and UpdateOptions writes edited values back into them by combo index.
        /// </summary>
        private DataTable dbop;
        private DataTable dbsys;
        public static string pubKey, priKey;
        private resource rsc = new resource();
        /// <summary>
        /// Pipe-separated lists of procedure and function names built by btnloc_datatype2_Click.
        /// Button_Click_2 splits them to create the drop, backup and restore steps.
        /// </summary>
        string storeList = string.Empty; string functionList = string.Empty;
        /// <summary>
        /// Filled through the remoting client when the window loads. partner_inv reads the first
        /// row of its unit table.
        /// </summary>
        SysLib.SysObject SysObj = new SysLib.SysObject();
        /// <summary>
        /// Edit-mode flags exposed as dependency properties, all defaulting to false. The option,
        /// password and add-account buttons toggle them, and the window's markup can bind to them.
        /// </summary>
        public static DependencyProperty IsEditOptionProperty = DependencyProperty.Register("IsEditOptions", typeof(bool), typeof(FormMain), new UIPropertyMetadata(false));
        public static DependencyProperty IsEditMKProperty = DependencyProperty.Register("IsEditMK", typeof(bool), typeof(FormMain), new UIPropertyMetadata(false));
        public static DependencyProperty IsAddMKProperty = DependencyProperty.Register("IsAddMK", typeof(bool), typeof(FormMain), new UIPropertyMetadata(false));
        /// <summary>
        /// Set once the book filter has run. btnConvert_Click refuses to convert until it is true.
        /// Nothing shown here clears it again.
        /// </summary>
        bool isFilterQs = false;
        /// <summary>
        /// Work that needs the database or real dates is put off to the Loaded event. The status
        /// bar only copies connection values that Startup already holds.
        /// </summary>
        public FormMain()
        {
            InitializeComponent();
            Loaded += FormMain_Loaded;
            InitStatusBar();           
        }
        public void InitStatusBar()
        {
            stus_server.Text = Startup.dataSource;
            stus_database.Text = Startup.initCatalog;
            stus_user.Text = Startup.userID;
        }
        /// <summary>
        /// Reads the sysvar flag once and caches it in _azure. A missing row or DBNull counts as 0.
        /// Text that is not a number also gives 0, because TryParse writes 0 when it fails. Only
        /// the value 1 makes the property true. Any exception from the query is not caught here.
        /// </summary>
        public bool IsAzure
        {
            get
            {
                if (_azure < 0)
                {
                    string sql = "SELECT value FROM sysvar WHERE name = 'M_DB_AZURE'";
                    SqlCommand cmd = new SqlCommand(sql);
                    object isAzure = DalnoLio.Sql.ExcuteScalar(cmd);
                    if (isAzure == null || isAzure == DBNull.Value)
                        _azure = 0;
                    else
                        int.TryParse(isAzure.ToString(), out _azure);
                    return _azure == 1;
                }
                else
                    return _azure == 1;
            }
        }

        #region Form
        /// <summary>
        /// Uses the Vietnamese culture for the UI thread, preloads the current month as the date
        /// range, shows the database version and sets up the remoting object. Writing
        /// txtVersion.Text fires txtVersion_TextChanged, which picks the baseline download link.
        /// </summary>
        private void FormMain_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("Vi-VN");
            var firstOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            txtngay_ct1.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // DaysInMonth supplies the last day, so February gives 28 or 29 and April gives 30.
            txtngay_ct2.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month));
            txtngay_ct1.Focus();
            cmd = new SqlCommand("select value from sysvar where name like 'M_DATABASE_VERSION'");
            string getMessage;
            DataSet dsVersion = Startup.ExcuteReaderDataSet(cmd, out getMessage);
            // Assumes the helper returns a DataSet with at least one table. The version box is
            // only filled when the sysvar row exists.
            if (dsVersion.Tables[0].Rows.Count > 0)
            {
                txtVersion.Text = dsVersion.Tables[0].Rows[0][0].ToString();
            }
            SysLib.RemotingClient.InitClientRemoteObject(ref SysObj);
            // If remoting leaves SysObj null, the method returns before the Azure check, so
            // TabUser stays visible in that case.
            if (SysObj == null) return;
            if (IsAzure) TabUser.Visibility = Visibility.Collapsed;
        }


        #region btnloc_tk_Click
        /// <summary>
        /// Account filter. It runs two independent queries in separate try blocks, so a bad balance
        /// condition still lets the transaction query run. Only SqlException is caught, and each
        /// failure shows its own message.
        /// </summary>
        private void btnloc_tk_Click(object sender, RoutedEventArgs e)
        {
            if (CheckValid())
            {
                sdate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct1.Value);
                edate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct2.Value);

                //SD
                try
                {
                    // Balances are asked for at the start date only (@ngay_ct). The typed balance
                    // condition goes in as @advance, and @outputInsert is sent empty.
                    cmd = new SqlCommand("exec GetSDTK @type, @ngay_ct, @advance, @outputInsert");
                    cmd.Parameters.Add("@type", SqlDbType.TinyInt).Value = 0;
                    cmd.Parameters.Add("@ngay_ct", SqlDbType.SmallDateTime).Value = txtngay_ct1.Value;
                    cmd.Parameters.Add("@advance", SqlDbType.VarChar).Value = GetAdvanceSD("tk");
                    cmd.Parameters.Add("@outputInsert", SqlDbType.VarChar).Value = "";

                    // A null result leaves the grid showing its previous data.
                    TableResult = Startup.ExcuteReader(cmd);
                    if (TableResult != null)
                    {
                        grdSD_TK.DataSource = TableResult.DefaultView;
                    }
                }
                catch (SqlException)
                {
                    MessageBox.Show("Điều kiện lọc số dư không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                //PS
                try
                {
                    // Transactions come from ct00 through GetPs. The WHERE text from GetAdvancePS
                    // already holds the date range, and rows are ordered by date, account and
                    // contra account.
                    cmd = new SqlCommand("exec GetPs @select, @from, @where, @groupby, @orderby");
                    cmd.Parameters.Add("@select", SqlDbType.VarChar).Value = StringSelect("tk");
                    cmd.Parameters.Add("@from", SqlDbType.VarChar).Value = "ct00";
                    cmd.Parameters.Add("@where", SqlDbType.VarChar).Value = GetAdvancePS("tk");
                    cmd.Parameters.Add("@groupby", SqlDbType.VarChar).Value = "";
                    cmd.Parameters.Add("@orderby", SqlDbType.VarChar).Value = "ngay_ct,tk,tk_du";

                    TableResult = Startup.ExcuteReader(cmd);
                    if (TableResult != null)
                    {
                        grdPS_TK.DataSource = TableResult.DefaultView;
                    }
                }
                catch (SqlException)
                {
                    MessageBox.Show("Điều kiện lọc phát sinh không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }
        #endregion

        #region CheckValid
        /// <summary>
        /// The checks are chained through isValid, so only the first failure shows a message and
        /// takes focus. The order is: empty start, invalid start, empty end, invalid end, start
        /// later than end. Equal dates pass, because only a strictly later start fails.
        /// </summary>
        private bool CheckValid()
        {
            bool isValid = true;
            if (isValid && (txtngay_ct1.Value == null || txtngay_ct1.Value.ToString() == ""))
            {
                MessageBox.Show("Từ ngày không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isValid = false;
                txtngay_ct1.Focus();
            }
            if (isValid && !txtngay_ct1.IsValueValid)
            {
                MessageBox.Show("Từ ngày không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isValid = false;
                txtngay_ct1.Focus();
                txtngay_ct1.SelectAll();
            }
            if (isValid && (txtngay_ct2.Value == null || txtngay_ct2.Value.ToString() == ""))
            {
                MessageBox.Show("Đến ngày không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isValid = false;
                txtngay_ct2.Focus();
            }
            if (isValid && !txtngay_ct2.IsValueValid)
            {
                MessageBox.Show("Đến ngày không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isValid = false;
                txtngay_ct2.Focus();
                txtngay_ct2.SelectAll();
            }
            if (isValid && (DateTime)txtngay_ct1.Value > (DateTime)txtngay_ct2.Value)
            {
                MessageBox.Show("Chứng từ từ ngày phải nhỏ hơn đến ngày!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isValid = false;
                txtngay_ct1.Focus();
                txtngay_ct1.SelectAll();
            }
            return isValid;
        }
        #endregion

        #region btnloc_kh_Click
        /// <summary>
        /// Customer filter. It mirrors the account filter but returns early when validation fails,
        /// uses GetSDKH for balances, and orders ct00 transactions by date, account and customer.
        /// </summary>
        private void btnloc_kh_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckValid()) return;
            sdate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct1.Value);
            edate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct2.Value);

            //SD
            try
            {
                cmd = new SqlCommand("exec GetSDKH @type, @ngay_ct, @advance, @outputInsert");
                cmd.Parameters.Add("@type", SqlDbType.TinyInt).Value = 0;
                cmd.Parameters.Add("@ngay_ct", SqlDbType.SmallDateTime).Value = txtngay_ct1.Value;
                cmd.Parameters.Add("@advance", SqlDbType.VarChar).Value = GetAdvanceSD("kh");
                cmd.Parameters.Add("@outputInsert", SqlDbType.VarChar).Value = "";

                TableResult = Startup.ExcuteReader(cmd);
                if (TableResult != null)
                {
                    grdSD_KH.DataSource = TableResult.DefaultView;
                }
            }
            catch (SqlException)
            {
                MessageBox.Show("Điều kiện lọc số dư không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            //PS
            try
            {
                cmd = new SqlCommand("exec GetPs @select, @from, @where, @groupby, @orderby");
                cmd.Parameters.Add("@select", SqlDbType.VarChar).Value = StringSelect("kh");
                cmd.Parameters.Add("@from", SqlDbType.VarChar).Value = "ct00";
                cmd.Parameters.Add("@where", SqlDbType.VarChar).Value = GetAdvancePS("kh");
                cmd.Parameters.Add("@groupby", SqlDbType.VarChar).Value = "";
                cmd.Parameters.Add("@orderby", SqlDbType.VarChar).Value = "ngay_ct , tk, ma_kh";

                TableResult = Startup.ExcuteReader(cmd);
                if (TableResult != null)
                {
                    grdPS_KH.DataSource = TableResult.DefaultView;
                }
            }
            catch (SqlException)
            {
                MessageBox.Show("Điều kiện lọc phát sinh không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        #endregion

        #region btnloc_vt_Click
        /// <summary>
        /// Item filter. Balances come from GetSDTonKho and transactions from ct70, ordered by date,
        /// warehouse and item. The error handling follows the other two filters.
        /// </summary>
        private void btnloc_vt_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckValid()) return;
            sdate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct1.Value);
            edate = string.Format("{0:yyyyMMdd}", (DateTime)txtngay_ct2.Value);

            //SD
            try
            {
                cmd = new SqlCommand("exec GetSDTonKho @type, @ngay_ct, @advance, @outputInsert");
                cmd.Parameters.Add("@type", SqlDbType.TinyInt).Value = 0;
                cmd.Parameters.Add("@ngay_ct", SqlDbType.SmallDateTime).Value = txtngay_ct1.Value;
                cmd.Parameters.Add("@advance", SqlDbType.VarChar).Value = GetAdvanceSD("vt");
                cmd.Parameters.Add("@outputInsert", SqlDbType.VarChar).Value = "";

                TableResult = Startup.ExcuteReader(cmd);
                if (TableResult != null)
                {
                    grdSD_VT.DataSource = TableResult.DefaultView;
                }
            }
            catch (SqlException)
            {
                MessageBox.Show("Điều kiện lọc số dư không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            //PS
            try
            {

                cmd = new SqlCommand("exec GetPs @select, @from, @where, @groupby, @orderby");
                cmd.Parameters.Add("@select", SqlDbType.VarChar).Value = StringSelect("vt");
                cmd.Parameters.Add("@from", SqlDbType.VarChar).Value = "ct70";
                cmd.Parameters.Add("@where", SqlDbType.VarChar).Value = GetAdvancePS("vt");
                cmd.Parameters.Add("@groupby", SqlDbType.VarChar).Value = "";
                cmd.Parameters.Add("@orderby", SqlDbType.VarChar).Value = "ngay_ct, ma_kho, ma_vt";

                TableResult = Startup.ExcuteReader(cmd);
                if (TableResult != null)
                {
                    grdPS_VT.DataSource = TableResult.DefaultView;
                }
            }
            catch (SqlException)
            {
                MessageBox.Show("Điều kiện lọc phát sinh không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        #endregion

        #region StringSelect
        /// <summary>
        /// Every type, known or not, gives "*". The switch changes nothing, so GetPs always selects
        /// every column.
        /// </summary>
        private string StringSelect(string type)
        {
            string select = "*";
            switch (type)
            {
                case "tk":
                    break;
                case "kh":
                    break;
                case "vt":
                    break;
            }
            return select;
        }
        #endregion

        #region GetAdvanceSD -> Lay sd
        /// <summary>
        /// Builds the balance condition starting from "1=1", so typed text can always be added with
        /// " AND ". For example, a customer condition of ma_kh = 'A' gives "1=1 AND ma_kh = 'A'".
        /// An empty box, or an unknown type, gives just "1=1".
        /// </summary>
        private string GetAdvanceSD(string type)
        {
            string advance = "1=1";
            switch (type)
            {
                case "tk":
                    if (!string.IsNullOrEmpty(txtdk_loc_sd_tk.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_sd_tk.Text.Trim();
                    break;
                case "kh":
                    if (!string.IsNullOrEmpty(txtdk_loc_sd_kh.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_sd_kh.Text.Trim();
                    break;
                case "vt":
                    if (!string.IsNullOrEmpty(txtdk_loc_sd_vt.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_sd_vt.Text.Trim();
                    break;
            }
            return advance;
        }
        #endregion

        #region GetAdvancePs -> lay ps
        /// <summary>
        /// Adds the date range before any typed condition. For example, with sdate and edate of the
        /// first and last day of a month, and "tk like '5%'" typed, the result is "1=1 AND ngay_ct
        /// &gt;= 'first' AND ngay_ct &lt;= 'last' AND tk like '5%'" with the eight-digit strings in
        /// place of first and last.
        /// </summary>
        private string GetAdvancePS(string type)
        {
            string advance = "1=1";
            advance = advance + " AND ngay_ct >= '" + this.sdate + "'";
            advance = advance + " AND ngay_ct <= '" + this.edate + "'";
            switch (type)
            {
                case "tk":
                    if (!string.IsNullOrEmpty(txtdk_loc_ps_tk.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_ps_tk.Text.Trim();
                    break;
                case "kh":
                    if (!string.IsNullOrEmpty(txtdk_loc_ps_kh.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_ps_kh.Text.Trim();
                    break;
                case "vt":
                    if (!string.IsNullOrEmpty(txtdk_loc_ps_vt.Text.Trim()))
                        advance = advance + " AND " + txtdk_loc_ps_vt.Text.Trim();
                    break;
            }
            return advance;
        }
        #endregion
        #endregion

        /// <summary>
        /// Runs the rich text box content as one batch. It lays out every returned result set as
        /// its own row: a grid with "Xuất Excel" and "Copy ra" buttons, with a draggable splitter
        /// between rows. The whole layout replaces the content of the tabresult_free ScrollViewer.
        /// </summary>
        private void btnloc_free_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string sql = GetRTBString(txtloc_free);
                if (string.IsNullOrEmpty(sql))
                {
                    MessageBox.Show("Điều kiện lọc không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    txtloc_free.Focus();
                    return;
                }
                cmd = new SqlCommand(sql);
                string getMessage;
                dsResult = Startup.ExcuteReaderDataSet(cmd, out getMessage);
                // Any message text the helper hands back goes to txtMessage. It is shown even when
                // result sets were also returned.
                if (!string.IsNullOrEmpty(getMessage))
                {
                    txtMessage.Text = getMessage;
                }
                // A null DataSet hides the open-all button and leaves the previous result layout
                // in place.
                if (dsResult != null)
                {
                    btnOpenAllWindow.Visibility = Visibility.Visible;
                    TabItem tab = (TabItem)FindName("tabresult_free");
                    Grid gridMain = new Grid();
                    gridMain.Name = "gridOfGrid";
                    int totalTable = dsResult.Tables.Count;
                    for (int i = 0; i < totalTable; i++)
                    {
                        gridMain.RowDefinitions.Add(new RowDefinition());
                        Grid gridResult = new Grid();
                        gridResult.Name = "GridResult" + i.ToString();
                        gridResult.Margin = new Thickness(0, 0, 0, 12);
                        RowDefinition gridRow = new RowDefinition();
                        gridRow.Height = new GridLength();
                        RowDefinition buttonRow = new RowDefinition();
                        buttonRow.Height = new GridLength(25);
                        gridResult.RowDefinitions.Add(gridRow);
                        gridResult.RowDefinitions.Add(buttonRow);


                        XamDataGrid xamDataGrid = new XamDataGrid();
                        xamDataGrid.FieldLayoutSettings.AllowClipboardOperations = AllowClipboardOperations.All;
                        xamDataGrid.Name = "GrdResult" + i.ToString();
                        xamDataGrid.Loaded += xamDataGrid_Loaded;
                        // Clone copies only the schema, so column types can be changed before any
                        // rows are added. Copy keeps the original values, and the "Copy ra" XML
                        // export uses those instead of the converted ones the grid shows.
                        DataTable CloneTable = dsResult.Tables[i].Clone();
                        DataTable tbExport = dsResult.Tables[i].Copy();
                        // Decimal columns are retyped to double and binary columns to string, so
                        // the grid receives simple types. The binary values themselves are
                        // converted row by row below.
                        for (int j = 0; j < CloneTable.Columns.Count; j++)
                        {
                            if (CloneTable.Columns[j].DataType.Name.ToLower().Equals("decimal"))
                                CloneTable.Columns[j].DataType = typeof(System.Double);
                            else
                                if (CloneTable.Columns[j].DataType.Name.ToLower().Equals("byte[]"))
                                CloneTable.Columns[j].DataType = typeof(string);
                        }
                        foreach (DataRow row in dsResult.Tables[i].Rows)
                        {
                            object[] values = row.ItemArray;
                            for (int j = 0; j < values.Length; j++)
                            {
                                object t = values[j];
                                // DBNull cells have their own type and are never byte arrays, so
                                // only real binary values go through ConvertArrayByteToString.
                                if (t.GetType().Name.ToLower().Equals("byte[]"))
                                {
                                    values[j] = Startup.ConvertArrayByteToString((byte[])t);
                                }
                            }
                            CloneTable.Rows.Add(values);
                        }
                        xamDataGrid.DataSource = CloneTable.DefaultView;
                        gridResult.Children.Add(xamDataGrid);
                        ContextMenu contextMenu = CreateContextMenu();
                        contextMenu.DataContext = xamDataGrid;
                        xamDataGrid.ContextMenu = contextMenu;
                        Grid.SetRow(xamDataGrid, 0);
                        Button buttonExportExcel = new Button();
                        buttonExportExcel.Content = "Xuất Excel";
                        buttonExportExcel.Width = 100;
                        buttonExportExcel.HorizontalAlignment = HorizontalAlignment.Right;
                        // xamDataGrid is declared inside the loop, so each handler captures its
                        // own grid. Every export button exports only the result set above it.
                        buttonExportExcel.Click += delegate (object s, RoutedEventArgs a)
                        {
                            Startup.ExportToExcel(xamDataGrid);
                        };
                        Button buttonPasteInto = new Button();
                        buttonPasteInto.Content = "Copy ra";
                        buttonPasteInto.Width = 100;
                        buttonPasteInto.Margin = new Thickness(0, 0, 125, 0);
                        buttonPasteInto.HorizontalAlignment = HorizontalAlignment.Right;
                        // tbExport is also a per-iteration local, so each "Copy ra" button exports
                        // the unconverted copy of its own result set.
                        buttonPasteInto.Click += delegate (object s, RoutedEventArgs a)
                        {
                            Startup.ExportToXML(tbExport);
                        };
                        gridResult.Children.Add(buttonExportExcel);
                        gridResult.Children.Add(buttonPasteInto);
                        Grid.SetRow(buttonExportExcel, 1);
                        Grid.SetRow(buttonPasteInto, 1);
                        Grid.SetColumn(gridResult, 0);
                        Grid.SetRow(gridResult, i);
                        gridMain.Children.Add(gridResult);
                        // The last result gets no splitter. Each splitter shares its result's row
                        // and sits on the bottom edge, so dragging it resizes that row.
                        if (i < totalTable - 1)
                        {
                            GridSplitter separator = new GridSplitter();
                            Grid.SetColumn(separator, 0);
                            Grid.SetRow(separator, i);
                            separator.Background = Brushes.Gray;
                            separator.VerticalAlignment = VerticalAlignment.Bottom;
                            separator.HorizontalAlignment = HorizontalAlignment.Stretch;
                            separator.ShowsPreview = true;
                            separator.Height = 5;
                            gridMain.Children.Add(separator);
                        }
                    }
                    (tab.Content as ScrollViewer).Content = gridMain;
                }
                else
                    btnOpenAllWindow.Visibility = Visibility.Collapsed;
            }
            catch (SqlException)
            {
                MessageBox.Show("Điều kiện lọc không hợp lệ!", "FK.NET", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Sizes a result grid to show about eight records plus a fixed 32 pixels for header and
        /// chrome. For example, rows 20 pixels high give a height of 20 * 8 + 32 = 192. Grids with
        /// no records keep their default height.
        /// </summary>
        void xamDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if ((sender as XamDataGrid).Records.Count > 0)
            {
                var record = RecordPresenter.FromRecord((sender as XamDataGrid).Records[0]) as DataRecordPresenter;
                (sender as XamDataGrid).Height = record.ActualHeight * 8 + 32;
            }
        }

        private void txtloc_free_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Reformats after a left-Ctrl+V paste. The work is queued at Background priority so it
        /// runs after the paste has reached the document. The whole text is read, cleared,
        /// re-rendered by SqlFormatProvider, and the caret is moved to the end.
        /// </summary>
        private void txtloc_free_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.V)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    string text = GetRTBString((sender as RichTextBox));
                    RichTextBox rtb = sender as RichTextBox;
                    rtb.Document.Blocks.Clear();
                    SqlFormatProvider.Format(rtb, text);
                    rtb.Selection.Select(rtb.Document.Blocks.LastBlock.ElementEnd, rtb.Document.Blocks.LastBlock.ElementEnd);
                }));

            }
        }

        /// <summary>
        /// Returns the plain text of the whole FlowDocument, from start to end, including the
        /// paragraph breaks.
        /// </summary>
        private string GetRTBString(RichTextBox rtb)
        {
            TextRange textRange = new TextRange(
                // TextPointer to the start of content in the RichTextBox.
                rtb.Document.ContentStart,
                // TextPointer to the end of content in the RichTextBox.
                rtb.Document.ContentEnd
                );
            return textRange.Text;
        }

        /// <summary>
        /// Lists the rows of functionList in grdFunList. A SqlException is wrapped in a plain
        /// Exception and rethrown, not shown in a message box.
        /// </summary>
        private void btnloc_func_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string sql = "SELECT * FROM functionList";
                cmd = new SqlCommand(sql);
                string getMessage;
                dsResult = Startup.ExcuteReaderDataSet(cmd, out getMessage);
                if (dsResult != null)
                {
                    grdFunList.DataSource = dsResult.Tables[0].DefaultView;
                }
            }
            catch (SqlException ex)
            {
                throw new Exception("Error: " + ex);
            }
        }

        /// <summary>
        /// F5 opens the active function in a modal FormFunction. The active record must be a data
        /// record with "function" and "parameters" cells. The parameter text is handed to
        /// LoadListPrameter before the dialog is shown.
        /// </summary>
        private void grdFunList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                string func = (grdFunList.ActiveRecord as DataRecord).Cells["function"].Value.ToString();
                string para = (grdFunList.ActiveRecord as DataRecord).Cells["parameters"].Value.ToString();
                FormFunction popupForm = new FormFunction();
                popupForm.FunctionName = func;
                popupForm.LoadListPrameter(para);
                popupForm.Title = "Execute - " + popupForm.FunctionName;
                popupForm.ShowDialog();
            }
        }

        /// <summary>
        /// The menu has only the "Open in new window" item. Callers set the menu's DataContext to
        /// the grid, which is how newWindow_Click finds the grid to copy.
        /// </summary>
        public ContextMenu CreateContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            MenuItem newWindow = new MenuItem();
            newWindow.Header = "Open in new window";
            newWindow.Click += newWindow_Click;
            menu.Items.Add(newWindow);
            return menu;
        }

        /// <summary>
        /// Hides the grid whose context menu raised the click, found through the menu item's parent
        /// ContextMenu and its DataContext.
        /// </summary>
        private void remove_Click(object sender, RoutedEventArgs e)
        {
            XamDataGrid grid = (((sender as MenuItem).Parent as ContextMenu).DataContext as XamDataGrid);
            grid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The new popup grid is bound to the same DataSource object as the source grid, so no
        /// table data is copied.
        /// </summary>
        private void newWindow_Click(object sender, RoutedEventArgs e)
        {
            XamDataGrid gridNew = new XamDataGrid();
            gridNew.DataSource = (((sender as MenuItem).Parent as ContextMenu).DataContext as XamDataGrid).DataSource;
            PopupWindow popup = new PopupWindow();
            popup.mainContent.Children.Add(gridNew);
            popup.Show();
        }

        /// <summary>
        /// Auto-sizes every field of the first field layout, so the grid must already have at least
        /// one layout when Loaded fires.
        /// </summary>
        private void grid_Loaded(object sender, RoutedEventArgs e)
        {
            XamDataGrid grid = sender as XamDataGrid;
            foreach (Field field in grid.FieldLayouts[0].Fields)
            {
                field.PerformAutoSize();
            }
        }

        /// <summary>
        /// Opens one popup per result grid in the free query layout. It flattens the children of
        /// each inner Grid and keeps only XamDataGrid instances, so buttons and splitters are
        /// skipped. Each popup's Excel button exports the popup's own grid.
        /// </summary>
        private void btnOpenAllWindow_Click(object sender, RoutedEventArgs e)
        {
            TabItem tab = (TabItem)FindName("tabresult_free");
            Grid grid = (Grid)(tab.Content as ScrollViewer).Content;
            foreach (object obj in grid.Children.OfType<Grid>().SelectMany(g => g.Children.Cast<object>()))
            {
                if (obj is XamDataGrid)
                {
                    XamDataGrid newXamGrid = new XamDataGrid();
                    newXamGrid.DataSource = (obj as XamDataGrid).DataSource;
                    PopupWindow popupWindow = new PopupWindow();
                    popupWindow.mainContent.Children.Add(newXamGrid);
                    popupWindow.btnExcel.Click += delegate (object s, RoutedEventArgs a)
                    {
                        Startup.ExportToExcel(newXamGrid);
                    };
                    popupWindow.Show();
                }
            }
        }

        private void btnCopyVao_Click(object sender, RoutedEventArgs e)
        {
            FrmListTable popup = new FrmListTable();
            popup.ShowDialog();
        }

        /// <summary>
        /// Checks the old and new length text before asking the server which objects use that type
        /// and length. Character types need whole numbers. numeric needs "precision,scale" with two
        /// whole numbers. For example, "18,2" passes, while "18" and "18,2,1" fail. Any other type
        /// is sent without checks.
        /// </summary>
        private void btnloc_datatype_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtOldLength.Text.Trim()))
            {
                MessageBox.Show("Không đúng định dạng!");
                txtOldLength.Focus();
                return;
            }
            if (string.IsNullOrEmpty(txtNewLength.Text.Trim()))
            {
                MessageBox.Show("Không đúng định dạng!");
                txtNewLength.Focus();
                return;
            }
            switch (cbDataType.Text)
            {
                case "nvarchar":
                case "varchar":
                case "char":
                case "nchar":
                    int result;
                    if (!int.TryParse(txtOldLength.Text, out result))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtOldLength.Focus();
                        return;
                    }
                    if (!int.TryParse(txtNewLength.Text, out result))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtNewLength.Focus();
                        return;
                    }
                    break;
                case "numeric":
                    if (!txtOldLength.Text.Contains(','))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtOldLength.Focus();
                        return;
                    }
                    if (!txtNewLength.Text.Contains(','))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtNewLength.Focus();
                        return;
                    }
                    int r; string[] list;
                    list = txtOldLength.Text.Split(',');
                    if (list.Length != 2)
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtOldLength.Focus();
                        return;
                    }
                    if (!int.TryParse(list[0], out r))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtOldLength.Focus();
                        return;
                    }
                    if (!int.TryParse(list[1], out r))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtOldLength.Focus();
                        return;
                    }
                    list = txtNewLength.Text.Split(',');
                    if (list.Length != 2)
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtNewLength.Focus();
                        return;
                    }
                    if (!int.TryParse(list[0], out r))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtNewLength.Focus();
                        return;
                    }
                    if (!int.TryParse(list[1], out r))
                    {
                        MessageBox.Show("Không đúng định dạng!");
                        txtNewLength.Focus();
                        return;
                    }
                    break;

            }

            cmd = new SqlCommand("exec [00_Sua_do_rong_cot] @column_type, @old_column_length, @new_column_length");
            // Lengths are sent as the raw text, so numeric sizes reach the procedure in the same
            // "p,s" form that was validated above.
            cmd.Parameters.Add(new SqlParameter("@column_type", SqlDbType.VarChar)).Value = cbDataType.Text;
            cmd.Parameters.Add(new SqlParameter("@old_column_length", SqlDbType.VarChar)).Value = txtOldLength.Text;
            cmd.Parameters.Add(new SqlParameter("@new_column_length", SqlDbType.VarChar)).Value = txtNewLength.Text;
            string getMessage = "";
            dsResult = Startup.ExcuteReaderDataSet(cmd, out getMessage);
            // Grids are bound only when exactly four result sets come back. Tables 0 to 2 list
            // tables, views and procedures. Table 3 is not shown but holds the procedure text that
            // Button_Click reads from dsResult.
            if (dsResult != null && dsResult.Tables.Count == 4)
            {
                grdTablesList.DataSource = dsResult.Tables[0].DefaultView;
                grdViewsList.DataSource = dsResult.Tables[1].DefaultView;
                grdProcList.DataSource = dsResult.Tables[2].DefaultView;
            }
        }

        /// <summary>
        /// After confirmation, runs every alterField statement from the table and view lists, then
        /// recreates each listed procedure from the text saved in dsResult.Tables[3]. Progress is
        /// written to a frmExcuteInfo window. The first exception stops the whole run and is shown,
        /// and statements already run stay applied.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Bạn có chắc muốn điều chỉnh độ rộng kiểu dữ liệu?", "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    frmExcuteInfo frm = new frmExcuteInfo();
                    frm.AddText(".......... UPDATE TABLE ...........");
                    frm.Show();
                    frm.Focus();
                    if (grdTablesList.DataSource != null)
                    {
                        DataView dv = grdTablesList.DataSource as DataView;
                        foreach (DataRowView dr in dv)
                        {
                            cmd = new SqlCommand(dr["alterField"].ToString());
                            Startup.ExcuteNonQuery(cmd);
                            frm.AddText("\r\n" + dr["alterField"].ToString());
                        }
                    }
                    if (grdViewsList.DataSource != null)
                    {
                        frm.AddText("\r\n");
                        frm.AddText("\r\n.......... UPDATE VIEW ...........");
                        DataView dv = grdViewsList.DataSource as DataView;
                        foreach (DataRowView dr in dv)
                        {
                            cmd = new SqlCommand(dr["alterField"].ToString());
                            Startup.ExcuteNonQuery(cmd);
                            frm.AddText("\r\n" + dr["alterField"].ToString());
                        }
                    }
                    if (grdProcList.DataSource != null)
                    {
                        frm.AddText("\r\n");
                        frm.AddText("\r\n.......... UPDATE STORE ...........");
                        DataView dv = grdProcList.DataSource as DataView;
                        for (int i = 0; i < dv.Count; i++)
                        {
                            int index = i;
                            // Gathers every stored text row whose Pro_name matches the listed
                            // procedure, in the order Select returns them.
                            DataRow[] objects = dsResult.Tables[3].Select("Pro_name LIKE '" + dv[index]["Pro_name"].ToString() + "'");
                            string proc = "";
                            foreach (DataRow dr in objects)
                            {
                                // Rows that already contain a line break are joined as they are.
                                // Other rows get a "\n" so each one ends up on its own line.
                                if (dr["Pro_content"].ToString().Contains('\n'))
                                    proc += dr["Pro_content"].ToString();
                                else
                                    proc = proc + dr["Pro_content"].ToString() + "\n";
                            }
                            // Puts "GO " before each ALTER PROCEDURE and then splits. The
                            // lookahead keeps "ALTER PROCEDURE" at the start of the next piece,
                            // and a line holding only GO is also a split point. For example,
                            // "ALTER PROCEDURE a ... ALTER PROCEDURE b ..." becomes "", "ALTER
                            // PROCEDURE a ...", "ALTER PROCEDURE b ...", so index 0, the text
                            // before the first ALTER, is skipped.
                            proc = proc.Replace("ALTER PROCEDURE", "GO ALTER PROCEDURE");
                            string[] lProc = Regex.Split(proc, @"GO (?=ALTER PROCEDURE)|^\s*GO\s*$", RegexOptions.Multiline);
                            for (int j = 1; j < lProc.Length; j++)
                            {
                                SqlCommand command = new SqlCommand(lProc[j]);
                                Startup.ExcuteNonQuery(command);
                            }
                            frm.AddText("\r\n UPDATE Store [" + dv[index]["Pro_name"].ToString() + "]");
                        }
                    }
                    frm.AddText("\r\n.......... HOÀN TẤT ...........");
                    MessageBox.Show("Hoàn tất");
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the chosen workbook into a DataTable through Startup and hands it to a modal
        /// import window. Cancelling the dialog does nothing.
        /// </summary>
        private void btnImportExcel_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "excel|*.xls;*.xlsx";
            dlg.Multiselect = false;
            if ((bool)dlg.ShowDialog())
            {
                String fileName = dlg.FileName;
                DataTable table = Startup.GetDataFromExcel(fileName);
                FormImportExcel popup = new FormImportExcel(table);
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// Fills the base type and current size for the UDT chosen in cbDataType2. Character types
        /// show CHARACTER_MAXIMUM_LENGTH. numeric shows precision and scale joined by a comma, for
        /// example 18 and 2 give "18,2". For other types the old length box keeps its earlier text.
        /// </summary>
        private void getType()
        {
            DataRowView selected_item = cbDataType2.SelectedItem as DataRowView;

            if (selected_item == null)
                return;

            txtDataType2.Text = selected_item["DATA_TYPE"].ToString();
            switch (txtDataType2.Text)
            {
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "char":
                    txtOldLength2.Text = selected_item["CHARACTER_MAXIMUM_LENGTH"].ToString();
                    break;
                case "numeric":
                    txtOldLength2.Text = selected_item["NUMERIC_PRECISION"].ToString() + "," + selected_item["NUMERIC_SCALE"].ToString();
                    break;
            }
        }

        private void cbDataType2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            getType();
        }

        /// <summary>
        /// Loads the chosen procedure's text and suggests UDTs for its parameter and DECLARE lines.
        /// The batch returns the text lines in table 0 and a map from UDT-typed column names to
        /// their UDT in table 1. Each declaration gets a "recommend" value in which base types such
        /// as varchar, numeric or smalldatetime are replaced by the UDT of a column with the same
        /// or a shorter name. The full text is shown with CREATE turned into ALTER.
        /// </summary>
        private void btngetProc_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(cbProc.Text.Trim())) return;
            try
            {
                cmd = new SqlCommand("EXEC dbo.[GetStoreContent2] @pro_name; select domain_name as udt_name, column_name, MAX(data_type ) as data_type from information_schema.columns where domain_name not like '' group by domain_name, column_name");
                cmd.Parameters.Add(new SqlParameter("@pro_name", SqlDbType.VarChar)).Value = cbProc.Text;
                string getMessage;
                dsResult = Startup.ExcuteReaderDataSet(cmd, out getMessage);

                string proText = "";
                string str;
                // The column is added before Clone, so the declaration table also has "recommend"
                // and ItemArray can be copied straight across.
                dsResult.Tables[0].Columns.Add("recommend");
                DataTable grdDeclare = dsResult.Tables[0].Clone();
                foreach (DataRow dr in dsResult.Tables[0].Rows)
                {
                    str = dr["text"].ToString() + Environment.NewLine;
                    proText += str;
                    if (str.Trim().ToUpper().StartsWith("@") || str.Trim().ToUpper().StartsWith("DECLARE"))
                    {
                        DataRow row = grdDeclare.NewRow();
                        row.ItemArray = dr.ItemArray;
                        str = str.Trim();
                        // Splitting on commas also cuts sizes such as numeric(38,2). The loop
                        // below joins a piece holding "(" but no ")" with the next piece holding
                        // ")" but no "(", so "@a numeric(38" and "2)" become "@a numeric(38,2)"
                        // again.
                        string[] declares = str.Split(',');

                        // xử lý trường hợp numeric(38,
                        List<string> decs = new List<string>();
                        for (int i = 0; i < declares.Length; i++)
                        {
                            if (declares[i].Contains("(") && !declares[i].Contains(")"))
                            {
                                if (i + 1 < declares.Length && declares[i + 1].Contains(")") && !declares[i + 1].Contains("("))
                                {
                                    decs.Add(declares[i].Trim() + "," + declares[i + 1].Trim());
                                    i++;
                                }
                                else
                                {
                                    decs.Add(declares[i]);
                                }
                            }
                            else
                                decs.Add(declares[i]);
                        }

                        for (int i = 0; i < decs.Count; i++)
                        {
                            string tmp = decs[i].Trim();
                            string tmpUpper = tmp.ToUpper();
                            int charLength = 0;
                            bool isNumber = false;
                            // smalldatetime always maps to udt_ngay_ct, spliced in place. The 13
                            // skipped characters are the length of the word.
                            if (tmpUpper.Contains("SMALLDATETIME"))
                            {
                                int vIndex = tmpUpper.IndexOf("SMALLDATETIME");
                                tmp = tmp.Substring(0, vIndex) + "udt_ngay_ct" + tmp.Substring(vIndex + 13);
                            }
                            // Repeats while the upper-case copy still holds a character or numeric
                            // type word. Each pass rewrites tmpUpper, either with the chosen UDT
                            // name in its original lower case or with blanks over the type, so
                            // each type found is handled once and the loop ends.
                            while (tmpUpper.Contains("VARCHAR") || tmpUpper.Contains("NVARCHAR") || tmpUpper.Contains("CHAR") || tmpUpper.Contains("NCHAR") || tmpUpper.Contains("NUMERIC"))
                            {
                                // Longer names are tried before the shorter names they contain,
                                // NVARCHAR before VARCHAR and NCHAR before CHAR, so the search
                                // does not stop on the embedded word.
                                int vIndex = tmpUpper.IndexOf("NVARCHAR"); charLength = 7;
                                if (vIndex == -1)
                                {
                                    vIndex = tmpUpper.IndexOf("VARCHAR"); charLength = 8;
                                    if (vIndex == -1)
                                    {
                                        vIndex = tmpUpper.IndexOf("NCHAR"); charLength = 4;
                                        if (vIndex == -1)
                                        {
                                            vIndex = tmpUpper.IndexOf("CHAR"); charLength = 5;
                                            if (vIndex == -1)
                                            {
                                                vIndex = tmpUpper.IndexOf("NUMERIC"); charLength = 7;
                                                if (vIndex == -1)
                                                {
                                                    isNumber = true;
                                                    vIndex = tmpUpper.IndexOf("SMALLDATETIME"); charLength = 13;
                                                    if (vIndex == -1)
                                                    {
                                                        vIndex = tmpUpper.IndexOf("INT"); charLength = 3;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (vIndex > -1)
                                {
                                    string strVar = "";
                                    int len = 0;
                                    // Walks left from the type to the nearest '@' to collect the
                                    // variable name. For "@ma_kh varchar(32)" this gives "ma_kh "
                                    // before trimming. tmp was already trimmed above, so
                                    // tmp.Trim() uses the same indexes as tmp.
                                    for (int k = vIndex - 1; k >= 0; k--)
                                    {
                                        if (tmp.Trim()[k] != '@')
                                        {
                                            strVar = tmp.Trim()[k] + strVar;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    int strVarLength = strVar.Trim().Length;
                                    // Every occurrence of the two letters a and s, in any case, is
                                    // removed from the collected name, so an "AS" between name and
                                    // type does not end up in the lookup.
                                    strVar = strVar.Replace("as", "");
                                    strVar = strVar.Replace("AS", "");
                                    strVar = strVar.Replace("As", "");
                                    strVar = strVar.Replace("aS", "");
                                    strVar = strVar.Trim();
                                    vIndex = tmp.Length;
                                    len = 0;
                                    // Scans past the name and type to find where the type text
                                    // ends. A space always ends it. A comma ends it for types
                                    // flagged isNumber. A ")" ends it for the others and is
                                    // counted in len. vIndex becomes the start of the text kept
                                    // after the replacement.
                                    for (int k = tmp.IndexOf(strVar) + strVarLength + charLength + 1; k < tmp.Length; k++)
                                    {
                                        if (tmp[k].Equals(' '))
                                        {
                                            vIndex = k + 1;
                                            break;
                                        }
                                        if (tmp[k].Equals(',') & isNumber)
                                        {
                                            vIndex = k;
                                            break;
                                        }
                                        else if (tmp[k].Equals(')') && !isNumber)
                                        {
                                            len++;
                                            vIndex = k + 1;
                                            break;
                                        }
                                        else
                                            len++;
                                    }
                                    // DataTable LIKE with no wildcard acts as equality, and Select
                                    // is case-insensitive by default. If nothing matches, trailing
                                    // "_" parts are dropped one at a time, for example "ma_kh_cu"
                                    // is tried as "ma_kh" and then "ma", until a column is found
                                    // or no underscore is left.
                                    DataRow[] r = dsResult.Tables[1].Select("column_name LIKE '" + strVar + "'");
                                    if (r.Length == 0)
                                    {
                                        //bo di '_'
                                        string tmpStrVar = strVar;
                                        while (r.Length == 0 && (tmpStrVar.Contains("_")))
                                        {
                                            string[] arrStrVar = tmpStrVar.Split(new char[] { '_' });
                                            string[] outPutStrVar = new string[arrStrVar.Length - 1];
                                            Array.Copy(arrStrVar, outPutStrVar, arrStrVar.Length - 1);
                                            tmpStrVar = string.Join("_", outPutStrVar);
                                            r = dsResult.Tables[1].Select("column_name LIKE '" + tmpStrVar + "'");
                                        }

                                    }
                                    if (r.Length != 0)
                                    {
                                        string dType = r[0]["udt_name"].ToString();
                                        // A variable declared as varchar that matches a column
                                        // stored as char gets udt_para_ma_dm instead of that
                                        // column's UDT.
                                        if (r[0]["data_type"].ToString().Equals("char") && tmpUpper.Contains("VARCHAR")) dType = "udt_para_ma_dm";
                                        // Rebuilds the declaration as name, one space, UDT, then
                                        // the rest starting at vIndex. The same splice is made in
                                        // tmpUpper so the loop stops seeing this type.
                                        tmp = tmp.Substring(0, tmp.IndexOf(strVar) + strVarLength) + " " + dType + tmp.Substring(vIndex, tmp.Length - vIndex);
                                        tmpUpper = tmpUpper.Substring(0, tmpUpper.IndexOf(strVar.ToUpper()) + strVarLength) + " " + dType + tmpUpper.Substring(vIndex, tmpUpper.Length - vIndex);                                     
                                    }
                                    else
                                    {
                                        // No column matched. Only the search copy changes: the
                                        // type is covered with spaces so the loop moves on, and
                                        // the real text keeps its original type.
                                        tmpUpper = tmpUpper.Substring(0, tmpUpper.IndexOf(strVar.ToUpper()) + strVarLength + 1) + " " + "".PadLeft(charLength + len, ' ') + tmpUpper.Substring(vIndex, tmpUpper.Length - vIndex);
                                    }
                                }
                            }

                            // Any UDT name starting with udt_ma or udt_tk is replaced by
                            // udt_para_ma_dm. The name is read up to the next space or comma after
                            // the first "udt_". For example, "@ma_kh udt_ma_kh" becomes "@ma_kh
                            // udt_para_ma_dm".
                            if (tmp.Contains("udt_ma") || tmp.Contains("udt_tk"))
                            {
                                int szVar = tmp.IndexOf("udt_");
                                string tmpStrVar = "";
                                for (int f = szVar; f < tmp.Length; f++)
                                {
                                    if (tmp[f] != ' ' && tmp[f] != ',')
                                    {
                                        tmpStrVar += tmp[f].ToString();
                                    }
                                    else break;
                                }
                                tmp = tmp.Replace(tmpStrVar, "udt_para_ma_dm");
                            }
                            decs[i] = tmp;
                        }
                        // The pieces were trimmed, so the rebuilt line joins them with a bare
                        // comma and no space after it.
                        str = String.Join(",", decs.ToArray());
                        row["recommend"] = str;
                        grdDeclare.Rows.Add(row);
                    }
                }
                // The replacements are case-sensitive, so only the listed spellings of CREATE PROC
                // and CREATE PROCEDURE become ALTER PROCEDURE. Button_Click_1 splits the text on
                // that exact phrase.
                proText = proText.Replace("CREATE procedure", "ALTER PROCEDURE");
                proText = proText.Replace("CREATE PROCEDURE", "ALTER PROCEDURE");
                proText = proText.Replace("CREATE proc", "ALTER PROCEDURE");
                proText = proText.Replace("CREATE  PROCEDURE", "ALTER PROCEDURE");
                proText = proText.Replace("CREATE PROC ", "ALTER PROCEDURE ");
                proText = proText.Replace("CREATE  PROC ", "ALTER PROCEDURE ");
                txtProc.Text = proText;
                // Shows how many lines are declarations out of all lines returned for the
                // procedure.
                txtSodong.Text = "Số dòng: " + grdDeclare.DefaultView.Count.ToString() + "/" + dsResult.Tables[0].Rows.Count.ToString();
                grdDeclare1.DataSource = grdDeclare.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs the edited procedure text from txtProc with the same GO splitting as Button_Click.
        /// Text before the first ALTER PROCEDURE, which is piece 0, is never run. The first failing
        /// piece stops the loop and shows its message.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                string store = txtProc.Text.Replace("ALTER PROCEDURE", "GO ALTER PROCEDURE");
                string[] lStore = Regex.Split(store, @"GO (?=ALTER PROCEDURE)|^\s*GO\s*$", RegexOptions.Multiline);
                for (int i = 1; i < lStore.Length; i++)
                {
                    SqlCommand command = new SqlCommand(lStore[i]);
                    Startup.ExcuteNonQuery(command);
                }
                MessageBox.Show("Hoàn tất");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// F4 applies the active suggestion. The first three cells are read as the line index, the
        /// original text and the recommended text. The matching line of txtProc has the original
        /// replaced by the recommendation. The lines are split on Environment.NewLine, the same
        /// separator btngetProc_Click used to build the text, so the indexes line up.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (grdDeclare1.ActiveRecord != null)
            {
                if (e.Key == Key.F4)
                {
                    var row = grdDeclare1.ActiveRecord as DataRecord;
                    var _line = Convert.ToInt32(row.Cells[0].Value);
                    var curr = row.Cells[1].Value.ToString().Trim();
                    var next = row.Cells[2].Value.ToString().Trim();
                    string[] delimiters = new string[] { Environment.NewLine };
                    string[] txt = txtProc.Text.Split(delimiters, StringSplitOptions.None);
                    txt[_line] = txt[_line].Replace(curr, next);
                    txtProc.Text = string.Join(Environment.NewLine, txt);
                    // Called directly with null arguments to scroll to and select the edited line
                    // again. The handler does not use its event arguments.
                    grdDeclare1_CellActivated(sender, null);
                }
            }
        }

        /// <summary>
        /// Scrolls the editor to the declaration's line, then selects the whole line. The selection
        /// is queued at Background priority so it runs after the current input and layout work is
        /// done.
        /// </summary>
        private void grdDeclare1_CellActivated(object sender, CellActivatedEventArgs e)
        {
            if (grdDeclare1.ActiveCell != null)
            {
                var row = grdDeclare1.ActiveRecord as DataRecord;

                var _line = Convert.ToInt32(row.Cells[0].Value);
                txtProc.ScrollToLine(_line);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    txtProc.SelectionStart = txtProc.GetCharacterIndexFromLineIndex(_line);
                    txtProc.SelectionLength = txtProc.GetLineLength(_line);
                    txtProc.Focus();
                }));
            }
        }

        /// <summary>
        /// Checks the new size for the chosen UDT, using the same rules as the column-width tab,
        /// then asks the server for everything the change touches. The waiting window is created
        /// with a maximum of 10 and is moved from 5 to 10 as each step ends. Procedure and function
        /// names from tables 2 and 6 are saved as pipe lists for Button_Click_2.
        /// </summary>
        private void btnloc_datatype2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(txtNewLength2.Text.Trim()))
                {
                    MessageBox.Show("Không đúng định dạng!");
                    txtNewLength2.Focus();
                    return;
                }
                switch (cbDataType2.Text)
                {
                    case "nvarchar":
                    case "varchar":
                    case "char":
                    case "nchar":
                        int result;
                        if (!int.TryParse(txtNewLength2.Text, out result))
                        {
                            MessageBox.Show("Không đúng định dạng!");
                            txtNewLength2.Focus();
                            return;
                        }
                        break;
                    case "numeric":
                        if (!txtNewLength2.Text.Contains(','))
                        {
                            MessageBox.Show("Không đúng định dạng!");
                            txtNewLength2.Focus();
                            return;
                        }
                        int r; string[] list;
                        list = txtNewLength2.Text.Split(',');
                        if (list.Length != 2)
                        {
                            MessageBox.Show("Không đúng định dạng!");
                            txtNewLength2.Focus();
                            return;
                        }
                        if (!int.TryParse(list[0], out r))
                        {
                            MessageBox.Show("Không đúng định dạng!");
                            txtNewLength2.Focus();
                            return;
                        }
                        if (!int.TryParse(list[1], out r))
                        {
                            MessageBox.Show("Không đúng định dạng!");
                            txtNewLength2.Focus();
                            return;
                        }
                        break;
                }

                FrmWaiting Waiting = new FrmWaiting(10.0);
                Waiting.pgStatus = "Đang xử lý ...";
                Waiting.Show();
                Waiting.Set(5.0);

                cmd = new SqlCommand("exec [00_Sua_do_rong_UDT] @column_type, @new_column_length");
                cmd.Parameters.Add(new SqlParameter("@column_type", SqlDbType.VarChar)).Value = cbDataType2.Text;
                cmd.Parameters.Add(new SqlParameter("@new_column_length", SqlDbType.VarChar)).Value = txtNewLength2.Text;
                string getMessage = "";
                Waiting.Set(6.0);
                dsModifyUdt = Startup.ExcuteReaderDataSet(cmd, out getMessage);

                if (dsModifyUdt != null)
                {
                    Waiting.Set(7.0);
                    grdTablesList2.DataSource = dsModifyUdt.Tables[0].DefaultView;
                    Waiting.Set(8.0);
                    grdViewsList2.DataSource = dsModifyUdt.Tables[1].DefaultView;
                    Waiting.Set(9.0);
                    grdProcList2.DataSource = dsModifyUdt.Tables[2].DefaultView;
                    var outPut = new List<string>();
                    DataRowCollection arrRow = dsModifyUdt.Tables[2].Rows;
                    storeList = string.Empty;
                    // The first column of every procedure row is trimmed and joined with "|". For
                    // example, rows p1 and p2 give "p1|p2".
                    foreach (DataRow dr in dsModifyUdt.Tables[2].Rows) outPut.Add(dr[0].ToString().Trim());
                    storeList = string.Join("|", outPut.ToArray());

                    outPut.Clear();
                    functionList = string.Empty;
                    grdFuncsList2.DataSource = dsModifyUdt.Tables[6].DefaultView;
                    arrRow = dsModifyUdt.Tables[2].Rows;
                    foreach (DataRow dr in dsModifyUdt.Tables[6].Rows) outPut.Add(dr[0].ToString().Trim());
                    functionList = string.Join("|", outPut.ToArray());
                }
                // The execute button is enabled even when no result came back. Button_Click_2 does
                // nothing unless dsModifyUdt is set.
                btnTT.IsEnabled = true;
                Waiting.Set(10.0);
                Waiting.Activate();
                Waiting.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Gathers the script rows of result tables 0, 1 and 4, in that order, into a query, status
        /// and content table for the execution window. Rows that are only "GO" are dropped. status
        /// is left empty and content repeats the query.
        /// </summary>
        private DataTable getQuery()
        {
            DataTable table = new DataTable();
            table.Columns.Add("query", typeof(string));
            table.Columns.Add("status", typeof(string));
            table.Columns.Add("content", typeof(string));

            // day la hang chu Query la.Tables[0]
            if (dsModifyUdt.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < dsModifyUdt.Tables[0].Rows.Count; i++)
                {
                    if (!dsModifyUdt.Tables[0].Rows[i]["query"].ToString().Trim().ToUpper().Equals("GO"))
                    {
                        DataRow newRow = table.NewRow();
                        newRow[0] = dsModifyUdt.Tables[0].Rows[i]["query"].ToString();
                        newRow[2] = newRow[0];
                        table.Rows.Add(newRow);
                    }
                }
            }

            // dong day la hang chu Query la.Tables[1]
            if (dsModifyUdt.Tables[1].Rows.Count > 0)
            {
                for (int i = 0; i < dsModifyUdt.Tables[1].Rows.Count; i++)
                {
                    if (!dsModifyUdt.Tables[1].Rows[i]["query"].ToString().Trim().ToUpper().Equals("GO"))
                    {
                        DataRow newRow = table.NewRow();
                        newRow[0] = dsModifyUdt.Tables[1].Rows[i]["query"].ToString();
                        newRow[2] = newRow[0];
                        table.Rows.Add(newRow);
                    }
                }
            }

            if (dsModifyUdt.Tables[4].Rows.Count > 0)
            {
                for (int i = 0; i < dsModifyUdt.Tables[4].Rows.Count; i++)
                {
                    if (!dsModifyUdt.Tables[4].Rows[i]["query"].ToString().Trim().ToUpper().Equals("GO"))
                    {
                        cmd = new SqlCommand(dsModifyUdt.Tables[4].Rows[i]["query"].ToString());
                        DataRow newRow = table.NewRow();
                        newRow[0] = dsModifyUdt.Tables[4].Rows[i]["query"].ToString();
                        newRow[2] = newRow[0];
                        table.Rows.Add(newRow);
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// After confirmation, builds the full ordered step table for frmExecR08. Top to bottom, it
        /// holds: function drops, procedure drops, the UDT scripts, a second copy of those scripts
        /// with the _tmp names swapped, procedure restores from files, function restores from
        /// files, and a final row asking for DataFieldLength.xml. The drops come first because they
        /// are inserted at index 0.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (dsModifyUdt != null)
            {
                try
                {
                    if (MessageBox.Show("Bạn có chắc muốn điều chỉnh độ rộng kiểu dữ liệu?", "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        // Per-type working folder under the current directory. The restore steps
                        // below list files from its StoreProcedure and Functions subfolders.
                        Startup.strPath = Directory.GetCurrentDirectory() + "\\Extend_udt\\" + cbDataType2.Text.Trim() + "\\";
                        btnTT.IsEnabled = false;
                        resource res = new resource();
                        DataTable table = getQuery();
                        //backup udt
                        DataTable tableClone = table.Copy();
                        int totalRow = tableClone.Rows.Count;
                        string udtType = cbDataType2.Text.Trim();
                        if (totalRow > 0)
                        {
                            // Appends an altered copy of each UDT script. Every row except the
                            // last has "<type>_tmp" replaced by "<type>". The last row has
                            // "<type>" replaced by "<type>_tmp". For example, with type udt_x, a
                            // row that renames udt_x_tmp gets udt_x in the copy.
                            for (int i = 0; i < totalRow; i++)
                            {
                                DataRow dr = table.NewRow();
                                if (i != totalRow - 1)
                                    dr[0] = tableClone.Rows[i][0].ToString().Replace(udtType + "_tmp", udtType);
                                else
                                    dr[0] = tableClone.Rows[i][0].ToString().Replace(udtType, udtType + "_tmp");
                                dr[2] = dr[0];
                                table.Rows.Add(dr);
                            }
                        }

                        //backup store
                        string[] str = storeList.Split(new char[] { '|' });
                        int s = str.Length;
                        string inList = string.Empty;
                        var ps = new List<string>();
                        // The list starts with an empty entry, so the name list passed to
                        // BackupProcedures always begins with ''. For example, procedures a and b
                        // give "'','a','b'".
                        ps.Add(string.Empty);
                        for (int i = 0; i < s; i++)
                        {
                            if (str[i].Trim() != "")
                            {
                                ps.Add(str[i]);
                                DataRow dr = table.NewRow();
                                dr[0] = "IF EXISTS (SELECT 1 FROM sys.objects WHERE name = '" + str[i] + "' AND type = 'P') DROP PROCEDURE [" + str[i] + "]";
                                dr[2] = "Backup store procedure [" + str[i] + "]";
                                // Inserting at 0 places each drop before every earlier row, so the
                                // last listed procedure's drop ends up first.
                                table.Rows.InsertAt(dr, 0);
                            }
                        }
                        inList = string.Join(",", ps.Select(x => "'" + x + "'").ToArray());
                        res.BackupProcedures(inList);

                        //restore store

                        string[] lFile = new string[0];
                        // Every file found in the StoreProcedure folder becomes one restore row
                        // whose query is the file's text plus a newline.
                        lFile = res.GetFileList(Path.Combine(Startup.strPath, "StoreProcedure"));
                        foreach (string file in lFile)
                        {
                            DataRow dr = table.NewRow();
                            dr[0] = res.GetStreamText(file) + "\n";
                            dr[2] = "Restore " + Path.GetFileName(file);
                            table.Rows.Add(dr);
                        }

                        // backup function
                        str = functionList.Split(new char[] { '|' });
                        s = str.Length;
                        // The name list is cleared with no leading empty entry, so functions f1
                        // and f2 give "'f1','f2'", and no functions give an empty string.
                        ps.Clear();
                        for (int i = 0; i < s; i++)
                        {
                            if (str[i].Trim() != "")
                            {
                                ps.Add(str[i]);
                                DataRow dr = table.NewRow();
                                dr[0] = string.Format("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))\tDROP FUNCTION [dbo].[{0}] ", str[i]);
                                dr[2] = "Backup function [" + str[i] + "]";
                                table.Rows.InsertAt(dr, 0);
                            }
                        }
                        inList = string.Join(",", ps.Select(x => "'" + x + "'").ToArray());
                        res.BackupFunctions(inList);

                        //restore function
                        lFile = new string[0];
                        lFile = res.GetFileList(Path.Combine(Startup.strPath, "Functions"));
                        foreach (string file in lFile)
                        {
                            DataRow dr = table.NewRow();
                            dr[0] = res.GetStreamText(file) + "\n";
                            dr[2] = "Restore " + Path.GetFileName(file);
                            table.Rows.Add(dr);
                        }
                        //them dong ghi vao datafieldlength
                        DataRow drow = table.NewRow();
                        drow[0] = "Create a file DataFieldLength.xml";
                        drow[2] = drow[0];
                        table.Rows.Add(drow);
                        frmExecR08 popupForm = new frmExecR08(table, cbDataType2.Text);
                        popupForm.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Reads a JSON array of flat objects into a table of string columns with a simple text
        /// split. Brackets are removed, objects are split on "},{", and pairs are split on commas
        /// and the first colon. Column names come from the first object only. A value containing a
        /// comma, colon, brace or bracket, or whitespace between "}," and "{", splits in the wrong
        /// place.
        /// </summary>
        private DataTable ConvertJSONToDataTable(string uriJsonFile)
        {
            string jsonString = "";
            StringBuilder sb = new StringBuilder();
            using (StreamReader reader = new StreamReader(uriJsonFile))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                }
            }
            jsonString = sb.ToString();

            DataTable dt = new DataTable();
            string[] jsonStringArray = Regex.Split(jsonString.Replace("[", "").Replace("]", ""), "},{");
            List<string> ColumnsName = new List<string>();
            foreach (string jSA in jsonStringArray)
            {
                string[] jsonStringData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");
                foreach (string ColumnsNameData in jsonStringData)
                {
                    try
                    {
                        int idx = ColumnsNameData.IndexOf(":");
                        // The name stops one character before the colon, which drops the closing
                        // quote. For example, "a":"1" gives the name a after the opening quote is
                        // removed, and the value 1 once its quotes are removed.
                        string ColumnsNameString = ColumnsNameData.Substring(0, idx - 1);
                        string ColumnsValue = ColumnsNameData.Substring(idx + 1);
                        if (!ColumnsName.Contains(ColumnsNameString))
                        {
                            ColumnsName.Add(ColumnsNameString.Replace("\"", ""));
                        }
                    }
                    catch (Exception)
                    {
                        throw new Exception(string.Format("Error Parsing Column Name : {0}", ColumnsNameData));
                    }

                }
                break;
            }
            foreach (string AddColumnName in ColumnsName)
            {
                dt.Columns.Add(AddColumnName);
            }
            foreach (string jSA in jsonStringArray)
            {
                string[] RowData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");
                DataRow nr = dt.NewRow();
                foreach (string rowData in RowData)
                {
                    try
                    {
                        int idx = rowData.IndexOf(":");
                        string RowColumns = rowData.Substring(0, idx - 1).Replace("\"", "");
                        string RowDataString = rowData.Substring(idx + 1).Replace("\"", "");
                        nr[RowColumns] = RowDataString;
                    }
                    catch (Exception)
                    {
                        // A pair that cannot be parsed, or that names a column not in the first
                        // object, is skipped, and the rest of the row is kept.
                        continue;
                    }
                }
                dt.Rows.Add(nr);
            }
            return dt;
        }

        /// <summary>
        /// Compares the live database's column types with the JSON baseline. NULL lengths,
        /// precisions and scales are written as the text 'null', so the baseline must also use
        /// "null" for missing values. Pairs match on table and column name. A column that differs
        /// in type or any size is listed. Columns present on only one side are ignored.
        /// </summary>
        private void btncheck_datatype_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtlinkfilecheckversion.Text)) return;
            try
            {
                DataTable dtSource = ConvertJSONToDataTable(txtlinkfilecheckversion.Text);
                cmd = new SqlCommand("select table_name,column_name,data_type,case when character_maximum_length IS NULL THEN 'null' ELSE cast(character_maximum_length as varchar(50)) END as character_maximum_length,case when numeric_precision IS NULL THEN 'null' ELSE cast(numeric_precision as varchar(50)) END as numeric_precision,case when numeric_scale IS NULL THEN 'null' ELSE cast(numeric_scale as varchar(50)) END as numeric_scale from information_schema.columns");
                string getMessage = "";
                DataTable dtRequest = Startup.ExcuteReaderDataSet(cmd, out getMessage).Tables[0];
                var query = from standard in dtSource.AsEnumerable()
                            join current in dtRequest.AsEnumerable() on new
                            {
                                a = standard.Field<string>("table_name"),
                                b = standard.Field<string>("column_name")
                            } equals new
                            {
                                a = current.Field<string>("table_name"),
                                b = current.Field<string>("column_name")
                            }
                            where standard.Field<string>("data_type").Trim().ToLower() != current.Field<string>("data_type").Trim().ToLower() ||
                            standard.Field<string>("character_maximum_length").Trim().ToLower() != current.Field<string>("character_maximum_length").Trim().ToLower() ||
                            standard.Field<string>("numeric_precision").Trim().ToLower() != current.Field<string>("numeric_precision").Trim().ToLower() ||
                            standard.Field<string>("numeric_scale").Trim().ToLower() != current.Field<string>("numeric_scale").Trim().ToLower()
                            select new
                            {
                                table_name = current.Field<string>("table_name"),
                                column_name = current.Field<string>("column_name"),
                                data_type = current.Field<string>("data_type"),
                                old_character_maximum_length = current.Field<string>("character_maximum_length"),
                                old_numeric = current.Field<string>("numeric_precision") + "," + current.Field<string>("numeric_scale"),
                                new_character_maximum_length = standard.Field<string>("character_maximum_length"),
                                new_numeric = standard.Field<string>("numeric_precision") + "," + standard.Field<string>("numeric_scale")
                            };
                // Groups the differences by type plus old and new sizes, so the summary grid shows
                // each distinct change once and the detail grid shows every column. The query is
                // deferred: each grid runs it again when it enumerates the results.
                var grp = query.GroupBy(datatype => new { datatype.data_type, datatype.new_character_maximum_length, datatype.new_numeric, datatype.old_character_maximum_length, datatype.old_numeric });
                var result = from g in grp select new { data_type = g.Key.data_type, new_character_maximum_length = g.Key.new_character_maximum_length, new_numeric = g.Key.new_numeric, old_character_maximum_length = g.Key.old_character_maximum_length, old_numeric = g.Key.old_numeric };
                grdresultCheckdataTypeVersion.DataSource = result;
                grdresultCheckdataTypeVersionDetail.DataSource = query;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Picks the baseline download link from the middle part of a three-part version. For
        /// example, "11.5.2" gives 5. Only the values 3 to 7 have a link, and any other value
        /// leaves the hyperlink as it was.
        /// </summary>
        private void txtVersion_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtVersion.Text.Trim())) return;

            var ss = txtVersion.Text.Trim().Split(new char[] { '.' });
            int version = 0;
            if (ss.Length == 3 && int.TryParse(ss[1], out version))
            {
                DataSet ds = new DataSet();
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                string uri = "";
                switch (version)
                {
                    case 3:
                        uri = "http://dl.vendor.example/accounting/datatypes/fa11_datatypes_03.json";
                        break;
                    case 4:
                        uri = "http://dl.vendor.example/accounting/datatypes/fa11_datatypes_04.json";
                        break;
                    case 5:
                        uri = "http://dl.vendor.example/accounting/datatypes/fa11_datatypes_05.json";
                        break;
                    case 6:
                        uri = "http://dl.vendor.example/accounting/datatypes/fa11_datatypes_06.json";
                        break;
                    case 7:
                        uri = "http://dl.vendor.example/accounting/datatypes/fa11_datatypes_07.json";
                        break;
                }

                if (!string.IsNullOrEmpty(uri))
                {
                    linkDTVersion.NavigateUri = new Uri(uri);
                    linkDTVersion.Inlines.Clear();
                    linkDTVersion.Inlines.Add(uri);
                }
            }
        }

        /// <summary>
        /// Downloads the linked baseline to a chosen path. WebClient.DownloadFile blocks the UI
        /// thread until the file is saved.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "json|*.json";
                if ((bool)dlg.ShowDialog())
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(e.Uri, dlg.FileName);
                    }
                    MessageBox.Show("Hoàn tất!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnbrowsefile_datatype_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "json|*.json";
            dlg.Multiselect = false;
            if ((bool)dlg.ShowDialog())
            {
                txtlinkfilecheckversion.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Queues rsc.layQuery on the UI dispatcher at Background priority. The empty catch only
        /// covers the queuing call, because the query itself runs later.
        /// </summary>
        private void count_process(DataTable dt, string _udt_o, string _udt_n)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    dt = rsc.layQuery(_udt_o, _udt_n);
                }), DispatcherPriority.Background);

            }
            catch { }
        }

        /// <summary>
        /// Turns "18.2" into "18,2", so a numeric size typed with a dot passes the comma check in
        /// btnloc_datatype2_Click.
        /// </summary>
        private void txtNewLength2_LostFocus(object sender, RoutedEventArgs e)
        {
            txtNewLength2.Text = txtNewLength2.Text.Replace('.', ',');
        }

        #region TabInfor

        /// <summary>
        /// SelectionChanged also bubbles up from combos inside the tabs, so only a real ExTabItem
        /// counts. Only switching to TabFEI loads the connection list and puts the portal panel in
        /// view mode.
        /// </summary>
        private void TabInfor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            ExTabItem eti = e.AddedItems[0] as ExTabItem;
            if (eti == null) return;

            if (eti != TabFEI) return;
            Load_tkhddt();
            SetFEI(0);
        }

        #region Tab Options
        public bool IsEditOptions
        {
            get { return (bool)GetValue(IsEditOptionProperty); }
            set { SetValue(IsEditOptionProperty, value); }
        }
        public bool IsEditMK
        {
            get { return (bool)GetValue(IsEditMKProperty); }
            set { SetValue(IsEditMKProperty, value); }
        }
        public bool IsAddMK
        {
            get { return (bool)GetValue(IsAddMKProperty); }
            set { SetValue(IsAddMKProperty, value); }
        }
        /// <summary>
        /// Outside Azure, creates the companion invoice database and its edmkh and hddt_fast
        /// tables. The table checks run only in the branch that has just created the database. A
        /// database that already exists is left untouched, even if a table is missing.
        /// </summary>
        public void KiemTraDatabase()
        {
            SqlCommand cmd = new SqlCommand("SELECT value FROM sysvar WHERE name = 'M_DB_AZURE' AND value = '1'");
            DataTable kq = Sql.ExcuteReader(cmd).Tables[0];
            if (kq.Rows.Count == 0)
            {
                cmd = new SqlCommand("SELECT name FROM sys.databases WHERE name = N'HDDT_FA11'");
                kq = Sql.ExcuteReader(cmd).Tables[0];
                if (kq.Rows.Count == 0)
                {
                    cmd = new SqlCommand("CREATE DATABASE [HDDT_FA11]");
                    Sql.ExcuteNonQuery(cmd);

                    cmd = new SqlCommand("SELECT 1 FROM HDDT_FA11.sys.tables WHERE name = 'edmkh'");
                    kq = Sql.ExcuteReader(cmd).Tables[0];
                    if (kq.Rows.Count == 0)
                    {
                        string sql = "CREATE TABLE [HDDT_FA11].[dbo].[edmkh](";
                        sql += "[ma_kh] [char](32) NOT NULL,";
                        sql += "[network_key] [char](32) NULL,";
                        sql += "[ghi_chu] [nvarchar](128) NULL,";
                        sql += "CONSTRAINT [PK_edmkh] PRIMARY KEY CLUSTERED";
                        sql += "(";
                        sql += "[ma_kh] ASC";
                        sql += ")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                        sql += ") ON [PRIMARY]";
                        cmd = new SqlCommand(sql);
                        Sql.ExcuteNonQuery(cmd);
                    }

                    cmd = new SqlCommand("SELECT 1 FROM HDDT_FA11.sys.tables WHERE name = 'hddt_fast'");
                    kq = Sql.ExcuteReader(cmd).Tables[0];
                    if (kq.Rows.Count == 0)
                    {
                        string sql = "CREATE TABLE HDDT_FA11..hddt_fast(publickey varchar(2000), privatekey varchar(2000))";
                        cmd = new SqlCommand(sql);
                        Sql.ExcuteNonQuery(cmd);
                    }
                }
            }
        }
        /// <summary>
        /// Called each time the invoice tab is opened. The database is checked first because
        /// LoadEdmkh reads from it. Options, accounts and invoice books are then reloaded.
        /// </summary>
        private void LoadHDDT()
        {
            dtedmkh = new DataTable();
            dtqshddt = new DataTable();
            dtcommandqs = new DataTable();

            KiemTraDatabase();
            LoadOptions();
            LoadEdmkh();
            LoadChuyenDoi();
        }
        private void UpdateOptions()
        {
            SqlCommand cmd = new SqlCommand("HddtOptionSysvar_update");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@name", SqlDbType.VarChar).Value = txtOptions.Text.Trim();
            cmd.Parameters.Add("@value", SqlDbType.VarChar).Value = txtOption.Text.Trim();
            cmd.Parameters.Add("@type", SqlDbType.TinyInt).Value = 1;
            Sql.ExcuteNonQuery(cmd);
            dbop.Rows[txtOptions.SelectedIndex]["value"] = txtOption.Text.Trim();

            cmd.Parameters["@name"].Value = txtSysvars.Text.Trim();
            cmd.Parameters["@value"].Value = txtSysvar.Text.Trim();
            cmd.Parameters["@type"].Value = 2;
            Sql.ExcuteNonQuery(cmd);
            dbsys.Rows[txtSysvars.SelectedIndex]["value"] = txtSysvar.Text.Trim();
            MessageBox.Show("Chương trình thực hiện xong. Vui lòng chạy lại chương trình để đồng bộ!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Returns the dich_vu_hddt value of the first unit returned by inforConnectService. It
        /// returns 0 when there is no row or the value is not a whole number.
        /// </summary>
        private int partner_inv()
        {
            int status = 0;
            DataSet ds = new DataSet();
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "EXEC inforConnectService @ma_dvcs";
            cmd.Parameters.Add("@ma_dvcs", SqlDbType.Char).Value = SysObj.DmdvcsInfo.Rows[0]["ma_dvcs"].ToString().Trim();
            ds = Sql.ExcuteReader(cmd);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                int.TryParse(dr["dich_vu_hddt"].ToString().Trim(), out status);
            }
            return status;
        }
        /// <summary>
        /// Refills both combos from HddtOptionSysvar. M_TIEN_0_THUE is listed only when partner_inv
        /// returns 1. The first item of each combo is selected when it has rows, which fills the
        /// value boxes through the SelectedItemChanged handlers.
        /// </summary>
        private void LoadOptions()
        {
            SqlCommand cmd = new SqlCommand("HddtOptionSysvar");
            cmd.CommandType = CommandType.StoredProcedure;
            DataSet ds = Sql.ExcuteReader(cmd);
            dbop = ds.Tables[0];
            dbsys = ds.Tables[1];
            txtOptions.ItemsProvider.Items.Clear();
            txtSysvars.ItemsProvider.Items.Clear();
            foreach (DataRow dr in dbop.Rows)
            {
                ExComboBoxDataItem item = new ExComboBoxDataItem();
                item.DisplayText = dr["name"].ToString();
                item.Value = dr["name"].ToString();
                if (dr["name"].ToString().Trim().Equals("M_TIEN_0_THUE"))
                {
                    if (partner_inv().Equals(1)) txtOptions.ItemsProvider.Items.Add(item);
                }
                else
                    txtOptions.ItemsProvider.Items.Add(item);
            }
            foreach (DataRow dr in dbsys.Rows)
            {
                ExComboBoxDataItem item = new ExComboBoxDataItem();
                item.DisplayText = dr["name"].ToString();
                item.Value = dr["name"].ToString();
                txtSysvars.ItemsProvider.Items.Add(item);
            }
            if (dbop.Rows.Count > 0) txtOptions.SelectedIndex = 0;
            if (dbsys.Rows.Count > 0) txtSysvars.SelectedIndex = 0;
        }
        /// <summary>
        /// Toggles edit mode, with the label worked out from the old state. From view mode the
        /// label becomes "Lưu" and editing starts. Pressing again sets the label to "Sửa", ends
        /// editing and saves.
        /// </summary>
        private void btnsua_Click(object sender, RoutedEventArgs e)
        {
            btnsua.Content = IsEditOptions ? "Sửa" : "Lưu";
            IsEditOptions = !IsEditOptions;
            if (!IsEditOptions)
            {
                UpdateOptions();
            }
        }
        /// <summary>
        /// Leaves edit mode and reloads the shown values from the cached rows by calling the
        /// selection handlers directly. Those handlers ignore their event arguments.
        /// </summary>
        private void btnhuy_Click(object sender, RoutedEventArgs e)
        {
            IsEditOptions = false;
            btnsua.Content = "Sửa";
            txtOptions_SelectedItemChanged(txtOptions, null);
            txtSysvars_SelectedItemChanged(txtSysvars, null);
        }
        /// <summary>
        /// Looks up the combo's current name in the cached option rows and shows its value and
        /// description. Nothing changes when there is no match.
        /// </summary>
        private void txtOptions_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DataRow[] foundRow = dbop.Select(string.Format("name ='{0}' ", txtOptions.Value));
            if (foundRow != null && foundRow.Count() > 0)
            {
                txtOption.Text = foundRow[0]["value"].ToString().Trim();
                tblOptiosDes.Text = foundRow[0]["descript"].ToString().Trim();
            }
        }
        private void txtSysvars_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DataRow[] foundRow = dbsys.Select(string.Format("name ='{0}' ", txtSysvars.Value));
            if (foundRow != null && foundRow.Count() > 0)
            {
                txtSysvar.Text = foundRow[0]["value"].ToString().Trim();
                tblSysvarDes.Text = foundRow[0]["descript"].ToString().Trim();
            }
        }
        #endregion

        #region Tab User
        /// <summary>
        /// Lists the connection accounts of the database named in txtdbname, numbered by ma_kh.
        /// Activating the first record fills the edit boxes through GrdInfo_RecordActivated. Under
        /// Azure nothing is loaded.
        /// </summary>
        private void LoadEdmkh()
        {
            if (IsAzure) return;
            cmd = new SqlCommand(string.Format("SELECT ROW_NUMBER() OVER(ORDER BY ma_kh) AS stt, ma_kh, network_key, ghi_chu FROM {0}..edmkh", txtdbname.Text.Trim()));
            dtedmkh = Sql.ExcuteReader(cmd).Tables[0];
            GrdInfo.DataSource = dtedmkh.DefaultView;
            if (GrdInfo.Records.Count > 0)
                GrdInfo.ActiveRecord = GrdInfo.Records[0];
        }
        /// <summary>
        /// Returns early when the grid is empty or the record carries no data item. Otherwise the
        /// three boxes are copied from the record's cells, and the key is copied without trimming.
        /// </summary>
        private void GrdInfo_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            var currentRecord = (DataRecord)e.Record;
            if (GrdInfo.Records.Count == 0 || GrdInfo.ActiveRecord == null) return;
            if (currentRecord == null) return;
            if (currentRecord.DataItem == null) return;
            if (e.Record is DataRecord)
            {
                txtten_dn.Text = currentRecord.Cells["ma_kh"].Value.ToString().Trim();
                txtpassword.Text = currentRecord.Cells["network_key"].Value.ToString();
                txtghichu.Text = currentRecord.Cells["ghi_chu"].Value.ToString().Trim();
            }
        }
        /// <summary>
        /// When the button reads "Lưu", validation must pass before the save. A failed check
        /// returns before the toggle, so edit mode stays on. Otherwise the label and IsEditMK flip
        /// together.
        /// </summary>
        private void btnChange_Click(object sender, RoutedEventArgs e)
        {
            if (btnChange.Content.Equals("Lưu"))
            {
                if (CheckMK()) UpdateMk();
                else return;
            }
            btnChange.Content = IsEditMK ? "Đổi mật khẩu" : "Lưu";
            IsEditMK = !IsEditMK;
        }
        /// <summary>
        /// Updates the key and note of the row whose ma_kh equals the trimmed name, then reloads
        /// the grid. Under Azure it returns before writing anything.
        /// </summary>
        private void UpdateMk()
        {
            if (IsAzure) return;
            cmd = new SqlCommand(string.Format("UPDATE {0}..edmkh SET network_key= @network_key, ghi_chu=@ghi_chu WHERE ma_kh=@ma_kh", txtdbname.Text.Trim()));
            cmd.Parameters.Add("@ma_kh", SqlDbType.VarChar).Value = txtten_dn.Text.Trim();
            cmd.Parameters.Add("@network_key", SqlDbType.VarChar).Value = txtpassword.Text.Trim();
            cmd.Parameters.Add("@ghi_chu", SqlDbType.VarChar).Value = txtghichu.Text.Trim();
            Startup.ExcuteNonQuery(cmd);
            MessageBox.Show("Chương trình thực hiện xong!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            LoadEdmkh();
        }
        /// <summary>
        /// Leaves both edit and add mode, restores the button labels and reselects the first
        /// account so the boxes show saved values again.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsEditMK = false;
            IsAddMK = false;
            btnChange.Content = "Đổi mật khẩu";
            btnAdd.Content = "Thêm tài khoản";
            if (GrdInfo.Records.Count > 0)
                GrdInfo.ActiveRecord = GrdInfo.Records[0];
        }
        /// <summary>
        /// Works the same way as btnChange_Click but for adding. A successful save inserts the
        /// account, and a failed check keeps add mode on.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (btnAdd.Content.Equals("Lưu"))
            {
                if (CheckMK()) InsertMk();
                else return;
            }
            btnAdd.Content = IsAddMK ? "Thêm tài khoản" : "Lưu";
            IsAddMK = !IsAddMK;
        }
        /// <summary>
        /// Name and key must be non-empty. Under Azure the check stops there. In add mode the name
        /// is also looked up so an existing ma_kh is refused and selected for editing.
        /// </summary>
        private bool CheckMK()
        {
            if (string.IsNullOrEmpty(txtten_dn.Text))
            {
                MessageBox.Show("Nhập mã tài khoản!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtten_dn.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(txtpassword.Text))
            {
                MessageBox.Show("Nhập khóa bảo mật!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                btnGetPass.Focus();
                return false;
            }
            if (IsAzure) return true;
            if (IsAddMK)
            {
                cmd = new SqlCommand(string.Format("SELECT 1 FROM {0}..edmkh WHERE ma_kh=@ma_kh", txtdbname.Text.Trim()));
                cmd.Parameters.Add("@ma_kh", SqlDbType.VarChar).Value = txtten_dn.Text.Trim();
                DataSet dt = Sql.ExcuteReader(cmd);
                if (dt.Tables[0].Rows.Count > 0)
                {
                    MessageBox.Show("Mã kết nối đã tồn tại!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    txtten_dn.Select(0, txtten_dn.Text.Trim().Length);
                    txtten_dn.Focus();
                    return false;
                }
            }
            return true;
        }
        private void InsertMk()
        {
            if (IsAzure) return;
            cmd = new SqlCommand(string.Format("INSERT INTO {0}..edmkh(ma_kh,network_key,ghi_chu) VALUES(@ma_kh,@network_key,@ghi_chu)", txtdbname.Text.Trim()));
            cmd.Parameters.Add("@ma_kh", SqlDbType.VarChar).Value = txtten_dn.Text.Trim();
            cmd.Parameters.Add("@network_key", SqlDbType.VarChar).Value = txtpassword.Text.Trim();
            cmd.Parameters.Add("@ghi_chu", SqlDbType.VarChar).Value = txtghichu.Text.Trim();
            Startup.ExcuteNonQuery(cmd);
            MessageBox.Show("Chương trình thực hiện xong!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            LoadEdmkh();
        }
        /// <summary>
        /// NEWID without dashes, in lower case, gives 32 hexadecimal characters, which fits the
        /// char(32) network_key column created in KiemTraDatabase.
        /// </summary>
        private void btnGetPass_Click(object sender, RoutedEventArgs e)
        {
            cmd = new SqlCommand("SELECT LOWER(REPLACE(NEWID(), '-', ''))");
            DataSet dt = Sql.ExcuteReader(cmd);
            txtpassword.Text = dt.Tables[0].Rows[0][0].ToString();
        }
        private void btncopyPass_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtpassword.Text.Trim());
        }
        #endregion

        #region Tab Chuyển đổi
        /// <summary>
        /// Lists invoice books whose template is marked is_hddt = 1, in row order, and selects the
        /// first one. This fills the template and serial boxes through
        /// txtma_qs_SelectedItemChanged.
        /// </summary>
        private void LoadChuyenDoi()
        {
            string sql = "select dmqs.* from dmqs inner join dmmauhd on dmqs.mau_hd =dmmauhd.mau_hd where is_hddt = 1";
            cmd = new SqlCommand(sql);
            dtqshddt = Sql.ExcuteReader(cmd).Tables[0];
            txtma_qs.ItemsProvider.Items.Clear();
            foreach (DataRow dr in dtqshddt.Rows)
            {
                ExComboBoxDataItem item = new ExComboBoxDataItem();
                item.DisplayText = dr["ma_qs"].ToString();
                item.Value = dr["ma_qs"].ToString();
                txtma_qs.ItemsProvider.Items.Add(item);
            }
            if (dtqshddt.Rows.Count > 0) txtma_qs.SelectedIndex = 0;
        }
        /// <summary>
        /// One procedure call returns seven result sets. Tables 0 to 4 and 6 go to the grids. Table
        /// 5 holds the conversion statements that ChuyenDoi runs later.
        /// </summary>
        private void LocChuyenDoi()
        {
            string sql = "exec ChuyenDoiQuyenHddt @ma_qs";
            cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = txtma_qs.Text.Trim();
            DataSet ds = Sql.ExcuteReader(cmd);
            // mã phiếu thanh toán
            GrdHDA.DataSource = ds.Tables[0].DefaultView;
            GrdHD1.DataSource = ds.Tables[1].DefaultView;
            GrdHD3.DataSource = ds.Tables[2].DefaultView;
            GrdPXF.DataSource = ds.Tables[3].DefaultView;
            GrdHD7.DataSource = ds.Tables[4].DefaultView;
            dtcommandqs = ds.Tables[5];
            // Hóa đơn đăng ký không liên tục
            GrdHoaDon.DataSource = ds.Tables[6].DefaultView;
        }
        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtma_qs.Text)) return;
            LocChuyenDoi();
            isFilterQs = true;
        }
        /// <summary>
        /// Uses the combo index as a row index into dtqshddt, which depends on the combo being
        /// filled in the same row order.
        /// </summary>
        private void txtma_qs_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            txtmau_hd.Text = dtqshddt.Rows[txtma_qs.SelectedIndex]["mau_hd"].ToString().Trim();
            txtso_seri.Text = dtqshddt.Rows[txtma_qs.SelectedIndex]["so_seri"].ToString().Trim();
        }
        /// <summary>
        /// Conversion is allowed only after a filter. It stops with a message when all six grids
        /// are empty, and adds a warning to the prompt when GrdHoaDon lists invoice numbers that
        /// are not continuous. The prompt's default answer is No.
        /// </summary>
        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (isFilterQs)
            {
                if (GrdHDA.Records.Count == 0 && GrdHD1.Records.Count == 0 && GrdHD3.Records.Count == 0 && GrdPXF.Records.Count == 0 && GrdHD7.Records.Count == 0 && GrdHoaDon.Records.Count == 0)
                {
                    MessageBox.Show(string.Format("Không có hóa đơn nào thuộc quyển {0} có mẫu là {1}, số seri là {2}!", txtma_qs.Text.Trim(), txtmau_hd.Text.Trim(), txtso_seri.Text.Trim()), "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                string str = string.Empty;
                if (GrdHoaDon.Records.Count > 0)
                    str = "Có số hóa đơn không liên tục. ";

                if (MessageBox.Show(string.Format(str + "Có chắc chắn chuyển hóa đơn điện tử vào quyển {0} có mẫu là {1}, số seri là {2} không?", txtma_qs.Text.Trim(), txtmau_hd.Text.Trim(), txtso_seri.Text.Trim()), "Contoso Ledger", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;

                ChuyenDoi();
            }
            else
                MessageBox.Show("Chọn lọc quyển trước khi chuyển!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        /// <summary>
        /// Runs each conversion statement from dtcommandqs in row order, showing step i+1 of the
        /// total. The progress maximum is one more than the step count. Blank rows are skipped
        /// without moving the bar. An exception from a statement is not caught here and ends the
        /// loop.
        /// </summary>
        private void ChuyenDoi()
        {
            if (dtcommandqs == null || dtcommandqs.Rows.Count == 0) return;
            int totalStep = dtcommandqs.Rows.Count;
            FrmWaiting Waiting = new FrmWaiting(totalStep + 1);
            Waiting.Show();
            for (int i = 0; i < totalStep; i++)
            {
                Waiting.pgStatus = string.Format("Đang thực hiện {0}/{1}", i + 1, totalStep);
                if (dtcommandqs.Rows[i][0].ToString().Trim() == string.Empty) continue;
                cmd = new SqlCommand(dtcommandqs.Rows[i][0].ToString().Trim());
                Sql.ExcuteNonQuery(cmd);
                Waiting.Set(i + 1);
            }
            Waiting.Close();
            Waiting.Set(totalStep);
            MessageBox.Show("Chương trình thực hiện xong!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        #endregion

        #region Tab Đổi mã trạng thái
        /// <summary>
        /// Fills the voucher combo from the semicolon list in dmloaihdthue for type '01GTKT', split
        /// by dbo.Split and joined to dmct. Each item's value is m_phdbf, which btndoi_Click uses
        /// as the table to update. The status combo is then filled from dmtthddt.
        /// </summary>
        private void load_ct()
        {
            string sql = "Declare @ltma_ct varchar(100) select @ltma_ct = ma_ct_qs from dmloaihdthue where loai_hd_thue = '01GTKT' select b.ma_ct, b.ten_ct, b.m_phdbf from dbo.Split(@ltma_ct,';') a inner join dmct b on a.items= b.ma_ct order by ma_ct";
            DataTable dtct = Sql.ExcuteReader(new SqlCommand(sql)).Tables[0];
            txtma_ct.ItemsProvider.Items.Clear();
            foreach (DataRow dr in dtct.Rows)
            {
                ExComboBoxDataItem item = new ExComboBoxDataItem();
                item.DisplayText = dr["ma_ct"].ToString() + " - " + dr["ten_ct"].ToString();
                item.Value = dr["m_phdbf"].ToString();
                txtma_ct.ItemsProvider.Items.Add(item);
                if (dtct.Rows.Count > 0) txtma_ct.SelectedIndex = 0;
            }
            sql = "select tinh_trang_hddt,ten_tinh_trang from dmtthddt order by tinh_trang_hddt";
            DataTable dttt = Sql.ExcuteReader(new SqlCommand(sql)).Tables[0];
            txttrang_thai.ItemsProvider.Items.Clear();
            foreach (DataRow dr in dttt.Rows)
            {
                ExComboBoxDataItem item = new ExComboBoxDataItem();
                item.DisplayText = dr["ten_tinh_trang"].ToString();
                item.Value = dr["tinh_trang_hddt"].ToString();
                txttrang_thai.ItemsProvider.Items.Add(item);
                if (dttt.Rows.Count > 0) txttrang_thai.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Sets the chosen invoice status on every listed stt_rec in the chosen voucher table. The
        /// semicolon list is trimmed, blanks are dropped and single quotes are doubled. For
        /// example, "A1; B2;;" becomes "'A1','B2'".
        /// </summary>
        private void btndoi_Click(object sender, RoutedEventArgs e)
        {
            if (txtstt_rec.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Chưa vào số stt_rec!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtstt_rec.Focus();
            }
            else
            {
                if (MessageBox.Show("Có chắc chắn chuyển các hóa đơn này sang trạng thái " + txttrang_thai.Text.Trim().ToLower() + "?", "FK.NET", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    string sst = txtstt_rec.Text.Trim();
                    string[] list = sst.Split(';');
                    sst = string.Join(",", list.Where(x => x.Trim() != string.Empty).Select(x => "'" + x.Trim().Replace("'", "''") + "'").ToArray());
                    string sql = string.Format("update {0} set tinh_trang_hddt = {1} where stt_rec in ({2})", txtma_ct.Value.ToString().Trim(), txttrang_thai.Value.ToString().Trim(), sst);
                    SqlCommand cmd = new SqlCommand(sql);
                    Sql.ExcuteNonQuery(cmd);
                    MessageBox.Show("Chương trình thực hiện xong!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }
        #endregion

        #region Tab Mã hóa
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process proc = new Process();
        }
        /// <summary>
        /// Opens the link through the shell with its default handler and marks the event handled,
        /// so the hosting frame does not navigate as well.
        /// </summary>
        private void cus_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        #endregion

        #region Load HDDT
        /// <summary>
        /// Outside Azure, loads the stored key pair when exactly one supplier row with ma_ncc '4'
        /// exists. It shows the DES-decrypted and stored forms, and disables key generation once a
        /// pair exists so keys are made only once. With no stored pair, generation is enabled.
        /// Without that supplier it stays disabled.
        /// </summary>
        private void LoadHDDT_Fast()
        {
            if (IsAzure) return;
            string ncc = "SELECT COUNT(ma_ncc) FROM dmncc WHERE ma_ncc = '4'";
            SqlCommand cmd = new SqlCommand(ncc);
            string checkPartner = DalnoLio.Sql.ExcuteScalar(cmd).ToString();
            DataSet ds = new DataSet();
            if (checkPartner == "1")
            {
                string str = string.Format("SELECT publickey, privatekey FROM {0}..hddt_fast", this.txtdbname.Text.Trim());
                cmd = new SqlCommand(str);
                ds = DalnoLio.Sql.ExcuteReader(cmd);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    btn_generate.IsEnabled = false;
                    txtpublic_Key.Text = CryptoDES.Decrypt(ds.Tables[0].Rows[0]["publickey"].ToString().Trim());
                    txtprivate_Key.Text = CryptoDES.Decrypt(ds.Tables[0].Rows[0]["privatekey"].ToString().Trim());
                    txtcrypto_public_Key.Text = ds.Tables[0].Rows[0]["publickey"].ToString().Trim();
                    txtcrypto_private_Key.Text = ds.Tables[0].Rows[0]["privatekey"].ToString().Trim();
                }
                else
                    btn_generate.IsEnabled = true;
            }
            else
                btn_generate.IsEnabled = false;
        }
        /// <summary>
        /// Saves the DES-encrypted forms of both key boxes into hddt_fast of the database named in
        /// txtdbname. Under Azure nothing is written.
        /// </summary>
        private void InsertKey()
        {
            if (IsAzure) return;
            SqlCommand cmd = new SqlCommand(string.Format("INSERT INTO {0}..hddt_fast(publickey, privatekey) VALUES(@publickey,@privatekey)", this.txtdbname.Text.Trim()));
            cmd.Parameters.Add("@publickey", SqlDbType.VarChar).Value = CryptoDES.Encrypt(this.txtpublic_Key.Text.Trim());
            cmd.Parameters.Add("@privatekey", SqlDbType.VarChar).Value = CryptoDES.Encrypt(this.txtprivate_Key.Text.Trim());
            Startup.ExcuteNonQuery(cmd);
            MessageBox.Show("Chương trình thực hiện xong!", "Contoso Ledger", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        /// <summary>
        /// After confirmation, creates an RSA key pair, shows it in plain and DES-encrypted form,
        /// and saves it. The generate button is disabled only when all four boxes ended up
        /// non-empty.
        /// </summary>
        private void btn_generate_Click(object sender, RoutedEventArgs e)
        {
            string pubKey = "";
            string secKey = "";
            if (MessageBox.Show("Bạn có chắc chắn tạo khóa không?" + "\n" + "Khóa chỉ tạo 1 lần duy nhất.", "Contoso Ledger", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.No)
                return;
            Crypto.CreateRSAKeys(ref pubKey, ref secKey);
            this.txtpublic_Key.Text = pubKey;
            this.txtprivate_Key.Text = secKey;
            this.txtcrypto_public_Key.Text = CryptoDES.Encrypt(this.txtpublic_Key.Text.Trim());
            this.txtcrypto_private_Key.Text = CryptoDES.Encrypt(this.txtprivate_Key.Text.Trim());
            this.InsertKey();
            if (this.txtpublic_Key.Text != string.Empty && this.txtprivate_Key.Text != string.Empty && this.txtcrypto_public_Key.Text != string.Empty && this.txtcrypto_private_Key.Text != string.Empty)
            {
                this.btn_generate.IsEnabled = false;
            }
        }
        /// <summary>
        /// Each copy button puts its box's trimmed text on the clipboard, and does nothing when the
        /// box is blank.
        /// </summary>
        private void btncopy_public_Key_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtpublic_Key.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtpublic_Key.Text.Trim());
        }
        private void btncopy_private_Key_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtprivate_Key.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtprivate_Key.Text.Trim());
        }
        private void btncopy_crypto_public_Key_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtcrypto_public_Key.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtcrypto_public_Key.Text.Trim());
        }
        private void btncopy_crypto_private_Key_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtcrypto_private_Key.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtcrypto_private_Key.Text.Trim());
        }
        private void btncopy_crypto_output_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtcrypto_output.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtcrypto_output.Text.Trim());
        }
        /// <summary>
        /// With the checkbox cleared the input is DES-encrypted. With it checked, Crypto.Encode is
        /// used and the header names MD5. Any exception clears the output.
        /// </summary>
        private void btn_crypto_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtcrypto_input.Text.Trim() == string.Empty)
                return;
            try
            {
                if (this.chk_Crypto.IsChecked == false)
                    this.txtcrypto_output.Text = CryptoDES.Encrypt(this.txtcrypto_input.Text.Trim());
                else
                    this.txtcrypto_output.Text = Crypto.Encode(this.txtcrypto_input.Text.Trim());
            }
            catch
            {
                this.txtcrypto_output.Text = string.Empty;
                return;
            }
        }
        /// <summary>
        /// DES-decrypts the input. Text that cannot be decrypted raises an exception, which leaves
        /// the output empty.
        /// </summary>
        private void btn_Decrypto_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtdecrypt_input.Text.Trim() == string.Empty)
                return;
            try
            {
                txtdecrypt_output.Text = CryptoDES.Decrypt(this.txtdecrypt_input.Text.Trim());
            }
            catch
            {
                this.txtdecrypt_output.Text = string.Empty;
                return;
            }
        }
        private void btncopy_decrypto_output_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtdecrypt_output.Text.Trim() != string.Empty)
                Clipboard.SetText(this.txtdecrypt_output.Text.Trim());
        }
        private void btnclear_Crypto_Click(object sender, RoutedEventArgs e)
        {
            this.txtcrypto_input.Clear();
            this.txtcrypto_output.Clear();
            this.txtcrypto_input.Focus();
        }
        private void btnclear_Decrypto_Click(object sender, RoutedEventArgs e)
        {
            this.txtdecrypt_input.Clear();
            this.txtdecrypt_output.Clear();
            this.txtdecrypt_input.Focus();
        }

        /// <summary>
        /// F11 with no modifier keys does two different things. On the invoice tab's user page it
        /// shows or hides the decrypt panel. On the options page, when not editing (btnhuy
        /// disabled), it asks and then adds extra system variables through ExecPressKeyF11.
        /// </summary>
        private void FrmMain_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.F11) && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (this.grb_Decrypt.Visibility == Visibility.Hidden && this.tabhddt.IsSelected && this.TabUser.IsSelected)
                    this.grb_Decrypt.Visibility = Visibility.Visible;
                else if (this.grb_Decrypt.Visibility == Visibility.Visible && this.tabhddt.IsSelected && this.TabUser.IsSelected)
                    this.grb_Decrypt.Visibility = Visibility.Hidden;
                else if (this.TabOptions.IsSelected && !this.btnhuy.IsEnabled)
                {
                    if (MessageBox.Show("Bạn có chắc chắn lấy thêm [sysvar] để chỉnh sửa không!", "Contoso Ledger 11", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;
                    ExecPressKeyF11();
                }
            }
        }
        private void chk_Crypto_Checked(object sender, RoutedEventArgs e)
        {
            this.grb_Encrypt.Header = "Mã hóa (MD5)";
        }
        private void chk_Crypto_Unchecked(object sender, RoutedEventArgs e)
        {
            this.grb_Encrypt.Header = "Mã hóa proxy code, client code,... (DES)";
        }
        #endregion
        #endregion

        /// <summary>
        /// Loads a tab's data each time it is selected, not only the first time. The UDT tab
        /// refills its type and procedure lists. The invoice tab runs LoadHDDT, load_ct and
        /// LoadHDDT_Fast in that order.
        /// </summary>
        private void tabdk_loc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            ExTabItem eti = e.AddedItems[0] as ExTabItem;
            if (eti == null) return;

            if (eti == tabexpand2)
            {
                LoadUdt();
                return;
            }
            if (eti == tabhddt)
            {
                LoadHDDT();
                load_ct();
                LoadHDDT_Fast();
                return;
            }

        }

        /// <summary>
        /// UDTs whose base type is a character or numeric type fill cbDataType2. Each item is a
        /// DataRowView that getType reads for type and size. Every procedure name fills cbProc for
        /// btngetProc_Click.
        /// </summary>
        private void LoadUdt()
        {
            cmd = new SqlCommand("select distinct DOMAIN_NAME,DATA_TYPE,CHARACTER_MAXIMUM_LENGTH,NUMERIC_PRECISION,NUMERIC_SCALE from INFORMATION_SCHEMA.COLUMNS where ISNULL(DOMAIN_NAME,'') not like '' and DATA_TYPE IN ('char','nchar','varchar','nvarchar','numeric') order by DOMAIN_NAME");
            string getMessage = "";
            DataSet ds = Startup.ExcuteReaderDataSet(cmd, out getMessage);
            cbDataType2.DisplayMemberPath = "DOMAIN_NAME";
            cbDataType2.ItemsSource = ds.Tables[0].DefaultView;

            cmd = new SqlCommand("Select name From sys.procedures order by name");
            DataSet dsProc = Startup.ExcuteReaderDataSet(cmd, out getMessage);
            cbProc.DisplayMemberPath = "name";
            cbProc.ItemsSource = dsProc.Tables[0].DefaultView;
        }

        #region Nâng cấp cổng hddt

        /// <summary>
        /// Runs once per window because of isPortalLoaded. It lists connections whose dich_vu_hddt
        /// is 4 and selects the first, which raises txtma_kn_SelectedItemChanged.
        /// </summary>
        private void Load_tkhddt()
        {
            if (isPortalLoaded)
                return;
            string sql = "SELECT ma_kn FROM tkhddt WHERE dich_vu_hddt = 4";
            SqlCommand cmd = new SqlCommand(sql);
            string strMsg = "";
            var ds = Startup.ExcuteReaderDataSet(cmd, out strMsg);
            cboma_kn.ItemsProvider.ItemsSource = ds.Tables[0].DefaultView;
            if (ds.Tables[0].DefaultView.Count > 0)
                cboma_kn.SelectedIndex = 0;
            isPortalLoaded = true;
        }
        /// <summary>
        /// Reads the settings rows for the selected connection. Fewer than six rows leaves the
        /// fields and boxes unchanged. Five values are DES-decrypted into the fields and shown.
        /// NetworkKey is read but not decrypted or shown.
        /// </summary>
        private void LoadPortalInfo()
        {
            string sql = "SELECT * FROM feinvoice WHERE ma_kn = @ma_kn";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@ma_kn", SqlDbType.VarChar).Value = cboma_kn.Value.ToString();
            string strMsg = "";
            var ds = Startup.ExcuteReaderDataSet(cmd, out strMsg);

            if (ds.Tables[0].Rows.Count < 6)
                return;

            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                switch (dr["name"].ToString())
                {
                    case "PortalPublicKey":
                        PortalPublicKey = dr["value"].ToString().Trim();
                        break;
                    case "ProxyPublicKey":
                        ProxyPublicKey = dr["value"].ToString().Trim();
                        break;
                    case "ProxyPrivateKey":
                        ProxyPrivateKey = dr["value"].ToString().Trim();
                        break;
                    case "ProxyCode":
                        ProxyCode = dr["value"].ToString().Trim();
                        break;
                    case "ClientCode":
                        ClientCode = dr["value"].ToString().Trim();
                        break;
                    case "NetworkKey":
                        NetworkKey = dr["value"].ToString().Trim();
                        break;
                }
            }

            PortalPublicKey = CryptoDES.Decrypt(PortalPublicKey);
            ProxyPublicKey = CryptoDES.Decrypt(ProxyPublicKey);
            ProxyPrivateKey = CryptoDES.Decrypt(ProxyPrivateKey);
            ProxyCode = CryptoDES.Decrypt(ProxyCode);
            ClientCode = CryptoDES.Decrypt(ClientCode);

            txtPortalPublicKey.Text = PortalPublicKey;
            txtProxyPublicKey.Text = ProxyPublicKey;
            txtProxyPrivateKey.Text = ProxyPrivateKey;
            txtProxyCode.Text = ProxyCode;
            txtClientCode.Text = ClientCode;
        }
        private void btnFEISua_Click(object sender, RoutedEventArgs e)
        {
            SetFEI(1);
            txtClientCode.Focus();
        }

        private void btnFEILuu_Click(object sender, RoutedEventArgs e)
        {
            PortalPublicKey = txtPortalPublicKey.Text;
            ProxyPublicKey = txtProxyPublicKey.Text;
            ProxyPrivateKey = txtProxyPrivateKey.Text;
            ProxyCode = txtProxyCode.Text;
            ClientCode = txtClientCode.Text;

            string sql = "UPDATE feinvoice SET value = @Value WHERE ma_kn = @Ma_kn AND + name = '{0}';";
            SqlCommand cmd = new SqlCommand("");
            cmd.Parameters.Add("@Value", SqlDbType.VarChar).Value = "";
            cmd.Parameters.Add("@Ma_kn", SqlDbType.VarChar).Value = cboma_kn.Value.ToString();

            string msg = "";
            cmd.CommandText = string.Format(sql, "PortalPublicKey");
            cmd.Parameters["@Value"].Value = CryptoDES.Encrypt(PortalPublicKey);
            DataSet ds = Startup.ExcuteReaderDataSet(cmd, out msg);

            cmd.CommandText = string.Format(sql, "ProxyPublicKey");
            cmd.Parameters["@Value"].Value = CryptoDES.Encrypt(ProxyPublicKey);
            ds = Startup.ExcuteReaderDataSet(cmd, out msg);

            cmd.CommandText = string.Format(sql, "ProxyPrivateKey");
            cmd.Parameters["@Value"].Value = CryptoDES.Encrypt(ProxyPrivateKey);
            ds = Startup.ExcuteReaderDataSet(cmd, out msg);

            cmd.CommandText = string.Format(sql, "ProxyCode");
            cmd.Parameters["@Value"].Value = CryptoDES.Encrypt(ProxyCode);
            ds = Startup.ExcuteReaderDataSet(cmd, out msg);

            cmd.CommandText = string.Format(sql, "ClientCode");
            cmd.Parameters["@Value"].Value = CryptoDES.Encrypt(ClientCode);
            ds = Startup.ExcuteReaderDataSet(cmd, out msg);

            SetFEI(0);
        }

        private void btnFEIHuy_Click(object sender, RoutedEventArgs e)
        {
            LoadPortalInfo();
            SetFEI(0);
        }
        /// <summary>
        /// Status 0 is view mode and status 1 is edit mode. With no connection selected everything
        /// is forced off, including the edit button. For example, viewing with a connection enables
        /// only the edit button and the combo, while editing enables save, cancel, the text boxes
        /// and key generation.
        /// </summary>
        private void SetFEI(int status)
        {
            bool enable = false;
            bool ma_kn_null = false;
            switch (status)
            {
                case 0:
                    enable = false;
                    break;
                case 1:
                    enable = true;
                    break;
            }

            // chưa thêm
            if (cboma_kn.Value == null || cboma_kn.SelectedIndex < 0)
            {
                enable = false;
                ma_kn_null = true;
            }

            btnFEISua.IsEnabled = !enable && !ma_kn_null;
            btnFEILuu.IsEnabled = enable;
            btnFEIHuy.IsEnabled = enable;
            txtPortalPublicKey.IsEnabled = enable;
            txtProxyPublicKey.IsEnabled = enable;
            txtProxyPrivateKey.IsEnabled = enable;
            txtProxyCode.IsEnabled = enable;
            txtClientCode.IsEnabled = enable;
            cboma_kn.IsEnabled = !enable && !ma_kn_null;
            btnFEIGenKey.IsEnabled = enable && !ma_kn_null;
        }
        /// <summary>
        /// After confirmation, replaces the proxy key pair with a new RSA pair and saves all
        /// settings at once by calling btnFEILuu_Click with null arguments, which it does not use.
        /// </summary>
        private void btnFEIGenKey_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Bạn có chắc chắn tạo khóa không?" + "\n" + "Khóa chỉ tạo 1 lần duy nhất.", "Contoso Ledger", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                return;
            string pubKey = "";
            string secKey = "";
            Crypto.CreateRSAKeys(ref pubKey, ref secKey);
            this.txtProxyPublicKey.Text = pubKey;
            this.txtProxyPrivateKey.Text = secKey;
            btnFEILuu_Click(null, null);
        }

        /// <summary>
        /// Makes sure default settings rows exist for the newly selected connection before they are
        /// read and shown.
        /// </summary>
        private void txtma_kn_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            InsertFeInvoice();
            LoadPortalInfo();
        }

        /// <summary>
        /// Inserts the default settings rows for a connection only when it has none yet, so
        /// existing values are never overwritten. The rows include every name LoadPortalInfo reads,
        /// which gives it at least six rows.
        /// </summary>
        private void InsertFeInvoice()
        {
            string sql = @"
                            IF NOT EXISTS(SELECT * FROM feinvoice WHERE ma_kn = @Ma_kn)
                            BEGIN

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'PortalPublicKey', 'qVqUM4dU7FVK+EnEslOAZZy3cuRfYfJyQY8oS114OnMxwsKubZ4jlWRzjjiKdmD29jzvbTSrX2nwpCZQ80Hf0UKxNzwd7KEjbaFSHjx6V1Ju4AYRgW+wKM1CVpv6X/RNT8Z4+jsN5+Nlm4zdy6y9Ox7ZoO5ERRVrp5/DCKHnS3tyDGlIiiff60u58EVuJqLQEka0P+I/EtoJgy7D02mz8wY1UhFqqOEAYG2lTqoU1W+HiqNNx8DRxDFzdeLgva+eg7RqNtol4Ek8ep6613YJWqiERAqwgk7NuaCNdtt5h3l0lnx8m2WFZ6e4I3Z9bbwtVFLfhEhOqA4=')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'ProxyPublicKey', 'qVqUM4dU7FVK+EnEslOAZR7yfwlAKvg8f2cGiwY3A95LCajYJUSlTYpggUl57GlidLPd3Rl+zmGhzs6eBhb+MGiEjN5h91G2wvAzitHNKAVGtZB12JcGNoenTWWZfD93gQ7ljBKZjq3y6MMgxBKCk6iYD7GtSlMsNbl/0syL9SuCPrkTP922acFgzSfHlB30kUsL8TMSR+CgTWnWkkNb1i2DclCK5/9s7xDkgBICAUWKHKteXV4+ULvVYrlX6nmlWTwt3LkXlNw8ep6613YJWqiERAqwgk7NuaCNdtt5h3l0lnx8m2WFZ6e4I3Z9bbwtVFLfhEhOqA4=')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'ProxyPrivateKey', '<ENCRYPTED_PROXY_PRIVATE_KEY>')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'ProxyPrivateKey', '<ENCRYPTED_PROXY_PRIVATE_KEY>')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'ProxyCode', '<ENCRYPTED_PROXY_CODE>')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'ClientCode', '<ENCRYPTED_CLIENT_CODE>')

                            INSERT INTO feinvoice(ma_kn, name, value)
	                            VALUES(@Ma_kn, 'NetworkKey', '')

                            END";

            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@Ma_kn", SqlDbType.VarChar).Value = cboma_kn.Value;
            string msg = "";
            DataSet ds = Startup.ExcuteReaderDataSet(cmd, out msg);
        }
        #endregion

        /// <summary>
        /// Reloads options, then merges the M_USER_RELEASED row into the cached system variables
        /// and rebuilds that combo. With preserveChanges false, incoming values replace cached ones
        /// for matching keys.
        /// </summary>
        private void ExecPressKeyF11()
        {
            LoadOptions();
            string sql = "'M_USER_RELEASED'";
            SqlCommand cmd = new SqlCommand("SELECT name,descript,value FROM sysvar WHERE name IN (" + sql + ")");
            DataTable dbs = Sql.ExcuteReader(cmd).Tables[0];
            if (dbs.Rows.Count > 0)
            {
                dbsys.Merge(dbs, false, MissingSchemaAction.Ignore);
                txtSysvars.ItemsProvider.Items.Clear();
                foreach (DataRow dr in dbsys.Rows)
                {
                    ExComboBoxDataItem item = new ExComboBoxDataItem();
                    item.DisplayText = dr["name"].ToString();
                    item.Value = dr["name"].ToString();
                    txtSysvars.ItemsProvider.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// F5 in the free query box runs the query as if its button had been clicked. The click
        /// handler does not use sender or arguments.
        /// </summary>
        private void txtloc_free_PreviewKeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.F5))
            {
                btnloc_free_Click(null, null);
            }
        }
    }
}
