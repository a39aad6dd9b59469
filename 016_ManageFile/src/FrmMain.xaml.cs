/*
 * Loads file rows from SQL Server into App.PrimaryDataTable, shows their backslash-separated path
 * column as a folder tree, and filters the file grid to the selected folder. LoadData drives both
 * startup and refresh: LoadFiles fills the table, LoadTreeRoot rebuilds the tree, and then the
 * grid binds to the table's DefaultView, whose RowFilter the tree-selection handler rewrites.
 * Deleting grid records takes two steps: RecordsDeleting copies the affected rows into _tblFile,
 * then RecordsDeleted removes them from the database in one transaction. Adding, dropping files
 * and version lookup open dialogs seeded with the selected folder's Tag or the selected records,
 * and closing the window saves App.SecondaryDataTable to the registry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Selection;
using Microsoft.Win32;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using TextBox = System.Windows.Controls.TextBox;
using ListView = System.Windows.Controls.ListView;
using Panel = System.Windows.Controls.Panel;

namespace ManageFile
{
    /// <summary>
    /// Interaction logic for FrmMain.xaml
    /// </summary>
    public partial class FrmMain : Window
    {
        /// <summary>
        /// Builds two menu headers by appending the given language and font label to string-table
        /// text. InitializeComponent must run first so that the named menu items exist.
        /// </summary>
        public FrmMain(string language, string fontLabel)
        {
            InitializeComponent();

            FirstMenuItem.Header = string.Concat(Core.StringTable.ReadString(1345), language);
            SecondMenuItem.Header = string.Concat(Core.StringTable.ReadString(1372), fontLabel);
        }

        /// <summary>
        /// Snapshot of the rows being deleted, filled by grFile_RecordsDeleting and read by
        /// grFile_RecordsDeleted. It is a Clone of PrimaryDataTable, so lookups by column name work
        /// on it, and it stays null until the first grid delete.
        /// </summary>
        private DataTable _tblFile;

        /// <summary>
        /// Sets App.SelectedFilePath to the executing assembly's directory with its trailing
        /// backslash, so C:\Apps\ManageFile.exe becomes C:\Apps\. It then reloads
        /// App.PrimaryDataTable using App.SelectedFolderPath as the SqlConnection connection
        /// string.
        /// </summary>
        public void LoadFiles()
        {
            try
            {
                App.SelectedFilePath = Assembly.GetExecutingAssembly().Location;
                App.SelectedFilePath = App.SelectedFilePath.Substring(0, App.SelectedFilePath.LastIndexOf(@"\") + 1);

                using (var conn = new SqlConnection(App.SelectedFolderPath))
                {
                    conn.Open();
                    var da = new SqlDataAdapter();
                    var cmd = new SqlCommand(Core.StringTable.ReadString(502), conn) { CommandType = CommandType.Text };
                    da.SelectCommand = cmd;
                    // Fill appends to existing rows, so clearing first makes a refresh replace the
                    // previous load instead of stacking onto it.
                    App.PrimaryDataTable.Clear();
                    da.Fill(App.PrimaryDataTable);
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // On any failure the window closes after showing the message, but LoadData still
                // goes on to call LoadTreeRoot with whatever the table holds.
                MessageBox.Show(ex.Message);
                Close();
            }
        }

        /// <summary>
        /// Builds a fresh root whose Header and Tag hold the same text and fills it from the whole
        /// table. Only then does it swap the root into FolderTree, replacing any earlier tree.
        /// </summary>
        public void LoadTreeRoot()
        {
            var treeViewItemParent = new TreeViewItem();
            treeViewItemParent.Header = Core.StringTable.ReadString(778);
            treeViewItemParent.Tag = Core.StringTable.ReadString(778);
            BuildTree(treeViewItemParent, App.PrimaryDataTable);
            FolderTree.Items.Clear();
            _ = FolderTree.Items.Add(treeViewItemParent);
        }

        /// <summary>
        /// Ensures a node exists for every prefix of every distinct path, so it can be called again
        /// with only new records. Each node's Header is one segment and its Tag is the joined
        /// prefix: "Docs\A\B" yields Docs (Tag Docs), A (Tag Docs\A) and B (Tag Docs\A\B).
        /// </summary>
        public void BuildTree(TreeViewItem parentItem, DataTable dtbSegment)
        {
            try
            {
                // Distinct makes each path be processed once, and the ordering adds siblings in
                // ascending order when the tree is first built.
                var sortedAndDistinct = dtbSegment.AsEnumerable().Select(r => r.Field<string>(Core.StringTable.ReadString(979))).Distinct().OrderBy(x => x);
                foreach (var paths in sortedAndDistinct)
                {
                    var parts = paths.Split('\\');
                    for (var i = 0; i < parts.Length; i++)
                    {
                        var paths1 = parts[i];
                        // A segment equal to parentItem's Header is skipped. When that segment
                        // comes first, the next segment's parent lookup matches the root itself,
                        // because the root's Header and Tag hold the same text.
                        if (parentItem.Header == null || (parentItem.Header != null && !Equals(parentItem.Header.ToString(), paths1)))
                        {
                            var partialPath = string.Join(@"\", parts.Take(i + 1).ToArray());
                            // Matching on both the segment and the full prefix keeps same-named
                            // folders under different parents as separate nodes.
                            if (FindItemInItems(parentItem, paths1, partialPath) == null)
                            {
                                if (i > 0)
                                {
                                    // The parent has the previous segment as its Header and the
                                    // prefix one segment shorter as its Tag. The loop's earlier
                                    // pass over this same path created or found it.
                                    var parentParentItem = FindItemInItems(parentItem, parts[i - 1],
                                        string.Join(@"\", parts.Take(i).ToArray()));
                                    var newChild = new TreeViewItem();
                                    newChild.Header = paths1;
                                    newChild.Tag = partialPath;
                                    parentParentItem.Items.Add(newChild);
                                }
                                else
                                {
                                    var newChild = new TreeViewItem();
                                    newChild.Header = paths1;
                                    newChild.Tag = partialPath;
                                    parentItem.Items.Add(newChild);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including the stack trace, rather than only the
                // message.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Recursively searches only the realized containers for a node whose Header text and Tag
        /// both match. It forces templates and layout so the ItemsPresenter exists, and it
        /// collapses each visited child that does not lead to the match.
        /// </summary>
        private TreeViewItem FindTreeViewItem(TreeViewItem item, string header, string tag)
        {
            if (item == null) return null;
            if (item.Header != null && item.Header.ToString() == header && item.Tag.ToString() == tag)
            {
                return item;
            }
            // The template must be applied before Template.FindName can return the named
            // presenter.
            item.ApplyTemplate();
            var itemPresenter = (ItemsPresenter)item.Template.FindName(Core.StringTable.ReadString(781), item);
            if (itemPresenter != null)
            {
                itemPresenter.ApplyTemplate();
            }
            else
            {
                // Falls back to a visual-tree search and, if that also fails, forces a layout pass
                // so the presenter gets generated, then retries.
                itemPresenter = GetVisualChild<ItemsPresenter>(item);
                if (itemPresenter == null)
                {
                    item.UpdateLayout();
                    itemPresenter = GetVisualChild<ItemsPresenter>(item);
                }
            }
            // The presenter's first visual child is the panel that hosts the child containers.
            var itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemPresenter, 0);
            var virtualizingPanel = itemsHostPanel as VirtualizingStackPanel;
            for (int i = 0, count = item.Items.Count; i < count; i++)
            {
                TreeViewItem subItem;
                if (virtualizingPanel != null)
                    subItem = (TreeViewItem)item.ItemContainerGenerator.ContainerFromIndex(i);
                else
                    subItem = (TreeViewItem)item.ItemContainerGenerator.ContainerFromIndex(i);

                // ContainerFromIndex returns null for children whose containers have not been
                // generated, so those subtrees are not searched.
                if (subItem == null) continue;
                var foundItem = FindTreeViewItem(subItem, header, tag);
                if (foundItem != null) return foundItem;
                subItem.IsExpanded = false;
            }
            return null;
        }

        /// <summary>
        /// Searches the Items collections directly, so nodes without generated containers are found.
        /// </summary>
        private static TreeViewItem FindItemInItems(TreeViewItem item, string header, string tag)
        {
            // Checks the node before its descendants, so the depth-first walk returns the first
            // match in pre-order. A node with a null Header or Tag never matches.
            if (item.Header != null && item.Header.ToString() == header && item.Tag != null && item.Tag.ToString() == tag)
                return item;
            // OfType visits only TreeViewItem children and ignores any other item content.
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                var found = FindItemInItems(child, header, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search for the first visual descendant of type T; the parent itself is never
        /// tested, and null is returned when none is found.
        /// </summary>
        private static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = (Visual) VisualTreeHelper.GetChild(parent, i);
                if (child == null) continue;
                if (child is T t) return t;
                var childItem = GetVisualChild<T>(child);
                if (childItem != null) return childItem;
            }
            return null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        /// <summary>
        /// Reacts only when the selection is a TreeViewItem. The filter is the string-table prefix,
        /// the node's Tag and the suffix, and a null Tag leaves the middle empty.
        /// </summary>
        private void treeViewMenu_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null &&
                e.NewValue.GetType() == typeof(TreeViewItem))
            {
                TreeViewItem treeViewItem = e.NewValue as TreeViewItem;
                // FileGrid's DataSource is this same DefaultView, so setting its RowFilter
                // refilters the grid directly.
                DataView dataView = App.PrimaryDataTable.DefaultView;
                string filterPrefix = Core.StringTable.ReadString(800);
                dataView.RowFilter = filterPrefix + treeViewItem.Tag?.ToString() + Core.StringTable.ReadString(817);
            }
        }

        /// <summary>
        /// Seeds FrmAddNew with the selected folder's Tag when there is one. After an import it
        /// adds tree nodes for the new records under the root and activates the grid record for the
        /// returned row.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            FrmAddNew frmAddNew;
            if (FolderTree.SelectedItem != null)
                frmAddNew = new FrmAddNew((FolderTree.SelectedItem as TreeViewItem).Tag.ToString());
            else
                frmAddNew = new FrmAddNew();
            var addNew = frmAddNew.ShowDialog();
            if (frmAddNew.ImportDone)
            {
                if (frmAddNew.Records.Rows.Count > 0) BuildTree(FolderTree.Items.GetItemAt(0) as TreeViewItem, frmAddNew.Records);
                if (frmAddNew.DataRowView == null) return;
                // Both lookups compare object references, first the DataRow inside each view and
                // then each record's DataItem, not field values.
                var selectedRow = App.PrimaryDataTable.DefaultView.Cast<DataRowView>()
                    .FirstOrDefault(drv => (object)drv.Row == (object)frmAddNew.DataRowView);
                FileGrid.ActiveRecord = FileGrid.Records.Cast<Record>().FirstOrDefault(
                    delegate(Record record)
                    {
                        return (record as DataRecord).DataItem == (object)selectedRow;
                    });
            }
        }

        /// <summary>
        /// Runs after the grid has removed the records. It deletes every row in the _tblFile
        /// snapshot from the database, keyed by the trimmed path column and UserName, inside one
        /// transaction, so any failure rolls back all of them.
        /// </summary>
        private void grFile_RecordsDeleted(object sender, Infragistics.Windows.DataPresenter.Events.RecordsDeletedEventArgs e)
        {
            try
            {
                using (var conn = new SqlConnection(App.SelectedFolderPath))
                {
                    conn.Open();
                    var trans = conn.BeginTransaction();
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Transaction = trans;
                        cmd.Connection = conn;
                        try
                        {
                            foreach (DataRow dr in _tblFile.Rows)
                            {
                                // The same command object is reused for each row, so its
                                // parameters are cleared before they are added again.
                                cmd.Parameters.Clear();
                                cmd.CommandText = Core.StringTable.ReadString(820);
                                cmd.Parameters.Add("@Id", SqlDbType.NVarChar).Value = dr[Core.StringTable.ReadString(979)].ToString().Trim();
                                cmd.Parameters.Add("@UserName", SqlDbType.NVarChar).Value = dr["UserName"].ToString().Trim();
                                _ = cmd.ExecuteNonQuery();
                            }
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                            trans.Rollback();
                        }
                    }
                }

                // An empty filtered grid means the selected folder may have no rows left, so the
                // folder and any emptied ancestors are checked for removal.
                if (FileGrid.Records.Count == 0)
                    SelectTreeViewItem(FolderTree.SelectedItem as TreeViewItem);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Removes a leaf node below the root when no table row matches its folder filter, then
        /// repeats the check on its parent. It stops at a node that has children, a node with rows,
        /// or the root. For example, removing an empty Docs\A leaf leaves Docs without children, so
        /// Docs is checked next.
        /// </summary>
        private void SelectTreeViewItem(TreeViewItem treeViewItem)
        {
            // A node whose Parent is the TreeView itself is the root, so it is never removed.
            if (treeViewItem.Parent != FolderTree && treeViewItem.Items.Count == 0)
            {
                // Uses the same prefix and suffix as the grid's selection filter, so it tests
                // exactly the rows that folder would show.
                if (App.PrimaryDataTable.Select(Core.StringTable.ReadString(800) + treeViewItem.Tag.ToString() + Core.StringTable.ReadString(817)).Count() == 0)
                {
                    // The parent is captured first because removing the node from its parent's
                    // Items clears its Parent.
                    var parentItem = treeViewItem.Parent as TreeViewItem;
                    (treeViewItem.Parent as TreeViewItem).Items.Remove(treeViewItem);
                    SelectTreeViewItem(parentItem);
                }
            }
        }

        /// <summary>
        /// Runs before the grid deletes the records. It copies each row's values into a schema-only
        /// clone so they stay readable after the original rows are deleted.
        /// </summary>
        private void grFile_RecordsDeleting(object sender,
            Infragistics.Windows.DataPresenter.Events.RecordsDeletingEventArgs e)
        {
            _tblFile = App.PrimaryDataTable.Clone();
            for (var i = 0; i < e.Records.Count; i++)
            {
                var dataRowView = (e.Records[i] as DataRecord).DataItem as DataRowView;
                _ = _tblFile.Rows.Add(dataRowView.Row.ItemArray);
            }
        }

        /// <summary>
        /// With grid records selected, runs the grid's delete command, which raises the
        /// RecordsDeleting and RecordsDeleted handlers. Otherwise, after confirmation, it deletes
        /// every row matching a folder filter built from a different string-table prefix and
        /// suffix.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (((IEnumerable<ISelectableItem>)FileGrid.SelectedItems).Count() > 0)
            {
                _ = FileGrid.ExecuteCommand(DataPresenterCommands.DeleteSelectedDataRecords);
            }
            else
            {
                if (FolderTree.SelectedItem != null)
                {
                    if (MessageBox.Show("Are you sure delete all of file?", "Delete!!!", MessageBoxButton.YesNo,
                            MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    {
                        var selectedTreeViewItem = FolderTree.SelectedItem as TreeViewItem;
                        var rows = App.PrimaryDataTable.Select(Core.StringTable.ReadString(1112) + selectedTreeViewItem.Tag.ToString() + Core.StringTable.ReadString(1135));
                        using (var conn = new SqlConnection(App.SelectedFolderPath))
                        {
                            conn.Open();
                            var trans = conn.BeginTransaction();
                            using (var cmd = new SqlCommand())
                            {
                                cmd.Transaction = trans;
                                cmd.Connection = conn;
                                try
                                {
                                    foreach (var dr in rows)
                                    {
                                        cmd.Parameters.Clear();
                                        cmd.CommandText = Core.StringTable.ReadString(820);
                                        cmd.Parameters.Add("@Id", SqlDbType.NVarChar).Value = dr[Core.StringTable.ReadString(979)].ToString().Trim();
                                        cmd.Parameters.Add("@UserName", SqlDbType.NVarChar).Value = dr["UserName"].ToString().Trim();
                                        _ = cmd.ExecuteNonQuery();
                                    }
                                    trans.Commit();

                                    // In-memory rows are removed only after the commit succeeds,
                                    // so a rollback leaves the table as it was.
                                    foreach (var t in rows)
                                        App.PrimaryDataTable.Rows.Remove(t);

                                    // A non-root node is detached from its parent; the root stays
                                    // but loses all its children.
                                    if (selectedTreeViewItem.Parent != FolderTree)
                                        (selectedTreeViewItem.Parent as TreeViewItem).Items.Remove(selectedTreeViewItem);
                                    else
                                        selectedTreeViewItem.Items.Clear();
                                }
                                catch (Exception ex)
                                {
                                    _ = MessageBox.Show(ex.Message);
                                    trans.Rollback();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the grid selection here makes btnDelete_Click and btnGetVersion_Click act on
        /// the folder instead of on records left selected earlier.
        /// </summary>
        private void treeViewFolder_GotFocus(object sender, RoutedEventArgs e)
        {
            FileGrid.SelectedItems.Records.Clear();
            FileGrid.ActiveRecord = null;
        }

        /// <summary>
        /// Prefers the selected grid records and falls back to the selected folder's Tag; it does
        /// nothing when neither is present.
        /// </summary>
        private void btnGetVersion_Click(object sender, RoutedEventArgs e)
        {
            if (((IEnumerable<ISelectableItem>)FileGrid.SelectedItems).Count() > 0)
            {
                var frmGetVersion = new FrmGetVersion(FileGrid.SelectedItems.Records);
                _ = frmGetVersion.ShowDialog();
            }
            else if (FolderTree.SelectedItem != null)
            {
                var frmGetVersion = new FrmGetVersion((FolderTree.SelectedItem as TreeViewItem).Tag.ToString());
                _ = frmGetVersion.ShowDialog();
            }
        }

        /// <summary>
        /// Acts only on file drops while a folder is selected, passing the dropped paths and that
        /// folder's Tag to FrmAddNew.
        /// </summary>
        private void grFile_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop) && (FolderTree.SelectedItem != null))
                {
                    var filePath = (string[])e.Data.GetData(DataFormats.FileDrop);
                    var frmAddNew = new FrmAddNew((FolderTree.SelectedItem as TreeViewItem).Tag.ToString(), filePath);
                    _ = frmAddNew.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Order matters: the table is filled before the tree reads it. The grid gets an initial
        /// RowFilter before it is bound, and selecting the root then raises SelectedItemChanged,
        /// which replaces that filter with the root's folder filter.
        /// </summary>
        private void LoadData()
        {
            try
            {
                LoadFiles();
                LoadTreeRoot();

                App.PrimaryDataTable.DefaultView.RowFilter = Core.StringTable.ReadString(1140);
                FileGrid.DataSource = App.PrimaryDataTable.DefaultView;

                if ((FolderTree.Items.Count > 0))
                {
                    (FolderTree.Items.GetItemAt(0) as TreeViewItem).IsSelected = true;
                }

                // Binds the summary grid to the same table that Window_Closed writes to the
                // registry.
                SummaryGrid.DataSource = App.SecondaryDataTable.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Re-runs the full load, so the tree is rebuilt and the selection returns to the root.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        /// <summary>
        /// Turns each SecondaryDataTable row into LanguageCode;FontName;FontSize;LanguageID and
        /// joins the rows with "~". Two rows then give "en;Arial;12;1~fr;Tahoma;10;2", which is
        /// saved as the string value Language under HKEY_CURRENT_USER\Software.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            var settingName = new string[App.SecondaryDataTable.Rows.Count];
            for (var i = 0; i < App.SecondaryDataTable.Rows.Count; i++)
            {
                var row = App.SecondaryDataTable.Rows[i];
                settingName[i] = row["LanguageCode"] + @";" + row["FontName"] + @";" + row["FontSize"] + @";" +
                                 row["LanguageID"];
            }
            // Opens the key writable and creates it if it is missing. When creation also fails,
            // nothing is saved.
            var lang = Registry.CurrentUser.OpenSubKey("Software", true);
            if (lang == null)
            {
                lang = Registry.CurrentUser.CreateSubKey(@"Software", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (lang == null) return;
            }
            lang.SetValue(@"Language", String.Join("~", settingName), RegistryValueKind.String);
            // Closing the key releases the registry handle opened above.
            lang.Close();
        }
    }
}
