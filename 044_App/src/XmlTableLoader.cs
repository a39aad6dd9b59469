/*
 * Loads a single element out of an XML file in the startup folder into a DataTable of string
 * columns, and writes the table back into that same element. Load must run before Save, because it
 * sets document, historyElement and Table. Save clears the element, adds one child per table row,
 * and saves the whole document back to the same path. Both methods log exceptions instead of
 * throwing them.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using DalnoLio;

namespace App {
    public class XmlTableLoader {
        public DataTable Table;
        private XDocument document;
        private XElement historyElement;
        private string fileName = StringTable.GetString(2994);
        public XmlTableLoader() {
        }
        public void Load() {
            try {
                string path = string.Concat(App2.StartupPath, fileName);
                document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
                IEnumerable<XElement> candidates = document.Elements(StringTable.GetString(3015)).Elements(StringTable.GetString(3042));
                // First throws when no candidate has the matching child value, and a candidate
                // without that child casts to null. The catch then leaves Table null.
                historyElement = candidates.Where(candidate => (string)candidate.Element(StringTable.GetString(3057)) == StringTable.GetString(3066)).First();
                Table = ToDataTable(historyElement);
            } catch (Exception error) {
                try {
                    // The inner try keeps a failed write to the temp note from skipping the
                    // LogError call below.
                    File.AppendAllText(string.Concat(Path.GetTempPath(), StringTable.GetString(13986)), string.Concat(fileName, StringTable.GetString(14007), error.Message));
                } catch (Exception) {
                }
                StartupBase.LogError(error);
            }
        }
        public void Save() {
            try {
                // All children of the element are removed here, including any that are not rows,
                // before the rows are rebuilt.
                historyElement.RemoveNodes();
                string path;
                for (int row = 0; row < Table.Rows.Count; row++) {
                    XElement entry = new XElement(StringTable.GetString(14010), null);
                    // Two fields fall back to a default when their column is absent. Any other
                    // missing column throws, and then the element is already emptied in memory but
                    // the file is not saved.
                    entry.Add(new object[] {
                        new XElement(StringTable.GetString(3514), Table.Rows[row][StringTable.GetString(3514)]),
                        new XElement(StringTable.GetString(3565), Table.Columns.Contains(StringTable.GetString(3565)) ? Table.Rows[row][StringTable.GetString(3565)] : ""),
                        new XElement(StringTable.GetString(3588), Table.Columns.Contains(StringTable.GetString(3588)) ? Table.Rows[row][StringTable.GetString(3588)] : StringTable.GetString(1622)),
                        new XElement(StringTable.GetString(3279), Table.Rows[row][StringTable.GetString(3279)]),
                        new XElement(StringTable.GetString(3535), Table.Rows[row][StringTable.GetString(3535)]),
                        new XElement(StringTable.GetString(3548), Table.Rows[row][StringTable.GetString(3548)]),
                        new XElement(StringTable.GetString(14021), Table.Rows[row][StringTable.GetString(14021)])
                    });
                    historyElement.Add(entry);
                }
                path = string.Concat(App2.StartupPath, fileName);
                document.Save(path);
            } catch (Exception error) {
                StartupBase.LogError(error);
            }
        }
        public static DataTable ToDataTable(XElement element) {
            DataTable table = new DataTable();
            // An element with no children gives a table with no columns and no rows.
            if (element.Elements().Count() > 0) {
                XElement first = element.Elements().Select(child => child).First();
                // Column names come from the first child only, and every column is typed as
                // string.
                foreach (XElement column in first.Elements()) {
                    table.Columns.Add(new DataColumn(Convert.ToString(column.Name), typeof(string)));
                }
                // Only children named like the first one become rows. For example, with children
                // a, b, a, two rows are made.
                IEnumerable<XElement> records = element.Elements(Convert.ToString(first.Name)).Select(record => record);
                foreach (XElement record in records) {
                    DataRow row = table.NewRow();
                    foreach (XElement field in record.Elements()) {
                        // A field whose name is not a column of the first record throws. Columns
                        // the record lacks stay DBNull.
                        row[Convert.ToString(field.Name)] = field.Value;
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }
    }
}
