using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Infragistics.Windows.DataPresenter;

namespace EvbeVel
{
    /// <summary>
    /// Named parameters for a quick report. Enumerating gives KeyValuePair&lt;string, object&gt;
    /// entries, which SwitchDataSet turns into columns.
    /// </summary>
    public class QuickReportArgs : IEnumerable
    {
        private Dictionary<string, object> _dic = new Dictionary<string, object>();

        internal List<XamDataGrid> Browses = new List<XamDataGrid>();

        /// <summary>
        /// Thiết lập Brower dùng để Generator report, giá trị browses từ 1 đến 2
        /// </summary>
        public void SetBrowser(params XamDataGrid[] browses)
        {
            Browses.Clear();
            if (browses == null || browses.Length == 0) return;
            Browses.AddRange(browses);
        }

        /// <summary>
        /// Data indexer
        /// </summary>
        public object this[string name]
        {
            get { return GetValue(name); }
            set { SetValue(name, value); }
        }

        /// <summary>
        /// Lấy giá trị của tham số
        /// </summary>
        public object GetValue(string name)
        {
            // A missing key gives an empty string instead of throwing.
            if (_dic.Any(x => x.Key == name)) return _dic[name];
            return "";
        }

        /// <summary>
        /// Cài giá trị tham số
        /// </summary>
        public void SetValue(string name, object value)
        {
            _dic[name] = value;
        }

        internal string[] GetHRFields()
        {
            if (!_dic.Any(x => x.Key == "HR")) return new string[0];
            // "HR" holds a comma-separated list of column names. Spaces around the names are kept.
            return _dic.FirstOrDefault(x => x.Key == "HR").Value.ToString().Split(',');
        }

        #region for DataBinding
        public IEnumerator GetEnumerator()
        {
            return _dic.GetEnumerator();
        }
        #endregion
    }
}
