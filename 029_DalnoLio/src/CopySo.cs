/*
 * Clipboard copy and paste of numbers for the focused numeric editor, standalone or inside a grid
 * cell. GetNumericEditor finds the editor from keyboard focus. CtrlC formats its number under a
 * rule taken from Quytac_CtrlC and puts it on the clipboard. CtrlV reads one clipboard line, works
 * out which separators are decimal and which are grouping, and writes the parsed decimal into the
 * editor. A rule's first letter picks the culture, and for copy an ending "1" keeps group
 * separators.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Threading;
using System.Globalization;
using System.Data.OleDb;

namespace DalnoLio
{
    internal class CopySo
    {
        #region Copy and Paste số excel
        private static readonly String[] Quytac_CtrlC = "W0;T0".Split(';');   //dùng cho chức năng copy vào clipboard
        private static readonly String[] Quytac_CtrlV = "W1;T1".Split(';');   //dùng cho chức năng paste từ clipboard
        /// <summary>
        /// These indexes pick "T0" for copy and "T1" for paste, so both use the thread culture.
        /// </summary>
        private static readonly int M_NUM_CTRL_C = 1;   //Giá trị mặc định cho thuộc tính dùng quy tắc C
        private static readonly int M_NUM_CTRL_V = 1;  //Giá trị mặc định cho thuộc tính dùng quy tắc V

        /// <summary>
        /// An index outside the array falls back to the first rule; the paste getter below works
        /// the same way.
        /// </summary>
        private static String GetQuytac_CtrlC(Int32 num)
        {
            if (num >= 0 && num < Quytac_CtrlC.Length)
                return Quytac_CtrlC[num];
            else
                return Quytac_CtrlC[0];
        }
        private static String GetQuytac_CtrlV(Int32 num)
        {
            if (num >= 0 && num < Quytac_CtrlV.Length)
                return Quytac_CtrlV[num];
            else
                return Quytac_CtrlV[0];
        }


        /// <summary>
        /// 'A' and 'T' return the thread culture and 'W' returns CurrentCulture unchanged; 'P' sets
        /// decimal "," and group "." on CurrentCulture's NumberFormat, 'C' the reverse, and any
        /// other letter falls through to the 'P' separators.
        /// </summary>
        private static CultureInfo GetCulture(string qt)
        {
            CultureInfo c = System.Globalization.CultureInfo.CurrentCulture;
            string sep1 = ",";
            string sep2 = ".";

            switch (qt[0])
            {
                case 'A':
                case 'T':
                    return System.Threading.Thread.CurrentThread.CurrentCulture;
                case 'W':
                    return c;
                case 'P':
                    break;
                case 'C':
                    sep1 = ".";
                    sep2 = ",";
                    break;
            }

            c.NumberFormat.NumberDecimalSeparator = sep1;
            c.NumberFormat.NumberGroupSeparator = sep2;
            return c;            
        }


        /// <summary>
        /// Copy ra clipboard, sau khi đóng gói
        /// </summary>
        internal static bool CtrlC()
        {
            if (Application.Current == null) return false;
            // The copy runs later at Background priority, so CtrlC returns false at once, before
            // the clipboard is set, and errors in the queued work are swallowed.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
            {
                try
                {
                    System.Windows.Controls.Control txt = GetNumericEditor(false);
                    if (txt == null) return;

                    if (txt is NumericTextBox)
                    {   
                        NumericTextBox val = (NumericTextBox)txt;
                        if (!val.IsReadOnly && val.IsEnabled)
                            val.StartEditMode();
                    }

                    string value = Format_CtrlC(txt);
                    if (value == null) return;
                    Clipboard.SetText(value, TextDataFormat.UnicodeText);
                }
                catch
                {                    
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
            return false;
        }

        /// <summary>
        /// Under 'T' the editor's displayed Text is copied as is, and a control that is neither a
        /// XamNumericEditor nor a TextBox gives an empty string; other rules format the numeric
        /// value with the rule's culture.
        /// </summary>
        private static string Format_CtrlC(System.Windows.Controls.Control txt)
        {
            String str = "";
            string dataFormat = GetQuytac_CtrlC(M_NUM_CTRL_C);
            CultureInfo c = GetCulture(dataFormat);
            switch (dataFormat[0])
            {
                case 'T':
                    if (txt is Infragistics.Windows.Editors.XamNumericEditor)
                        str = (txt as Infragistics.Windows.Editors.XamNumericEditor).Text;
                    else if (txt is System.Windows.Controls.TextBox)
                        str = (txt as System.Windows.Controls.TextBox).Text;
                    break;
                case 'C':
                case 'P':
                case 'W':
                    decimal value = 0;
                    if (txt is Infragistics.Windows.Editors.XamNumericEditor)
                        value = Convert.ToDecimal((txt as Infragistics.Windows.Editors.XamNumericEditor).Value);
                    else
                    {
                        CultureInfo s = System.Threading.Thread.CurrentThread.CurrentCulture;
                        decimal.TryParse((txt as System.Windows.Controls.TextBox).Text, System.Globalization.NumberStyles.Number, s, out value);
                    }
                    str = string.Format(c, "{0}", value);
                    break;
            }

            // Rules not ending in "1" drop the group separator: under "T0" with group ",",
            // "1,234.50" is copied as "1234.50".
            if (!dataFormat.EndsWith("1")) str = str.Replace(c.NumberFormat.NumberGroupSeparator, "");

            return str;
        }
        #endregion

        #region Ctrl + V

        /// <summary>
        /// Pastes a one-line number into the focused numeric editor. Returns false when there is
        /// no text, more than one line, no editable XamNumericEditor, text that is not a number
        /// (the editor's value is left as it was) or an exception.
        /// </summary>
        internal static bool CtrlV()
        {
            try
            {
                string value = Clipboard.GetText();
                if (string.IsNullOrEmpty(value)) return false;
                // Carriage returns and outer line feeds are removed, so a single line ending in
                // "\r\n" still counts as one line.
                value = value.Replace("\r", "").Trim('\n');
                string[] line = value.Split('\n');
                if (line.Length > 1) return false;

                value = line[0].Trim();



                System.Windows.Controls.Control control = GetNumericEditor(true);
                Infragistics.Windows.Editors.XamNumericEditor txt = control as Infragistics.Windows.Editors.XamNumericEditor;

                
                if (txt == null)
                {
                    return false;
                }


                if (txt.IsReadOnly || !txt.IsEnabled) return false;

                string dataFormat = GetQuytac_CtrlV(M_NUM_CTRL_V);
                NumberFormatInfo n = GetCulture(dataFormat).NumberFormat;
                String sep1 = n.NumberDecimalSeparator;
                String sep2 = n.NumberGroupSeparator;




                string[] arr = value.Split((sep1 + sep2).ToCharArray());
                switch (arr.Length)
                {
                    case 1:
                        break;
                    // One separator with more than three digits before it must be decimal: with
                    // "." decimal, "1234,5" becomes "1234.5". With three or fewer, as in "1,234",
                    // it is left and later removed as grouping, giving 1234.
                    case 2:
                        string seps = value[arr[0].Length].ToString();
                        if (arr[0].Length > 3)
                            value = value.Replace(seps, sep1);
                        break;
                    // With two or more separators the first kind is taken as grouping and removed
                    // everywhere, and the last as decimal: "1.234.567,89" becomes "1234567.89"
                    // when the decimal is ".".
                    default:
                        string seps2 = value[arr[0].Length].ToString();
                        string seps1 = value[value.Length - arr[arr.Length - 1].Length - 1].ToString();
                        value = value.Replace(seps2, "");
                        if (sep1 != seps1)
                            value = value.Replace(seps1, sep1);
                        break;
                }
                // Remaining group separators are dropped before parsing, and a failed parse pastes
                // nothing.
                value = value.Replace(sep2, "");

                decimal val = 0;
                if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, n, out val)) return false;

                // Edit mode starts before the value is set; an ExRateTextBox takes the number
                // through RateF instead of Value.
                txt.StartEditMode();
                if (txt is ExRateTextBox)
                    (txt as ExRateTextBox).RateF = val;
                else
                    txt.Value = val;

                txt.UpdateLayout();
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion      

        /// <summary>
        /// Returns an editor whose exact type is NumericTextBox or ExRateTextBox, a
        /// XamNumericEditor around a focused SectionsList, a focused ExSummaryTextBoxCopy, or the
        /// numeric editor of the grid cell that has or contains focus. For paste, a cell whose
        /// field's AllowEdit is explicitly false yields null.
        /// </summary>
        internal static System.Windows.Controls.Control GetNumericEditor(bool isPaste)
        {
            IInputElement fc = System.Windows.Input.Keyboard.FocusedElement;
            if (fc == null) return null;
            Type t = fc.GetType();



            // These are exact type checks, so subclasses fall through to the later tests.
            if (t.Equals(typeof(NumericTextBox)))
                return fc as Infragistics.Windows.Editors.XamNumericEditor;
            else if (t.Equals(typeof(ExRateTextBox)))
                return fc as Infragistics.Windows.Editors.XamNumericEditor;

            if (fc is SectionsList)
            {
                Infragistics.Windows.Editors.XamNumericEditor val = Form.FindParentOrTemplateParentOf<Infragistics.Windows.Editors.XamNumericEditor>(fc as DependencyObject);
                if (val != null) return val;
            }


            // This control is returned whatever its editor type.
            if (fc is ExSummaryTextBoxCopy)
            {
                return fc as Control;
            }




            if (t.Equals(typeof(CellValuePresenter)))
            {
                CellValuePresenter cell = System.Windows.Input.Keyboard.FocusedElement as CellValuePresenter;
                if (isPaste && cell.Field.Settings.AllowEdit == false) return null;
                if (cell.Editor != null)
                {
                    if (cell.Editor.GetType().Equals(typeof(NumericTextBox)) || cell.Editor.GetType().Equals(typeof(ExRateTextBox))) return cell.Editor as Infragistics.Windows.Editors.XamNumericEditor;
                }
                return null;
            }
            else
            {
                // The focused element is walked up to an enclosing CellValuePresenter, so focus
                // inside a cell's editor still finds that cell.
                DependencyObject par = DalnoLio.ControlLib.ControlFunction.GetParentControl(System.Windows.Input.Keyboard.FocusedElement as DependencyObject, typeof(CellValuePresenter));
                if (par != null)
                {
                    CellValuePresenter cell = par as CellValuePresenter;
                    if (isPaste && cell.Field.Settings.AllowEdit == false) return null;
                    if (cell.Editor.GetType().Equals(typeof(NumericTextBox)) || cell.Editor.GetType().Equals(typeof(ExRateTextBox))) return cell.Editor as Infragistics.Windows.Editors.XamNumericEditor;
                }
                return null;
            }
        }

        static object GetCtrlCValue()
        {
            string value = Clipboard.GetText();
            return value;
        }
    }
}
