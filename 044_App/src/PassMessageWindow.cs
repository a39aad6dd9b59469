using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using ZalveMex;
using DalnoLio;
using System.Text;
using App;

namespace App
{
    public class PassMessageWindow : DalnoLio.Form, System.Windows.Markup.IComponentConnector
    {
        internal PassMessageWindow rootWindow;

        internal System.Windows.Controls.DockPanel mainDock;

        internal System.Windows.Controls.Button confirmButton;

        internal System.Windows.Controls.TextBlock messageText;

        internal System.Windows.Controls.TextBlock fileText;

        private bool _contentLoaded;

        private string filePath = "";

        public PassMessageWindow()
        {
            QuoteEngine.Invoke(this);
            InstanceHolder0482.Invoke(this, InstanceHolder0732.Call(AppDirectory.Invoke()));
            bool flag = !SingletonHolder1172.Invoke();
            if (flag)
            {
                AccountLedgerView.Call(messageText, System.Windows.Visibility.Collapsed);
                AccountLedgerView.Call(fileText, System.Windows.Visibility.Visible);
                SingletonHolder16.Call(confirmButton, StringTable.GetString(405));
            }
            bool flag2 = !InstanceHolder117.Invoke(this);
            if (flag2)
            {
            }
        }
        internal void SetFilePath(string path)
        {
            filePath = path;
        }
        private void btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            SingletonHolder79.Invoke(this);
        }
        private void lnkHDSD_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Documents.Hyperlink hyperlink = sender as System.Windows.Documents.Hyperlink;
            string text = (string)InstanceHolder072.Call(hyperlink);
            bool flag = WrapLayout.Invoke(text);
            if (flag)
            {
            }
            else
            {
                global::System.Diagnostics.Process process = InstanceHolder0802.Invoke(text);
            }
        }
        private void lnkFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PasswordPolicyChecker.ShowFile(this.filePath, PasswordPolicyChecker.GetContext());
        }
        private void FrmPassMsg_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            bool flag = SingletonHolder48.Call(confirmButton);
        }
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            bool flag = this._contentLoaded;
            if (flag)
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocator = GraphWalker.Invoke(StringTable.GetString(326), System.UriKind.Relative);
            SingletonHolder078.Invoke(this, resourceLocator);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.rootWindow = ((PassMessageWindow)(target));
                    SingletonHolder125.Call(this.rootWindow, new System.Windows.RoutedEventHandler(this.FrmPassMsg_Loaded));
                    break;
                case 2:
                    this.mainDock = ((System.Windows.Controls.DockPanel)(target));
                    break;
                case 3:
                    this.confirmButton = ((System.Windows.Controls.Button)(target));
                    InstanceHolder1152.Call(this.confirmButton, new System.Windows.RoutedEventHandler(this.btn_Click));
                    break;
                case 4:
                    this.messageText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 5:
                    InstanceHolder0782.Call(((System.Windows.Documents.Hyperlink)(target)), new System.Windows.RoutedEventHandler(this.lnkHDSD_Click));
                    break;
                case 6:
                    InstanceHolder0782.Call(((System.Windows.Documents.Hyperlink)(target)), new System.Windows.RoutedEventHandler(this.lnkFile_Click));
                    break;
                case 7:
                    this.fileText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 8:
                    InstanceHolder0782.Call(((System.Windows.Documents.Hyperlink)(target)), new System.Windows.RoutedEventHandler(this.lnkHDSD_Click));
                    break;
                case 9:
                    InstanceHolder0782.Call(((System.Windows.Documents.Hyperlink)(target)), new System.Windows.RoutedEventHandler(this.lnkFile_Click));
                    break;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
