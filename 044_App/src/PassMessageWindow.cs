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
            this.InitializeComponent();
            this.Title = AppDomain.CurrentDomain.FriendlyName;
            bool notVie = !StartupBase.IsVie;
            if (notVie)
            {
                messageText.Visibility = System.Windows.Visibility.Collapsed;
                fileText.Visibility = System.Windows.Visibility.Visible;
                confirmButton.Content = StringTable.GetString(405);
            }
            bool formNotVie = !this.IsVie;
            if (formNotVie)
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
            this.Close();
        }
        private void lnkHDSD_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Documents.Hyperlink hyperlink = sender as System.Windows.Documents.Hyperlink;
            string link = (string)hyperlink.Tag;
            bool noLink = string.IsNullOrEmpty(link);
            if (noLink)
            {
            }
            else
            {
                Process.Start(link);
            }
        }
        private void lnkFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PasswordPolicyChecker.ShowFile(this.filePath, PasswordPolicyChecker.GetContext());
        }
        private void FrmPassMsg_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            confirmButton.Focus();
        }
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            bool alreadyLoaded = this._contentLoaded;
            if (alreadyLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocator = new Uri(StringTable.GetString(326), System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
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
                    this.rootWindow.Loaded += new System.Windows.RoutedEventHandler(this.FrmPassMsg_Loaded);
                    break;
                case 2:
                    this.mainDock = ((System.Windows.Controls.DockPanel)(target));
                    break;
                case 3:
                    this.confirmButton = ((System.Windows.Controls.Button)(target));
                    this.confirmButton.Click += new System.Windows.RoutedEventHandler(this.btn_Click);
                    break;
                case 4:
                    this.messageText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 5:
                    ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.lnkHDSD_Click);
                    break;
                case 6:
                    ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.lnkFile_Click);
                    break;
                case 7:
                    this.fileText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 8:
                    ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.lnkHDSD_Click);
                    break;
                case 9:
                    ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.lnkFile_Click);
                    break;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
