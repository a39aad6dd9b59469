/*
 * Progress window whose AddText appends text to a box and scrolls to the end.
 */
using System.Windows;
using System.Windows.Threading;


namespace DataAnalysis
{
    /// <summary>
    ///     Interaction logic for frmExcuteInfo.xaml
    /// </summary>
    public partial class frmExcuteInfo : Window
    {
        public frmExcuteInfo()
        {
            InitializeComponent();
        }

        public void AddText(string s)
        {
            // The update goes through the calling thread's dispatcher at Background priority, and
            // Invoke waits until it has run.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, (System.Threading.ThreadStart) delegate
            {
                txtProgress.AppendText(s);
                txtProgress.ScrollToEnd();
            });
        }
    }
}
