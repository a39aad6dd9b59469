/*
 * Fills the ton13 column of voucher detail rows from a stored-procedure result, and in one option
 * mode the ton13_dvt_hai column too. Each entry point collects ma_vt, the warehouse, ma_vv_i and
 * lot_nbr from the rows and calls GetTon13 once: a grid sends semicolon-joined lists, a single row
 * sends plain values. Each row is then matched back to a result row by key and the value is
 * copied, with 0 written when nothing matches. For voucher codes PXE and PXV the warehouse comes
 * from a header row instead of the detail row. The Ton option properties, read live from
 * DalnoLio.Sys.Option, decide whether anything runs, whether lot_nbr and dvt take part in the
 * match, and which procedure mode is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Windows;

namespace InvtLib4
{
    public class FuncTon13
    {
        /// <summary>
        /// Named value bag that carries the four query inputs to GetTon13. Values live in the
        /// private list dictionary and are read or written by name through the indexer or the
        /// Get/Set methods. Option is a separate string dictionary. A name that was never set reads
        /// back as the empty string, not as an exception.
        /// </summary>
        public class CodeItem
        {
            public Int32 Version { get; set; }
            /// <summary>
            /// Public, so callers can also use it directly. GetTon13 reads only the value list,
            /// never these options.
            /// </summary>
            public Dictionary<string, string> Option = new Dictionary<string, string>();
            private Dictionary<string, object> list = new Dictionary<string, object>();

            public CodeItem()
            {
                this.Version = 1;
            }

            /// <summary>
            /// Maps the first four arguments, in order, to ma_kho, ma_vt, ma_vv and lot_nbr; any
            /// arguments past the fourth are ignored. Example: new CodeItem("K1", "A;B", "", "")
            /// stores ma_vt as "A;B" and keeps the empty strings as real values.
            /// </summary>
            public CodeItem(params string[] values)
            {
                this.Version = 1;
                // With fewer than four values nothing is stored, so every later GetString returns
                // "" and GetTon13 then returns null for lack of a ma_vt.
                if (values.Length < 4)
                {
                    return;
                }
                this.SetValue("ma_kho", values[0]);
                this.SetValue("ma_vt", values[1]);
                this.SetValue("ma_vv", values[2]);
                this.SetValue("lot_nbr", values[3]);
            }

            /// <summary>
            /// Reads go through GetValue, so an unknown name yields "". Writes add or replace
            /// through SetValue.
            /// </summary>
            public object this[string name]
            {
                get
                {
                    return this.GetValue(name);
                }
                set
                {
                    this.SetValue(name, value);
                }
            }

            /// <summary>
            /// Returns the stored value's ToString(), or "" when the name was never set; a stored 0
            /// therefore reads back as "0".
            /// </summary>
            public string GetString(string name)
            {
                if (this.list.Any((x) => x.Key == name))
                {
                    return this.list[name].ToString();
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Returns the stored object itself. For an unknown name it returns the empty string
            /// rather than null, so a caller cannot tell a missing name from one set to "".
            /// </summary>
            public object GetValue(string name)
            {
                if (this.list.Any((x) => x.Key == name))
                {
                    return this.list[name];
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Adds the name on first use and overwrites it afterwards, so setting the same name
            /// twice keeps only the last value.
            /// </summary>
            public void SetValue(string name, object value)
            {
                if (this.list.Any((x) => x.Key == name))
                {
                    this.list[name] = value;
                }
                else
                {
                    this.list.Add(name, value);
                }
            }

            /// <summary>
            /// Pairs names and values by index. When the two array lengths differ it returns before
            /// writing anything, so there is no partial update.
            /// </summary>
            public void SetValues(string[] names, object[] values)
            {
                if (names.Length != values.Length)
                {
                    return;
                }
                for (int i = 0; i < names.Length; i++)
                {
                    this.SetValue(names[i], values[i]);
                }
            }

            /// <summary>
            /// Option counterpart of GetString: returns "" for an unknown name, otherwise the
            /// stored string.
            /// </summary>
            public string GetOption(string name)
            {
                if (this.Option.Any((x) => x.Key == name))
                {
                    return this.Option[name].ToString();
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Adds or overwrites one option, the same way SetValue does for the value list.
            /// </summary>
            public void SetOption(string name, string value)
            {
                if (this.Option.Any((x) => x.Key == name))
                {
                    this.Option[name] = value;
                }
                else
                {
                    this.Option.Add(name, value);
                }
            }
        }

        /// <summary>
        /// Static helpers that keep no state between calls. Every path reads the four option
        /// properties below at the moment it runs.
        /// </summary>
        public class Ton
        {
            /// <summary>
            /// Each option property returns the current DalnoLio.Sys.Option value on every read,
            /// and assigning to it has no effect because the setter body is empty. The code
            /// compares these values only with the strings "0", "1" and "3".
            /// </summary>
            public static string M_TON_KHO13_2DVT
            {
                get { return DalnoLio.Sys.Option.M_TON_KHO13_2DVT; }
                set { }
            }
            public static string M_QL_LOT_CK
            {
                get { return DalnoLio.Sys.Option.M_QL_LOT_CK; }
                set { }
            }
            public static string M_2DVT_CK
            {
                get { return DalnoLio.Sys.Option.M_2DVT_CK; }
                set { }
            }
            public static string M_TON_KHO13
            {
                get { return DalnoLio.Sys.Option.M_TON_KHO13; }
                set { }
            }

            /// <summary>
            /// Called at the start of both synchronous UpdateTon13 overloads. Its body is empty;
            /// the properties above already read the options live.
            /// </summary>
            public static void LoadOption()
            {
            }

            /// <summary>
            /// Grid overload without a header row: it passes null as the header. The DataView
            /// overload reads ma_kho from that header for PXE and PXV, so those two codes need the
            /// three-argument form.
            /// </summary>
            public static void UpdateTon13(string ma_ct, DataView data)
            {
                UpdateTon13(ma_ct, data, null);
            }

            /// <summary>
            /// Table-based worker behind the threaded UpdateTon13. Detail rows are in datact and
            /// their header rows in dataph, joined by stt_rec. It queries once for all rows, hands
            /// the result to one of four matchers chosen by the lot and two-unit options, and
            /// finally commits datact.
            /// </summary>
            private static void OnUpdateTon13(string ma_ct, DataTable datact, DataTable dataph)
            {
               

                // With no rows, or with the option set to "0", every ton13 value is left as it
                // was; unlike the DataView path, nothing is cleared to DBNull here.
                if (datact.Rows.Count == 0)
                {
                    return;
                }
                if (M_TON_KHO13 == "0")
                {
                    return;
                }

                DataView viewph = new DataView(dataph);
                // FindRows searches on the Sort key, so the header view must be sorted by stt_rec
                // before any lookup.
                viewph.Sort = "stt_rec";

                // Four parallel lists holding one entry per live detail row at the same index, so
                // the semicolon-joined strings built below line up position by position.
                List<string> mavts = new List<string>();
                List<string> makhos = new List<string>();
                List<string> mavvs = new List<string>();
                List<string> lotnbrs = new List<string>();

                string mavt = "";
                string makho = "";
                string mavv = "";
                string lotnbr = "";

                DataRowView[] row = null;
                foreach (DataRow r in datact.Rows)
                {
                    // Deleted rows cannot be read through their current version, so they are
                    // skipped here and in each matcher below.
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    {
                        continue;
                    }
                    mavt = r["ma_vt"].ToString().Trim();
                    // PXE and PXV take the warehouse from the first header row with the same
                    // stt_rec, or use empty when none is found. Every other voucher code takes it
                    // from the row's own ma_kho_i.
                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            row = viewph.FindRows(r["stt_rec"].ToString());
                            if (row.Length == 0)
                            {
                                makho = "";
                            }
                            else
                            {
                                makho = row[0]["ma_kho"].ToString().Trim();
                            }
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    mavv = r["ma_vv_i"].ToString().Trim();
                    // With lot tracking off, the lot is sent as empty for every row.
                    if (M_QL_LOT_CK == "1")
                    {
                        lotnbr = r["lot_nbr"].ToString().Trim();
                    }
                    else
                    {
                        lotnbr = "";
                    }
                    // Empty values are still added so each row keeps its slot. Example: rows (A,
                    // K1, P1) and (B, K2, empty) give ma_vt "A;B", ma_kho "K1;K2" and ma_vv "P1;".
                    mavts.Add(mavt);
                    makhos.Add(makho);
                    mavvs.Add(mavv);
                    lotnbrs.Add(lotnbr);
                }

                // neu ma_vt tren luoi trong hoan toan (phai co ma_vt moi duoc tinh)
                if (mavts.All(x => x == ""))
                {
                    return;
                }

                mavt = string.Join(";", mavts.ToArray());
                makho = string.Join(";", makhos.ToArray());
                mavv = string.Join(";", mavvs.ToArray());
                if (M_QL_LOT_CK == "1")
                {
                    lotnbr = string.Join(";", lotnbrs.ToArray());
                }
                else
                {
                    lotnbr = "";
                }

                // A single stored-procedure call covers all rows. GetTon13 itself returns null
                // only when the joined ma_vt is empty.
                FuncTon13.CodeItem param = new FuncTon13.CodeItem(makho, mavt, mavv, lotnbr);
                DataTable data13 = GetTon13(param);

                if (data13 == null)
                {
                    return;
                }

                
                // vv becomes true if any returned row has ton_kho_vv "1". The matchers then choose
                // among rows with the same key by ma_vv instead of taking the first one.
                bool vv = data13.Rows.Cast<DataRow>().Any((x) => x["ton_kho_vv"].ToString() == "1");

                // Lot tracking decides whether lot_nbr is part of the key. Two-unit mode "3"
                // (M_2DVT_CK "1" and M_TON_KHO13_2DVT "3") drops dvt from the key and also copies
                // ton13_dvt_hai.
                if (M_QL_LOT_CK == "1")
                {
                    if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                    {
                        OnUpdateTon13Lot_2dvt(ma_ct, datact, viewph, data13, vv);
                    }
                    else
                    {
                        OnUpdateTon13Lot(ma_ct, datact, viewph, data13, vv);
                    }
                }
                else
                {
                    if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                    {
                        OnUpdateTon13Kho_2dvt(ma_ct, datact, viewph, data13, vv);
                    }
                    else
                    {
                        OnUpdateTon13Kho(ma_ct, datact, viewph, data13, vv);
                    }
                }
                // Commits the table so the ton13 writes do not leave rows marked Modified. It also
                // commits every other pending change in datact, including removing rows marked
                // Deleted.
                datact.AcceptChanges();
            }

            /// <summary>
            /// Matcher used without lot tracking and outside two-unit mode "3": the key is the
            /// warehouse, ma_vt and dvt taken from the detail row.
            /// </summary>
            private static void OnUpdateTon13Kho(string ma_ct, DataTable datact, DataView viewph, DataTable data13, bool vv)
            {
                DataView view13 = new DataView(data13);
                // The column order here must match the order of the key array passed to FindRows
                // below.
                view13.Sort = "ma_kho, ma_vt, dvt";

                DataRowView[] row = null;
                foreach (DataRow r in datact.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    {
                        continue;
                    }
                    string makho = "";
                    string mavt = r["ma_vt"].ToString().Trim();
                    string dvt = r["dvt"].ToString().Trim();
                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            row = viewph.FindRows(r["stt_rec"].ToString());
                            if (row.Length == 0)
                            {
                                makho = "";
                            }
                            else
                            {
                                makho = row[0]["ma_kho"].ToString().Trim();
                            }
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    // Returns every result row with exactly this key. Several rows can share a key
                    // when they differ in ma_vv.
                    row = view13.FindRows(new object[] { makho, mavt, dvt });
                    if (row.Length != 0)
                    {
                        // Takes the first row that either has ton_kho_vv "0" or carries the detail
                        // row's ma_vv_i. Example: given rows {ton_kho_vv 1, ma_vv P1, ton13 5} and
                        // {1, P2, 7}, a detail row with ma_vv_i P2 gets 7. One with P3 finds no
                        // row and keeps its previous ton13, which is not reset to 0.
                        if (vv)
                        {
                            var ma_vvTmp = r["ma_vv_i"].ToString().Trim();
                            var row2 = row.FirstOrDefault((x) => x["ton_kho_vv"].ToString() == "0" || x["ma_vv"].ToString() == ma_vvTmp);
                            if (row2 != null)
                            {
                                r["ton13"] = row2["ton13"];
                            }
                        }
                        else
                        {
                            // When no result row has ton_kho_vv "1", the first key match is used
                            // regardless of ma_vv.
                            r["ton13"] = row[0]["ton13"];
                        }
                    }
                    else
                    {
                        // No result row for this key means ton13 is written as 0, not left
                        // unchanged.
                        r["ton13"] = 0;
                    }

                }
            }

            /// <summary>
            /// Same as OnUpdateTon13Kho but for two-unit mode "3": dvt is not part of the key, and
            /// ton13_dvt_hai is copied or zeroed together with ton13.
            /// </summary>
            private static void OnUpdateTon13Kho_2dvt(string ma_ct, DataTable datact, DataView viewph, DataTable data13, bool vv)
            {
                DataView view13 = new DataView(data13);
                view13.Sort = "ma_kho, ma_vt";

                DataRowView[] row = null;
                foreach (DataRow r in datact.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    {
                        continue;
                    }
                    string makho = "";
                    string mavt = r["ma_vt"].ToString().Trim();
                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            row = viewph.FindRows(r["stt_rec"].ToString());
                            if (row.Length == 0)
                            {
                                makho = "";
                            }
                            else
                            {
                                makho = row[0]["ma_kho"].ToString().Trim();
                            }
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    // Only the warehouse and ma_vt are matched, so detail rows with different dvt
                    // for the same item receive the same pair of values.
                    row = view13.FindRows(new object[] { makho, mavt });
                    if (row.Length != 0)
                    {
                        if (vv)
                        {
                            var ma_vvTmp = r["ma_vv_i"].ToString().Trim();
                            var row2 = row.FirstOrDefault((x) => x["ton_kho_vv"].ToString() == "0" || x["ma_vv"].ToString() == ma_vvTmp);
                            if (row2 != null)
                            {
                                r["ton13"] = row2["ton13"];
                                r["ton13_dvt_hai"] = row2["ton13_dvt_hai"];
                            }
                        }
                        else
                        {
                            r["ton13"] = row[0]["ton13"];
                            r["ton13_dvt_hai"] = row[0]["ton13_dvt_hai"];
                        }
                    }
                    else
                    {
                        // On a miss both columns are set to 0 together.
                        r["ton13"] = 0;
                        r["ton13_dvt_hai"] = 0;
                    }

                }
            }

            /// <summary>
            /// Matcher for lot tracking outside mode "3": the key adds lot_nbr, so the trimmed
            /// detail lot must equal the result row's lot_nbr exactly.
            /// </summary>
            private static void OnUpdateTon13Lot(string ma_ct, DataTable datact, DataView viewph, DataTable data13, bool vv)
            {
                DataView view13 = new DataView(data13);
                // The key order ma_kho, ma_vt, lot_nbr, dvt must match the array built below.
                view13.Sort = "ma_kho, ma_vt, lot_nbr, dvt";

                DataRowView[] row = null;
                foreach (DataRow r in datact.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    string makho = "";
                    string mavt = r["ma_vt"].ToString().Trim();
                    string lotnbr = r["lot_nbr"].ToString().Trim();
                    string dvt = r["dvt"].ToString().Trim();

                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            row = viewph.FindRows(r["stt_rec"].ToString());
                            if (row.Length == 0)
                            {
                                makho = "";
                            }
                            else
                            {
                                makho = row[0]["ma_kho"].ToString().Trim();
                            }
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    row = view13.FindRows(new object[] { makho, mavt, lotnbr, dvt });
                    if (row.Length != 0)
                    {
                        if (vv)
                        {
                            var ma_vvTmp = r["ma_vv_i"].ToString().Trim();
                            var row2 = row.FirstOrDefault((x) => x["ton_kho_vv"].ToString() == "0" || x["ma_vv"].ToString() == ma_vvTmp);
                            if (row2 != null)
                            {
                                r["ton13"] = row2["ton13"];
                            }
                        }
                        else
                        {
                            r["ton13"] = row[0]["ton13"];
                        }
                    }
                    else
                    {
                        r["ton13"] = 0;
                    }
                }
            }

            /// <summary>
            /// Lot tracking with two-unit mode "3": the key is the warehouse, ma_vt and lot_nbr,
            /// and both ton13 and ton13_dvt_hai are copied.
            /// </summary>
            private static void OnUpdateTon13Lot_2dvt(string ma_ct, DataTable datact, DataView viewph, DataTable data13, bool vv)
            {
                DataView view13 = new DataView(data13);
                view13.Sort = "ma_kho, ma_vt, lot_nbr";

                DataRowView[] row = null;
                foreach (DataRow r in datact.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    string makho = "";
                    string mavt = r["ma_vt"].ToString().Trim();
                    string lotnbr = r["lot_nbr"].ToString().Trim();

                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            row = viewph.FindRows(r["stt_rec"].ToString());
                            if (row.Length == 0)
                            {
                                makho = "";
                            }
                            else
                            {
                                makho = row[0]["ma_kho"].ToString().Trim();
                            }
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    row = view13.FindRows(new object[] { makho, mavt, lotnbr });
                    if (row.Length != 0)
                    {
                        if (vv)
                        {
                            var ma_vvTmp = r["ma_vv_i"].ToString().Trim();
                            var row2 = row.FirstOrDefault((x) => x["ton_kho_vv"].ToString() == "0" || x["ma_vv"].ToString() == ma_vvTmp);
                            if (row2 != null)
                            {
                                r["ton13"] = row2["ton13"];
                                r["ton13_dvt_hai"] = row2["ton13_dvt_hai"];
                            }
                        }
                        else
                        {
                            r["ton13"] = row[0]["ton13"];
                            r["ton13_dvt_hai"] = row[0]["ton13_dvt_hai"];
                        }
                    }
                    else
                    {
                        r["ton13"] = 0;
                        r["ton13_dvt_hai"] = 0;
                    }
                }
            }

            /// <summary>
            /// Asynchronous entry point that returns as soon as a new thread starts, so a caller
            /// reading ton13 right afterwards still sees the old values. Any exception, on the
            /// thread or in the queued work, is caught and dropped, which can leave rows partly
            /// updated or not updated at all.
            /// </summary>
            public static void UpdateTon13(string ma_ct, DataTable datact, DataTable dataph)
            {
                Thread thread = new Thread(a =>
                {
                    try
                    {
                        // Without a WPF Application, the worker runs directly on the new thread.
                        if (Application.Current == null)
                        {
                            OnUpdateTon13(ma_ct, datact, dataph);
                        }
                        else
                        {
                            // With a WPF Application the work is queued to the UI dispatcher at
                            // ApplicationIdle priority, so it runs on the UI thread after pending
                            // input and rendering, and the GetTon13 database query runs there too.
                            // The new thread only queues the work and ends.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                
                                try
                                {
                                    OnUpdateTon13(ma_ct, datact, dataph);
                                }
                                catch (Exception)
                                {
                                }
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
                thread.Start();
            }

            /// <summary>
            /// Synchronous grid update over a DataView. For PXE and PXV every row uses the
            /// warehouse from the single header row ph. Unlike the table path, it matches with
            /// DataTable.Select filters, and the ton_kho_vv/ma_vv test always applies whether or
            /// not the result has any ton_kho_vv "1" rows.
            /// </summary>
            public static void UpdateTon13(string ma_ct, DataView data, DataRowView ph)
            {
                try
                {
                    LoadOption();

                    if (data.Count == 0)
                    {
                        return;
                    }
                    // With the option off, every row in the view has ton13 cleared to DBNull
                    // instead of being computed.
                    if (M_TON_KHO13 == "0")
                    {
                        foreach (DataRowView r in data)
                        {
                            r["ton13"] = DBNull.Value;
                        }
                        return;
                    }
                    List<string> mavts = new List<string>();
                    List<string> makhos = new List<string>();
                    List<string> mavvs = new List<string>();
                    List<string> lotnbrs = new List<string>();

                    string mavt = "";
                    string makho = "";
                    string mavv = "";
                    string lotnbr = "";
                    foreach (DataRowView r in data)
                    {
                        if (r.Row.RowState == DataRowState.Deleted || r.Row.RowState == DataRowState.Detached)
                        {
                            continue;
                        }
                        mavt = r["ma_vt"].ToString().Trim();
                        switch (ma_ct)
                        {
                            case "PXE":
                            case "PXV":
                                makho = ph["ma_kho"].ToString().Trim();
                                break;
                            default:
                                makho = r["ma_kho_i"].ToString().Trim();
                                break;
                        }
                        mavv = r["ma_vv_i"].ToString().Trim();
                        lotnbr = r["lot_nbr"].ToString().Trim();
                        mavts.Add(mavt);
                        makhos.Add(makho);
                        mavvs.Add(mavv);
                        lotnbrs.Add(lotnbr);
                    }

                    // neu ma_vt tren luoi trong hoan toan (phai co ma_vt moi duoc tinh)
                    if (mavts.All(x => x == ""))
                    {
                        return;
                    }

                    mavt = string.Join(";", mavts.ToArray());
                    makho = string.Join(";", makhos.ToArray());
                    mavv = string.Join(";", mavvs.ToArray());
                    // Lot numbers were collected unconditionally above; with lot tracking off, one
                    // empty string is sent instead.
                    if (M_QL_LOT_CK == "1")
                    {
                        lotnbr = string.Join(";", lotnbrs.ToArray());
                    }
                    else
                    {
                        lotnbr = "";
                    }

                    // The same single query as in OnUpdateTon13, using the semicolon-joined lists.
                    FuncTon13.CodeItem param = new FuncTon13.CodeItem(makho, mavt, mavv, lotnbr);
                    DataTable data13 = GetTon13(param);

                    if (data13 == null)
                    {
                        return;
                    }

                    // Second pass: matches each row of the view against the query result and
                    // writes ton13.
                    foreach (DataRowView r in data)
                    {
                        string makho2 = "";
                        string mavt2 = r["ma_vt"].ToString().Trim();
                        string mavv2 = r["ma_vv_i"].ToString().Trim();
                        string lotnbr2 = r["lot_nbr"].ToString().Trim();
                        string dvt2 = r["dvt"].ToString().Trim();
                        switch (ma_ct)
                        {
                            case "PXE":
                            case "PXV":
                                makho2 = ph["ma_kho"].ToString().Trim();
                                break;
                            default:
                                makho2 = r["ma_kho_i"].ToString().Trim();
                                break;
                        }

                        // Each value has its single quotes doubled so it stays a literal inside
                        // the filter. Example: warehouse K'1, item A and ma_vv P2 give ma_kho =
                        // 'K''1' AND ma_vt = 'A' AND (ton_kho_vv = 0 OR ma_vv = 'P2').
                        string filterExpression = "ma_kho = '" + makho2.Replace("'", "''") + "' AND ma_vt = '" + mavt2.Replace("'", "''") + "' AND (ton_kho_vv = 0 OR ma_vv = '" + mavv2.Replace("'", "''") + "')";
                        // lot_nbr joins the filter only under lot tracking.
                        if (M_QL_LOT_CK == "1")
                        {
                            filterExpression += " AND lot_nbr = '" + lotnbr2.Replace("'", "''") + "'";
                        }
                        // dvt is matched only when two units are on and the mode is not "3". With
                        // M_2DVT_CK other than "1" the unit plays no part here, whereas the table
                        // matchers key on dvt outside mode "3".
                        if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT != "3")
                        {
                            filterExpression += " AND dvt = '" + dvt2.Replace("'", "''") + "'";
                        }

                        // The first row Select returns is the one used.
                        DataRow[] rows13 = data13.Select(filterExpression);
                        if (rows13.Length != 0)
                        {
                            r["ton13"] = rows13[0]["ton13"];
                            // ton13_dvt_hai is written only in mode "3"; in other modes that
                            // column is never accessed, so it need not exist.
                            if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                            {
                                r["ton13_dvt_hai"] = rows13[0]["ton13_dvt_hai"];
                            }
                        }
                        else
                        {
                            // No match writes 0 rather than keeping the earlier value.
                            r["ton13"] = 0;
                            if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                            {
                                r["ton13_dvt_hai"] = 0;
                            }
                        }
                    }
                    // Commits the whole underlying table, including rows outside the view's
                    // filter, not just the rows visited.
                    data.Table.AcceptChanges();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// No header row is passed, so for PXE and PXV the single-row overload returns without
            /// computing anything.
            /// </summary>
            public static void UpdateTon13(string ma_ct, Infragistics.Windows.DataPresenter.DataRecord rec)
            {
                UpdateTon13(ma_ct, rec, null);
            }

            /// <summary>
            /// A DataItem that is not a DataRowView arrives as null, and the single-row overload's
            /// catch then ends the call with no change.
            /// </summary>
            public static void UpdateTon13(string ma_ct, Infragistics.Windows.DataPresenter.DataRecord rec, DataRowView ph)
            {
                UpdateTon13(ma_ct, rec.DataItem as DataRowView, ph);
            }

            /// <summary>
            /// Passes no header row, so for PXE and PXV nothing is computed.
            /// </summary>
            public static void UpdateTon13(string ma_ct, DataRowView r)
            {
                UpdateTon13(ma_ct, r, null);
            }

            /// <summary>
            /// Single-row update: queries with only this row's values and writes ton13, plus
            /// ton13_dvt_hai in mode "3", between BeginEdit and EndEdit. It does not call
            /// AcceptChanges, so the row stays marked as changed.
            /// </summary>
            public static void UpdateTon13(string ma_ct, DataRowView r, DataRowView ph)
            {
                try
                {
                    // A deleted row cannot be read, so the call ends before any field access.
                    if (r.Row.RowState == DataRowState.Deleted)
                    {
                        return;
                    }
                    LoadOption();
                    // With the option off, only this row's ton13 is cleared to DBNull.
                    if (M_TON_KHO13 == "0")
                    {
                        r["ton13"] = DBNull.Value;
                        return;
                    }
                    // PXE and PXV need the header's warehouse; without ph the row is left
                    // unchanged.
                    if ((ma_ct == "PXE" || ma_ct == "PXV") && ph == null)
                    {
                        return;
                    }
                    string mavt = r["ma_vt"].ToString().Trim();
                    string makho = "";
                    string mavv = r["ma_vv_i"].ToString().Trim();
                    string lotnbr = r["lot_nbr"].ToString().Trim();
                    // With no item code there is no query and the row keeps its current ton13.
                    // This check comes before BeginEdit, so no edit is opened.
                    if (mavt == "")
                    {
                        return;
                    }
                    // Opens an edit so that EndEdit commits the writes below together.
                    r.BeginEdit();
                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            makho = ph["ma_kho"].ToString().Trim();
                            break;
                        default:
                            makho = r["ma_kho_i"].ToString().Trim();
                            break;
                    }
                    // -------->ham tinh ton13
                    if (M_QL_LOT_CK != "1")
                    {
                        // Without lot tracking the query gets an empty lot. lotnbr2 below still
                        // holds the row's lot, but the filter uses it only under lot tracking.
                        lotnbr = "";

                    }
                    // Values here are single values, not semicolon lists, so the query covers only
                    // this row's item.
                    FuncTon13.CodeItem param = new FuncTon13.CodeItem(makho, mavt, mavv, lotnbr);
                    DataTable data13 = GetTon13(param);
                    string makho2 = "";
                    string mavt2 = r["ma_vt"].ToString().Trim();
                    string mavv2 = r["ma_vv_i"].ToString().Trim();
                    string lotnbr2 = r["lot_nbr"].ToString().Trim();
                    string dvt2 = r["dvt"].ToString().Trim();
                    switch (ma_ct)
                    {
                        case "PXE":
                        case "PXV":
                            makho2 = ph["ma_kho"].ToString().Trim();
                            break;
                        default:
                            makho2 = r["ma_kho_i"].ToString().Trim();
                            break;
                    }

                    // Same filter as the grid overload: rows with ton_kho_vv = 0 match any ma_vv,
                    // other rows only this row's ma_vv_i.
                    string filterExpression = "ma_kho = '" + makho2.Replace("'", "''") + "' AND ma_vt = '" + mavt2.Replace("'", "''") + "' AND (ton_kho_vv = 0 OR ma_vv = '" + mavv2.Replace("'", "''") + "')";
                    if (M_QL_LOT_CK == "1")
                    {
                        filterExpression += " AND lot_nbr = '" + lotnbr2.Replace("'", "''") + "'";
                    }
                    if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT != "3")
                    {
                        filterExpression += " AND dvt = '" + dvt2.Replace("'", "''") + "'";
                    }

                    DataRow[] rows13 = data13.Select(filterExpression);

                    if (rows13.Length != 0)
                    {
                        r["ton13"] = rows13[0]["ton13"];
                        if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                        {
                            r["ton13_dvt_hai"] = rows13[0]["ton13_dvt_hai"];
                        }
                    }
                    else
                    {
                        r["ton13"] = 0;
                        if (M_2DVT_CK == "1" && M_TON_KHO13_2DVT == "3")
                        {
                            r["ton13_dvt_hai"] = 0;
                        }
                    }
                    // Ends the edit begun above, committing the writes to the row.
                    r.EndEdit();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Runs the GetListTon13 procedure with the four CodeItem values and returns its first
            /// result set. Callers pass either single values or semicolon-joined lists with one
            /// entry per detail row. They read ma_kho, ma_vt, ma_vv, lot_nbr, dvt, ton_kho_vv,
            /// ton13 and ton13_dvt_hai from the returned table.
            /// </summary>
            public static DataTable GetTon13(FuncTon13.CodeItem item)
            {
                string ma_kho = item.GetString("ma_kho");
                string ma_vt = item.GetString("ma_vt");
                string ma_vv = item.GetString("ma_vv");
                string lot_nbr = item.GetString("lot_nbr");
                // Returns null without touching the database when ma_vt is empty; this also
                // happens for a CodeItem built with fewer than four values.
                if (ma_vt == "")
                {
                    return null;
                }

                // The first procedure argument is 3 unless two units are on (M_2DVT_CK "1"). In
                // that case mode "1" selects 2, mode "3" selects 4, and any other mode keeps 3.
                string sql = "exec [GetListTon13] 3, @Ma_kho, @Ma_vt, @Ma_vv, @Lot_nbr;\n";
                if (DalnoLio.Sys.Option.M_2DVT_CK == "1")
                {
                    switch (DalnoLio.Sys.Option.M_TON_KHO13_2DVT)
                    {
                        case "1":
                            sql = "exec [GetListTon13] 2, @Ma_kho, @Ma_vt, @Ma_vv, @Lot_nbr;\n";
                            break;
                        case "3":
                            sql = "exec [GetListTon13] 4, @Ma_kho, @Ma_vt, @Ma_vv, @Lot_nbr;\n";
                            break;
                    }
                }
                SqlCommand cmd = new SqlCommand(sql);
                // VarChar with size -1 sends varchar(max), so long semicolon-joined lists are not
                // cut to a fixed length.
                cmd.Parameters.Add("@Ma_kho", SqlDbType.VarChar, -1).Value = ma_kho;
                cmd.Parameters.Add("@Ma_vt", SqlDbType.VarChar, -1).Value = ma_vt;
                cmd.Parameters.Add("@Ma_vv", SqlDbType.VarChar, -1).Value = ma_vv;
                cmd.Parameters.Add("@Lot_nbr", SqlDbType.VarChar, -1).Value = lot_nbr;
                // Only Tables[0] is returned; any further result sets from the procedure are
                // ignored.
                DataSet ds = DalnoLio.Sql.ExcuteReader(cmd);
                return ds.Tables[0];
            }
        }
    }
}
