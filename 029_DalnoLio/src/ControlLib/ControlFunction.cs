using System;
using System.Collections;
using System.Net;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using GarviDor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Net.NetworkInformation;
using Infragistics.Windows.Helpers;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Controls.Primitives;

namespace DalnoLio.ControlLib
{
    /// <summary>
    /// Static helpers for walking the screen tree, refreshing bindings, stripping Vietnamese
    /// accents, translating text and finding editors inside grid cells.
    /// </summary>
    public class ControlFunction
    {
        /// <summary>
        /// Tab có được thay đổi hay không
        /// </summary>
        /// <param name="control">Element của Tab</param>
        /// <returns></returns>
        public static bool IsTabChanged(FrameworkElement control)
        {
            try
            {
                // GetParentControl2 walks the logical Parent chain, so the tab is found even when
                // its content is not yet in the visual tree.
                TabItemEx tabI = ControlFunction.GetParentControl2(control, typeof(TabItemEx)) as TabItemEx;
                if (tabI != null)
                {
                    XamTabControl tab = tabI.Parent as XamTabControl;
                    if (tab != null)
                    {
                        // A control counts as being on a changed tab only when its own TabItemEx
                        // is not the selected one; no tab or no XamTabControl parent gives false.
                        int index = tab.Items.IndexOf(tabI);
                        if (index != tab.SelectedIndex)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return false;
        }

        /// <summary>
        /// Thêm style vào control
        /// </summary>
        /// <param name="control">Control</param>
        /// <param name="resource">URL của style</param>
        public static void AddResource(FrameworkElement control, String resource)
        {
            try
            {
                CachedResourceDictionary reDic = new CachedResourceDictionary();
                reDic.Source = new Uri(resource, UriKind.RelativeOrAbsolute);
                // Keys the control already holds are kept, so local resources win over the
                // dictionary and a repeated call adds nothing twice.
                foreach (DictionaryEntry entry in reDic)
                {
                    if (!control.Resources.Contains(entry.Key))
                    {
                        control.Resources.Add(entry.Key, entry.Value);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loại bỏ dấu tiếng việt trong chuỗi
        /// </summary>
        /// <param name="str">Chuỗi cần loại bỏ dấu</param>
        /// <returns>Chuỗi đã được loại bỏ dấu</returns>
        #region VietNamChar
        static readonly string[] VietNamChar = new string[]
			{
				"aAeEoOuUiIdDyY",
				"áàạảãâấầậẩẫăắằặẳẵ",
				"ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
				"éèẹẻẽêếềệểễ",
				"ÉÈẸẺẼÊẾỀỆỂỄ",
				"óòọỏõôốồộổỗơớờợởỡ",
				"ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
				"úùụủũưứừựửữ",
				"ÚÙỤỦŨƯỨỪỰỬỮ",
				"íìịỉĩ",
				"ÍÌỊỈĨ",
				"đ",
				"Đ",
				"ýỳỵỷỹ",
				"ÝỲỴỶỸ"
			};
        #endregion
        public static string Cat_Dau(string str)
        {
            // Row 0 holds one plain letter per accent row: row i maps to character i-1 of row 0.
            // Example: every char in row 1 becomes 'a', row 12 ("đ") becomes 'd'. Adding a row
            // means adding its plain letter to row 0 in the same place.
            for (int i = 1; i < VietNamChar.Length; i++)
            {
                for (int j = 0; j < VietNamChar[i].Length; j++)
                    str = str.Replace(VietNamChar[i][j], VietNamChar[0][i - 1]);
            }
            return str;
        }

        /// <summary>
        /// Hàm lấy ra control AutoCompleteTextBox
        /// </summary>
        /// <param name="e">ControlHostEditor</param>
        /// <returns>AutoCompleteTextBox</returns>
        public static AutoCompleteTextBox GetAutoCompleteControl(ControlHostEditor e)
        {
            try
            {
                if (e == null)
                    return null;
                // Relies on the editor template layout: first child is a Grid, and its third child
                // is a Border holding the ContentPresenter. Any template change makes this return
                // null through the catch.
                Grid gridRoot = VisualTreeHelper.GetChild(e, 0) as Grid;
                if (gridRoot != null)
                {
                    Border border = VisualTreeHelper.GetChild(gridRoot, 2) as Border;
                    ContentPresenter cp = (ContentPresenter)VisualTreeHelper.GetChild(border, 0);
                    // The presenter has no child until the editor content is created, so an
                    // unrealized cell gives null here.
                    if (VisualTreeHelper.GetChildrenCount(cp) == 0)
                        return null;
                    AutoCompleteTextBox textBox = VisualTreeHelper.GetChild(cp, 0) as AutoCompleteTextBox;
                    return textBox;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hàm lấy ra control AutoCompleteTextBox
        /// </summary>
        /// <param name="cell">Cell</param>
        /// <returns>AutoCompleteTextBox</returns>
        public static AutoCompleteTextBox GetAutoCompleteControl(Infragistics.Windows.DataPresenter.Cell cell)
        {
            try
            {
                //Lấy cell phassn giao diện bên trên DataPresenter
                CellValuePresenter valuePresenter = CellValuePresenter.FromCell(cell);
                //Lấy ra control AutoCompleteTextBox
                return ControlFunction.GetAutoCompleteControl(valuePresenter.Editor as ControlHostEditor);
            }
            catch { }
            return null;
        }

        #region
        /// <summary>
        ///  Lấy control cha(Nếu tìm thấy thì trả ra, không có trả null)
        /// </summary>
        /// <param name="childControl">Control con</param>
        /// <param name="typeParent">Kiểu của Control</param>
        /// <returns>Control cha</returns>
        public static DependencyObject GetParentControl(DependencyObject childControl, Type typeParent)
        {
            DependencyObject parent = null;
            // A Hyperlink is a content element, not a visual, so VisualTreeHelper cannot walk it;
            // its parent is taken from the logical tree instead. The same switch is made at every
            // step of the walk.
            if (!childControl.GetType().Equals(typeof(Hyperlink)))
                parent = VisualTreeHelper.GetParent(childControl);
            else
                parent = LogicalTreeHelper.GetParent(childControl);
            while (parent != null)
            {
                // Matches the exact type or any subclass, and the starting control itself is never
                // checked.
                if (parent.GetType().IsSubclassOf(typeParent) || parent.GetType().Equals(typeParent))
                    return parent;
                if (!parent.GetType().Equals(typeof(Hyperlink)))
                    parent = VisualTreeHelper.GetParent(parent);
                else
                    parent = LogicalTreeHelper.GetParent(parent);
            }
            return null;
        }

        public static DependencyObject GetParentControl2(FrameworkElement childControl, Type typeParent)
        {
            FrameworkElement parent = childControl.Parent as FrameworkElement;
            while (parent != null)
            {
                if (parent.GetType().IsSubclassOf(typeParent) || parent.GetType().Equals(typeParent))
                    return parent;
                parent = parent.Parent as FrameworkElement;
            }
            return null;
        }

        /// <summary>
        ///  Lấy control cha(Nếu tìm thấy thì trả ra, không có trả null)
        /// </summary>
        /// <param name="childControl">Control con</param>
        /// <param name="typeParent">Kiểu của Control</param>
        /// <returns>Control cha</returns>
        public static DependencyObject GetParentControl(DependencyObject childControl, Type[] typeParents)
        {
            DependencyObject parent = null;
            if (!childControl.GetType().Equals(typeof(Hyperlink)))
                parent = VisualTreeHelper.GetParent(childControl);
            else
                parent = LogicalTreeHelper.GetParent(childControl);
            while (parent != null)
            {
                // Types are tried in array order at each level, so the nearest ancestor matching
                // any type wins, not the first type in the array.
                for (int i = 0; i < typeParents.Length; i++)
                {
                    Type typeParent = typeParents[i];
                    if (parent.GetType().IsSubclassOf(typeParent) || parent.GetType().Equals(typeParent))
                        return parent;
                }
                
                if (!parent.GetType().Equals(typeof(Hyperlink)))
                    parent = VisualTreeHelper.GetParent(parent);
                else
                    parent = LogicalTreeHelper.GetParent(parent);
            }
            return null;
        }

        //Kiểm tra xem 2 Control có phải là liên quan tới nhau hay không bời vì khi ẩn hiển PopupRoot thì ở
        //Children của parent bị ẩn hiển nên phải lấy PopupRoot thật

        /// <summary>
        /// Kiểm tra 2 Control có liên quan đến nhau hay không
        /// </summary>
        /// <param name="parentElement">Control cha</param>
        /// <param name="element">Control con</param>
        /// <returns>true nếu 2 Control liên quan đến nhau, false nếu 2 Control không liên quan đến nhau</returns>
        public static bool IsRelated(DependencyObject parentElement, DependencyObject element)
        {
            bool isRelated = false;
            if (element != null)
            {
                DependencyObject parent = null;
                if (!element.GetType().Equals(typeof(Hyperlink)))
                    parent = VisualTreeHelper.GetParent(element);
                else
                    parent = LogicalTreeHelper.GetParent(element);
                while (parent != null && !isRelated)
                {
                    // A popup's content sits under its own PopupRoot, outside the window tree; the
                    // walk jumps to the PopupRoot's logical parent so a control inside a popup
                    // still counts as related to the popup's owner.
                    if (parent.GetType().Name.Equals("PopupRoot"))
                    {
                        //Set lại thành parent của Control đang ẩn hiển
                        if ((parent as FrameworkElement).Parent != null)
                            return IsRelated(parentElement, (parent as FrameworkElement).Parent);
                        else
                            return isRelated;
                    }
                    // The loop ends on the next check once a match is found; parentElement itself
                    // passed as element is not counted as related.
                    if (parent == parentElement)
                        isRelated = true;
                    if (!parent.GetType().Equals(typeof(Hyperlink)))
                        parent = VisualTreeHelper.GetParent(parent);
                    else
                        parent = LogicalTreeHelper.GetParent(parent);
                }
            }
            return isRelated;
        }

        public static CellValuePresenter GetCellValuePresenter(DependencyObject element)
        {
            if (element == null)
                return null;
            DependencyObject parent = null;
            if (!element.GetType().Equals(typeof(Hyperlink)))
                parent = VisualTreeHelper.GetParent(element);
            else
                parent = LogicalTreeHelper.GetParent(element);
            while (parent != null)
            {
                // Only an exact CellValuePresenter matches; derived presenter types are passed
                // over.
                if (parent.GetType().Equals(typeof(CellValuePresenter)))
                    return parent as CellValuePresenter;
                if (!parent.GetType().Equals(typeof(Hyperlink)))
                    parent = VisualTreeHelper.GetParent(parent);
                else
                    parent = LogicalTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Hàm refresh lại giá trị
        /// </summary>
        /// <param name="target">Input</param>
        /// <param name="dp"></param>
        public static void RefreshSingleBinding(DependencyObject target, DependencyProperty dp)
        {
            if (target == null)
                return;
            if (target.GetType().Equals(typeof(CellValuePresenter)))
            {
                CellValuePresenter cvp = target as CellValuePresenter;
                // The type is compared by name, so only an editor named exactly ControlHostEditor
                // is unwrapped to its inner AutoCompleteTextBox, where the binding lives.
                if (cvp.Editor.GetType().Name.Equals("ControlHostEditor"))
                    target = ControlFunction.GetAutoCompleteControl(cvp.Editor as ControlHostEditor);
                else
                    target = cvp.Editor;
            }
            if (target != null && dp != null)
            {
                BindingExpression be = BindingOperations.GetBindingExpression(target, dp);
                if (be != null)
                    be.UpdateTarget();
                // A property can carry a plain binding or a multi-binding, so both are checked and
                // pulled from their sources.
                MultiBindingExpression mbe = BindingOperations.GetMultiBindingExpression(target, dp);
                if (mbe != null)
                    mbe.UpdateTarget();
            }
        }

        /// <summary>
        /// Hàm refresh lại giá trị (dùng trong trường hợp được kết nối tới 1 Target)
        /// </summary>
        /// <param name="target">Input</param>
        /// <param name="dp"></param>
        public static void RefreshSourceSingleBinding(DependencyObject target, DependencyProperty dp)
        {
            // Unlike RefreshSingleBinding there is no null check on target, so a null target
            // throws here.
            if (target.GetType().Equals(typeof(CellValuePresenter)))
            {
                CellValuePresenter cvp = target as CellValuePresenter;
                if (cvp.Editor.GetType().Name.Equals("ControlHostEditor"))
                    target = ControlFunction.GetAutoCompleteControl(cvp.Editor as ControlHostEditor);
                else
                    target = cvp.Editor;
            }
            if (target != null && dp != null)
            {
                BindingExpression be = BindingOperations.GetBindingExpression(target, dp);
                // Pushes the target's current value back to the source, the reverse of
                // RefreshSingleBinding.
                if (be != null)
                    be.UpdateSource();
                MultiBindingExpression mbe = BindingOperations.GetMultiBindingExpression(target, dp);
                if (mbe != null)
                    mbe.UpdateSource();
            }
        }
        #endregion

        /// <summary>
        /// Dịch chuỗi ngôn ngữ
        /// </summary>
        public static string TranslateText(string input, string languagePair, Encoding encoding)
        {
            // A blank or whitespace-only input returns an empty string with no request sent; a
            // null input throws here.
            if (string.IsNullOrEmpty(input.Trim()))
                return string.Empty;
            string translation = string.Empty;
            try
            {
                // languagePair must look like "source|target", e.g. "vi|en"; a pair without '|'
                // fails the index and the input comes back unchanged.
                string[] languages = languagePair.Split('|');
                //Khởi tạo url và lấy ra kết quả
                string url = String.Format("https://translate.googleapis.com/translate_a/single?client=gtx&sl={0}&tl={1}&dt=t&q={2}", languages[0], languages[1], System.Web.HttpUtility.UrlEncode(input));

                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2228.0 Safari/537.36");
                    wc.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");
                    wc.Encoding = Encoding.UTF8;

                    string rsp = wc.DownloadString(url);
                    //Trả về chuỗi dịch
                    JArray reply = JArray.Parse(rsp);
       
                    // The reply is nested arrays: the first element of the first element holds the
                    // translated text first. Longer input is split by the service into several
                    // segments, and the translated text of every segment is joined in order.
                    var segments = JArray.Parse(reply.First.ToString());

                    var firstSegment = JArray.Parse(segments.First.ToString());

                    string[] segmentTexts = segments.ToArray().Select(x=>x.First.ToString()).ToArray();

                    translation = string.Concat(segmentTexts).Trim('"');
                }
            }
            catch (Exception)
            {
                // Any network or parse failure gives back the untranslated input instead of an
                // error.
                return input;
            }
            return translation;
        }
    }
}
