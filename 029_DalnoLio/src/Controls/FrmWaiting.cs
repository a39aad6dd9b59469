using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    /// <summary>
    /// Progress window shown while a long job runs: a status line and a bar from 0 to the maximum
    /// given, moved by the job through Set/SetProgress.
    /// </summary>
    public class FrmWaiting : Window
    {
        private readonly ProgressBar bar = new ProgressBar { Height = 18, Margin = new Thickness(10) };
        private readonly TextBlock status = new TextBlock { Margin = new Thickness(10, 10, 10, 0) };

        /// <summary>Status text shown by the next Set/SetProgress; an empty one keeps the text shown.</summary>
        public string pgStatus { get; set; }

        public FrmWaiting(double maximum)
        {
            bar.Maximum = maximum;
            StackPanel panel = new StackPanel();
            panel.Children.Add(status);
            panel.Children.Add(bar);
            Content = panel;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Topmost = true;
        }

        public void SetMessage(string message)
        {
            status.Text = message;
        }

        public void SetProgress(double value)
        {
            bar.Value = value;
            if (!string.IsNullOrEmpty(pgStatus)) status.Text = pgStatus;
        }

        public void Set(double value)
        {
            SetProgress(value);
        }
    }
}
