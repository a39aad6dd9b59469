/*
 * Extends SysObject with database helpers. SqlString checks that the text in each mapped string or
 * char column of a client table fits the MaxLength the server reports for the bulk-copy
 * destination, and returns a status string built from the table name, timestamps and per-column
 * error text. AddUserLog and QueryByUnit run stored procedures through Ctrl, and QueryByUnit runs
 * only when Result equals 1. Preview packs a DataSet and three named values into ReportArgs for a
 * report form. DecryptToTable reverses a payload with a fixed key and a seed-derived index, parses
 * it as XML and passes the table to s_GetStructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Linq;
using System.Web;  
using System.Data.Common;
using System.Web.Services.Protocols;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
 

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Returns a status log rather than throwing; any exception is shown in a message box and
        /// the text built so far is returned.
        /// </summary>
        public string SqlString(DataTable tbClient, SqlBulkCopy BulkCmd)
        {
            int i;
            string Result = string.Format("{0} {1}", BulkCmd.DestinationTableName, DateTime.Now);
            //---Check---
            if (Convert.ToInt32(tbClient.Columns.Count) <= 0 || !(Convert.ToInt32(tbClient.Rows.Count) > 0))
            {
                Result += Variable.CvError + DateTime.Now;
                return Result;
            }

            // Only columns named as SourceColumn in the bulk-copy mappings are length-checked, and
            // unmapped columns are ignored.
            var ListColumn = new List<string>();
            for (i = 0; i < Convert.ToInt32(BulkCmd.ColumnMappings.Count); i++)
                ListColumn.Add(BulkCmd.ColumnMappings[i].SourceColumn);
            //---Get Connection---
            try
            {
                SqlCommand CmdClient = Ctrl.Cmd(Variable.BulkClient);
                CmdClient.Parameters.Add(Variable.slCode, SqlDbType.NVarChar).Value = BulkCmd.DestinationTableName;
                DataTable tbClientColumn = Ctrl.Read(this, CmdClient).Tables[0];
                // Sorting by ColumnName lets DefaultView.Find locate a server column by name; Find
                // returns -1 when the name is absent.
                tbClientColumn.DefaultView.Sort = "ColumnName";
                //---Check Key Column------
                bool IsExistColumn = true;
                for (i = 0; i < Convert.ToInt32(tbClient.Columns.Count); i++)
                {
                    string ColumnName = tbClient.Columns[i].ColumnName;
                    if (ListColumn.Contains(ColumnName) && (tbClient.Columns[ColumnName].DataType == typeof(string) || tbClient.Columns[ColumnName].DataType == typeof(char)))
                    {
                        // Finds the longest value in the column as text, counting null and DBNull
                        // as 0; rows "ab" and "abcde" give 5.
                        int MaxLengthCl = tbClient.AsEnumerable().Max(r => r.Field<object>(i) != null && r.Field<object>(i) != DBNull.Value ? r.Field<object>(i).ToString().Length : 0);
                        int IndexColumn = tbClientColumn.DefaultView.Find(ColumnName);
                        // A mapped column missing on the server, or one whose longest value
                        // exceeds MaxLength (for example 5 against 4), fails the check and appends
                        // one error entry; the loop keeps going so every failing column is
                        // reported.
                        if (IndexColumn < 0 || MaxLengthCl > (int)tbClientColumn.DefaultView[IndexColumn]["MaxLength"])
                        {
                            IsExistColumn = false;
                            Result += string.Format(Variable.GetError, ColumnName, MaxLengthCl, tbClientColumn.DefaultView.Find(ColumnName), DateTime.Now);
                        }
                    }
                }
                // Success text is appended only when no column failed.
                if (IsExistColumn) Result += Variable.CvSuccessfully + DateTime.Now;
            }            
            catch (Exception fe)
            {
                // i still holds the index the loop reached, so the message names the column being
                // processed when the exception occurred, or nothing if the loop had already
                // finished.
                var mes = MessageBox.Show(fe.ToString() + DateTime.Now + (i < tbClient.Columns.Count ? tbClient.Columns[i].ColumnName : string.Empty));
            }
            return Result;
        }
        public void AddUserLog(string User_name, string Menu_id, string Action)
        {
            try
            {
                // Nothing is logged when ServerName is empty or when DatabaseName is empty.
                if (ServerName == string.Empty) return;
                if (DatabaseName != string.Empty)
                {
                    SqlCommand zCmd = Ctrl.Cmd("sv_AddUserLog");
                    zCmd.Parameters.Add("User_id", SqlDbType.Char).Value = User_name;
                    zCmd.Parameters.Add("Menu_id", SqlDbType.Char).Value = Menu_id;
                    zCmd.Parameters.Add("Action", SqlDbType.Char).Value = Action;
                    //---Get Connection---
                    int reVal = Ctrl.Exec(this, zCmd);
                }
            }
            catch (Exception fe)
            {
                // Logging failures are shown but not rethrown, so the caller carries on.
                var mes = MessageBox.Show(fe.ToString());
            }
        }
        public string[] GetId()
        {
            return MyClientSponsor.GetMACAddress();
        }

        public int GetCurrentId(int count)
        {
            return SmEncrypt.HundredModulo(count);
        }        

        public void Preview(DataSet ds, string ReportGroupName, int KindStyleReport, string nhom_bc)
        {
            //---Launch Report Object---
            ReportArgs zReport = new ReportArgs();
            //---Set value for Design Report---
            zReport.Data = ds;
            zReport.Add("ReportGroupName", ReportGroupName);
            // KindStyleReport is passed as text under the key "sobanghi".
            zReport.Add("sobanghi", KindStyleReport.ToString());
            zReport.Add("nhom_bc", nhom_bc);
            Ctrl.Report("SysMain/frmViewReport", zReport);
        }
        private static string GetCipherKey()
        {
            return "12345";
        }

        private static int GetKeyIndex()
        {
            // For a non-negative keySeed the index cycles from 1 to 5; keySeed 7 gives 3.
            return (keySeed % 5) + 1;
        }
        private static DataTable DecryptToTable(byte[] bData)
        {
            byte[] data = null;
            data = SmEncrypt.ReconstructPayload(bData, SmEncrypt.EncodeUtf8(GetCipherKey()), GetKeyIndex(), 1);
            // ReadXmlTable returns null on malformed XML, and that null is passed on to
            // s_GetStructor.
            DataTable dt = ReadXmlTable(SmEncrypt.DecodeUtf8(data));
            DataTable SchemaClient = s_GetStructor(dt);
            return SchemaClient;
        }
        private static DataTable ReadXmlTable(string bytesData)
        {
            StringReader xmlSR = new StringReader(bytesData);
            DataTable Schema = new DataTable();
            try
            {
                Schema.ReadXml(xmlSR);
            }
            catch (System.Exception)
            {
                // Any parse error is swallowed and reported to the caller as null.
                Schema = null;
            }
            return Schema;
        }
        public DataTable GetInfoByUnit(string ma_dvcs)
        {
            return QueryByUnit(ma_dvcs);
        }
        /// <summary>
        /// Returns null when Result is not 1, or when the call yields no DataSet or no tables;
        /// otherwise returns the first table.
        /// </summary>
        private DataTable QueryByUnit(string p_MaDVCS)
        {
            //---Execute command---
            if (this.Result != 1) return null;
            SqlCommand zCmd = Ctrl.Cmd("sv_GetDMDONVInfoByUnit");
            zCmd.Parameters.Add("@ma_dvcs", SqlDbType.VarChar).Value = p_MaDVCS;
            DataSet ds = ExecuteDataSetWithOptions(zCmd, "InfoByUnit", true);
            if (ds == null || Convert.ToInt32(ds.Tables.Count) == 0) return null;
            return ds.Tables[0];
        }
    }
}
