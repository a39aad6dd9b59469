/*
 * Pages rows out of a table through one shared stored-procedure command whose parameters hold the
 * table, field list, sort order, filter, start row and page size. The constructors fill those
 * parameters. The GetFrame overloads change the filter and paging values and then run the command.
 * GetSQLValue and GetRowCount build their own SQL text from the stored table, field, order and
 * filter values. SearchFrame copies those values into a separate search command. Every filter
 * change stays on the shared command, so later calls keep using it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using GarviDor;


namespace ZalsaNex
{
   public class FrameBrowseProvider
   {
      /// <summary>
      /// Passes "1=1" as the filter, which matches every row, so the browse starts unfiltered.
      /// </summary>
      public FrameBrowseProvider(string CurSqlTable, string CurStrSqlFields, string CurSqlColumnOrder)
         : this(CurSqlTable, CurStrSqlFields, CurSqlColumnOrder, "1=1")
      {
      }


      public FrameBrowseProvider(string CurSqlTable, string CurStrSqlFields, string CurSqlColumnOrder, string filter)
      {
         // The constructor adds six parameters in total, and GetRowCount tests for that exact
         // count.
         SqlCmd = new SqlCommand();
         SqlCmd.CommandText = "spGetFrame";
         SqlCmd.Parameters.Add("@SqlTable", SqlDbType.VarChar).Value = CurSqlTable;
         SqlCmd.Parameters.Add("@SqlFields", SqlDbType.NVarChar).Value = CurStrSqlFields;
         SqlCmd.Parameters.Add("@SqlColumnOrder", SqlDbType.VarChar).Value = CurSqlColumnOrder;
         SqlCmd.Parameters.Add("@SqlFilter", SqlDbType.NVarChar).Value = filter;
         SqlCmd.Parameters.Add("@Begin", SqlDbType.Int).Value = 1;
         // The field initializer runs before the constructor body, so the page size here is
         // already 30.
         SqlCmd.Parameters.Add("@Count", SqlDbType.Int).Value = nDefRecordCount;
      }


      private readonly int nDefRecordCount = 30;
      /// <summary>
      /// Shared command state that the other methods read back by parameter name.
      /// </summary>
      public SqlCommand SqlCmd;


      /// <summary>
      /// Stores the start row and page size on the shared command, so later calls reuse them. If
      /// the call fails, the error is logged and an empty table is returned.
      /// </summary>
      public DataTable GetFrame(double nBeginRecord, double nRecordCount)
      {
         SqlCmd.Parameters["@Begin"].Value = nBeginRecord;
         SqlCmd.Parameters["@Count"].Value = nRecordCount;


         DataTable dtTable = new DataTable();


         try
         {
            dtTable = SqlCmd.Fill().Tables[0];
         }
         catch (SqlException sqlException)
         {
            ErrorLog.CatchMessage(sqlException);
         }
         catch (Exception exception)
         {
            ErrorLog.CatchMessage(exception);
         }
         return dtTable;
      }


      /// <summary>
      /// Builds a plain SELECT from the stored field list, table and order, with the caller's
      /// filter appended as raw SQL text. Returns the first row, or null when there are no rows or
      /// the query failed.
      /// </summary>
      public DataRow GetSQLValue(string filter)
      {
         SqlCommand sqlCmd = new SqlCommand();
         sqlCmd.CommandText = "SELECT " + SqlCmd.Parameters["@SqlFields"].Value?.ToString() + " FROM " + SqlCmd.Parameters["@SqlTable"].Value?.ToString() + " WHERE " + filter + " ORDER BY " + SqlCmd.Parameters["@SqlColumnOrder"].Value?.ToString();


         DataTable dtTable = new DataTable();


         try
         {
            dtTable = sqlCmd.Fill().Tables[0];
         }
         catch (SqlException sqlException)
         {
            ErrorLog.CatchMessage(sqlException);
         }
         catch (Exception exception)
         {
            ErrorLog.CatchMessage(exception);
         }


         return dtTable.Rows.Count > 0 ? dtTable.Rows[0] : null;
      }


      public DataTable GetFrame(string CurFilter, double nBeginRecord, double nRecordCount)
      {
         SqlCmd.Parameters["@SqlFilter"].SqlDbType = SqlDbType.NVarChar;
         SqlParameter paramQuery = SqlCmd.Parameters["@SqlFilter"];
         // A blank or whitespace-only filter is replaced by "1=1", so the WHERE clause is never
         // empty.
         string sNewFilter = !String.Equals(CurFilter.Trim(), "") ? CurFilter : "1=1";
         paramQuery.Value = sNewFilter;
         return GetFrame(nBeginRecord, nRecordCount);
      }


      public DataTable GetFrame(string CurFilter1, string CurFilter2, double nBeginRecord, double nRecordCount)
      {
         SqlCmd.CommandText = "spGetFrame";
         SqlCmd.Parameters["@SqlFilter"].SqlDbType = SqlDbType.NVarChar;
         SqlCmd.Parameters["@SqlFilter"].Value = String.Equals(CurFilter1.Trim(), "") ? "1=1" : CurFilter1;
         // The extra parameter is added on the first two-filter call only. After that, its value
         // is overwritten on each call.
         if (!SqlCmd.Parameters.Contains("@tmpSqlFilter"))
         {
            SqlCmd.Parameters.Add("@tmpSqlFilter", SqlDbType.NVarChar);
         }
         SqlCmd.Parameters["@tmpSqlFilter"].Value = String.Equals(CurFilter2.Trim(), "") ? "1=1" : CurFilter2;
         return GetFrame(nBeginRecord, nRecordCount);
      }


      public double GetRowCount()
      {
         DataTable dtTable = new DataTable();


         SqlCommand sqlCmd = new SqlCommand();
         // Six parameters means no two-filter call has happened yet. Once @tmpSqlFilter exists,
         // counting always uses the second form.
         if (SqlCmd.Parameters.Count == 6)
         {
            sqlCmd.CommandText = String.Format("SELECT '# Record' = convert(int, count(*)) FROM {0} WHERE {1}",
                       SqlCmd.Parameters["@SqlTable"].Value, SqlCmd.Parameters["@SqlFilter"].Value);
         }
         else
         {
            // For example, table T, filter A=1 and second filter B=2 give "... FROM T WHERE A=1
            // and not exists (SELECT * FROM T WHERE B=2)". The count is zero whenever any row
            // matches B=2.
            sqlCmd.CommandText = String.Format("SELECT '# Record' = convert(int, count(*)) FROM {0} WHERE {1} and not exists (SELECT * FROM {0} WHERE {2})"
               , SqlCmd.Parameters["@SqlTable"].Value
               , SqlCmd.Parameters["@SqlFilter"].Value
               , SqlCmd.Parameters["@tmpSqlFilter"].Value);
         }


         double dRowsCount = 0;


         try
         {
            dtTable = sqlCmd.Fill().Tables[0];
            dRowsCount = Convert.ToDouble(dtTable.Rows[0]["# Record"]);


         }
         catch (SqlException sqlException)
         {
            ErrorLog.CatchMessage(sqlException);
         }


         // Stays 0 if the query raised a SqlException.
         return dRowsCount;
      }


      public DataTable SearchFrame(string sFilter, string sSearch, double nRecordCount)
      {
         SqlCommand sqlCmdSearch = new SqlCommand();
         sqlCmdSearch.CommandText = "spSearchFrame";
         sqlCmdSearch.Parameters.Add("@SqlTable", SqlCmd.Parameters["@SqlTable"].DbType).Value = SqlCmd.Parameters["@SqlTable"].Value;
         sqlCmdSearch.Parameters.Add("@SqlFields", SqlCmd.Parameters["@SqlFields"].DbType).Value = SqlCmd.Parameters["@SqlFields"].Value;
         sqlCmdSearch.Parameters.Add("@SqlColumnOrder", SqlCmd.Parameters["@SqlColumnOrder"].DbType).Value = SqlCmd.Parameters["@SqlColumnOrder"].Value;
         sqlCmdSearch.Parameters.Add("@SqlFilter", SqlCmd.Parameters["@SqlFilter"].DbType).Value = String.Equals(sFilter.Trim(), "") ? "1=1" : sFilter;
         sqlCmdSearch.Parameters.Add("@FindValues", SqlDbType.NVarChar).Value = sSearch;
         sqlCmdSearch.Parameters.Add("@Count", SqlCmd.Parameters["@Count"].DbType).Value = SqlCmd.Parameters["@Count"].Value;


         return sqlCmdSearch.Fill().Tables[0];
      }
   }
}
