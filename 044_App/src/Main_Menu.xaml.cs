/*
 * Builds the window's main menu and the command list from database data. UpdateMenu sets the
 * title, then LoadMenuFromDatabase queries menu rows for the current user and language, keeps only
 * the rows IsCommandVisible accepts, and appends one top-level item per row. The full row set is
 * then queued to UpdateMenuItems at idle priority. ResetMenu clears the items before rebuilding,
 * and BuildMenuItems recursively nests commands under items by parent code.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using DalnoLio;
using ZalveMex;

namespace App
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// 建立多階的子選單：找出 ParentId 等於 sPath 的命令，逐一加入容器；沒有程式的項目再往下展開。
        /// </summary>
        /// <param name="oMenu">要 Append 子項目的容器。</param>
        /// <param name="sPath">上一層命令的代碼。</param>
        private void BuildMenuItems(ref MenuItem oMenu, string sPath)
        {
            // Each command whose menu_id0 equals sPath becomes a child; when none match, nothing
            // is added and the recursion stops.
            foreach (Command dr in (from it in this.commands where (it.menu_id0 == sPath) select it))
            {
                // 依語系決定顯示文字
                MenuItem oMenuItem = new MenuItem();
                // The header is bar when the current language equals the string-table entry, and
                // menu_id otherwise.
                oMenuItem.Header = (StartupBase.M_LAN == StringTable.GetString(6850)) ? dr.bar : dr.menu_id;

                // 存放此命令
                oMenuItem.Tag = dr;

                // 把目前子項目加入父容器
                oMenu.Items.Add(oMenuItem);

                // 沒有程式的項目是父層，遞迴展開它底下的下一層
                if (string.IsNullOrEmpty(dr.procedure))
                {
                    // The new item is passed by ref so the next level attaches under it, and depth
                    // is limited only by the data.
                    BuildMenuItems(ref oMenuItem, dr.menu_id);
                } // end if
            }
        }  // end BuildMenuItems

        // 重抓功能資訊表，過濾可用項並排序後，填入清單。
        public void LoadCommands()
        {
            try
            {
                // Reads the shared command-info table, and the sorted commands come from this
                // table.
                commandTable = (DalnoLio.StartupBase.SysObj.CommandInfo);

                // Each row becomes a Command through its own constructor, which reads the menu
                // columns; a missing column throws and the message box shows the error.
                commands = commandTable.AsEnumerable()
                            .OrderBy(r => r.Field<string>($"{CommandTableColumn.ModuleCode}"))
                            .ThenBy(r => r.Field<decimal?>(CommandTableColumn.Seq) ?? 0)
                            .ThenBy(r => r.Field<string>(CommandTableColumn.CmdId))
                             .Select(r => new Command(r));

                // The list is rebuilt from the sorted commands and bound through DataContext, so
                // the control shows the new list.
                commandList = new CommandLoader().BuildCommands(commands);
                CommandList.DataContext = commandList;
            }  // end TRY
            catch (Exception ex)
            {
                // Errors are shown and not rethrown, so commandList keeps whatever value it had
                // before.
                System.Windows.MessageBox.Show(ex.ToString());
            } // end CATCH
        }  // end function LoadCommands


        /// <summary>
        /// The checks run in a fixed order: flag, then role, then path.
        /// </summary>
        internal static bool IsCommandVisible(DataRow drc)
        {
            string sTarget;
            string sProgram;
            string sSysLog;

            // A row whose flag column holds 1 is shown before any role or path check.
            // Convert.ToInt32 throws on a non-numeric value, and LoadMenuFromDatabase passes
            // that on, so the rest of the menu is not built and the error is shown.
            if (Convert.ToInt32(drc[StringTable.GetString(8858)]) == 1)
                return true;

            sTarget = drc.Field<string>(StringTable.GetString(2024));
            // ToUpper throws on a null value, and that error reaches the message box through
            // UpdateMenu.
            sSysLog = drc.Field<string>(StringTable.GetString(8879)).ToUpper();
            sProgram = drc.Field<string>(StringTable.GetString(8900));

            if (!IsRoleAllowed(CurrentPath, sSysLog, sProgram))
               return false;   

            // With startupCount at 1, any role-allowed row is shown; otherwise sTarget must
            // exactly match one of pathParts.
            return startupCount == 1 || pathParts.Any(p => p == sTarget);
        }

        /// <summary>
        /// Acts as a decision table keyed on currentPath, where each path allows a different set of
        /// sSysLog values.
        /// </summary>
        private static bool IsRoleAllowed(string currentPath, string sSysLog, string sSysProgram)
        {
            string sPath = currentPath;

            if (sPath == StringTable.GetString(5005))
            {
                // This sSysLog value passes only when the program, uppercased, matches; otherwise
                // it falls to the exclusion below and is rejected.
                if (sSysLog == StringTable.GetString(8915) && sSysProgram.ToUpper() == StringTable.GetString(8922))
                    return true;
                if (sSysLog == StringTable.GetString(8931) || sSysLog == StringTable.GetString(8944))
                    return true;
                // Any other value passes unless it is one of these four excluded entries.
                return sSysLog != StringTable.GetString(8915) && sSysLog != StringTable.GetString(8957)
                    && sSysLog != StringTable.GetString(8962) && sSysLog != StringTable.GetString(8977);
            }

            if (sPath == StringTable.GetString(5008))
            {
                if (sSysLog == StringTable.GetString(8915) && sSysProgram.ToUpper() == StringTable.GetString(8922))
                    return true;
                if (sSysLog == StringTable.GetString(8931) || sSysLog == StringTable.GetString(8944))
                    return true;
                // On this path only two values are excluded.
                return sSysLog != StringTable.GetString(8915) && sSysLog != StringTable.GetString(8962);
            }

            if (sPath == StringTable.GetString(5011))
            {
                if (sSysLog == StringTable.GetString(8931) || sSysLog == StringTable.GetString(8944))
                    return true;
                // On this path a single value is excluded.
                return sSysLog != StringTable.GetString(8962);
            }

            // This path allows every role.
            if (sPath == StringTable.GetString(5014))
                return true;

            // An unrecognised path hides every row that lacks the flag.
            return false;
        }  // end function

        // 清空主選單後重新載入。
        public void ResetMenu()
        {
            // LoadMenuFromDatabase only appends, so without clearing, every item would appear
            // twice.
            this.CommandMenu.Items.Clear();

            UpdateMenu();
        }   // end ResetMenu

        // 設定標題並載入選單。
        public void UpdateMenu()
        {
            // An empty user name is replaced by string-table defaults for both the name and the
            // code.
            if (string.IsNullOrEmpty(App2.LastUserName))
            {
                App2.LastUserName = StringTable.GetString(4627);
                App2.LastUserCode = StringTable.GetString(4716);
            }

            string sWindowText = StartupBase.M_LAN == StringTable.GetString(6850) ? App2.LastUserName : App2.LastUserCode;

            this.Title = sWindowText;

            try
            {
                LoadMenuFromDatabase();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString());
            } // end CATCH
        }    // end function UpdateMenu

        // 依使用者與語系從資料庫讀取主選單。
        private void LoadMenuFromDatabase()
        {
            try
            {
                SqlCommand oCmd = new SqlCommand(StringTable.GetString(8986));
                oCmd.Parameters.Add(StringTable.GetString(9087), SqlDbType.VarChar).Value =
                    StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(8831)].ToString();
                oCmd.Parameters.Add(StringTable.GetString(9108), SqlDbType.VarChar).Value = StartupBase.M_LAN;

                DataSet ds = StartupBase.SysObj.ExcuteReader(oCmd);
                DataTable dt = ds.Tables[0];
                // The rows are copied to an array so the idle callback gets the same rows the loop
                // saw.
                DataRow[] rows = dt.Rows.Cast<DataRow>().ToArray();

                foreach (DataRow dr in rows.Where(r => IsCommandVisible(r)))
                {
                    MenuItem oMainMenu = new MenuItem();
                    oMainMenu.Header = dr[StringTable.GetString(9127)].ToString();
                    // Tag and DataContext hold uppercased codes.
                    oMainMenu.Tag = dr[StringTable.GetString(9134)].ToString().ToUpper();
                    oMainMenu.DataContext = dr[StringTable.GetString(2024)].ToString().ToUpper();

                    // Inserting at Count appends, which keeps the query's row order.
                    CommandMenu.Items.Insert(CommandMenu.Items.Count, oMainMenu);
                }

                // Submenus are filled only once the UI is idle, and UpdateMenuItems receives every
                // row, including the hidden ones.
                Dispatcher.BeginInvoke(new Action(() => UpdateMenuItems(rows)), DispatcherPriority.ApplicationIdle, Array.Empty<object>());
            }
            catch (Exception)
            {
                // The error is rethrown unchanged, and UpdateMenu's catch shows it.
                throw;
            }
        }
    } // end class
} // end ns
