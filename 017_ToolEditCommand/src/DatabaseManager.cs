/*
 * Reads fastdb.xml from the folder holding the executing assembly and turns the configuration
 * Setting element named SqlServerConnectString into a DataTable of string columns.
 * DataTableFromXML takes the first descendant of that element as the template row. Every element
 * with the same name becomes a row, and a boolean select column is derived from each row's Default
 * value. LoadFast keeps the loaded document, the chosen element and the folder path in fields; on
 * any failure it logs through ErrorLog.CatchMessage and returns null.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Reflection;
using GarviDor;
using System.Windows;

namespace ToolEditCommand
{
    public class DatabaseManager
    {
        #region Properties
        private XDocument xdoc = null;

        private XElement settings;

        private string path;
        #endregion

        #region Load_FAST
        public DataTable LoadFast()
        {
            try
            {
                path = Assembly.GetExecutingAssembly().Location;
                // Keeps everything up to and including the last backslash, so fastdb.xml is looked
                // up beside the assembly.
                path = path.Substring(0, path.LastIndexOf(@"\") + 1);
                xdoc = XDocument.Load(path + "fastdb.xml");

                // First throws when no Setting has that name, which sends control to the catch and
                // a null result.
                settings = xdoc.Elements("configuration").Elements("Setting")
                                .Where(setting => (string)setting.Attribute("name") == "SqlServerConnectString")
                               .First();

                DataTable dt = DataTableFromXML(settings);
                return dt;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
                return null;
            }
        }

        /// <summary>
        /// For example,
        /// &lt;Setting&gt;&lt;Db&gt;&lt;DataSource&gt;a&lt;/DataSource&gt;&lt;Default&gt;1&lt;/Default&gt;&lt;/Db&gt;&lt;Db&gt;…&lt;/Db&gt;&lt;/Setting&gt;
        /// yields columns DataSource and Default, one row per Db, and select true for the first. An
        /// element with no child nodes gives an empty table with no columns.
        /// </summary>
        public static DataTable DataTableFromXML(XElement x)
        {
            DataTable dt = new DataTable();
            if (x.Nodes().Count() > 0)
            {
                var columns = x.Descendants().Select(p => p).First();
                foreach (var column in columns.Descendants())
                    dt.Columns.Add(new DataColumn(column.Name.ToString(), typeof(string)));

                var rows = x.Descendants(columns.Name.ToString()).Select(p => p);
                foreach (XElement row in rows)
                {
                    DataRow dr = dt.NewRow();
                    foreach (var col in row.Descendants())
                        dr[col.Name.ToString()] = col.Value;
                    dt.Rows.Add(dr);
                }
                //Gia tri mac dinh
                dt.Columns.Add(new DataColumn("select", typeof(bool)));
                // Every row must have a Default column, otherwise the indexer throws; select is
                // true only when Default is exactly "1".
                foreach (DataRow dr in dt.Rows)
                    dr["select"] = dr["Default"].ToString() == "1" ? true : false;
            }
            return dt;
        }
        #endregion

    }
}
