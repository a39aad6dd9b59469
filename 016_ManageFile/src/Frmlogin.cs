#pragma warning disable CS1591

namespace ManageFile {
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;
    
    
    /// <summary>
    /// FrmLogin
    /// </summary>
    public class FrmLogin : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        internal System.Windows.Controls.TextBox ServerTextBox;
        
        internal System.Windows.Controls.TextBox DatabaseTextBox;
        
        internal System.Windows.Controls.TextBox UserTextBox;
        
        internal System.Windows.Controls.PasswordBox PasswordInput;
        
        private bool _contentLoaded;
        
        public FrmLogin() {
            this.InitializeComponent();
            LoadSettings();
            ServerTextBox.Focus();
        }

        private void LoadSettings() {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Core.StringTable.ReadString(32), true);
            if ((key != null)) {
                ServerTextBox.Text = Convert.ToString(key.GetValue(Core.StringTable.ReadString(224)));
                DatabaseTextBox.Text = Convert.ToString(key.GetValue(Core.StringTable.ReadString(237)));
                UserTextBox.Text = Convert.ToString(key.GetValue(Core.StringTable.ReadString(254)));
                App.SecondaryDataTable.Columns.Add(new System.Data.DataColumn(Core.StringTable.ReadString(1147)));
                App.SecondaryDataTable.Columns.Add(new System.Data.DataColumn(Core.StringTable.ReadString(1173)));
                App.SecondaryDataTable.Columns.Add(new System.Data.DataColumn(Core.StringTable.ReadString(1188)));
                App.SecondaryDataTable.Columns.Add(new System.Data.DataColumn(Core.StringTable.ReadString(1207)));
                string[] entries = Convert.ToString(key.GetValue(Core.StringTable.ReadString(271))).Split(new char[1] {
                            '|'});
                string entry;
                foreach (string item in entries) {
                    entry = item;
                    if ((false == string.IsNullOrEmpty(entry))) {
                        string[] parts = entry.Split(new char[1] {
                                    ';'});
                        if ((parts.Length == 4)) {
                            System.Data.DataRow row = App.SecondaryDataTable.NewRow();
                            row[Core.StringTable.ReadString(1147)] = parts[0];
                            row[Core.StringTable.ReadString(1173)] = parts[1];
                            row[Core.StringTable.ReadString(1188)] = parts[2];
                            row[Core.StringTable.ReadString(1207)] = "";
                            App.SecondaryDataTable.Rows.Add(row);
                        }
                    }
                }
                key.Close();
            }
        }

        private void SaveSettings() {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Core.StringTable.ReadString(32), true);
            if ((key == null)) {
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Core.StringTable.ReadString(32), Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                if ((key == null)) {
                    return;
                }
            }
            key.SetValue(Core.StringTable.ReadString(224), ServerTextBox.Text, Microsoft.Win32.RegistryValueKind.String);
            key.SetValue(Core.StringTable.ReadString(237), DatabaseTextBox.Text, Microsoft.Win32.RegistryValueKind.String);
            key.SetValue(Core.StringTable.ReadString(254), UserTextBox.Text, Microsoft.Win32.RegistryValueKind.String);
            key.Close();
        }
        
        private void Button_Click(object sender, RoutedEventArgs e) {
            App.SelectedFolderPath = string.Concat(new string[] {
                        Core.StringTable.ReadString(2353),
                        ServerTextBox.Text,
                        Core.StringTable.ReadString(2378),
                        DatabaseTextBox.Text,
                        Core.StringTable.ReadString(2413),
                        UserTextBox.Text,
                        Core.StringTable.ReadString(2432),
                        PasswordInput.Password});
            SqlConnection connection = new SqlConnection(App.SelectedFolderPath);
            try {
                connection.Open();
                FrmMain mainForm = new FrmMain(ServerTextBox.Text, DatabaseTextBox.Text);
                this.Hide();
                mainForm.ShowDialog();
                SaveSettings();
                this.Close();
            }
            catch (System.Exception ex) {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
        
        private void Button_Click_1(object sender, RoutedEventArgs e) {
            this.Close();
        }
        
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Return)) {
                object source = e.OriginalSource;
                if (((source is Button) 
                            && (e.Key == System.Windows.Input.Key.Return))) {
                    return;
                }
                System.Windows.Input.TraversalRequest request = new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);
                System.Windows.UIElement focused = Keyboard.FocusedElement as System.Windows.UIElement;
                if ((focused != null)) {
                    focused.MoveFocus(request);
                }
                e.Handled = true;
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new Uri(Core.StringTable.ReadString(3960), System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
            case 1:
                ((FrmLogin)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
                break;
            case 2:
                this.ServerTextBox = ((System.Windows.Controls.TextBox)(target));
                break;
            case 3:
                this.DatabaseTextBox = ((System.Windows.Controls.TextBox)(target));
                break;
            case 4:
                this.UserTextBox = ((System.Windows.Controls.TextBox)(target));
                break;
            case 5:
                this.PasswordInput = ((System.Windows.Controls.PasswordBox)(target));
                break;
            case 6:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click);
                break;
            case 7:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_1);
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
