/*
 * Edits a browse string made of '|'-separated segments, each a ';'-separated list of column specs
 * written as a name followed by ':'-separated width, flags and key=value options. The segments are
 * listed by position in a combo box, and picking one parses it into ColumnInfo objects, which are
 * turned into a DataTable by reflection and bound to the grid. Grid changes such as edits, check
 * box clicks, deletes, new rows, F8 removal and PageUp/PageDown reordering read the grid back into
 * ColumnInfo objects, order them by Index, re-serialize the selected segment and rewrite the
 * joined string in the output box. The OK button copies that output to the clipboard, sets isOk
 * and closes the form.
 */
using DalnoLio;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Data.SqlClient;

namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for FrmStrBrowse2.xaml
    /// </summary>
    public partial class FrmStrBrowse2 : DalnoLio.Form
    {
        /// <summary>
        /// Raw segments of the input string, one per combo box entry by position;
        /// RefreshStringBrowse overwrites the selected one and rejoins them all with '|'.
        /// </summary>
        List<string> ListStrField = new List<string>();
        /// <summary>
        /// Parsed columns of the selected segment; F8 and PageUp/PageDown rebuild it from the grid,
        /// change it, then rebind the grid from it.
        /// </summary>
        List<ColumnInfo> ListField = new List<ColumnInfo>();
        /// <summary>
        /// Set to true only by the OK button, so a caller can tell an accepted close from any other
        /// close.
        /// </summary>
        public bool isOk = false;
        /// <summary>
        /// Filled from the LanguageDictionary table on F9; later F9 presses skip the query once it
        /// is non-null.
        /// </summary>
        DataTable LanguageDictionary;
        private string M_LAN = string.Empty;
        private string M_Connect_String = string.Empty;
        /// <summary>
        /// Index, as text, of the grid's active record, set in RecordActivated; empty until a
        /// record is first activated.
        /// </summary>
        private string _rcActive = string.Empty;
        /// <summary>
        /// Value _rcActive held before the latest activation; PageUp/PageDown swap the record at
        /// this index.
        /// </summary>
        private string _curRcActive = string.Empty;

        public FrmStrBrowse2(string strBrowse, string M_Connect_String, string M_LAN)
        {
            InitializeComponent(); // Required to initialize variables
            this.Loaded += new RoutedEventHandler(FrmStrBrowse2_Loaded);

            cbChuoi.SelectionChanged += new SelectionChangedEventHandler(cbChuoi_SelectionChanged);
            
            // The initial text is only stored here; it is parsed when the Loaded handler runs.
            txtStrBrowse1.Text = strBrowse;
            GrdListStrBrowse.Focus();
            this.M_Connect_String = M_Connect_String;
            this.M_LAN = M_LAN;
        }

        private void FrmStrBrowse2_Loaded(object sender, RoutedEventArgs e)
        {

            this.WindowState = WindowState.Maximized;

            // Calls the focus handler directly to split the initial text into segments and select
            // segment 0, which through SelectionChanged fills the grid.
            txtStrBrowse1_LostFocus(null, null);

            // Queued at Background priority, so deletion is enabled only after work already queued
            // at higher dispatcher priorities has run.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                GrdListStrBrowse.FieldLayoutSettings.AllowDelete = true;
            }));

        }

        private void cbChuoi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires with no selection, for example when the items are
            // cleared in InitCbChuoi; that case is skipped.
            if (cbChuoi.SelectedIndex < 0) return;

            InitGrdListStrBrowse(cbChuoi.SelectedIndex);
        }

        private void InitCbChuoi()
        {
            string strBrowse=txtStrBrowse1.Text.Trim();
            // When the text is blank nothing is cleared, so the previous segments and combo items
            // stay.
            if (!string.IsNullOrEmpty(strBrowse))
            {
                this.ListStrField.Clear();
                cbChuoi.Items.Clear();
                // For "A:100;B|C" this adds items "0" and "1" and stores the segments "A:100;B"
                // and "C".
                for (int i = 0; i < strBrowse.Split('|').Length; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = i.ToString();
                    cbChuoi.Items.Add(item);

                    this.ListStrField.Add(strBrowse.Split('|')[i]);
                }
            }
        }

        private void InitGrdListStrBrowse(int i)
        {
            try
            {
                string s = ListStrField[i];
                ListField.Clear();
                // Each ';' part is one column; for "MA:100:h=Ma:N0" the first ':' part gives the
                // name MA, then the width is 100, the label is Ma and N0 is set.
                for (int j = 0; j < s.Split(';').Length; j++)
                {       
                    string[] chuoithongtin = null;
                    string chuoichuanbi = s.Split(';')[j];
                    chuoithongtin = chuoichuanbi.Trim().Split(':');
                    ColumnInfo cif = new ColumnInfo(chuoithongtin[0]);
                    // Index is the 1-based position in the segment; RefreshStringBrowse orders by
                    // it when writing the segment back.
                    cif.Index = j + 1;
                    for (int k = 1; k <= chuoithongtin.Length - 1; k++)
                    {
                        // A part without '=' is either one of the flags below or, when it matches
                        // none of them, the width.
                        if (chuoithongtin[k].IndexOf('=') < 0)
                        {
                            switch (chuoithongtin[k].Trim().ToUpper())
                            {
                                case "E":
                                    cif.E = true;
                                    break;

                                case "N":
                                    cif.N = true;
                                    break;

                                case "N0":
                                    cif.N0 = true;
                                    break;

                                case "N1":
                                    cif.N1 = true;
                                    break;

                                case "P0":
                                    cif.P0 = true;
                                    break;

                                case "P1":
                                    cif.P1 = true;
                                    break;

                                case "Q":
                                    cif.Q = true;
                                    break;

                                case "Q1":
                                    cif.Q1 = true;
                                    break;

                                case "R":
                                    cif.R = true;
                                    break;

                                case "AS":
                                    cif.AS = true;
                                    break;

                                case "NE":
                                    cif.NE = true;
                                    break;

                                case "FL":
                                    cif.FL = true;
                                    break;

                                case "S":
                                    cif.S = true;
                                    break;

                                case "D":
                                    cif.D = true;
                                    break;

                                case "NF":
                                    cif.NF = true;
                                    break;

                                case "IV":
                                    cif.IV = true;
                                    break;

                                case "HL":
                                    cif.HL = true;
                                    break;

                                case "HC":
                                    cif.HC = true;
                                    break;

                                case "HR":
                                    cif.HR = true;
                                    break;
                                case "I0":
                                    cif.I0 = true;
                                    break;
                                default:
                                    // Any unmatched bare token is read as the width, so a
                                    // non-numeric one throws and the catch below shows its
                                    // message; a later numeric token overwrites an earlier one.
                                    cif.Width = Convert.ToDouble(chuoithongtin[k]);

                                    break;
                            }
                        }
                        else
                        {
                            // Only the text between the first and second '=' is kept, so "h=a=b"
                            // sets the label to "a"; keys not listed below are ignored.
                            string[] tenKeyTenValue = chuoithongtin[k].Split('=');
                            switch (tenKeyTenValue[0].Trim().ToUpper())
                            {
                                case "H":
                                    cif.ColumnLabel = tenKeyTenValue[1].Trim();
                                    break;
                                // "S=" fills the string S2, kept apart from the bare "S" flag
                                // handled above.
                                case "S":
                                    cif.S2 = tenKeyTenValue[1].Trim();
                                    break;
                                case "SF":
                                    cif.SF = tenKeyTenValue[1].Trim();
                                    break;
                                case "F":
                                    int tmp = -1;
                                    // TryParse sets tmp to 0 when parsing fails, so "F=x" gives F
                                    // = 0 rather than the -1 that marks F as absent.
                                    int.TryParse(tenKeyTenValue[1].Trim(), out tmp);
                                    cif.F = tmp;
                                    break;
                            }
                        }
                    }
                    this.ListField.Add(cif);
                }

                GrdListStrBrowse.DataSource = null;
                // The grid shows a DataView over a table built from ListField, which
                // RefreshStringBrowse reads back.
                GrdListStrBrowse.DataSource = ToDataTable<ColumnInfo>(ListField).DefaultView;
                RefreshStringBrowse();
            }
            catch (Exception ex)
            {
                // On a parse error the grid keeps its previous data source, while ListField
                // already holds the columns parsed before the error.
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Builds one column per public instance property of T, typed through GetCoreType, and one
        /// row per item whose values follow the same property order as the columns.
        /// </summary>
        private DataTable ToDataTable<T>(List<T> items)
        {
            DataTable dataTable = new DataTable(typeof(T).Name);

            //Get all the properties
            System.Reflection.PropertyInfo[] Props = typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.PropertyInfo prop in Props)
            {
                //Setting column names as Property names

                System.Type type = GetCoreType(prop.PropertyType);

                dataTable.Columns.Add(prop.Name, type);
            }
            foreach (T item in items)
            {
                var values = new object[Props.Length];
                for (int i = 0; i < Props.Length; i++)
                {
                    //inserting property values to datatable rows
                    values[i] = Props[i].GetValue(item, null);
                }
                dataTable.Rows.Add(values);
            }
            return dataTable;
        }

        public static bool IsNullable(Type t)
        {
            // True for any reference type and for Nullable<T>; false for other value types such as
            // int or double.
            return !t.IsValueType || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        //Check datatype null value, so can't convert null to int, return nulltype
        public static Type GetCoreType(Type t)
        {
            // Nullable<int> yields int, since DataColumn cannot use a Nullable type; reference
            // types, plain value types and null come back unchanged.
            if (t != null && IsNullable(t))
            {
                if (!t.IsValueType)
                {
                    return t;
                }
                else
                {
                    return Nullable.GetUnderlyingType(t);
                }
            }
            else
            {
                return t;
            }
        }

        private List<T> ConvertTo<T>(DataTable datatable) where T : new()
        {
            List<T> Temp = new List<T>();
            try
            {
                List<string> columnsNames = new List<string>();
                foreach (DataColumn DataColumn in datatable.Columns)
                    columnsNames.Add(DataColumn.ColumnName);
                // Temp is assigned only after all rows convert, so if ConvertAll throws the catch
                // returns the empty list.
                Temp = datatable.AsEnumerable().ToList().ConvertAll<T>(row => getObject<T>(row, columnsNames));
                return Temp;
            }
            catch
            {
                return Temp;
            }

        }

        private T getObject<T>(DataRow row, List<string> columnsName) where T : new()
        {
            T obj = new T();
            try
            {
                string columnname = "";
                string value = "";
                PropertyInfo[] Properties = typeof(T).GetProperties();
                foreach (PropertyInfo objProperty in Properties)
                {
                    // Columns match properties by case-insensitive name; a property with no column
                    // keeps the value the parameterless constructor gave it.
                    columnname = columnsName.Find(name => name.ToLower() == objProperty.Name.ToLower());
                    if (!string.IsNullOrEmpty(columnname))
                    {
                        value = row[columnname].ToString();
                        // An empty cell, DBNull included, leaves the default, so an empty F stays
                        // -1 and an empty ColumnLabel stays null.
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (Nullable.GetUnderlyingType(objProperty.PropertyType) != null)
                            {
                                // For nullable properties '$' and ',' are stripped first, so
                                // "1,234" converts to 1234.
                                value = row[columnname].ToString().Replace("$", "").Replace(",", "");
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(Nullable.GetUnderlyingType(objProperty.PropertyType).ToString())), null);
                            }
                            else
                            {
                                // Plain properties convert the cell text directly; bool cells give
                                // "True" or "False", which Convert.ChangeType parses.
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(objProperty.PropertyType.ToString())), null);
                            }
                        }
                    }
                }
                return obj;
            }
            catch
            {
                // A conversion failure stops at that property and returns the object with the
                // properties already set.
                return obj;
            }
        }

        private void GrdListStrBrowse_EditModeEnded(object sender, Infragistics.Windows.DataPresenter.Events.EditModeEndedEventArgs e)
        {

            // Only changed cells on existing rows rebuild the string here; a new row is handled
            // when it is committed, through RecordAdded and RecordUpdated.
            if (e.Cell.IsDataChanged && !e.Cell.Record.IsAddRecord)
            {
                    this.GrdListStrBrowse.Records.RefreshSort();
                    this.RefreshStringBrowse();
            }
        }

        private void checkbox_Click_GrdListStrBrowse(object sender, RoutedEventArgs e)
        {
            // Rebuilds the string as soon as a check box in the grid is clicked.
            RefreshStringBrowse();
        }

        private void RefreshStringBrowse()
        {
            String s = string.Empty;

            if (this.GrdListStrBrowse.DataSource != null)
            {
                var row1 = (this.GrdListStrBrowse.DataSource as System.Data.DataView);
                // The grid's view is converted back into ColumnInfo objects and ordered by Index,
                // so the written order follows Index rather than grid row order.
                var lst = this.ConvertTo<ColumnInfo>(row1.ToTable()).OrderBy(element => element.Index); //Comparison Orderby Int32 | int tra ve IOrderedEnumerable
                
                foreach (ColumnInfo cf in lst.ToList())
                {

                    // A row with ColumnName MA, Width 100, ColumnLabel Ma, F of -1 and only E
                    // checked gives "MA:100:h=Ma:E".
                    s += cf.ColumnName;
                    // Width is a double, so its text is never empty and a width is always written,
                    // as ":0" when it was not set.
                    if (!string.IsNullOrEmpty(cf.Width.ToString()))
                    {
                        s += ":";
                        s += cf.Width.ToString();
                    }
                    if (!string.IsNullOrEmpty(cf.ColumnLabel))
                    {
                        s += ":h=";
                        s += cf.ColumnLabel;
                    }
                    if (!string.IsNullOrEmpty(cf.S2))
                    {
                        s += ":S=";
                        s += cf.S2;
                    }
                    if (!string.IsNullOrEmpty(cf.SF))
                    {
                        s += ":SF=";
                        s += cf.SF;
                    }
                    // F is written only when it is 0 or more; -1 marks it as absent.
                    if (cf.F >= 0)
                    {
                        s += ":F=";
                        s += cf.F.ToString();
                    }
                    // Flags are written in this fixed order, whatever their order in the input.
                    s += cf.E ? ":E" : "";
                    s += cf.N ? ":N" : "";
                    s += cf.N0 ? ":N0" : "";
                    s += cf.N1 ? ":N1" : "";
                    s += cf.P0 ? ":P0" : "";
                    s += cf.P1 ? ":P1" : "";
                    s += cf.Q ? ":Q" : "";
                    s += cf.Q1 ? ":Q1" : "";
                    s += cf.R ? ":R" : "";
                    s += cf.AS ? ":AS" : "";
                    s += cf.S ? ":S" : "";
                    s += cf.NE ? ":NE" : "";
                    s += cf.FL ? ":FL" : "";
                    s += cf.D ? ":D" : "";
                    s += cf.IV ? ":IV" : "";
                    s += cf.NF ? ":NF" : "";
                    s += cf.HL ? ":HL" : "";
                    s += cf.HC ? ":HC" : "";
                    s += cf.HR ? ":HR" : "";
                    s += cf.I0 ? ":I0" : "";
                    s += ";";
                }
                // Drops the ';' left after the last column; with no columns the segment becomes
                // empty.
                if (!string.IsNullOrEmpty(s)) s = s.Substring(0, s.Length - 1);
                // Only the selected segment is replaced; the others keep their raw text.
                if (cbChuoi.SelectedIndex >= 0) this.ListStrField[cbChuoi.SelectedIndex] = s;
                // All segments are rejoined with '|' into the output box that the OK button
                // copies.
                txtStrBrowse.Text = string.Join("|", this.ListStrField.ToArray());
            }
        }

        private void txtStrBrowse1_LostFocus(object sender, RoutedEventArgs e)
        {
            // Grid edits update only ListStrField and txtStrBrowse, so reparsing here starts again
            // from the text in txtStrBrowse1 and reselects segment 0.
            InitCbChuoi();
            if (cbChuoi.Items.Count > 0) cbChuoi.SelectedIndex = 0;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // Selecting all text before Copy puts the whole output string on the clipboard.
            txtStrBrowse.SelectAll();
            txtStrBrowse.Copy();
            isOk = true;
            this.Close();
        }

        private void GrdListStrBrowse_RecordsDeleted(object sender, Infragistics.Windows.DataPresenter.Events.RecordsDeletedEventArgs e)
        {
            // Rebuilds the string after rows are removed from the grid.
            RefreshStringBrowse();
        }

        private void GrdListStrBrowse_RecordAdded(object sender, Infragistics.Windows.DataPresenter.Events.RecordAddedEventArgs e)
        {
            // The tag marks a row created from the add row, so RecordUpdated can rebuild the
            // string once, when that row is committed.
            if (e.Record.IsAddRecord)
                e.Record.Tag = "IsAddRecord";
        }

        private void GrdListStrBrowse_RecordUpdated(object sender, Infragistics.Windows.DataPresenter.Events.RecordUpdatedEventArgs e)
        {
            if (e.Record.Tag != null && e.Record.Tag is string && (string)e.Record.Tag == "IsAddRecord")
            {
                RefreshStringBrowse();

                // Clearing the tag means later changes to this row go through EditModeEnded
                // instead.
                e.Record.Tag = null;
            }
        }

        private void Grd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F9)
            {
                SelectedRecordCollection isrc = this.GrdListStrBrowse.SelectedItems.Records;
                if (isrc.Count > 0)
                {
                    // The table is queried only while still null and only when M_LAN is not "V";
                    // if Open fails it stays null and the next F9 tries again, but once it is
                    // created a failed Fill is not retried.
                    if (LanguageDictionary == null && !M_LAN.Equals("V"))
                    {
                        SqlConnection CnTamp = new SqlConnection(M_Connect_String);
                        try
                        {
                            CnTamp.Open();
                            SqlCommand cmd = new SqlCommand();
                            cmd.CommandText = "SELECT * ";
                            cmd.CommandText += "FROM LanguageDictionary";
                            cmd.Connection = CnTamp;
                            SqlDataAdapter Da = new SqlDataAdapter(cmd);
                            LanguageDictionary = new DataTable();
                            Da.Fill(LanguageDictionary);
                            CnTamp.Close();
                        }
                        catch (Exception exp)
                        {
                            MessageBox.Show(exp.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds ListField from the grid's records in their current order, skipping the add row,
        /// so list positions match the record indexes stored in _rcActive and _curRcActive.
        /// </summary>
        private void SyncListFieldFromGrid()
        {
            DataView view = this.GrdListStrBrowse.DataSource as DataView;
            if (view == null) return;
            List<string> columnsNames = new List<string>();
            foreach (DataColumn DataColumn in view.Table.Columns)
                columnsNames.Add(DataColumn.ColumnName);
            this.ListField = this.GrdListStrBrowse.Records.OfType<DataRecord>()
                .Where(r => !r.IsAddRecord && r.DataItem is DataRowView)
                .Select(r => getObject<ColumnInfo>(((DataRowView)r.DataItem).Row, columnsNames)).ToList();
        }

        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F8)
            {
                this.SyncListFieldFromGrid();
                if (this.ListField.Count == 0) return;
                int rcActive;
                // Stops when no record has been activated yet or the stored index is out of range.
                if (!int.TryParse(_rcActive, out rcActive) || rcActive < 0 || rcActive >= this.ListField.Count) return;

                // The removed column's Index seeds the renumbering: with Index values 1, 2, 3, 4
                // and position 1 removed, positions 1 and 2 become Index 2 and 3.
                int widthSttMax = this.ListField[int.Parse(_rcActive)].Index;
                this.ListField.RemoveAt(int.Parse(_rcActive));
                if (!(this.ListField.Count > int.Parse(_rcActive) - 1)) _rcActive = this.ListField.Count.ToString();

                for (int i = int.Parse(_rcActive); i < this.ListField.Count; i++)
                {
                    this.ListField[i].Index = widthSttMax;
                    widthSttMax = widthSttMax + 1;
                }

                if (this.ListField.Count > 0)
                {
                    GrdListStrBrowse.DataSource = null;
                    GrdListStrBrowse.DataSource = ToDataTable<ColumnInfo>(this.ListField).DefaultView;
                    RefreshStringBrowse();
                    // Deleting the last row leaves _rcActive past the end, so it moves to the new
                    // last record; deleting position 2 of 3 activates position 1.
                    if (!(this.GrdListStrBrowse.Records.Count > int.Parse(_rcActive))) _rcActive = (this.GrdListStrBrowse.Records.Count - 1).ToString();
                    this.GrdListStrBrowse.ActiveRecord = this.GrdListStrBrowse.Records[int.Parse(_rcActive)];
                }
                else
                {
                    // With no columns left the grid is rebound to an empty table and the selected
                    // segment becomes empty.
                    if (this.ListField.Count == 0)
                    {
                        GrdListStrBrowse.DataSource = null;
                        GrdListStrBrowse.DataSource = ToDataTable<ColumnInfo>(this.ListField).DefaultView;
                        RefreshStringBrowse();
                    }
                }
            }
        }

        private void Form_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            int rc = 0;
            bool dataChange = false;
            // ListField is synced from the grid first, so the swap works on the grid's current row
            // order.
            if (e.Key == Key.Prior || e.Key == Key.Next) this.SyncListFieldFromGrid();
            if (e.Key == Key.Prior)
            {
                // _curRcActive holds the index active before the latest activation, not the
                // current one.
                if (this._curRcActive != string.Empty) rc = int.Parse(this._curRcActive);
                if (this._curRcActive != string.Empty && rc > 0)
                {
                    var cif = this.ListField[rc];
                    var cifPrev = this.ListField[rc - 1];

                    // Swapping positions 2 and 1 with Index 3 and 2 gives the moved column Index 2
                    // at position 1 and the other Index 3 at position 2, keeping Index in step
                    // with position.
                    cifPrev.Index = cifPrev.Index + 1;
                    cif.Index = cif.Index - 1;
                    this.ListField[rc] = cifPrev;
                    this.ListField[rc - 1] = cif;

                    rc = rc - 1;
                    dataChange = true;
                }
            }
            else
            {
                if (e.Key == Key.Next)
                {
                    if (this._curRcActive != string.Empty) rc = int.Parse(this._curRcActive);
                    // PageDown needs a following row, so a record at the last position is left
                    // where it is.
                    if (this._curRcActive != string.Empty && rc >= 0 && rc < this.ListField.Count - 1)
                    {
                        var cif = this.ListField[rc];
                        var cifNext = this.ListField[rc + 1];

                        cifNext.Index = cifNext.Index - 1;
                        cif.Index = cif.Index + 1;
                        this.ListField[rc + 1] = cif;
                        this.ListField[rc] = cifNext;

                        rc = rc + 1;
                        dataChange = true;
                    }
                }
            }

            // Rebinding and rebuilding happen only after a swap; the moved column is then made
            // active at its new position.
            if (dataChange && this._curRcActive != string.Empty && rc >= 0 && !(int.Parse(_rcActive) < 0))
            {
                GrdListStrBrowse.DataSource = null;
                GrdListStrBrowse.DataSource = ToDataTable<ColumnInfo>(this.ListField).DefaultView;
                RefreshStringBrowse();
                this.GrdListStrBrowse.ActiveRecord = this.GrdListStrBrowse.Records[rc];
            }
        }

        private void GrdListStrBrowse_RecordActivated(object sender, Infragistics.Windows.DataPresenter.Events.RecordActivatedEventArgs e)
        {
            // Shifts the previous active index into _curRcActive before storing the new one, so
            // the key handlers can see both.
            _curRcActive = _rcActive;
            _rcActive = this.GrdListStrBrowse.ActiveRecord.Index.ToString();
        }
    }
        
        /// <summary>
        /// One column spec of a segment; its public properties become the grid's columns through
        /// ToDataTable and are read back by name in getObject, so a property's name is also its
        /// grid column name.
        /// </summary>
        public class ColumnInfo
    {
        public String ColumnName { get; private set; }
        public double Width { get; set; }
        public String ColumnLabel { get; set; }
        public int Index { get; set; }
        public bool E { get; set; }
        public bool N { get; set; }
        public bool N0 { get; set; }
        public bool N1 { get; set; }
        public bool P0 { get; set; }
        public bool P1 { get; set; }
        public bool Q { get; set; }
        public bool Q1 { get; set; }
        public bool R { get; set; }
        public bool AS { get; set; }
        public bool S { get; set; }
        /// <summary>
        /// Holds the "S=" value; the bool S is the separate bare "S" flag.
        /// </summary>
        public string S2 { get; set; }
        public string SF { get; set; }
        public bool NE { get; set; }
        public bool FL { get; set; }
        public bool D { get; set; }
        /// <summary>
        /// -1 means absent; RefreshStringBrowse writes ":F=" only for 0 or more.
        /// </summary>
        public int F { get; set; }
        public bool IV { get; set; }
        public bool NF { get; set; }
        public bool HL { get; set; }
        public bool HC { get; set; }
        public bool HR { get; set; }
        public bool I0 { get; set; }
        /// <summary>
        /// getObject creates instances through this constructor, so its defaults remain for empty
        /// cells; F starts at -1 so no F is written.
        /// </summary>
        public ColumnInfo()
        {
            this.F = -1;
            this.HR = false;
            this.HC = false;
            this.HL = false;
            this.NF = false;
            this.IV = false;
            this.D = false;
            this.FL = false;
            this.NE = false;
            this.S = false;

            this.E = false;
            this.N = false;
            this.N0 = false;
            this.N1 = false;
            this.P0 = false;
            this.P1 = false;
            this.Q = false;
            this.Q1 = false;
            this.R = false;
            this.AS = false;
            this.I0 = false;
        }
        /// <summary>
        /// Used while parsing; other properties keep their type defaults apart from F, which is -1.
        /// </summary>
        public ColumnInfo(string name)
        {
            this.ColumnName = name;
            this.F = -1;
        }
        /// <summary>
        /// Reads each cell by its property name; F goes through Convert.ToInt16, so values outside
        /// the Int16 range throw.
        /// </summary>
        public ColumnInfo(DataRecord dr)
        {
            this.ColumnName = dr.Cells["ColumnName"].Value.ToString();
            this.Width = Convert.ToDouble(dr.Cells["Width"].Value);
            this.ColumnLabel = dr.Cells["ColumnLabel"].Value.ToString();
            this.E = Convert.ToBoolean(dr.Cells["E"].Value);
            this.N = Convert.ToBoolean(dr.Cells["N"].Value);
            this.N0 = Convert.ToBoolean(dr.Cells["N0"].Value);
            this.N1 = Convert.ToBoolean(dr.Cells["N1"].Value);
            this.P0 = Convert.ToBoolean(dr.Cells["P0"].Value);
            this.P1 = Convert.ToBoolean(dr.Cells["P1"].Value);
            this.Q = Convert.ToBoolean(dr.Cells["Q"].Value);
            this.Q1 = Convert.ToBoolean(dr.Cells["Q1"].Value);
            this.R = Convert.ToBoolean(dr.Cells["R"].Value);
            this.AS = Convert.ToBoolean(dr.Cells["AS"].Value);
            this.S = Convert.ToBoolean(dr.Cells["S"].Value);
            this.S2 = dr.Cells["S2"].Value.ToString();
            this.SF = dr.Cells["SF"].Value.ToString();
            this.NE = Convert.ToBoolean(dr.Cells["NE"].Value);
            this.FL = Convert.ToBoolean(dr.Cells["FL"].Value);
            this.D = Convert.ToBoolean(dr.Cells["D"].Value);
            this.F = Convert.ToInt16(dr.Cells["F"].Value);
            this.IV = Convert.ToBoolean(dr.Cells["IV"].Value);
            this.NF = Convert.ToBoolean(dr.Cells["NF"].Value);
            this.HR = Convert.ToBoolean(dr.Cells["HR"].Value);
            this.HC = Convert.ToBoolean(dr.Cells["HC"].Value);
            this.HL = Convert.ToBoolean(dr.Cells["HL"].Value);
            this.I0 = Convert.ToBoolean(dr.Cells["I0"].Value);
        }
    }
    
}
