/*
 * Reads the assembly's first embedded resource, cuts out its first table element and converts that
 * XML into a DataTable of string columns plus a boolean Add flag. LoadTable parses the fragment
 * and hands its root to ConvertToTable. Any failure shows the exception in a message box and
 * returns null.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace ManageFile
{
    public class DatabaseManager
    {
        XDocument Xdocument;
        XElement XElement;
        string ResourceStrings = "";

        public DatabaseManager()
        {

        }

        public DataTable LoadTable()
        {
            try
            {
                ResourceStrings = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault())).ReadToEnd();
                // Drops everything after the first closing StructureFile tag.
                ResourceStrings = ResourceStrings.Substring(0, ResourceStrings.IndexOf("</StructureFile>") + "</StructureFile>".Length);
                // Parses from the first opening table tag through the end of the first closing
                // one.
                Xdocument = XDocument.Parse(ResourceStrings.Substring(ResourceStrings.IndexOf("<table>"), ResourceStrings.IndexOf("</table>") + "</table>".Length - ResourceStrings.IndexOf("<table>")));
                XElement = Xdocument.Root;
                DataTable dataTable = ConvertToTable(XElement);

                return dataTable;
            }
            catch (Exception ex)
            {
                MessageBoxResult result = MessageBox.Show(ex.ToString());
                return null;
            }
        }

        public static DataTable ConvertToTable(XElement XELEMENT)
        {
            DataTable dataTable = new DataTable();

            // With no child nodes the table is returned without columns, not even Add.
            if (XELEMENT.Nodes().Count() > 0)
            {
                // The first record's children fix the columns, so a later child with another name
                // throws on assignment.
                XElement data = XELEMENT.Elements().Select(x => x).First();
                foreach (var item in data.Elements())
                {
                    dataTable.Columns.Add(item.Name.ToString(), typeof(string));
                }

                // Only elements sharing the first record's name become rows.
                foreach (var item in XELEMENT.Elements(data.Name.ToString()).Select(x => x))
                {
                    DataRow dataRow = dataTable.NewRow();

                    foreach (var f in item.Elements())
                    {
                        dataRow[f.Name.ToString()] = f.Value;
                    }
                    dataTable.Rows.Add(dataRow);
                }

                dataTable.Columns.Add("Add", typeof(bool));
                foreach (DataRow row in dataTable.Rows)
                {
                    // Needs a name column: a name of "a_b" gives true, and "ab" gives false.
                    row["Add"] = (row["name"].ToString().IndexOf("_") > -1) ? true : false;
                }
            }

            return dataTable;
        }
    }

}
