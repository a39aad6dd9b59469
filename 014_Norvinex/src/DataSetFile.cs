/*
 * Reads an XML file into a DataSet and returns its first table, or null when the file is absent,
 * holds no tables or fails to load.
 */
using System;
using System.IO;
using System.Data;

namespace Norvinex
{
    internal class DataSetFile
    {
        public DataSetFile() { }

        #region public functions
        /// <summary>
        /// Exceptions are swallowed, so callers only ever see null on failure.
        /// </summary>
        public static DataTable LoadSheet(string inputFile)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    return null;
                }

                DataSet ds = new DataSet();
                ds.ReadXml(inputFile);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        #endregion

    }
}
