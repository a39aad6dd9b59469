/*
 * Refreshes the lookup tables and values that SysObject caches by running named SQL Server
 * commands through GetDataSQLServerCommand and GetDataSQLServer, keeping the first result table of
 * each in fields such as CommandInfo, UserPro, DmctInfo and FreeCodeInfo. Several loads read
 * WorkStationID from the first row of UserInfo, so UserInfo must already hold a row.
 * ReloadSystemInfo runs the loaders for system values and per-user counts, which pass each row to
 * SetData or SetUserData. A static helper counts the decimal places in a number format string.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        public void UpdateCommand(string Language, int UpdateMode)
        {
            SqlCommand SQLCommand = GetDataSQLServerCommand("CommandName_");
            SQLCommand.Parameters.Add("@WorkStationID", SqlDbType.VarChar).Value = UserInfo.Rows[0]["WorkStationID"].ToString();
            SQLCommand.Parameters.Add("@Language", SqlDbType.VarChar).Value = Language;
            SQLCommand.Parameters.Add("@UpdateMode", SqlDbType.Int).Value = UpdateMode;

            CommandInfo = ( GetDataSQLServer(SQLCommand).Tables[0]);
            // With UpdateMode 2 the table is kept as returned. Any other mode makes sure the
            // listed columns exist, so code reading them by name does not fail on a missing
            // column.
            if (UpdateMode != 2) EnsureRequiredColumns(CommandInfo);

        }
        
        /// <summary>
        /// Adds each column only when it is absent, so a second call on the same table does not
        /// throw on a duplicate name. Added columns get the default string type.
        /// </summary>
        void EnsureRequiredColumns(DataTable DT)
        {
            var column = (DT.Columns.Contains("MenuStr")) ?
                            DT.Columns["MenuStr"] :
                            DT.Columns.Add("MenuStr");

            column = (DT.Columns.Contains("CommandName")) ?
                            DT.Columns["CommandName"] :
                            DT.Columns.Add("CommandName");

            column = (DT.Columns.Contains("ResName")) ?
                            DT.Columns["ResName"] :
                            DT.Columns.Add("ResName");

            column = (DT.Columns.Contains("State")) ?
                            DT.Columns["State"] :
                            DT.Columns.Add("State");

            column = (DT.Columns.Contains("Child")) ?
                            DT.Columns["Child"] :
                            DT.Columns.Add("Child");

            // This check reads CommandInfo rather than DT. When called from UpdateCommand, both
            // refer to the same table.
            if (!(CommandInfo.Columns.Contains("COM_Start")))
            {
                DataColumn column2 = DT.Columns.Add("COM_Start");
            }
        }
       
        public void UpdateUserPro()
        {
            SqlCommand qs;
            qs = GetDataSQLServerCommand("UserProduct");
            qs.Parameters.Add("@WorkStationID", SqlDbType.VarChar).Value = UserInfo.Rows[0]["WorkStationID"].ToString();
            UserPro = ( GetDataSQLServer(qs).Tables[0]);
        }

        public void UpdateDmct()
        {
            SqlCommand cmd;
            cmd = GetDataSQLServerCommand("UpdateDmct");
            DmctInfo = (GetDataSQLServer(cmd).Tables[0]);
        }

        public void UpdateDatabaseFieldLength()
        {
            DataSet ds = new DataSet();
            // The schema file must sit in the startup folder and hold at least one table, or the
            // call or the Tables[0] index throws.
            ds.ReadXml(M_StartUp_Path + "\\WorkstationSchema.Xml");
            FieldLengthInfo = (ds.Tables[0]);
            // Sorting the default view by COLUMN_NAME lets view lookups search by column name.
            FieldLengthInfo.DefaultView.Sort = "COLUMN_NAME";
        }

        public void UpdateFreeCodeInfo()
        {
            SqlCommand SQLC2;
            SQLC2 = GetDataSQLServerCommand("FreeCodeTable");
            FreeCodeInfo = ( GetDataSQLServer(SQLC2).Tables[0]);
            // The CODE sort plays the same role for lookups through FreeCodeInfo.DefaultView.
            FreeCodeInfo.DefaultView.Sort = "CODE";
        }
        /// <summary>
        /// System values load before the user counts and StaState, and UseStopWatch is read last,
        /// after LoadSystemDates may have set it.
        /// </summary>
        public void ReloadSystemInfo()
        {
            LoadSystemDates();
            LoadUserCounts();
            StaState();
            UpdateStopWatch(this, (string)GetData("UseStopWatch"));
        }

        void LoadUserCounts()
        {
            SqlCommand SQLCU;
            SQLCU = GetDataSQLServerCommand("UpdateUserVariable");
            // Here WorkStationID is sent as an Int parameter, so it must be numeric, unlike the
            // VarChar use elsewhere.
            SQLCU.Parameters.Add("@WorkStationID", SqlDbType.Int).Value = UserInfo.Rows[0]["WorkStationID"];
            DataTable TableState = ( GetDataSQLServer(SQLCU).Tables[0]);
            string SQLStr = "";
            int @Invented = 0;
            int @Typed= 0;
            int @Changed= 0;
            int Deleted = 0;
            // Every row is stored under its trimmed, upper-cased name. The four counters are also
            // captured, and any counter missing from the result stays 0. A repeated name keeps its
            // last value. A non-numeric or empty counter value throws a FormatException.
            foreach (DataRow row in TableState.Rows)
            {
                SQLStr = row["COLUMN_NAME"].ToString().Trim().ToUpper();


                SetUserData(this, SQLStr, row["STA_Value"]);
                switch (SQLStr)
                {
                    case "INVENTED":
                        Invented = Convert.ToInt32(row["STA_Value"].ToString());
                        break;
                    case "TYPED":
                        Typed = Convert.ToInt32(row["STA_Value"].ToString());
                        break;
                    case "CHANGED":
                        Changed = Convert.ToInt32(row["STA_Value"].ToString());
                        break;
                    case "DELETED":
                        Deleted = Convert.ToInt32(row["STA_Value"].ToString());
                        break;
                }
            }
            SetData(this, "Invented", Invented);
            SetData(this, "Typed", Typed);
            SetData(this, "Changed", Changed);
            SetData(this, "Deleted", Deleted);
            SetUserCount(this, "Invented", Invented);
            SetUserCount(this, "Typed", Typed);
            SetUserCount(this, "Changed", Changed);
            SetUserCount(this, "Deleted", Deleted);

        }
        /// <summary>
        /// Rows of type D are stored as DateTime. An empty value becomes DateTime.MinValue, and any
        /// other value is parsed with SysCultureInfo. The continue skips the generic store, so a
        /// date is set only once.
        /// </summary>
        void LoadSystemDates()
        {
            SqlCommand SQLCS;
            SQLCS = GetDataSQLServerCommand("SystemIniFile");
            DataTable DT = ( GetDataSQLServer(SQLCS).Tables[0]);
            string SQLStr = "";
            DateTime time;
            foreach (DataRow row in DT.Rows)
            {
                SQLStr = row["COLUMN_NAME"].ToString().Trim().ToUpper();
                switch (row["TYPE"].ToString().Trim().ToUpper())
                {
                    case "D":
                        if (string.IsNullOrEmpty(row["STA_Value"].ToString())) time = DateTime.MinValue; else time = DateTime.Parse(row["STA_Value"].ToString(), SysCultureInfo);
                        SetData(this, SQLStr, (object)time);
                        continue;
                }
                SetData(this, SQLStr, (object)row["STA_Value"]);
            }
            SetData(this, "JustOepned", 0);
        }
        
        /// <summary>
        /// Only the first section before ';' and the text after its first ',' are used. For
        /// example, "#,##0.00;(#,##0.00)" gives "##0.00", then "00", which returns 2. A format with
        /// no comma, such as "0.00", returns 0.
        /// </summary>
        public static int GetFormatDecimal(string s)
        {
            s = s.Trim();
            int answer = 0;
            string[] SArr = s.Split(new char[] { ';' });
            var SArr2 = SArr[0].Split(new char[] { ',' });

            if (!(SArr2.Length < 2))
            {
                string[] DarrStr = SArr2[1].Split(new char[] { '.' });
                if (!(DarrStr.Length < 2)) answer = DarrStr[1].Length;

            }
            return answer;
        }
    }
}
