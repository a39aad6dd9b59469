/*
 * Returns a new table with the rows whose mst_inv and ten_vt_inv are both non-blank. When either
 * column is missing or no row qualifies, it returns an empty clone with the same columns, and it
 * returns null for null input.
 */
using System;
using System.Data;
using System.Linq;

using DalnoLio;

namespace SeldaVia
{
    public sealed class DmvtInv
    {
        public static DataTable GetInvToSave(DataTable tbl)
        {
            if (tbl == null)
                return null;

            if (!tbl.Columns.Contains("mst_inv") || !tbl.Columns.Contains("ten_vt_inv"))
                return tbl.Clone();

            var arrRow = tbl.Rows.Cast<DataRow>().Where(x =>
            {
                  if (x["mst_inv"].ToString().Trim() == "")
                      return false;
                  return x["ten_vt_inv"].ToString().Trim() != "";
              }).ToArray();

            // CopyToDataTable throws on an empty sequence, so the empty case returns a clone
            // instead.
            if (arrRow.Any())
                return arrRow.CopyToDataTable();

            return tbl.Clone();
        }

        public static void Update(DataTable tbl)
        {
            
        }
    }
}
