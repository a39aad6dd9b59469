using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace GarriLio.SM.SMFormBrowse
{
    /// <summary>
    /// Browser.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class Browser : DalnoLio.Form
    {
        internal Browser(DataView data)
        {
            InitializeComponent();
            // GrdBrowse is created by InitializeComponent, so bind only after it.
            GrdBrowse.DataSource = data;
        }
    }
}
