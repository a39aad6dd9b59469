/*
 * Parses a simple row condition, either "field op value" or "ISNULL(field, default) op value", and
 * then tests DataRowView rows with it. The parameterised constructor runs Extract once, which
 * stores the field name, operator, converted value and, for ISNULL, the function and default;
 * IsTrue reads only those fields. Values are converted to the column's type so that Equals
 * compares like with like. The parameterless constructor leaves an empty condition that accepts
 * every row.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;

namespace DalnoLio
{
    public class ConditionExpression
    {
        public string Expression { get; private set; }

        private string Fieldname = "";
        private string Operator = "";
        private object Value = "";

        private string Func = "";
        private object DefValue = "";

        /// <summary>
        /// The split cuts at each run of parentheses, so "ISNULL(Qty, 0) = 5" gives "ISNULL", "Qty,
        /// 0" and " = 5".
        /// </summary>
        private static string pattern = "[()]+";

        public ConditionExpression()
        {

        }
        public ConditionExpression(DataTable tbl, string expr)
        {
            // Parse errors are swallowed, and the fields keep whatever was set before the failure.
            try
            {
                Extract(expr, tbl);
            }
            catch (Exception){            }
        }

        /// <summary>
        /// Only int, decimal and bool get a typed value; empty or unparsable text becomes 0, 0 or
        /// false, so "abc" for an int column gives 0. Any other column type keeps the raw string.
        /// </summary>
        private object ConvertValue(string value, Type datatype)
        {
            try
            {
                if (datatype == typeof(int))
                {
                    int x = 0;
                    if(!string.IsNullOrEmpty(value))int.TryParse(value, out x);
                    return x;
                }
                else if (datatype == typeof(decimal))
                {
                    decimal x = default(decimal);
                    if(!string.IsNullOrEmpty(value))decimal.TryParse(value, out x);
                    return x;
                }
                else if (datatype == typeof(bool))
                {
                    bool x = false;
                    if(!string.IsNullOrEmpty(value))bool.TryParse(value, out x);
                    return x;
                }
            }
            catch (Exception)
            {
                
            }
            return value;
        }
        private void Extract(string expr, DataTable tbl)
        {
            Expression = expr;
            if (string.IsNullOrEmpty(expr)) return;
            if (tbl == null) return;

            Type datatype = typeof(string);

            string[] s = Regex.Split(expr,pattern, RegexOptions.IgnoreCase);
            // More than two pieces means the function form; a function other than ISNULL sets no
            // field name, so IsTrue treats it as no condition.
            if (s.Length > 2)
            {
                Func = s[0].Trim().ToUpper();

                string[] d = s[1].Trim().Split(',');
                // Double spaces are collapsed, then the trailing part splits into operator and
                // value, "=" and "5" in the example above.
                string[] c = s[2].Trim().Replace("  ", " ").Split(' ');
                switch (Func)
                {
                    case "ISNULL":
                        Fieldname = d[0].Trim();
                        datatype = tbl.Columns[Fieldname].DataType;

                        DefValue = ConvertValue(d[1].Trim(), datatype);
                        
                        Operator = c[0].Trim();
                        Value = ConvertValue(c[1].Trim(), datatype); 
                        break;
                    default:
                        break;
                }
            }
            else
            {
                string[] status = expr.Replace("  ", " ").Split(' ');

                // Fewer than three space-separated words, as in "Qty=5", leaves the condition
                // empty.
                if (status.Length < 3) return;

                Fieldname = status[0];
                Operator = status[1];
                if (!tbl.Columns.Contains(Fieldname)) return;

                datatype = tbl.Columns[Fieldname].DataType;

                Value = ConvertValue(status[2], datatype);
            }
        }

        public bool IsTrue(DataRowView r)
        {
            try
            {
    
                if(string.IsNullOrEmpty (Fieldname) || string.IsNullOrEmpty(Operator)) return true;
                
                if (r == null ) return false;

                object dv = r[Fieldname];
                if (dv == null || dv == DBNull.Value)
                {
                    // A null cell takes the ISNULL default; without ISNULL it fails whatever the
                    // operator, even "<>".
                    switch (Func)
                    {
                        case "ISNULL":
                            dv = DefValue;
                            break;
                        default:
                            return false;
                    }
                }

                // Only "<>" and "!=" negate; every other operator, including ">" or "<", is tested
                // as equality.
                switch (Operator)
                {
                    case "<>":
                    case "!=":
                        return !dv.Equals(Value);
                    default:
                        return dv.Equals(Value);
                }
            }
            catch (Exception)
            { }
            return false;
            
        }
    }
}
