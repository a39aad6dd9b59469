/*
 * Loads every row of the command table into an in-memory DataTable, builds a TreeView of menu
 * entries from the menu_id0 → menu_id parent links, and lets the user edit, copy or delete the
 * selected entry through the form's text boxes. Selecting a node copies its row into the text
 * boxes. OK validates them and sends them to the UpdateCommandInfo procedure with type 0. Copy
 * clones the row under a free id with type 1, and Delete removes the row by id. After each write
 * the cached table is patched by hand, the tree is rebuilt from it, and g_menu_id is reselected.
 * Ids have the shape "NN.NN.NN", and the code reads an entry's level from which of the three parts
 * are "00".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using DalnoLio;
using GarviDor;
using Sys = DalnoLio.Sys;
using Base = DalnoLio.StartupBase;
using System.Text.RegularExpressions;
namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Form
    {
        /// <summary>
        /// Cache of the whole command table, filled once by GetConnectInfo. Tree building, id
        /// checks and form filling all read this table rather than the database, so each successful
        /// write is mirrored here by updateRowDatatable, Rows.Add or deleteRowInDatatable.
        /// </summary>
        DataTable tbCommand = new DataTable();
        /// <summary>
        /// Passed as the starting row array to LoadingMenu, which replaces its parameter with its
        /// own Select result before reading it.
        /// </summary>
        DataRow[] dr_Menu_Id0;
        /// <summary>
        /// Directory of the running assembly, ending in a backslash; set in GetConnectInfo and used
        /// to locate pictures under ImageProcess.
        /// </summary>
        string path = string.Empty;
        string M_Connect_String = string.Empty;
        public string g_old_menu_id = string.Empty;
        /// <summary>
        /// Id that ReloadTreeViewMenu selects after rebuilding the tree; set after a successful
        /// update or copy, or to a neighbouring id after a delete.
        /// </summary>
        public string g_menu_id = string.Empty;
        /// <summary>
        /// Top-level node count after the last build. The selection handler only fills the form
        /// when the tree holds exactly this many top-level nodes, so selection changes raised while
        /// the top level is partly cleared or refilled, when the count differs, are ignored.
        /// </summary>
        public int g_count_tvItem = 0;
        public int g_type_update = 0; //0: update, 1: copy
        /// <summary>
        /// Optional id from the second constructor; Window_Loaded selects that node and expands its
        /// ancestors.
        /// </summary>
        string menu_id = "";
        /// <summary>
        /// Flag shared across the recursion of FindNode(TreeViewItem, string); the level that finds
        /// the node sets it, and outer levels test it to stop scanning.
        /// </summary>
        bool found = false;
        /// <summary>
        /// Only stores the connection string; all data loading waits for Window_Loaded.
        /// </summary>
        public MainView(string strConnectionString)
        {
            InitializeComponent();
            this.M_Connect_String = strConnectionString;
        }
        /// <summary>
        /// Same as the first constructor, and also remembers a menu id to preselect once the tree
        /// is built.
        /// </summary>
        public MainView(string strConnectionString, string menu_id)
        {
            InitializeComponent();
            this.M_Connect_String = strConnectionString;
            this.menu_id = menu_id;
        }
        #region FindNode
        /// <summary>
        /// Convenience overload that runs the depth-first search and discards the expanded flag.
        /// </summary>
        private TreeViewItem FindNode(ItemCollection items, string menu_id)
        {
            bool expanded = false;
            return FindNode(items, menu_id, out expanded);
        }
        /// <summary>
        /// Depth-first search that compares each node's Tag text with menu_id. The match is
        /// selected, and every ancestor on its path is expanded. IsExpanded tells the caller
        /// whether the subtree just searched held the match. Returns null when nothing matches.
        /// </summary>
        private TreeViewItem FindNode(ItemCollection items, string menu_id, out bool IsExpanded)
        {
            TreeViewItem result = null;
            IsExpanded = false;
            foreach (TreeViewItem tvi in items)
            {
                // Reset for each sibling, so a flag from an earlier sibling's subtree does not
                // carry over to this one.
                IsExpanded = false;
                if (tvi.Tag != null && tvi.Tag.ToString() == menu_id)
                {
                    result = tvi;
                    tvi.IsSelected = true;
                    IsExpanded = true;
                    break;
                }
                if (tvi.Items.Count > 0)
                {
                    result = FindNode(tvi.Items, menu_id, out IsExpanded);
                    // Each searched branch is expanded only if the match lies inside it and is set
                    // collapsed otherwise. For example, searching for "02.01.03" expands
                    // "02.00.00" and "02.01.00" but leaves "01.00.00" collapsed.
                    tvi.IsExpanded = IsExpanded;
                    if (result != null)
                    {
                        break;
                    }
                }
            }
            return result;
        }
        #endregion
        /// <summary>
        /// Computes the assembly folder and fills tbCommand with every column of the command table.
        /// Any failure is passed to ErrorLog.CatchMessage and the table is left as Fill left it.
        /// Fill adds rows to whatever tbCommand already holds; Window_Loaded is the only caller.
        /// </summary>
        public void GetConnectInfo()
        {
            try
            {
                path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Keeps everything up to and including the last backslash, so "X:\dir\tool.exe"
                // becomes "X:\dir\".
                path = path.Substring(0, path.LastIndexOf("\\") + 1);
                string strqry = "";
                strqry = "SELECT * FROM command";
                using (SqlConnection conn = new SqlConnection(M_Connect_String))
                {
                    SqlDataAdapter adapter = new SqlDataAdapter();
                    conn.Open();
                    SqlCommand command = new SqlCommand(strqry, conn);
                    command.CommandType = CommandType.Text;
                    adapter.SelectCommand = command;
                    adapter.Fill(tbCommand);
                    conn.Close();
                }
            }
            catch(Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        /// <summary>
        /// Adds one child node to tvitem for each row whose menu_id0 equals valueFilter, ordered by
        /// stt and then menu_id. Each node shows the row's bar text and carries its menu_id in Tag.
        /// The method then recurses with that id as the new parent, so the whole subtree is built
        /// depth first. The dr argument is overwritten before use, so its incoming value does not
        /// matter. Errors are shown in a message box and end the loop at that level.
        /// </summary>
        public void LoadingMenu(string valueFilter, DataRow[] dr, TreeViewItem tvitem)
        {
            try
            {
                // The root call passes "", which selects the rows whose menu_id0 is an empty
                // string; these become the top-level nodes.
                dr = tbCommand.Select(string.Format("menu_id0 = '{0}'", valueFilter), "stt,menu_id ASC");
                for (int i = 0; i < dr.Length; i++)
                {
                    TreeViewItem tvi = new TreeViewItem();
                    tvi.Header = dr[i]["bar"].ToString();
                    tvi.Tag = dr[i]["menu_id"].ToString();
                    tvitem.Items.Add(tvi);
                    LoadingMenu(tvi.Tag.ToString(), dr, tvi);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Builds the tree under a throwaway root item, then moves that item's children into
        /// treeViewMenu.
        /// </summary>
        public void AddToTreeView()
        {
            TreeViewItem trv = new TreeViewItem();
            LoadingMenu("", dr_Menu_Id0, trv);
            // The children are first copied to an array because the loop below removes them, and
            // the live collection cannot change while a foreach runs over it.
            TreeViewItem[] tritems = new TreeViewItem[trv.Items.Count];
            var items = trv.Items;
            int t = 0;
            foreach (TreeViewItem tv in trv.Items)
            {
                tritems[t] = tv;
                t++;
            }
            
            for (int i = 0; i < tritems.Length; i++)
            {
                // A WPF element that still has a parent cannot be added to another items control,
                // so each node is detached before it is moved.
                trv.Items.Remove(tritems[i]);
                treeViewMenu.Items.Add(tritems[i]);
            }
            // Recorded after the last add so the selection handler can tell when the tree is fully
            // built.
            g_count_tvItem = treeViewMenu.Items.Count;
        }
        /// <summary>
        /// Reads every trimmed text box and executes UpdateCommandInfo with g_type_update and
        /// g_old_menu_id. If the reported row count is positive, it patches the cached row and sets
        /// g_menu_id to the new id for reselection. Int-typed parameters receive the text as
        /// strings, which ADO.NET converts at execution; text that is not a number raises an
        /// exception, which the catch shows.
        /// </summary>
        public void UpdateCommand()
        {
            // Blank values are replaced before the values are read: -1 for the two colour fields,
            // and 0 for the default flag and has_advfilter3. hide_yn and startup get no default
            // here.
            if (this.txtColorMenu.Text.Trim() == "") this.txtColorMenu.Text = "-1";
            if (this.txtColor.Text.Trim() == "") this.txtColor.Text = "-1";
            if (this.txtDefault.Text.Trim() == "") this.txtDefault.Text = "0";
            if (this.txthas_advfilter3.Text.Trim() == "") this.txthas_advfilter3.Text = "0";
            string menu_id = this.txtMenuId.Text.Trim();
            string menu_id0 = this.txtMenuId0.Text.Trim();
            string bar = this.txtBar.Text.Trim();
            string bar2 = this.txtBar2.Text.Trim();
            string short_bar = this.txtShortBar.Text.Trim();
            string short_bar2 = this.txtShortBar2.Text.Trim();
            string procedure = this.txtProcedure.Text.Trim();
            string store_proc = this.txtStoreProc.Text.Trim();
            string vbrowse1 = this.txtVbrowse1.Text.Trim();
            string vbrowse2 = this.txtVbrowse2.Text.Trim();
            string ebrowse1 = this.txtEbrowse1.Text.Trim();
            string ebrowse2 = this.txtEbrowse2.Text.Trim();
            string ma_ct = this.txtMact.Text.Trim();
            string has_advfilter3 = this.txthas_advfilter3.Text.Trim();
            string hide_yn = this.txthide_yn.Text.Trim();
            string rep_file = this.txtRepFile.Text.Trim();
            string ma_phan_he = this.txtMaPhanHe.Text.Trim();
            string nh_menu = this.txtNhomMenu.Text.Trim();
            string picture = this.txtPicture.Text.Trim();
            string process_pic = this.txtProcessPic.Text.Trim();
            string process_pic2 = this.txtProcessPic2.Text.Trim();
            string process_pic3 = this.txtProcessPic3.Text.Trim();
            string process_pic4 = this.txtProcessPic4.Text.Trim();
            string color_menu = this.txtColorMenu.Text.Trim();
            string color = this.txtColor.Text.Trim();
            string startup = this.txtStartUp.Text.Trim();
            string Is_default = this.txtDefault.Text.Trim();
            string menu_copy = this.txtMenu_copy.Text.Trim();
            string parameter = this.txtParameter.Text.Trim();
            string loai_title_bc = this.txtloai_title_bc.Text.Trim();

            string strSQL = string.Empty;
            // The procedure takes its arguments by position, so the parameters below must stay in
            // this order and match the order in this text.
            strSQL = "Exec UpdateCommandInfo @type, @old_menu_id, @menu_id, @menu_id0, @bar, @bar2, @short_bar, @short_bar2, @procedure, @store_proc, @vbrowse1, @vbrowse2, @ebrowse1, @ebrowse2, @ma_ct, @has_advfilter3, @hide_yn, @rep_file, @ma_phan_he, @nh_menu, @picture, @process_pic, @process_pic2, @process_pic3, @process_pic4, @color_menu, @color , @startup, @parameter, @Is_default, @Menu_copy, @loai_title_bc";
            try
            {
                using (SqlConnection conn = new SqlConnection(M_Connect_String))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(strSQL, conn);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@type", SqlDbType.Int).Value = g_type_update;
                    cmd.Parameters.Add("@old_menu_id", SqlDbType.Char, 8).Value = g_old_menu_id;
                    cmd.Parameters.Add("@menu_id", SqlDbType.Char, 8).Value = menu_id;
                    cmd.Parameters.Add("@menu_id0", SqlDbType.Char, 8).Value = menu_id0;
                    cmd.Parameters.Add("@bar", SqlDbType.NVarChar, 128).Value = bar;
                    cmd.Parameters.Add("@bar2", SqlDbType.NVarChar, 128).Value = bar2;
                    cmd.Parameters.Add("@short_bar", SqlDbType.NVarChar, 36).Value = short_bar;
                    cmd.Parameters.Add("@short_bar2", SqlDbType.NVarChar, 36).Value = short_bar2;
                    cmd.Parameters.Add("@procedure", SqlDbType.NVarChar, 250).Value = procedure;
                    cmd.Parameters.Add("@store_proc", SqlDbType.VarChar, 128).Value = store_proc;
                    cmd.Parameters.Add("@vbrowse1", SqlDbType.NVarChar).Value = vbrowse1;
                    cmd.Parameters.Add("@vbrowse2", SqlDbType.NVarChar).Value = vbrowse2;
                    cmd.Parameters.Add("@ebrowse1", SqlDbType.NVarChar).Value = ebrowse1;
                    cmd.Parameters.Add("@ebrowse2", SqlDbType.NVarChar).Value = ebrowse2;
                    cmd.Parameters.Add("@ma_ct", SqlDbType.Char, 3).Value = ma_ct;
                    cmd.Parameters.Add("@has_advfilter3", SqlDbType.Int).Value = has_advfilter3;
                    cmd.Parameters.Add("@hide_yn", SqlDbType.Int).Value = hide_yn;
                    cmd.Parameters.Add("@rep_file", SqlDbType.VarChar, 64).Value = rep_file;
                    cmd.Parameters.Add("@ma_phan_he", SqlDbType.Char, 8).Value = ma_phan_he;
                    cmd.Parameters.Add("@nh_menu", SqlDbType.Char, 8).Value = nh_menu;
                    cmd.Parameters.Add("@picture", SqlDbType.NVarChar, 64).Value = picture;
                    cmd.Parameters.Add("@process_pic", SqlDbType.NVarChar, 64).Value = process_pic;
                    cmd.Parameters.Add("@process_pic2", SqlDbType.NVarChar, 64).Value = process_pic2;
                    cmd.Parameters.Add("@process_pic3", SqlDbType.NVarChar, 64).Value = process_pic3;
                    cmd.Parameters.Add("@process_pic4", SqlDbType.NVarChar, 64).Value = process_pic4;
                    cmd.Parameters.Add("@color_menu", SqlDbType.Char, 1).Value = color_menu;
                    cmd.Parameters.Add("@color", SqlDbType.Int).Value = color;
                    cmd.Parameters.Add("@startup", SqlDbType.Int).Value = startup;
                    cmd.Parameters.Add("@is_default", SqlDbType.Int).Value = Is_default;
                    cmd.Parameters.Add("@parameter", SqlDbType.NVarChar, 128).Value = parameter;
                    cmd.Parameters.Add("@Menu_copy", SqlDbType.NVarChar).Value = menu_copy;
                    cmd.Parameters.Add("@loai_title_bc", SqlDbType.Char).Value = loai_title_bc;
                    int aff = 0;
                    // The count is whatever the procedure reports. -1, for example when it
                    // suppresses row counts, takes the failure branch.
                    aff = (int)cmd.ExecuteNonQuery();
                    conn.Close();
                    if (aff > 0)
                    {
                        MessageBox.Show("Cập nhật thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        // The cache is looked up by the old id because the cached row still
                        // carries it. updateRowDatatable writes the new id last.
                        updateRowDatatable(g_old_menu_id);
                        g_menu_id = menu_id;
                    }
                    else
                    {
                        MessageBox.Show("Cập nhật không thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Sends the same procedure as UpdateCommand, but takes its values from a DataRow instead
        /// of the text boxes. CreateNote calls it with g_type_update already set to 1. Returns true
        /// only when the procedure reports affected rows; any exception is shown and gives false.
        /// </summary>
        public bool InsertCommand(DataRow dr)
        {
            string strSQL = string.Empty;
            bool trueorfale = true;
            strSQL= "Exec UpdateCommandInfo @type, @old_menu_id, @menu_id, @menu_id0, @bar, @bar2, @short_bar, @short_bar2, @procedure, @store_proc, @vbrowse1, @vbrowse2, @ebrowse1, @ebrowse2, @ma_ct, @has_advfilter3, @hide_yn, @rep_file, @ma_phan_he, @nh_menu, @picture, @process_pic, @process_pic2, @process_pic3, @process_pic4, @color_menu, @color , @startup, @parameter, @Is_default, @Menu_copy, @loai_title_bc";
            try
            {
                using (SqlConnection conn = new SqlConnection(M_Connect_String))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(strSQL, conn);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@type", SqlDbType.Int).Value = g_type_update;
                    cmd.Parameters.Add("@old_menu_id", SqlDbType.Char, 8).Value = g_old_menu_id;
                    // This is the freshly chosen id that CreateNote put into the cloned row.
                    // @old_menu_id still names the row that was copied.
                    cmd.Parameters.Add("@menu_id", SqlDbType.Char, 8).Value = dr["menu_id"].ToString();
                    cmd.Parameters.Add("@menu_id0", SqlDbType.Char, 8).Value = dr["menu_id0"].ToString();
                    cmd.Parameters.Add("@bar", SqlDbType.NVarChar, 128).Value = dr["bar"].ToString();
                    cmd.Parameters.Add("@bar2", SqlDbType.NVarChar, 128).Value = dr["bar2"].ToString();
                    cmd.Parameters.Add("@short_bar", SqlDbType.NVarChar, 36).Value = dr["short_bar"].ToString();
                    cmd.Parameters.Add("@short_bar2", SqlDbType.NVarChar, 36).Value = dr["short_bar2"].ToString();
                    cmd.Parameters.Add("@procedure", SqlDbType.NVarChar, 250).Value = dr["procedure"].ToString();
                    cmd.Parameters.Add("@store_proc", SqlDbType.VarChar, 128).Value = dr["store_proc"].ToString();
                    cmd.Parameters.Add("@vbrowse1", SqlDbType.NVarChar).Value = dr["vbrowse1"].ToString();
                    cmd.Parameters.Add("@vbrowse2", SqlDbType.NVarChar).Value = dr["vbrowse2"].ToString();
                    cmd.Parameters.Add("@ebrowse1", SqlDbType.NVarChar).Value = dr["ebrowse1"].ToString();
                    cmd.Parameters.Add("@ebrowse2", SqlDbType.NVarChar).Value = dr["ebrowse2"].ToString();
                    cmd.Parameters.Add("@ma_ct", SqlDbType.Char, 3).Value = dr["ma_ct"].ToString();
                    cmd.Parameters.Add("@has_advfilter3", SqlDbType.Int).Value = dr["has_advfilter3"].ToString();
                    cmd.Parameters.Add("@hide_yn", SqlDbType.Int).Value = dr["hide_yn"].ToString();
                    cmd.Parameters.Add("@rep_file", SqlDbType.VarChar, 64).Value = dr["rep_file"].ToString();
                    cmd.Parameters.Add("@ma_phan_he", SqlDbType.Char, 8).Value = dr["ma_phan_he"].ToString();
                    cmd.Parameters.Add("@nh_menu", SqlDbType.Char, 8).Value = dr["nh_menu"].ToString();
                    cmd.Parameters.Add("@picture", SqlDbType.NVarChar, 64).Value = dr["picture"].ToString();
                    cmd.Parameters.Add("@process_pic", SqlDbType.NVarChar, 64).Value = dr["process_pic"].ToString();
                    cmd.Parameters.Add("@process_pic2", SqlDbType.NVarChar, 64).Value = dr["process_pic2"].ToString();
                    cmd.Parameters.Add("@process_pic3", SqlDbType.NVarChar, 64).Value = dr["process_pic3"].ToString();
                    cmd.Parameters.Add("@process_pic4", SqlDbType.NVarChar, 64).Value = dr["process_pic4"].ToString();
                    cmd.Parameters.Add("@color_menu", SqlDbType.Char, 1).Value = dr["color_menu"].ToString();
                    cmd.Parameters.Add("@color", SqlDbType.Int).Value = dr["color"].ToString();
                    cmd.Parameters.Add("@startup", SqlDbType.Int).Value = dr["startup"].ToString();
                    cmd.Parameters.Add("@is_default", SqlDbType.Int).Value = dr["is_default"].ToString();
                    cmd.Parameters.Add("@parameter", SqlDbType.NVarChar, 128).Value = dr["parameter"].ToString();
                    cmd.Parameters.Add("@Menu_copy", SqlDbType.NVarChar).Value = dr["menu_copy"].ToString();
                    cmd.Parameters.Add("@loai_title_bc", SqlDbType.Char).Value = dr["loai_title_bc"].ToString();
                    int aff = 0;
                    aff = (int)cmd.ExecuteNonQuery();
                    conn.Close();
                    if (aff > 0)
                    {
                        MessageBox.Show("Copy thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                       
                        // Remembered so the tree rebuild selects the new copy.
                        g_menu_id = dr["menu_id"].ToString();
                        trueorfale = true;
                    }
                    else
                    {
                        MessageBox.Show("Copy không thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        trueorfale= false;
                    }
                }
                return trueorfale;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Deletes the row whose menu_id equals the node's Tag with a direct DELETE rather than
        /// through the procedure. Returns true when at least one row was affected. There is no
        /// try/catch, so a database error propagates to btnDelete_Click.
        /// </summary>
        public bool deleteCommand(TreeViewItem item)
        {
            string menu_id = string.Empty;
            menu_id = item.Tag.ToString();
            string strSQL = string.Empty;
            strSQL = "Delete Command where menu_id = @menu_id";
            using (SqlConnection conn = new SqlConnection(M_Connect_String))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strSQL, conn);
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@menu_id", SqlDbType.Char, 8).Value = menu_id;
                int aff = 0;
                aff = (int)cmd.ExecuteNonQuery();
                conn.Close();
                if (aff > 0)
                {
                    MessageBox.Show("Xóa thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return true;
                }
                else
                {
                    MessageBox.Show("Xóa không thành công", "FA12", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
            }
        }
        /// <summary>
        /// Copies the form's values into the cached row with the given id. It finds the row by
        /// setting the DefaultView RowFilter and leaves the filter in place afterwards. That does
        /// not affect the table Select calls elsewhere, which ignore the view.
        /// </summary>
        public void updateRowDatatable(string menu_id)
        {
            
            tbCommand.DefaultView.RowFilter = string.Format("menu_id = '{0}'", menu_id);
            if (tbCommand.DefaultView.Count > 0)
            {
                tbCommand.DefaultView[0]["menu_id0"] =  txtMenuId0.Text.Trim();
                tbCommand.DefaultView[0]["bar"] = txtBar.Text.Trim();
                tbCommand.DefaultView[0]["bar2"] = txtBar2.Text.Trim();
                tbCommand.DefaultView[0]["short_bar"] = txtShortBar.Text.Trim();
                tbCommand.DefaultView[0]["short_bar2"] = txtShortBar2.Text.Trim();
                tbCommand.DefaultView[0]["procedure"] = txtProcedure.Text.Trim();
                tbCommand.DefaultView[0]["store_proc"] = txtStoreProc.Text.Trim();
                tbCommand.DefaultView[0]["vbrowse1"] = txtVbrowse1.Text.Trim();
                tbCommand.DefaultView[0]["vbrowse2"] = txtVbrowse2.Text.Trim();
                tbCommand.DefaultView[0]["ebrowse1"] = txtEbrowse1.Text.Trim();
                tbCommand.DefaultView[0]["ebrowse2"] = txtEbrowse2.Text.Trim();
                tbCommand.DefaultView[0]["ma_ct"] = txtMact.Text.Trim();
                tbCommand.DefaultView[0]["has_advfilter3"] = txthas_advfilter3.Text.Trim();
                tbCommand.DefaultView[0]["hide_yn"] = txthide_yn.Text.Trim();
                tbCommand.DefaultView[0]["rep_file"] = txtRepFile.Text.Trim();
                tbCommand.DefaultView[0]["ma_phan_he"] = txtMaPhanHe.Text.Trim();
                tbCommand.DefaultView[0]["nh_menu"] = txtNhomMenu.Text.Trim();
                tbCommand.DefaultView[0]["picture"] = txtPicture.Text.Trim();
                tbCommand.DefaultView[0]["process_pic"] = txtProcessPic.Text.Trim();
                tbCommand.DefaultView[0]["process_pic2"] = txtProcessPic2.Text.Trim();
                tbCommand.DefaultView[0]["process_pic3"] = txtProcessPic3.Text.Trim();
                tbCommand.DefaultView[0]["process_pic4"] = txtProcessPic4.Text.Trim();
                tbCommand.DefaultView[0]["color_menu"] = txtColorMenu.Text.Trim();
                tbCommand.DefaultView[0]["color"] = txtColor.Text.Trim();
                tbCommand.DefaultView[0]["startup"] = txtStartUp.Text.Trim();
                tbCommand.DefaultView[0]["is_default"] = txtDefault.Text.Trim();
                tbCommand.DefaultView[0]["parameter"] = txtParameter.Text.Trim();
                tbCommand.DefaultView[0]["menu_copy"] = txtMenu_copy.Text.Trim();
                tbCommand.DefaultView[0]["loai_title_bc"] = txtloai_title_bc.Text.Trim();
                // menu_id is written last because the view is filtered on it. Once it changes, the
                // row drops out of the filtered view, and DefaultView[0] would no longer refer to
                // it.
                tbCommand.DefaultView[0]["menu_id"] = txtMenuId.Text.Trim();
            }
        }
        /// <summary>
        /// Copies the selected row under the next free id at the same level and with the same
        /// parent. The id is split on '.', and the level is chosen by which parts are "00". The
        /// search starts from the selected id, which exists, so the loop runs until CheckMenuId
        /// reports a free id. The id must have at least three dot-separated parts. The copy is
        /// validated through txtMenuId, saved with InsertCommand, and added to the cache only on
        /// success.
        /// </summary>
        public void CreateNote(TreeViewItem item)
        {
            string menu_id = string.Empty;
            string old_menu_id = string.Empty;
            string[] MenuIDSplit;
            DataRow[] dr;
            DataRow drInsert = tbCommand.NewRow();
            old_menu_id = item.Tag.ToString();
            
            MenuIDSplit = old_menu_id.Split('.');
            // Top level, for example "03.00.00": the first part is counted up, so "04.00.00",
            // "05.00.00" and so on are tried.
            if (MenuIDSplit[1] == "00" && MenuIDSplit[2] == "00")
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                while (!(CheckMenuId(menu_id)))
                {
                    // "0" is prefixed and then the last two characters are kept, which zero-pads
                    // the number: 9+1 gives "010" and then "10", and 99+1 gives "0100" and then
                    // "00".
                    MenuIDSplit[0] = "0" + (int.Parse(MenuIDSplit[0]) + 1).ToString();
                    MenuIDSplit[0] = MenuIDSplit[0].Substring(MenuIDSplit[0].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            else if (MenuIDSplit[2] == "00")
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                while (!(CheckMenuId(menu_id)))
                {
                    MenuIDSplit[1] = "0" + (int.Parse(MenuIDSplit[1]) + 1).ToString();
                    MenuIDSplit[1] = MenuIDSplit[1].Substring(MenuIDSplit[1].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            else
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                while (!(CheckMenuId(menu_id)))
                {
                    MenuIDSplit[2] = "0" + (int.Parse(MenuIDSplit[2]) + 1).ToString();
                    MenuIDSplit[2] = MenuIDSplit[2].Substring(MenuIDSplit[2].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            dr = tbCommand.Select("menu_id = '" + old_menu_id + "'");
            if (dr.Length != 0)
            {
                // ItemArray copies every column value, including the old menu_id, which the next
                // line replaces. menu_id0 is kept, so the copy becomes a sibling of the original.
                drInsert.ItemArray = dr[0].ItemArray;
                drInsert["menu_id"] = menu_id;
                // validateInput checks the text boxes, so the new id is placed in txtMenuId.
                // txtMenuId0 still shows the original row's parent, which is the same value as the
                // clone's menu_id0.
                this.txtMenuId.Text = menu_id;
                if (validateInput())
                {
                    if (InsertCommand(drInsert))
                    {
                        // The row joins the cache only after the database accepted the insert, so
                        // the cache mirrors the database.
                        tbCommand.Rows.Add(drInsert);
                    }
                }
            }
        }
        /// <summary>
        /// Marks the cached row with the node's id as deleted, using the same DefaultView filter
        /// lookup as updateRowDatatable. A row loaded by Fill is only marked Deleted, but table
        /// Select skips deleted rows by default, so CheckMenuId treats the id as free from now on.
        /// </summary>
        public void deleteRowInDatatable(TreeViewItem item)
        {
            string menu_id = string.Empty;
            menu_id = item.Tag.ToString();
            tbCommand.DefaultView.RowFilter = string.Format("menu_id = '{0}'", menu_id);
            if (tbCommand.DefaultView.Count > 0)
            {
                tbCommand.DefaultView[0].Delete();
            }
        }
        /// <summary>
        /// Builds the top-level id from the first two characters of the node's id, so "03.02.05"
        /// gives "03.00.00". It searches only treeViewMenu's direct children.
        /// </summary>
        public TreeViewItem GetTopParentItem(TreeViewItem item)
        {
            TreeViewItem tvitem = new TreeViewItem();
            string menu_id = string.Empty;
            string topParentItem = string.Empty;
            menu_id = item.Tag.ToString();
            menu_id = menu_id.Substring(0, 2);
            topParentItem = menu_id + ".00.00";
            tvitem = FindTopParentNode(treeViewMenu, topParentItem);
            return tvitem;
        }
        /// <summary>
        /// Same as the node overload, but starts from an id string.
        /// </summary>
        public TreeViewItem GetTopParentItem(string menu_id)
        {
            TreeViewItem tvitem = new TreeViewItem();
            string topParentItem = string.Empty;
            menu_id = menu_id.Substring(0, 2);
            topParentItem = menu_id + ".00.00";
            tvitem = FindTopParentNode(treeViewMenu, topParentItem);
            return tvitem;
        }
        /// <summary>
        /// Scans only the top-level items of tv for a Tag equal to node. When nothing matches, it
        /// returns a new, empty TreeViewItem with no Tag rather than null.
        /// </summary>
        public TreeViewItem FindTopParentNode(TreeView tv, string node)
        {
            ItemCollection tvItems = tv.Items;
            TreeViewItem result = new TreeViewItem();
            foreach (TreeViewItem tvi in tvItems)
            {
                if (node == tvi.Tag.ToString())
                {
                    result = tvi;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Recursive search within one subtree that expands every node it visits and selects the
        /// node whose Tag equals node. The result is reported through the found field rather than a
        /// return value. Exceptions are shown as a message.
        /// </summary>
        public void FindNode(TreeViewItem tv, string node)
        {
            try
            {
                if (node == tv.Tag.ToString())
                {
                    tv.IsSelected = true;
                    found = true;
                    return;
                }
                // Cleared at each level before its children are scanned; a deeper call sets it
                // true when it finds the node.
                found = false;
                ItemCollection tvItems = tv.Items;
                // The subtree root is expanded even if the node turns out not to be under it.
                tv.IsExpanded = true;
                foreach (TreeViewItem tvi in tvItems)
                {
                    if (node == tvi.Tag.ToString())
                    {

                        // A match among the children is selected through the dispatcher at
                        // Background priority. This runs after pending higher-priority work, such
                        // as the layout for the branches just expanded.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                         
                            delegate ()
                            {
                                tvi.IsSelected = true;
                            }
                        ));
                        found = true;
                        return;

                    }
                    else if (tvi.HasItems)
                    {
                        tvi.IsExpanded = true;
                        
                        FindNode(tvi, node);
                        
                        if (found)
                        {
                            return;
                        }
                     
                        // A branch that was searched without success is collapsed again, so only
                        // the path to the match stays open.
                        tvi.IsExpanded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            
        }
        /// <summary>
        /// Removes the top-level nodes from last to first, so the remaining indices stay valid. It
        /// then rebuilds the tree from tbCommand and, if g_menu_id is set, expands and selects that
        /// node under its top-level parent.
        /// </summary>
        public void ReloadTreeViewMenu()
        {
            try
            {
                for (int i = treeViewMenu.Items.Count - 1; i >= 0; i--)
                {
                    treeViewMenu.Items.RemoveAt(i);
                }
                AddToTreeView();
                if (!string.IsNullOrEmpty(g_menu_id))
                {
                    treeViewMenu.Focus();
                    TreeViewItem topParent = GetTopParentItem(g_menu_id);
                    FindNode(topParent, g_menu_id);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Returns true when the id is not in the cache, meaning it is free, and false when a
        /// current row already uses it. Single quotes are doubled so the id stays a valid filter
        /// literal.
        /// </summary>
        public bool CheckMenuId(string menu_id)
        {
            DataRow[] dr;
            dr = tbCommand.Select("menu_id = '" + menu_id.Replace("'", "''") + "'");
            if (dr.Length != 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// The reverse of the loop in CreateNote: starting from a just-deleted id, which is now
        /// free, it counts up the part that matches the id's level while the id stays free. It
        /// returns the first id that exists. For example, after deleting "03.02.00", if "03.03.00"
        /// is free and "03.04.00" exists, it returns "03.04.00".
        /// </summary>
        public string FindNextMenuId(string menu_id)
        {
            string[] MenuIDSplit;
            MenuIDSplit = menu_id.Split('.');
            if (MenuIDSplit[1] == "00" && MenuIDSplit[2] == "00")
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                while (CheckMenuId(menu_id))
                {
                    MenuIDSplit[0] = "0" + (int.Parse(MenuIDSplit[0]) + 1).ToString();
                    MenuIDSplit[0] = MenuIDSplit[0].Substring(MenuIDSplit[0].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            else if (MenuIDSplit[2] == "00")
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                while (CheckMenuId(menu_id))
                {
                    MenuIDSplit[1] = "0" + (int.Parse(MenuIDSplit[1]) + 1).ToString();
                    MenuIDSplit[1] = MenuIDSplit[1].Substring(MenuIDSplit[1].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            else
            {
                menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                // At the third level, counting past 99 wraps to "00". For "03.02.05" with no later
                // siblings, the search stops at the parent "03.02.00" if the cache holds it.
                while (CheckMenuId(menu_id))
                {
                    MenuIDSplit[2] = "0" + (int.Parse(MenuIDSplit[2]) + 1).ToString();
                    MenuIDSplit[2] = MenuIDSplit[2].Substring(MenuIDSplit[2].Length - 2, 2);
                    menu_id = MenuIDSplit[0] + "." + MenuIDSplit[1] + "." + MenuIDSplit[2];
                }
            }
            return menu_id;
        }
        /// <summary>
        /// Checks three things. txtMenuId must contain the NN.NN.NN pattern. The pattern has no
        /// anchors, so text such as "01.02.0345" also matches. The id must not already be in the
        /// cache unless it equals g_old_menu_id, the row being edited. txtMenuId0 may be empty, for
        /// a top-level entry, or must contain the same pattern. On failure it shows a message,
        /// focuses the offending box and returns false.
        /// </summary>
        public bool validateInput()
        {
            string pattern = "";
            pattern = "([0-9]{2}\\.[0-9]{2}\\.[0-9]{2})";
            Regex rg = new Regex(pattern, RegexOptions.IgnoreCase);
            if (!rg.IsMatch(this.txtMenuId.Text.Trim()))
            {
                MessageBox.Show("Menu_Id không hợp lệ", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.txtMenuId.Focus();
                return false;
            }
            
            else if (!CheckMenuId(this.txtMenuId.Text.Trim()) && this.g_old_menu_id != this.txtMenuId.Text.Trim())
            {
                MessageBox.Show("Menu_Id đã tồn tại", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.txtMenuId.Focus();
                return false;
            }
            else
            {
                if (!rg.IsMatch(this.txtMenuId0.Text.Trim()) && !string.IsNullOrEmpty(this.txtMenuId0.Text.Trim()))
                {
                    MessageBox.Show("Menu_Id0 không hợp lệ", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.txtMenuId0.Focus();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Order matters: the cache is filled first, the tree is built from it, and only then can
        /// the id given to the constructor be found and selected.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetConnectInfo();
            AddToTreeView();
            
            if (!string.IsNullOrEmpty(menu_id))
                FindNode(this.treeViewMenu.Items, menu_id);
        }
        
        /// <summary>
        /// Fills the form from the cached row of the selected node and enables the action buttons.
        /// It also loads the top-level row's two process pictures into the image controls and
        /// previews the colour stored in txtColor. The block assumes the selected id has a cached
        /// row and a cached top-level row; otherwise indexing throws and the catch shows the
        /// exception.
        /// </summary>
        private void treeViewMenu_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                

                // Skips selection changes raised while ReloadTreeViewMenu is clearing or refilling
                // the top level, when the count differs from the built tree.
                if (treeViewMenu.Items.Count == g_count_tvItem)
                {
                    string menu_id = string.Empty;
                    string process_pic = string.Empty;
                    string process_pic2 = string.Empty;
                    this.btnOK.IsEnabled = true;
                    this.btnCopy.IsEnabled = true;
                    this.btnDelete.IsEnabled = true;
                    TreeViewItem item = new TreeViewItem();
                    item = (TreeViewItem)treeViewMenu.SelectedItem;
                    if(item != null)
                    {
                        DataRow[] dr;
                        string selected_menu_id = string.Empty;
                        selected_menu_id = item.Tag.ToString();
                        dr = tbCommand.Select(string.Format("menu_id = '{0}'", selected_menu_id));
                        
                        // Remembers the loaded id before any edits, so later update and validation
                        // calls can refer to the row as stored.
                        g_old_menu_id = dr[0]["menu_id"].ToString();
                        this.txtMenuId.Text = dr[0]["menu_id"].ToString();
                        this.txtMenuId0.Text = dr[0]["menu_id0"].ToString();
                        this.txtBar.Text = dr[0]["bar"].ToString();
                        this.txtBar2.Text = dr[0]["bar2"].ToString();
                        this.txtShortBar.Text = dr[0]["short_bar"].ToString();
                        this.txtShortBar2.Text = dr[0]["short_bar2"].ToString();
                        this.txtProcedure.Text = dr[0]["procedure"].ToString();
                        this.txtStoreProc.Text = dr[0]["store_proc"].ToString();
                        this.txtVbrowse1.Text = dr[0]["Vbrowse1"].ToString();
                        this.txtVbrowse2.Text = dr[0]["Vbrowse2"].ToString();
                        this.txtEbrowse1.Text = dr[0]["Ebrowse1"].ToString();
                        this.txtEbrowse2.Text = dr[0]["Ebrowse2"].ToString();
                        this.txtMact.Text = dr[0]["ma_ct"].ToString();
                        this.txthas_advfilter3.Text = dr[0]["has_advfilter3"].ToString();
                        this.txthide_yn.Text = dr[0]["hide_yn"].ToString();
                        this.txtRepFile.Text = dr[0]["rep_file"].ToString();
                        this.txtMaPhanHe.Text = dr[0]["ma_phan_he"].ToString();
                        this.txtNhomMenu.Text = dr[0]["nh_menu"].ToString();
                        this.txtPicture.Text = dr[0]["picture"].ToString();
                        this.txtProcessPic.Text = dr[0]["process_pic"].ToString();
                        this.txtProcessPic2.Text = dr[0]["process_pic2"].ToString();
                        this.txtProcessPic3.Text = dr[0]["process_pic3"].ToString();
                        this.txtProcessPic4.Text = dr[0]["process_pic4"].ToString();
                        this.txtColorMenu.Text = dr[0]["color_menu"].ToString();
                        this.txtColor.Text = dr[0]["color"].ToString();
                        this.txtStartUp.Text = dr[0]["startup"].ToString();
                        this.txtDefault.Text = dr[0]["is_default"].ToString();
                        this.txtParameter.Text = dr[0]["parameter"].ToString();
                        this.txtMenu_copy.Text = dr[0]["menu_copy"].ToString();
                        this.txtloai_title_bc.Text = dr[0]["loai_title_bc"].ToString();
                        TreeViewItem tvitem = new TreeViewItem();
                        tvitem = GetTopParentItem(item);
                        // The pictures come from the top-level row, so every entry under one
                        // top-level id shares the same two images.
                        DataRow[] drFind = tbCommand.Select(string.Format("menu_id = '{0}'", tvitem.Tag));
                        process_pic = drFind[0]["process_pic"].ToString().Trim();
                        process_pic2 = drFind[0]["process_pic2"].ToString().Trim();


                        // Both names must be present. process_pic2 goes to menuImage and
                        // process_pic to mapImage, each read from ImageProcess under the assembly
                        // folder.
                        if (!string.IsNullOrEmpty(process_pic) && !string.IsNullOrEmpty(process_pic2))
                        {
                            menuImage.Source = BitmapImageHelper.ConvertBitMapToImageBitmap(new System.Drawing.Bitmap(string.Format("{0}\\ImageProcess\\{1}", path, process_pic2, UriKind.Absolute)));
                            mapImage.Source = BitmapImageHelper.ConvertBitMapToImageBitmap(new System.Drawing.Bitmap(string.Format("{0}\\ImageProcess\\{1}", path, process_pic, UriKind.Absolute)));
                        }
                        else
                        {
                            menuImage.Source = null;
                            mapImage.Source = null;
                        }

                        // Same blank defaults as UpdateCommand, applied here so the colour
                        // conversion below has a number to parse.
                        if (this.txtColorMenu.Text.Trim() == "") this.txtColorMenu.Text = "-1";
                        if (this.txtColor.Text.Trim() == "") this.txtColor.Text = "-1";
                        if (this.txtDefault.Text.Trim() == "") this.txtDefault.Text = "0";
                        if (this.txthas_advfilter3.Text.Trim() == "") this.txthas_advfilter3.Text = "0";
                        // The value is a packed ARGB integer, so -1 (0xFFFFFFFF) becomes opaque
                        // white. It is converted with Sys.Data.ToInt and copied into a WPF brush
                        // for the preview box.
                        System.Drawing.Color c = System.Drawing.Color.FromArgb(Sys.Data.ToInt(txtColor.Text));
                        SolidColorBrush sc = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
                        txtFillColor.Background = sc;
                    }
                }
                
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Treats the picture as a click map. It reads the clicked pixel's colour and selects the
        /// first entry under the same top-level id whose color column equals that ARGB value.
        /// </summary>
        private void menuImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                treeViewMenu.Focus();
                // The ratio maps from displayed size to image size: an image 800 wide shown 400
                // wide gives 2, so a click at x=100 reads pixel 200.
                double iCoefX = menuImage.Source.Width / menuImage.ActualWidth;
                double iCoefY = menuImage.Source.Height / menuImage.ActualHeight;
                Point p = e.GetPosition(menuImage);
                System.Drawing.Bitmap bm = BitmapImageHelper.ConvertBitMapImageToBitmap(menuImage.Source as BitmapSource);
                Point control = new Point(p.X * iCoefX, p.Y * iCoefY);
                System.Drawing.Color color = bm.GetPixel((int)control.X, (int)control.Y);
                int ia = color.ToArgb();

                TreeViewItem selected = treeViewMenu.SelectedItem as TreeViewItem;
                TreeViewItem topselectedItem = GetTopParentItem(selected);
                string menu_id = string.Empty;
                menu_id = topselectedItem.Tag.ToString();
                menu_id = menu_id.Substring(0, 2);
                // The LIKE prefix limits matches to the current top-level group, for example
                // '03%'. With no sort order given, dr[0] is simply the first match.
                DataRow[] dr = tbCommand.Select(string.Format("menu_id like '{0}%' and color = {1}", menu_id, ia));
                if (dr.Length != 0)
                {
                    FindNode(topselectedItem, dr[0]["menu_id"].ToString());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Right-click assigns a colour to the current entry. It only works when the entry's own
        /// process picture boxes are empty, which normally means a child entry showing its
        /// top-level parent's picture. The pixel under the cursor becomes txtColor, which OK then
        /// saves.
        /// </summary>
        private void menuImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(txtProcessPic.Text.Trim()) && string.IsNullOrEmpty(txtProcessPic2.Text.Trim()))
                {
                    double iCoefX = menuImage.Source.Width / menuImage.ActualWidth;
                    double iCoefY = menuImage.Source.Height / menuImage.ActualHeight;
                    Point p = e.GetPosition(menuImage);
                    System.Drawing.Bitmap bm = BitmapImageHelper.ConvertBitMapImageToBitmap(menuImage.Source as BitmapSource);
                    Point control = new Point(p.X * iCoefX, p.Y * iCoefY);
                    System.Drawing.Color color = bm.GetPixel((int)control.X, (int)control.Y);

                    txtColor.Text = color.ToArgb().ToString();
                    SolidColorBrush sc = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
                    txtFillColor.Background = sc;
                    bm.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Saves the form as an update (type 0) only after validation passes, then rebuilds the
        /// tree whether or not the update succeeded.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (validateInput())
            {
                g_type_update = 0;
                UpdateCommand();
                ReloadTreeViewMenu();
            }
        }
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            g_type_update = 1;
            TreeViewItem selected = treeViewMenu.SelectedItem as TreeViewItem;
            if (selected != null)
            {
                CreateNote(selected);
                ReloadTreeViewMenu();
            }
        }
        /// <summary>
        /// Asks for confirmation, with No as the default. Only after the database delete succeeds
        /// does it mark the cached row deleted and pick a neighbouring id to reselect.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult mbr = MessageBox.Show("Có muốn xóa không", "FA12", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (mbr == MessageBoxResult.No)
            {
            }
            else
            {
                TreeViewItem selected = treeViewMenu.SelectedItem as TreeViewItem;
                if (selected != null)
                {
                    if (deleteCommand(selected))
                    {
                        deleteRowInDatatable(selected);
                        // This must come after deleteRowInDatatable: FindNextMenuId starts from
                        // the deleted id and relies on the cache treating it as free.
                        g_menu_id = FindNextMenuId(selected.Tag.ToString());
                        ReloadTreeViewMenu();
                    }
                }
            }
        }
        /// <summary>
        /// Closes the window without saving pending edits.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Turns Enter into Tab. A synthetic Tab KeyDown is pushed through the input manager so
        /// focus moves to the next control, and the original key is marked handled.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                KeyEventArgs key = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab);
                key.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(key);
                e.Handled = true;
            }
        }

        /// <summary>
        /// An empty hide_yn becomes 0 when the box loses focus, so the int parameter later receives
        /// a number.
        /// </summary>
        private void txthide_yn_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.txthide_yn.Text.Trim()))
            {
                this.txthide_yn.Text = "0";
            }
        }
        /// <summary>
        /// Opens the message file for the entry's procedure. The name is uppercased and ".EXE"
        /// becomes ".XML", so "abc.exe" maps to Lang\Message\ABC.XML beside the assembly. If the
        /// file is missing, it calls Base.SysObj.SynchroFile with the folder and file name, checks
        /// again, and either reports the path or opens the editor.
        /// </summary>
        private void btnMessage_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.txtProcedure.Text))
            {
                string proc = string.Empty;
                proc = this.txtProcedure.Text;
                String pathLangMgs = System.IO.Path.GetDirectoryName((System.Reflection.Assembly.GetExecutingAssembly().Location)) + "\\Lang\\Message\\" + proc.ToUpper().Replace(".EXE", ".XML");
                if (!System.IO.File.Exists(pathLangMgs)) Base.SysObj.SynchroFile(@".\Lang\Message", proc.ToUpper().Replace(".EXE", ".XML"));
                if (!System.IO.File.Exists(pathLangMgs))
                {
                    MessageBox.Show("File " + pathLangMgs + " không tồn tại!");
                }
                else
                {
                    FrmEditMessage FrmEdt = new FrmEditMessage(pathLangMgs, this.M_Connect_String);
                    FrmEdt.ShowDialog();
                }
            }

        }
        /// <summary>
        /// Shows a system list. The choose button's handler is attached before the dialog opens. It
        /// takes the file_name cell of the active data record, applies the same missing-file sync
        /// and check, and opens the editor on top of the still-open list.
        /// </summary>
        private void btnLibMessage_Click(object sender, RoutedEventArgs e)
        {
            FrmListSystem form = new FrmListSystem(this.M_Connect_String);
            form.BtnChon.Click += delegate (object s, RoutedEventArgs a)
            {
                if (form.GrdDataSource.ActiveRecord != null && form.GrdDataSource.ActiveRecord.RecordType == RecordType.DataRecord)
                {
                    String pathLangMgs = System.IO.Path.GetDirectoryName((System.Reflection.Assembly.GetExecutingAssembly().Location)) + "\\Lang\\Message\\" + (form.GrdDataSource.ActiveRecord as DataRecord).Cells["file_name"].Value;
                    if (!System.IO.File.Exists(pathLangMgs)) Base.SysObj.SynchroFile(@".\Lang\Message", (form.GrdDataSource.ActiveRecord as DataRecord).Cells["file_name"].Value.ToString());
                    if (!System.IO.File.Exists(pathLangMgs))
                    {
                        MessageBox.Show("File " + pathLangMgs + " không tồn tại!");
                    }
                    else
                    {
                        FrmEditMessage FrmEdt = new FrmEditMessage(pathLangMgs, this.M_Connect_String);
                        FrmEdt.ShowDialog();
                    }
                }
            };
            form.ShowDialog();
        }
        /// <summary>
        /// Shows the export dialog and continues only if it returns Ok and its FileName plus ".EXE"
        /// matches the procedure box, ignoring case: "abc" matches "ABC.exe". It then opens that
        /// entry's message file in the editor, as btnMessage_Click does.
        /// </summary>
        private void btnExportMessage_Click(object sender, RoutedEventArgs e)
        {
            FrmExportMessageToXml FrmExp = new FrmExportMessageToXml(this.M_Connect_String);
            FrmExp.ShowDialog();
            if (!FrmExp.Ok) return;
            if (!(FrmExp.FileName.ToUpper().Trim() + ".EXE").Equals(this.txtProcedure.Text.ToUpper().Trim()))
            {
                MessageBox.Show("Tên menu bạn chọn không khớp với project!");
                return;
            }
            if (!string.IsNullOrEmpty(this.txtProcedure.Text))
            {
                string proc = string.Empty;
                proc = this.txtProcedure.Text;
                String pathLangMgs = System.IO.Path.GetDirectoryName((System.Reflection.Assembly.GetExecutingAssembly().Location)) + "\\Lang\\Message\\" + proc.ToUpper().Replace(".EXE", ".XML");
                if (!System.IO.File.Exists(pathLangMgs)) Base.SysObj.SynchroFile(@".\Lang\Message", proc.ToUpper().Replace(".EXE", ".XML"));
                if (!System.IO.File.Exists(pathLangMgs))
                {
                    MessageBox.Show("File " + pathLangMgs + " không tồn tại!");
                }
                else
                {
                    FrmEditMessage FrmEdt = new FrmEditMessage(pathLangMgs, this.M_Connect_String);
                    FrmEdt.ShowDialog();
                }
            }
        }
        /// <summary>
        /// One handler serves four buttons. The clicked button's name picks the browse text box and
        /// its kind, V or E. The same names then decide where the dialog's text is written back,
        /// which happens only when isOk is set. Any other button name opens the dialog with empty
        /// values.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string browse = string.Empty;
            string gubun = string.Empty;
            switch (btn.Name)
            {
                case "btnVbrowse1":
                    browse = txtVbrowse1.Text;
                    gubun = "V";
                    break;
                case "btnVbrowse2":
                    browse = txtVbrowse2.Text;
                    gubun = "V";
                    break;
                case "btnEbrowse1":
                    browse = txtEbrowse1.Text;
                    gubun = "E";
                    break;
                case "btnEbrowse2":
                    browse = txtEbrowse2.Text;
                    gubun = "E";
                    break;
                default:
                    break;
            }
            FrmStrBrowse2 frm = new FrmStrBrowse2(browse, M_Connect_String, gubun);
            frm.ShowDialog();
            if (frm.isOk)
            {
                switch (btn.Name)
                {
                    case "btnVbrowse1":
                        txtVbrowse1.Text = frm.txtStrBrowse.Text;
                        break;
                    case "btnVbrowse2":
                        txtVbrowse2.Text = frm.txtStrBrowse.Text;
                        break;
                    case "btnEbrowse1":
                        txtEbrowse1.Text = frm.txtStrBrowse.Text;
                        break;
                    case "btnEbrowse2":
                        txtEbrowse2.Text = frm.txtStrBrowse.Text;
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Yes runs the translator without showing it normally. The form is given zero size, moved
        /// off-screen, shown and hidden at once, and then its result box is read before closing. No
        /// shows it as a modal dialog, and its result is copied back however it was closed.
        /// </summary>
        private void btnTranEbrowse1_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to quick translate?", "Sync string browse", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                FrmTransStrBrowse frm = new FrmTransStrBrowse(M_Connect_String, txtEbrowse1.Text.Trim(), true);
                frm.Width = 0;
                frm.Height = 0;
                frm.Top = 2000;
                frm.Left = 2000;
                frm.Show(); frm.Hide();
                txtEbrowse1.Text = frm.txtTranEbrowse.Text;
                frm.Close();
            }
            else
            {
                FrmTransStrBrowse frm = new FrmTransStrBrowse(M_Connect_String, txtEbrowse1.Text.Trim(), false);
                frm.ShowDialog();
                txtEbrowse1.Text = frm.txtTranEbrowse.Text;
            }
        }
        /// <summary>
        /// Same as the Ebrowse1 translation, but for txtEbrowse2.
        /// </summary>
        private void btnTranEbrowse2_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to quick translate?", "Sync string browse", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                FrmTransStrBrowse frm = new FrmTransStrBrowse(M_Connect_String, txtEbrowse2.Text.Trim(), true);
                frm.Width = 0;
                frm.Height = 0;
                frm.Top = 2000;
                frm.Left = 2000;
                frm.Show(); frm.Hide();
                txtEbrowse2.Text = frm.txtTranEbrowse.Text;
                frm.Close();
            }
            else
            {
                FrmTransStrBrowse frm = new FrmTransStrBrowse(M_Connect_String, txtEbrowse2.Text.Trim(), false);
                frm.ShowDialog();
                txtEbrowse2.Text = frm.txtTranEbrowse.Text;
            }
        }

        /// <summary>
        /// Unlike UpdateCommand and the selection handler, which default a blank has_advfilter3 to
        /// 0, leaving the box empty here sets it to 1.
        /// </summary>
        private void txthas_advfilter3_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.txthas_advfilter3.Text.Trim()))
            {
                this.txthas_advfilter3.Text = "1";
            }
        }

        #region GEN SQL
        /// <summary>
        /// A blank report title type becomes 0 when the box loses focus.
        /// </summary>
        private void txtloai_title_bc_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.txtloai_title_bc.Text.Trim()))
            {
                this.txtloai_title_bc.Text = "0";
            }
        }
        /// <summary>
        /// Selecting all the text lets typing replace the value at once.
        /// </summary>
        private void txtloai_title_bc_GotFocus(object sender, RoutedEventArgs e)
        {
            this.txtloai_title_bc.SelectAll();
        }
        /// <summary>
        /// Builds an UPDATE script from the form's values and copies it to the clipboard as Unicode
        /// without running it. It only updates the row that matches both menu_id and procedure and
        /// whose is_customize is null or 0. Single quotes are doubled first, so a bar text of
        /// "Bob's" is written as N'Bob''s'. The bar text also forms the script's opening comment
        /// line.
        /// </summary>
        private void btnGenUpdate_Click(object sender, RoutedEventArgs e)
        {
            string strTemp = "-- {2} \nUPDATE command SET bar = N'{2}', \n\t\t vbrowse1 = N'{3}', \n\t\tvbrowse2 = N'{4}', \n\t\tebrowse1 = N'{5}', \n\t\tebrowse2 = N'{6}', \n\t\tparameter = '{7}', \n\t\tloai_title_bc = '{8}' \n\tWHERE menu_id = '{0}' AND [procedure] = '{1}' AND ISNULL(is_customize, 0) = 0";

            strTemp = string.Format(strTemp, this.txtMenuId.Text.Trim().Replace("'", "''"), this.txtProcedure.Text.Trim().Replace("'", "''"), this.txtBar.Text.Trim().Replace("'", "''"),
                this.txtVbrowse1.Text.Trim().Replace("'", "''"), this.txtVbrowse2.Text.Trim().Replace("'", "''"), this.txtEbrowse1.Text.Trim().Replace("'", "''"), this.txtEbrowse2.Text.Trim().Replace("'", "''"), this.txtParameter.Text.Trim().Replace("'", "''"), this.txtloai_title_bc.Text.Trim().Replace("'", "''")
                );

            Clipboard.SetText(strTemp, TextDataFormat.UnicodeText);
        }
        #endregion
        
    }
}
