using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;

namespace GarriLio
{
    /// <summary>One account row of danhsachTK; a change of IsChecked (null = partly) shows in the grid.</summary>
    public class AccountViewModel : INotifyPropertyChanged
    {
        bool? isChecked = false;

        public string tk { get; set; }
        public string tk_tmp { get; set; }
        public string tk_me { get; set; }
        public string ten_tk { get; set; }
        public string ten_tk2 { get; set; }

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>The data context of danhsachTK's grid: its DataSource binds AccountViewSource.View.</summary>
    public class CommunityViewModel
    {
        public CollectionViewSource AccountViewSource { get; private set; }

        public CommunityViewModel(List<AccountViewModel> accounts)
        {
            AccountViewSource = new CollectionViewSource { Source = accounts };
        }
    }
}
