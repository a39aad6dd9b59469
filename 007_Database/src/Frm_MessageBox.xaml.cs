/*
 * Keeps a running result log in the panel named list. Each UpdateStr call appends one line for a
 * success, or, for a failure, a red line followed by the error text in italics.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Media.Animation;
namespace Database
{
    /// <summary>
    /// Interaction logic for Frm_MessageBox.xaml
    /// </summary>
    public partial class Frm_MessageBox : Window
    {
          public Frm_MessageBox()
        {
            InitializeComponent();
        }

        public void UpdateStr(bool flag, string report_name, string str_erorr)
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so the call must come
            // from the thread that owns list. Background priority lets higher-priority pending
            // work, such as layout and rendering, run before the lines are added.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                TextBlock block = new TextBlock();
                if (flag)
                {
                    block.TextWrapping = TextWrapping.Wrap;
                    block.Text = string.Format("{0} ~~~> Thành công ", report_name);
                    list.Children.Add(block);
                }
                else
                {
                    // The failure text is a nested red TextBlock inside the outer block, while the
                    // success line sets Text directly and wraps.
                    block.Inlines.Add(
                             new TextBlock()
                             {
                                 Text = report_name +" ~~~> Xảy ra lỗi",
                                 Foreground = Brushes.Red
                             });
                    list.Children.Add(block);
                    TextBlock block_1 = new TextBlock();
                    block_1.FontStyle = FontStyles.Italic;
                    block_1.Text = str_erorr;
                    list.Children.Add(block_1);
                }   
            }));
        }
    }
}
