/*
 * Works out which search buttons of an AutoCompleteTextBox are enabled, from the DataRow in
 * ListId. Each of four flags reads one column (f2, f3, f4, ctrl_f4) and caches its answer as -1
 * (not yet computed), 0 or 1. Assigning a different ListId clears all four and the cached
 * namespace, and SetEnableButton applies the flags to the owner's buttons.
 */
using System;
using System.Data;

namespace DalnoLio
{
    class DmdmItem
    {
        /// <summary>
        /// The owning text box; its buttons and ParentControl are read through it.
        /// </summary>
        AutoCompleteTextBox txt = null;

        public DmdmItem(AutoCompleteTextBox owner)
        {
            txt = owner;
        }

        /// <summary>
        /// The text of the owner's ParentControl before its first '.'; it is computed once and kept
        /// until ListId changes, and stays empty while ParentControl is null.
        /// </summary>
        private string NameSpace
        {
            get
            {
                if (_namespace == "" && txt.ParentControl != null)
                    _namespace = txt.ParentControl.ToString().Substring(0, txt.ParentControl.ToString().IndexOf('.'));
                return _namespace;
            }
        }

        private DataRow _listid = null;
        internal DataRow ListId
        {
            get { return _listid;}
            set 
            {
                // Assigning the same row, compared by reference, keeps the caches.
                if (_listid == value) return;
                _listid = value;

                _canF2 = -1;
                _canF3 = -1;
                _canF4 = -1;
                _canCtrlF4 = -1;
                _namespace = "";
            }
        }

        internal void SetEnableButton()
        {
            txt.btnSearchXem.IsEnabled = CanF2;
            txt.btnSearchThem.IsEnabled = CanF4;
            txt.btnSearchCopy.IsEnabled = CanCtrlF4;
            txt.btnSearchSua.IsEnabled = CanF3;

            // The field button is only hidden here, never shown again.
            if (!txt.AllowSetting)
                txt.btnSearchField.Visibility = System.Windows.Visibility.Hidden;
            if (Sys.Option.M_QL_LOT_CK == "1")
                txt.btnSearchCalLot.Width = 150;

            txt.EditLanguage();
        }

        private int _canF2 = -1;
        internal bool CanF2
        {
            get 
            {
                // Enabled when the first ';' entry, upper-cased and cut at its last '.', differs
                // from NameSpace. "ABC.frmX;..." gives "ABC". NameSpace is upper-cased before
                // the comparison.
                if (_canF2 != -1 || ListId == null) return _canF2 == 1;

                // Setting 0 first means an empty or DBNull column is cached as disabled and not
                // read again.
                _canF2 = 0;

                if(ListId["f2"]!=DBNull.Value)
                if (!string.IsNullOrEmpty(ListId["f2"].ToString().Trim()))
                    if (ListId["f2"].ToString().Trim().Split(';')[0].ToUpper().Substring(0, ListId["f2"].ToString().Trim().Split(';')[0].ToUpper().LastIndexOf('.')) != NameSpace.ToUpper())
                        _canF2 = 1;
                return _canF2 == 1;
            }

        }
        private int _canF3 = -1;
        internal bool CanF3
        {
            get 
            {
                // Same rule as CanF2, applied to column f3; with no row the flag reads false
                // without being cached.
                if (_canF3 != -1 || ListId == null) return _canF3 == 1;

                _canF3 = 0;
                if (ListId["f3"] != DBNull.Value )
                    if(  !string.IsNullOrEmpty(ListId["f3"].ToString().Trim()) )
                        if (ListId["f3"].ToString().Trim().Split(';')[0].ToUpper().Substring(0, ListId["f3"].ToString().Trim().Split(';')[0].ToUpper().LastIndexOf('.')) != NameSpace.ToUpper())
                            _canF3 = 1;
                return _canF3 == 1;
            }

        }
        private int _canF4 = -1;
        internal bool CanF4
        {
            get 
            {
                // Same rule, applied to column f4.
                if (_canF4 != -1 || ListId == null) return _canF4 == 1;

                _canF4 = 0;

                if (ListId["f4"] != DBNull.Value )
                    if (!string.IsNullOrEmpty(ListId["f4"].ToString().Trim()))
                        if (ListId["f4"].ToString().Trim().Split(';')[0].ToUpper().Substring(0, ListId["f4"].ToString().Trim().Split(';')[0].ToUpper().LastIndexOf('.')) != NameSpace.ToUpper())
                            _canF4 = 1;
                return _canF4 == 1;
            }

        }
        private int _canCtrlF4 = -1;
        internal bool CanCtrlF4
        {
            get 
            {
                // Same rule, applied to column ctrl_f4, which drives the Copy button.
                if (_canCtrlF4 != -1 || ListId == null) return _canCtrlF4 == 1;

                _canCtrlF4 = 0;
                if (ListId["ctrl_f4"] != DBNull.Value)
                    if (!string.IsNullOrEmpty(ListId["ctrl_f4"].ToString().Trim()))
                        if (ListId["ctrl_f4"].ToString().Trim().Split(';')[0].ToUpper().Substring(0, ListId["ctrl_f4"].ToString().Trim().Split(';')[0].ToUpper().LastIndexOf('.')) != NameSpace.ToUpper())
                            _canCtrlF4 = 1;
                return _canCtrlF4 == 1;
            }

        }

        /// <summary>
        /// Backing field for NameSpace; "" means not yet computed.
        /// </summary>
        private string _namespace = "";
    }
}
