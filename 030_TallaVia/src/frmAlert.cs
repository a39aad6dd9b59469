using System.Windows;
using System.Windows.Controls;

namespace TallaVia
{
    /// <summary>Closing notice of the feedback module, shown to users below grade 9100.</summary>
    public class frmAlert : DalnoLio.Form
    {
        public frmAlert()
        {
            Button ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 75, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (s, e) => Close();
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = Properties.Resources.Alert, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) });
            panel.Children.Add(ok);
            Content = panel;
            Title = DalnoLio.StartupBase.GetMenuName(DalnoLio.StartupBase.Menu_Id);
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
