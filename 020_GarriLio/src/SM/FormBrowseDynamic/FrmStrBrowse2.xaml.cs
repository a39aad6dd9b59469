/*
 * Edits a browse string, a semicolon list of "name:token:token" column specs, as a grid with one
 * row per column. The constructor parses the string into ColumnInfo objects and binds the grid to
 * a DataTable built from their public properties by reflection. After cell edits, checkbox clicks,
 * deletions and finished new rows, the grid rows are converted back into ColumnInfo objects,
 * sorted by Index and written out as a string in a fixed token order into the text box. The button
 * copies that text to the clipboard and sets isOk before closing.
 */
using Infragistics.Windows.DataPresenter.Events;

namespace GarriLio.SM.FormBrowseDynamic
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using Infragistics.Windows.DataPresenter;
    using DalnoLio;
    using GarviDor;
    using System.Windows.Controls;
    /// <summary>
    /// FrmStrBrowse2 edits a column-layout browse string as a grid of columns.
    /// </summary>
    public partial class FrmStrBrowse2 : DalnoLio.Form
    {
        /// <summary>
        /// Set only by the copy button; closing the window in any other way leaves it false.
        /// </summary>
        public bool isOk = false;
        /// <summary>
        /// Only element 0 is used: it holds the input string and is overwritten by each regenerated
        /// string.
        /// </summary>
        List<String> ListStrField = new List<String>();
        private List<ColumnInfo> ListField = new List<ColumnInfo>();
        /// <summary>
        /// Ends up holding the last non-empty column label seen by the parser or by the last
        /// rebuild.
        /// </summary>
        public String name = "";
        
        public FrmStrBrowse2(String strBrowse)
        {
            InitializeComponent();
            Loaded += FrmStrBrowse2_Loaded;
            ListStrField.Add(strBrowse);
            GrdListStrBrowse.Focus();
            // Runs after InitializeComponent so the grid exists; the string is parsed before the
            // window is shown.
            InitGrdListStrBrowse(0);



        }

        void FrmStrBrowse2_Loaded(object sender, RoutedEventArgs e)
        {
            // Deletion is switched on later, at background priority, after the window has loaded.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                GrdListStrBrowse.FieldLayoutSettings.AllowDelete = true;
            }));
        }
        /// <summary>
        /// Bare tokens are flags matched without regard to case, and any bare token that is not a
        /// flag is read as the width; "key=value" tokens set the label, S2, SF, F or J.
        /// "ma_kh:120:h=Code:F=2:E" gives ColumnName "ma_kh", Width 120, label "Code", F 2, E true
        /// and Index 1. Any exception, such as a non-numeric unknown token, is shown in a message
        /// box and the grid is not rebound.
        /// </summary>
        private void InitGrdListStrBrowse(int i)
        {
            try
            {
                String s = ListStrField[i];
                ListField.Clear();
                
                // Parser StrBrowse to ListField DataPresenter
                for (int countField = 0; countField < s.Split(';').Length; countField++)
                {
                    String[] arrayTmp = null;
                    String columns = s.Split(';')[countField];
                    // An empty segment, such as the one after a trailing ';', still becomes a
                    // column with an empty name.
                    arrayTmp = columns.Trim().Split(':');
                    ColumnInfo ColF = new ColumnInfo(arrayTmp[0]);
                    ColF.Index = countField + 1;
                    for (int j = 1; j <= arrayTmp.Length - 1; j++)
                    {
                        if (arrayTmp[j].IndexOf('=') < 0)
                        {
                            switch (arrayTmp[j].Trim().ToUpper())
                            {
                                case "E":
                                    ColF.E = true;
                                    break;
                                case "N":
                                    ColF.N = true;
                                    break;
                                case "N0":
                                    ColF.N0 = true;
                                    break;
                                case "N1":
                                    ColF.N1 = true;
                                    break;
                                case "P0":
                                    ColF.P0 = true;
                                    break;
                                case "P1":
                                    ColF.P1 = true;
                                    break;
                                case "Q":
                                    ColF.Q = true;
                                    break;
                                case "Q1":
                                    ColF.Q1 = true;
                                    break;
                                case "R":
                                    ColF.R = true;
                                    break;
                                case "AS":
                                    ColF.AS = true;
                                    break;
                                case "NE":
                                    ColF.NE = true;
                                    break;
                                case "FL":
                                    ColF.FL = true;
                                    break;
                                case "S":
                                    ColF.S = true;
                                    break;
                                case "D":
                                    ColF.D = true;
                                    break;
                                case "NF":
                                    ColF.NF = true;
                                    break;
                                case "IV":
                                    ColF.IV = true;
                                    break;                                
                                case "HL":
                                    ColF.HL = true;
                                    break;
                                case "HC":
                                    ColF.HC = true;
                                    break;
                                case "HR":
                                    ColF.HR = true;
                                    break;      
                                case "I0":
                                    ColF.I0 = true;
                                    break;      
                                default:
                                    // A bare token that is not a known flag must parse as a number
                                    // in the current culture, otherwise the whole parse stops.
                                    ColF.Width = Convert.ToDouble(arrayTmp[j]);
                                    break;
                            }
                        }
                        else
                        {
                            // Only the part between the first and second '=' is used; keys other
                            // than these five are ignored. "S=" fills S2, while a bare "S" sets
                            // the S flag.
                            String[] arrayNameValue = arrayTmp[j].Split('=');
                            switch (arrayNameValue[0].Trim().ToUpper())
                            {
                                case "H":
                                    ColF.ColumnLabel = arrayNameValue[1].Trim();
                                    name = arrayNameValue[1].Trim();
                                    break;
                                case "S":
                                    ColF.S2 = arrayNameValue[1].Trim();
                                    break;
                                case "SF":
                                    ColF.SF = arrayNameValue[1].Trim();
                                    break;
                                case "F":
                                    int value = -1;
                                    int.TryParse(arrayNameValue[1].Trim(), out value);
                                    ColF.F = value;
                                    break;
                                case "J":
                                    ColF.J = arrayNameValue[1].Trim();
                                    break;
                                 
                            }
                        }
                    }
                    ListField.Add(ColF);
                }
                //GrdListStrBrowse
                GrdListStrBrowse.DataSource = null;
                // One DataTable column per ColumnInfo property, so grid field names match the
                // property names that ConvertTo later reads back.
                GrdListStrBrowse.DataSource = ToDataTable(ListField).DefaultView;
                // Rewrites the text box in normalised form: "ma_kh:E:120" comes back as
                // "ma_kh:120:E".
                RefreshStringBrowse();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Convert a List<T> to DataTable.
        /// </summary>
        /// <typeparam name="T">item inner PropertyInfo.</typeparam>
        /// <param name="items">List<Item>.</param>
        /// <returns>DataTable.</returns>
        private DataTable ToDataTable<T>(List<T> items)
        {
            DataTable dataTable = new DataTable(typeof(T).Name);

            //Get all the properties
            PropertyInfo[] Props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in Props)
            {
                //Setting column names as Property names
                Type type = GetCoreType(prop.PropertyType);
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
            // True for reference types and for Nullable<T>; plain value types such as bool, int
            // and double give false.
            return !t.IsValueType || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        /// <summary>
        /// Gets the core type.
        /// </summary>
        /// <param name="t">The Type object to handle.</param>
        /// <returns>the core type.</returns>
        public static Type GetCoreType(Type t)
        {
            // Nullable<int> yields int, string and other reference types yield themselves,
            // non-nullable value types and null pass through unchanged.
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
        /// <summary>
        /// Converts the DataTable to the List<T>.
        /// </summary>
        /// <typeparam name="T">the Type of parameter.</typeparam>
        /// <param name="datatable">the DataTable object.</param>
        /// <returns>the List<T> object.</returns>
        private List<T> ConvertTo<T>(DataTable datatable) where T : new()
        {
            List<T> lst = new List<T>();
            try
            {
                List<string> columnsNames = new List<string>();
                foreach (DataColumn DataColumn in datatable.Columns)
                    columnsNames.Add(DataColumn.ColumnName);
                lst = datatable.AsEnumerable().ToList().ConvertAll<T>(row => getObject<T>(row, columnsNames));
                return lst;
            }
            catch
            {
                return lst;
            }
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        /// <typeparam name="T">the Type of parameter.</typeparam>
        /// <param name="row">the DataRow object.</param>
        /// <param name="columnsName">List of columns name.</param>
        /// <returns>the T object.</returns>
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
                    columnname = columnsName.Find(name => name.ToLower() == objProperty.Name.ToLower());
                    if (!string.IsNullOrEmpty(columnname))
                    {
                        value = row[columnname].ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (Nullable.GetUnderlyingType(objProperty.PropertyType) != null)
                            {
                                // Only nullable properties have "$" and "," stripped; ColumnInfo
                                // has none, so its values go through the branch below.
                                value = row[columnname].ToString().Replace("$", "").Replace(",", "");
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(Nullable.GetUnderlyingType(objProperty.PropertyType).ToString())), null);
                            }
                            else
                            {
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(objProperty.PropertyType.ToString())), null);
                            }
                        }
                    }
                }
                return obj;
            }
            catch
            {
                return obj;
            }
        }

        private void GrdListStrBrowse_EditModeEnded(object sender, EditModeEndedEventArgs e)
        {
            // Only committed changes to existing rows rebuild the string here; the new-record row
            // is handled by the RecordAdded/RecordUpdated pair.
            if (e.Cell.IsDataChanged && !e.Cell.Record.IsAddRecord)
            {
                GrdListStrBrowse.Records.RefreshSort();
                RefreshStringBrowse();
            }
                

        }



        private void checkbox_Click_GrdListStrBrowse(object sender, RoutedEventArgs e)
        {
            RefreshStringBrowse();
        }

        private void RefreshStringBrowse()
        {
            String rs = String.Empty;
            if (GrdListStrBrowse.DataSource != null)
            {
                var dt = GrdListStrBrowse.DataSource as DataView;
                // Rows are ordered by Index, not by grid order; a new row whose Index is left
                // blank reads as 0 and comes first.
                var lstCol = ConvertTo<ColumnInfo>(dt.ToTable()).OrderBy(element => element.Index);
                foreach (ColumnInfo element in lstCol.ToList())
                {
                    rs += element.ColumnName;
                    // A double's ToString is never empty, so the width is always written; a column
                    // without one comes out as "name:0".
                    if (!string.IsNullOrEmpty(element.Width.ToString()))
                    {
                        rs += ":";
                        rs += element.Width.ToString();
                    }
                    if (!string.IsNullOrEmpty(element.ColumnLabel))
                    {
                        rs += ":h="; rs += element.ColumnLabel;
                        // Keeps the last non-empty label across all columns.
                        name = element.ColumnLabel;
                    }
                    if (!string.IsNullOrEmpty(element.S2))
                    {
                        rs += ":S=";
                        rs += element.S2;
                    }
                    if (!string.IsNullOrEmpty(element.SF))
                    {
                        rs += ":SF=";
                        rs += element.SF;
                    }
                    // F is written only when it is 0 or more, so the default -1 leaves it out.
                    if (element.F >= 0)
                    {
                        rs += ":F=";
                        rs += element.F.ToString();
                    }
                    if (!string.IsNullOrEmpty(element.J))
                    {
                        rs += ":J=";
                        rs += element.J;
                    }
                    
                    // Flags are appended in a fixed order whatever their order in the input; S3 is
                    // never written.
                    rs += element.E ? ":E" : ""; rs += element.N ? ":N" : ""; rs += element.N0 ? ":N0" : ""; rs += element.N1 ? ":N1" : "";
                    rs += element.P0 ? ":P0" : ""; rs += element.P1 ? ":P1" : ""; rs += element.Q ? ":Q" : ""; rs += element.Q1 ? ":Q1" : "";
                    rs += element.R ? ":R" : ""; rs += element.AS ? ":AS" : "";rs += element.S ? ":S" : "";rs += element.NE ? ":NE" : ""; 
                    rs += element.FL ? ":FL" : ""; rs += element.D ? ":D" : ""; rs += element.IV ? ":IV" : "";rs += element.NF ? ":NF" : ""; 
                    rs += element.HL ? ":HL" : ""; rs += element.HC ? ":HC" : ""; rs += element.HR ? ":HR" : ""; rs += element.I0 ? ":I0" : "";
                    rs += ";";
                }
                // Drops the final ';'; an empty grid gives an empty string.
                if (!string.IsNullOrEmpty(rs)) rs = rs.Substring(0, rs.Length - 1);
                
                ListStrField[0] = rs;
                txtStrBrowse.Text = ListStrField[0];
            }
        }

        /// <summary>
        /// Copies the whole text box to the clipboard before closing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            txtStrBrowse.SelectAll();
            txtStrBrowse.Copy();
            isOk = true;
            Close();

        }

        private void GrdListStrBrowse_RecordsDeleted(object sender, RecordsDeletedEventArgs e)
        {
            //Delete Records then make string browse
            RefreshStringBrowse();
        }

        /// <summary>
        /// Tags the grid's add-row record so that its first update can be recognised.
        /// </summary>
        private void GrdListStrBrowse_RecordAdded(object sender, RecordAddedEventArgs e)
        {
            if (e.Record.IsAddRecord)
                e.Record.Tag = "IsAddRecord";
        }

        private void GrdListStrBrowse_RecordUpdated(object sender, RecordUpdatedEventArgs e)
        {
            // The tagged record's first update rebuilds the string once; clearing the tag passes
            // later edits to EditModeEnded, which now sees an ordinary record.
            if (e.Record.Tag is string && (string)e.Record.Tag == "IsAddRecord")
            {
                RefreshStringBrowse();
                e.Record.Tag = null;
            }
        }
    }









}
