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
            Core.ComponentInitializer.Call(this);
            LoadSettings();
            bool result = Core.FocusSetter.Invoke(ServerTextBox);
        }

        private void LoadSettings() {
            RegistryKey key = Core.RegistryKeyOpener.Invoke(Microsoft.Win32.Registry.CurrentUser, Core.StringTable.ReadString(32), true);
            if ((key != null)) {
                Core.TextSetter.Invoke(ServerTextBox, Core.ToStringConverter.Invoke(Core.RegistryValueReader.Invoke(key, Core.StringTable.ReadString(224))));
                Core.TextSetter.Invoke(DatabaseTextBox, Core.ToStringConverter.Invoke(Core.RegistryValueReader.Invoke(key, Core.StringTable.ReadString(237))));
                Core.TextSetter.Invoke(UserTextBox, Core.ToStringConverter.Invoke(Core.RegistryValueReader.Invoke(key, Core.StringTable.ReadString(254))));
                Core.DataColumnAdder.Invoke(Core.DataColumnsReader.Invoke(App.SecondaryDataTable), Core.DataColumnFactory.Call(Core.StringTable.ReadString(1147)));
                Core.DataColumnAdder.Invoke(Core.DataColumnsReader.Invoke(App.SecondaryDataTable), Core.DataColumnFactory.Call(Core.StringTable.ReadString(1173)));
                Core.DataColumnAdder.Invoke(Core.DataColumnsReader.Invoke(App.SecondaryDataTable), Core.DataColumnFactory.Call(Core.StringTable.ReadString(1188)));
                Core.DataColumnAdder.Invoke(Core.DataColumnsReader.Invoke(App.SecondaryDataTable), Core.DataColumnFactory.Call(Core.StringTable.ReadString(1207)));
                string[] entries = Core.StringSplitter.Invoke(Core.ToStringConverter.Invoke(Core.RegistryValueReader.Invoke(key, Core.StringTable.ReadString(271))), new char[1] {
                            '|'});
                string entry;
                foreach (string item in entries) {
                    entry = item;
                    if ((false == Core.EmptyStringCheck.Call(entry))) {
                        string[] parts = Core.StringSplitter.Invoke(entry, new char[1] {
                                    ';'});
                        if ((parts.Length == 4)) {
                            System.Data.DataRow row = Core.DataRowCreator.Invoke(App.SecondaryDataTable);
                            Core.DataRowSetter.Invoke(row, Core.StringTable.ReadString(1147), parts[0]);
                            Core.DataRowSetter.Invoke(row, Core.StringTable.ReadString(1173), parts[1]);
                            Core.DataRowSetter.Invoke(row, Core.StringTable.ReadString(1188), parts[2]);
                            Core.DataRowSetter.Invoke(row, Core.StringTable.ReadString(1207), "");
                            Core.DataRowAdder.Invoke(Core.DataRowsReader.Invoke(App.SecondaryDataTable), row);
                        }
                    }
                }
                Core.RegistryKeyCloser.Invoke(key);
            }
        }

        private void SaveSettings() {
            RegistryKey key = Core.RegistryKeyOpener.Invoke(Microsoft.Win32.Registry.CurrentUser, Core.StringTable.ReadString(32), true);
            if ((key == null)) {
                key = Core.RegistryKeyCreator.Invoke(Microsoft.Win32.Registry.CurrentUser, Core.StringTable.ReadString(32), Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                if ((key == null)) {
                    return;
                }
            }
            Core.RegistryValueWriter.Invoke(key, Core.StringTable.ReadString(224), Core.TextBoxTextReader.Invoke(ServerTextBox), Microsoft.Win32.RegistryValueKind.String);
            Core.RegistryValueWriter.Invoke(key, Core.StringTable.ReadString(237), Core.TextBoxTextReader.Invoke(DatabaseTextBox), Microsoft.Win32.RegistryValueKind.String);
            Core.RegistryValueWriter.Invoke(key, Core.StringTable.ReadString(254), Core.TextBoxTextReader.Invoke(UserTextBox), Microsoft.Win32.RegistryValueKind.String);
            Core.RegistryKeyCloser.Invoke(key);
        }
        
        private void Button_Click(object sender, RoutedEventArgs e) {
            App.SelectedFolderPath = Core.ConnectionStringBuilder.Call(new string[] {
                        Core.StringTable.ReadString(2353),
                        Core.TextBoxTextReader.Invoke(ServerTextBox),
                        Core.StringTable.ReadString(2378),
                        Core.TextBoxTextReader.Invoke(DatabaseTextBox),
                        Core.StringTable.ReadString(2413),
                        Core.TextBoxTextReader.Invoke(UserTextBox),
                        Core.StringTable.ReadString(2432),
                        Core.PasswordBoxValueReader.Invoke(PasswordInput)});
            SqlConnection connection = Core.SqlConnectionFactory.Call(App.SelectedFolderPath);
            try {
                Core.ConnectionOpener.Invoke(connection);
                FrmMain mainForm = Core.MainFormFactory.Call(Core.TextBoxTextReader.Invoke(ServerTextBox), Core.TextBoxTextReader.Invoke(DatabaseTextBox));
                Core.WindowHider.Call(this);
                System.Nullable<System.Boolean> dialogResult = Core.DialogShower.Invoke(mainForm);
                SaveSettings();
                Core.WindowCloser.Call(this);
            }
            catch (System.Exception ex) {
                System.Windows.MessageBoxResult messageResult = Core.MessageBox.Call(Core.ExceptionMessageReader.Invoke(ex));
            }
        }
        
        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Core.WindowCloser.Call(this);
        }
        
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((Core.KeyEventKeyReader.Invoke(e) == System.Windows.Input.Key.Return)) {
                object source = Core.KeyEventSenderReader.Invoke(e);
                if (((source is Button) 
                            && (Core.KeyEventKeyReader.Invoke(e) == System.Windows.Input.Key.Return))) {
                    return;
                }
                System.Windows.Input.TraversalRequest request = Core.TraversalRequestFactory.Call(System.Windows.Input.FocusNavigationDirection.Next);
                System.Windows.UIElement focused = Core.FocusedElementReader.Call() as System.Windows.UIElement;
                if ((focused != null)) {
                    Core.FocusMover.Invoke(focused, request);
                }
                Core.HandledSetter.Invoke(e, true);
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = Core.UriFactory.Call(Core.StringTable.ReadString(3960), System.UriKind.Relative);
            Core.ComponentLoader.Call(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
            case 1:
                Core.PreviewKeyDownAttacher.Invoke(((FrmLogin)(target)), new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown));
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
                Core.ClickAttacher.Invoke(((System.Windows.Controls.Button)(target)), new System.Windows.RoutedEventHandler(this.Button_Click));
                break;
            case 7:
                Core.ClickAttacher.Invoke(((System.Windows.Controls.Button)(target)), new System.Windows.RoutedEventHandler(this.Button_Click_1));
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
