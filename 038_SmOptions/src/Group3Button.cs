/*
 * Horizontal strip of four fixed-size buttons, in the order edit, restore defaults, export to
 * Excel and exit, whose Click events are forwarded as four separate public events. The constructor
 * builds each button and adds it to the panel. Each click handler passes on the clicked button as
 * sender along with the routed event args.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmOptions
{
    public class Group3Button : StackPanel
    {
        public event EditHandler OnEdit;
        public event DefaultHandler OnDefault;
        public event ExitHandler OnExit;
        public event ExportHandler OnExport;

        /// <summary>
        /// Public fields, so owners can change a button's content, size or enabled state after
        /// construction.
        /// </summary>
        public Button btnEdit = new Button();
        public Button btnDefault = new Button();
        public Button btnExit = new Button();
        public Button btnExport = new Button();

        public Group3Button()
        {
            Orientation = Orientation.Horizontal;


            btnEdit.Name = "btnEdit";
            btnEdit.Width = 92;
            btnEdit.Height = 25;
            btnEdit.HorizontalAlignment = HorizontalAlignment.Left;
            btnEdit.Margin = new Thickness(0, 0, 0, 0);
            // The underscore marks the next letter as the access key, so Alt plus that letter
            // clicks the button.
            btnEdit.Content = "_Sửa giá trị";
            btnEdit.Click += new RoutedEventHandler(btnEdit_Click);

            this.Children.Add(btnEdit);

            btnDefault.Name = "btnDefault";
            btnDefault.Width = 160;
            btnDefault.Height = 25;
            btnDefault.HorizontalAlignment = HorizontalAlignment.Left;
            // Each button after the first gets a 12-unit left margin to space it from its
            // neighbour.
            btnDefault.Margin = new Thickness(12, 0, 0, 0);
            btnDefault.Content = "_Phục hồi giá trị ngầm định";
            btnDefault.Click += new RoutedEventHandler(btnDefault_Click);

            this.Children.Add(btnDefault);

            btnExport.Name = "btnExport";
            btnExport.Width = 92;
            btnExport.Height = 25;
            btnExport.HorizontalAlignment = HorizontalAlignment.Left;
            btnExport.Margin = new Thickness(12, 0, 0, 0);
            btnExport.Content = "_Xuất Excel";
            btnExport.Click += new RoutedEventHandler(btnExport_Click);

            this.Children.Add(btnExport);

            btnExit.Name = "btnPreview";
            btnExit.Width = 92;
            btnExit.Height = 25;
            btnExit.HorizontalAlignment = HorizontalAlignment.Left;
            btnExit.Margin = new Thickness(12, 0, 0, 0);
            btnExit.Content = "_Quay ra";
            btnExit.Click += new RoutedEventHandler(btnExit_Click);

            this.Children.Add(btnExit);
        }
        
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The null check makes a click with no subscribers do nothing.
            if (OnEdit != null) OnEdit(sender, e);
        }

        private void btnDefault_Click(object sender, RoutedEventArgs e)
        {
            if (OnDefault != null) OnDefault(sender, e);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            if (OnExit != null) OnExit(sender, e);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (OnExport != null) OnExport(sender, e);
        }

        /// <summary>
        /// All four delegates share the RoutedEventHandler signature, so any such handler method
        /// can subscribe.
        /// </summary>
        public delegate void EditHandler(object sender, RoutedEventArgs e);
        public delegate void DefaultHandler(object sender, RoutedEventArgs e);
        public delegate void ExitHandler(object sender, RoutedEventArgs e);
        public delegate void ExportHandler(object sender, RoutedEventArgs e);
    }
}
