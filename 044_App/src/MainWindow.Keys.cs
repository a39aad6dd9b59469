/*
 * Handles three things for the main window. Selecting a command loads its pictures and hot spots
 * into the graphic menu. Keyboard chords launch shell commands, reload data, or toggle and copy
 * the SQL log. ShowSelectedCommand turns the selector's text or selected row into a command record
 * and runs it. All three share the static StartupBase and SysObj state and the CommandBox
 * controls.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace App
{
    /// <summary>
    /// MainWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class MainWindow : Window
    {
        private void obMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // With nothing selected there is nothing to show, so the menu keeps its current
                // images.
                if (this.CommandList.SelectedItem == null) return;
                ZalveMex.Command selected = this.CommandList.SelectedItem as ZalveMex.Command;
                string imgurl = selected.picture;
                // Images are refreshed only when the command names a Process_Pic; otherwise the
                // graphic menu is left as it was.
                if (!string.IsNullOrEmpty(selected.Process_Pic))
                {
                    Uri source = null;
                    BitmapImage bmpImage = new BitmapImage();
                    // Clearing the render transform stops the previous picture's transform from
                    // being applied to the new one.
                    GraphicMenu.RenderTransform = Transform.Identity;
                    bmpImage.BeginInit();
                    string pathFormat;
                    // The format string depends on the current language. In both branches
                    // StartupPath is format argument 0 and the picture file name is argument 1, so
                    // every picture below resolves against the same folder rule.
                    if (DalnoLio.StartupBase.M_LAN == StringTable.GetString(6850))
                        pathFormat = StringTable.GetString(10692);
                    else
                        pathFormat = StringTable.GetString(10733);
                    source = new Uri(string.Format(pathFormat, App2.StartupPath, selected.Process_Pic), UriKind.Absolute);
                    bmpImage.UriSource = source;
                    bmpImage.EndInit();
                    // All four pictures are read with System.Drawing.Bitmap. The main image and
                    // the cover are converted with ToBitmapSource, while the hover and click
                    // covers stay as GDI bitmaps. A missing file throws, and the catch below logs
                    // it, leaving earlier assignments in place.
                    GraphicMenu.Source = itemFactory.ToBitmapSource(new System.Drawing.Bitmap(string.Format(pathFormat, App2.StartupPath, selected.Process_Pic)));
                    GraphicMenu.MoveCoverBitmap = new System.Drawing.Bitmap(string.Format(pathFormat, App2.StartupPath, selected.Process_Pic2));
                    GraphicMenu.ClickCoverBitmap = new System.Drawing.Bitmap(string.Format(pathFormat, App2.StartupPath, selected.Process_Pic3));
                    CoverImage.Source = itemFactory.ToBitmapSource(new System.Drawing.Bitmap(string.Format(pathFormat, App2.StartupPath, selected.Process_Pic4)));

                    GraphicMenu.MapSource = (object)GraphicMenu.Source as BitmapSource;
                    GraphicMenu.UpdateScale();
                    // Hot spots come from the command's picture field (not Process_Pic) and the
                    // full commands collection. The old spots are cleared first so they do not mix
                    // with the new ones.
                    ColorEntryList entries = CommandLoader.BuildColorEntries(imgurl, commands);
                    GraphicMenu.HotSpots.Clear();
                    foreach (ColorEntry entry in entries)
                    {
                        GraphicMenu.HotSpots.Add(entry);
                    }
                    // Runs after MapSource, scaling and hot spots have all been set for the new
                    // picture.
                    GraphicMenu.LoadSourceBitmap();
                }
            }
            catch (Exception ex)
            {
                DalnoLio.StartupBase.LogError(ex);
            }
        }
        /// <summary>
        /// The base call at the end runs for every key, so none of these shortcuts stops the event
        /// from reaching other handlers.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F1:
                    try
                    {
                        // Sets the working directory to the application folder before relaunching
                        // the running assembly with two table arguments, so relative paths resolve
                        // there. Any failure is shown in a message box.
                        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                        DalnoLio.StartupBase.SysObj.natExecShell(Assembly.GetExecutingAssembly().Location, StringTable.GetString(9679), StringTable.GetString(9696));
                    }
                    catch (Exception exc)
                    {
                        MessageBoxResult result = MessageBox.Show(exc.Message);
                    }
                    break;
                case Key.F3:
                    // Modifiers are compared exactly. Plain F3 launches a program. Ctrl+F3 reloads
                    // the language and then the commands. Any other chord, such as Shift+F3, only
                    // writes the language to the console.
                    if (Keyboard.Modifiers == ModifierKeys.None)
                    {
                        DalnoLio.StartupBase.SysObj.natExecShell(StringTable.GetString(2302), StringTable.GetString(9701));
                        System.Diagnostics.Process.Start(StringTable.GetString(9701), "");
                    }
                    else
                    {
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            DalnoLio.StartupBase.SysObj.Get_Lan();
                            LoadCommands();
                        }
                        Console.Out.WriteLine(StringTable.GetString(3877), DalnoLio.StartupBase.M_LAN);
                    }
                    break;
                case Key.F5:
                    // IsKeyDown only checks Ctrl, so Ctrl+Shift+F5 also qualifies, unlike the
                    // exact Modifiers checks elsewhere.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // ApplicationIdle priority defers ShowLoading until pending input and
                        // rendering work is done.
                        DispatcherOperation prBar = Dispatcher.BeginInvoke(new Action(ShowLoading),
                             System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    break;

                case Key.F8:
                    // Only the exact Ctrl+Alt+Shift chord opens the menu entry.
                    if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
                    {
                        DispatcherOperation prBar = Dispatcher.BeginInvoke((Action)(() => MenuCache.ShowMenuEntry()),
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    break;
                case Key.F12:
                    DalnoLio.StartupBase.SysObj.natExecShell(StringTable.GetString(2302), StringTable.GetString(9740));
                    System.Diagnostics.Process.Start(StringTable.GetString(9740), "");
                    break;
                case Key.C:
                    // Modifiers holds a single value, so at most one of these two branches runs:
                    // Ctrl+Shift refreshes the view, and Ctrl+Alt kills the running processes.
                    if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                        RefreshView();
                    if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control))
                        KillRunningProcesses();
                    break;
                case Key.F:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                        CommandBox.SearchBox.Focus();
                    break;
                case Key.D2:
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        DalnoLio.StartupBase.SysObj.isEnableSqlLog = !DalnoLio.StartupBase.SysObj.isEnableSqlLog;
                    break;

                case Key.D3:
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        try
                        {
                            var value = DalnoLio.StartupBase.SysObj.SqlLog;
                            // Any exception from reading the log or writing the clipboard, such as
                            // one for a null value or a busy clipboard, is ignored.
                            Clipboard.SetText(value, TextDataFormat.UnicodeText);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;

                case Key.Q:
                    if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                    {
                        string val123 = StringTable.GetString(9773);
                        // If the table string is not an integer, int.Parse throws FormatException
                        // before the log directory is changed.
                        int i = int.Parse(val123);
                        // The assignment expression stores the value in LogDirectory and passes
                        // the same value to SetData.
                        AppDomain.CurrentDomain.SetData(StringTable.GetString(255), StartupInitializer.LogDirectory = StringTable.GetString(5005));
                    }
                    break;
                default:
                    break;
            }
            base.OnPreviewKeyDown(e);
        }
        public void ShowSelectedCommand()
        {
            DataRow[] filteredArr = null;

            // Only the first 8 characters of the text are used as the filter argument. For
            // example, "ABCDEFGH12" filters on "ABCDEFGH", and text shorter than 8 characters
            // skips this lookup.
            if (!(CommandBox.Selector.Text.Length < 8))
                filteredArr = DalnoLio.StartupBase.SysObj.CommandInfo.Select(string.Format(StringTable.GetString(9652), CommandBox.Selector.Text.Substring(0, 8)));

            // Falls back to the selector's selected row when the typed text matched nothing.
            if (filteredArr == null || filteredArr.Length == 0)
            {
                // Forces pending layout so that SelectedRow reflects the selector's current state
                // before it is read.
                CommandBox.Selector.UpdateLayout();
                if (CommandBox.Selector.SelectedRow != null)
                    filteredArr = DalnoLio.StartupBase.SysObj.CommandInfo.Select(string.Format(StringTable.GetString(9652), CommandBox.Selector.SelectedRow[StringTable.GetString(2024)].ToString()));
            }
            // Eğer hiç sonuç yoksa çık
            if (filteredArr == null || filteredArr.Length == 0)
                return;
            // İlk bulunan satır
            DataRow firstRow = filteredArr[0];
            // The command is not run when the first column is empty.
            if (string.IsNullOrEmpty(firstRow[StringTable.GetString(8362)].ToString()) || firstRow[StringTable.GetString(2024)] == null) return;
            // Focus moves to the list and then to the drop-down before the search text is replaced
            // and the command is executed.
            CommandList.Focus();
            bool focused = CommandBox.DropDown.Focus();
            CommandBox.SearchBox.Text = CommandBox.GetDisplayText(filteredArr[0]);
            // Runs the first matching row, passing its first column, its second column, true, and
            // the third column converted to a boolean.
            ExecuteCommand(firstRow[StringTable.GetString(8362)].ToString(), filteredArr[0][StringTable.GetString(2024)].ToString(), true, Convert.ToBoolean(firstRow[StringTable.GetString(10685)]));
        }
    }
}
