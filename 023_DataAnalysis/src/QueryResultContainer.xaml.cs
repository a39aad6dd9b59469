/*
 * Code-behind for a user control whose constructor only loads the control's XAML-defined content.
 */
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace DataAnalysis
{
    /// <summary>
    /// Interaction logic for QueryResultContainer.xaml
    /// </summary>
    public partial class QueryResultContainer : UserControl
    {
        public QueryResultContainer()
        {
            InitializeComponent();
        }
    }
}
