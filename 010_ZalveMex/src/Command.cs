/*
 * Holds one menu entry as an object that can be data-bound: every property setter stores its value
 * and raises PropertyChanged with that property's own name, so any bound view refreshes when a
 * field changes. An entry is created either empty or from a DataRow, which fills only some of the
 * fields. The others (short bars, pictures, left_menu, Vouchers, SubMenuList) stay null until
 * other code sets them. SubMenuList lets an entry hold child entries, so entries can form a tree.
 * The ActionTask enum lists kinds of action, and several of its members are aliases that share a
 * value with another member.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;


namespace ZalveMex
{
    public class Command : INotifyPropertyChanged
    {
        public Command()
        {
        }

        /// <summary>
        /// Reads columns by name, so a row without any one of these columns throws. String columns
        /// go through ToString, which turns DBNull into an empty string, and Trim strips padding
        /// from the stored text.
        /// </summary>
        public Command(DataRow r)
        {
            menu_id = r["menu_id"].ToString().Trim();
            menu_id0 = r["menu_id0"].ToString().Trim();
            bar = r["bar"].ToString().Trim();
            bar2 = r["bar2"].ToString().Trim();
            nh_menu = r["nh_menu"].ToString().Trim();
            procedure = r["procedure"].ToString().Trim();
            // Unlike the columns above, color_menu is not trimmed, so any padding in it is kept.
            Color_Menu = r["color_menu"].ToString();
            // Each nullable field is set only when its column is not DBNull; otherwise it keeps
            // its null default. The casts unbox, so the column must hold exactly an int, decimal
            // or bool, or an InvalidCastException is thrown.
            if (r["color"] != System.DBNull.Value) Color = (int)r["color"];
            if (r["stt"] != System.DBNull.Value) Stt = (decimal)r["stt"];
            if (r["x86"] != System.DBNull.Value) x86 = (bool)r["x86"];
        }

        private bool _x86;
        public bool x86
        {
            get { return _x86; }
            set { _x86 = value; OnPropertyChanged("x86"); }
        }

        private string _menu_id;
        public string menu_id
        {
            get { return _menu_id; }
            set { _menu_id = value; OnPropertyChanged("menu_id"); }
        }

        private string _menu_id0;
        public string menu_id0
        {
            get { return _menu_id0; }
            set { _menu_id0 = value; OnPropertyChanged("menu_id0"); }
        }

        private string _bar;
        public string bar
        {
            get { return _bar; }
            set { _bar = value; OnPropertyChanged("bar"); }
        }

        private string _bar2;
        public string bar2
        {
            get { return _bar2; }
            set { _bar2 = value; OnPropertyChanged("bar2"); }
        }

        private string _short_bar;
        public string short_bar
        {
            get { return _short_bar; }
            set { _short_bar = value; OnPropertyChanged("short_bar"); }
        }
        private string _short_bar2;
        public string short_bar2
        {
            get { return _short_bar2; }
            set { _short_bar2 = value; OnPropertyChanged("short_bar2"); }
        }

        private string _nh_menu;
        public string nh_menu
        {
            get { return _nh_menu; }
            set { _nh_menu = value; OnPropertyChanged("nh_menu"); }
        }

        private string _left_menu;
        public string left_menu
        {
            get { return _left_menu; }
            set { _left_menu = value; OnPropertyChanged("left_menu"); }
        }

        private string _procedure;
        public string procedure
        {
            get { return _procedure; }
            set { _procedure = value; OnPropertyChanged("procedure"); }
        }

        private string _picture;
        public string picture
        {
            get { return _picture; }
            set { _picture = value; OnPropertyChanged("picture"); }
        }

        private string _Process_Pic;
        public string Process_Pic
        {
            get { return _Process_Pic; }
            set { _Process_Pic = value; OnPropertyChanged("Process_Pic"); }
        }

        private string _Process_Pic2;
        public string Process_Pic2
        {
            get { return _Process_Pic2; }
            set { _Process_Pic2 = value; OnPropertyChanged("Process_Pic2"); }
        }
        private string _Process_Pic3;
        public string Process_Pic3
        {
            get { return _Process_Pic3; }
            set { _Process_Pic3 = value; OnPropertyChanged("Process_Pic3"); }
        }

        private string _Process_Pic4;
        public string Process_Pic4
        {
            get { return _Process_Pic4; }
            set { _Process_Pic4 = value; OnPropertyChanged("Process_Pic4"); }
        }

        private string _Color_Menu;
        public string Color_Menu
        {
            get { return _Color_Menu; }
            set { _Color_Menu = value; OnPropertyChanged("Color_Menu"); }
        }

        private int? _Color;
        public int? Color
        {
            get { return _Color; }
            set { _Color = value; OnPropertyChanged("Color"); }
        }

        private decimal? _Stt;
        public decimal? Stt
        {
            get { return _Stt; }
            set { _Stt = value; OnPropertyChanged("Stt"); }
        }

        private string _Vouchers;
        public string Vouchers
        {
            get { return _Vouchers; }
            set { _Vouchers = value; OnPropertyChanged("Vouchers"); }
        }

        /// <summary>
        /// Only assigning a new list raises PropertyChanged; adding or removing items in the
        /// existing List raises nothing.
        /// </summary>
        private List<Command> _SubMenuList;
        public List<Command> SubMenuList
        {
            get { return _SubMenuList; }
            set { _SubMenuList = value; OnPropertyChanged("SubMenuList"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached. The string passed must match the
        /// property name exactly for bindings to react.
        /// </summary>
        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
    /// <summary>
    /// Members without an explicit value count on from the member before them: None 0, View 1, Add
    /// 2, Edit 3, Copy 4, Delete 5, Change 6, Print 7. Insert and New equal Add, Update equals
    /// Edit, and ChangeCode equals Change.
    /// </summary>
    public enum ActionTask
    {
        None,
        View,
        Add,
        Edit,
        Copy,
        Delete,
        Change,
        Print,
        Insert = Add,
        New = Add,
        Update = Edit,
        ChangeCode = Change,
        /// <summary>
        /// Save follows ChangeCode (6), so it takes 7, the same value as Print. Load through
        /// CopyMau then run from 8 to 14.
        /// </summary>
        Save,
        Load,
        DsView,
        DsAdd,
        DsUpdate,
        ASelect,
        AQuit,
        CopyMau
    }
}
