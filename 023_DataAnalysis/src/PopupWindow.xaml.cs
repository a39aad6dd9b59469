using System.Windows;
using System.Windows.Controls;

namespace DataAnalysis
{
    /// <summary>
    /// Interaction logic for PopupWindow.xaml
    /// </summary>
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            // Builds the StackPanel and its Excel button declared in PopupWindow.xaml.
            InitializeComponent();
        }
    }
}
