/*
 * Lets the user pick XML files and loads one into a DataSet after pruning it: a cleaned copy is
 * written to the temp folder, read, then deleted. Pruning keeps only elements listed in nodes or
 * KeepNames plus the ancestors leading to them, then strips TTKhac children, first copying two of
 * their values into HHDVu as TienTruocCK and TThue when those are missing. Separate helpers
 * renumber the detail rows of one voucher and, in Pb, spread a header's total tax over its detail
 * lines in proportion to their amounts. Several steps branch on the shared Imex.Ma_ct code.
 */
using Microsoft.Win32;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using LorlaNor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace TordaZo
{
    public class Ult
    {
        /// <summary>
        /// Shared message box, used here to report XML that cannot be cleaned or read.
        /// </summary>
        internal static MsgBoxEx Msg = new MsgBoxEx("TordaZo");
        /// <summary>
        /// Returns the chosen paths, or an empty array when the dialog is cancelled.
        /// </summary>
        internal static string[] GetFiles()
        {
            var d = new OpenFileDialog();
            d.Filter = "Xml files (*.xml)|*.xml";
            d.DefaultExt = "*.xml";
            d.RestoreDirectory = true;
            d.Multiselect = true;
            // For these two codes only a single file can be picked.
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5")
                d.Multiselect = false;
            if (d.ShowDialog() != true) return new string[0];

            return d.FileNames;
        }

        /// <summary>
        /// Returns null for an empty or missing path and, after showing an error message, for any
        /// failure while cleaning or reading; otherwise returns a DataSet named "Inv" built from
        /// the cleaned temp copy.
        /// </summary>
        public static DataSet ReadXml(string filename)
        {
            DataSet ds;
            try
            {
                if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename))
                    return null;

                // From here the path points at the temp copy, so the source file is only read,
                // never changed.
                filename = DeleteNodesAndGetNewPath(filename);

                ds = new DataSet();
                ds.ReadXml(filename);
                ds.DataSetName = "Inv";
                // The temp copy is needed only for the read, so it is deleted and a failed delete
                // is ignored instead of failing the load.
                try
                {
                    System.IO.File.Delete(filename);
                }
                catch (Exception)
                {
                }

            }
            catch (Exception)
            {
                Msg.Show(20, "Tệp XML không hợp lệ!");
                return null;
            }

            return ds;
        }

        internal static string DeleteNodesAndGetNewPath(string filename)
        {
            var xdoc = new XmlDocument();
            // With no resolver, external resources such as a DTD are not fetched while loading.
            xdoc.XmlResolver = null;
            xdoc.Load(filename);

            // Removal happens in a separate pass because removing nodes while enumerating
            // ChildNodes would disturb the loop.
            List<XmlNode> lnodesremove = new List<XmlNode>();
            bool keep = false;
            foreach (XmlNode node in xdoc.ChildNodes)
            {

                keep = CheckAndDeleteNode(node);
                if (!keep) lnodesremove.Add(node);
            }

            for (int i = 0; i < lnodesremove.Count; i++)
                xdoc.RemoveChild(lnodesremove[i]);

            // The second pass sees only what the first pass kept, so TTKhac blocks it handles are
            // those inside subtrees kept whole, such as HHDVu.
            foreach (XmlNode node in xdoc.ChildNodes)
                DelUnusedNode(node);

            // The cleaned copy goes to the temp folder under the same file name, replacing any
            // earlier file there with that name. If that path is the source file itself, a new
            // unique name is used so the source is left untouched.
            string newfile = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(filename);
            if (string.Equals(System.IO.Path.GetFullPath(newfile), System.IO.Path.GetFullPath(filename), StringComparison.OrdinalIgnoreCase))
                newfile = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString("N") + ".xml";
            xdoc.Save(newfile);
            return newfile;
        }

        /// <summary>
        /// Decides whether a node stays, pruning its subtree in place, and returns true to keep it.
        /// KeepNames match case-insensitively at any depth and keep the whole subtree; any other
        /// non-element (text, comments, the XML declaration) is dropped; names in nodes match
        /// case-sensitively and also keep the whole subtree. Any other element stays only if some
        /// descendant is kept, and loses every child that is not. Example: in
        /// &lt;A&gt;&lt;TTChung/&gt;&lt;B&gt;x&lt;/B&gt;&lt;/A&gt;, B is dropped because its text
        /// is not kept, while A stays because of TTChung.
        /// </summary>
        internal static bool CheckAndDeleteNode(XmlNode node)
        {
            if (KeepNames.Any(x => x.Equals(node.Name, StringComparison.OrdinalIgnoreCase))) return true;

            if (node.NodeType != XmlNodeType.Element) return false;

            if (nodes.Any(x => x == node.Name)) return true;

            List<XmlNode> lnodesremove = new List<XmlNode>();

            bool keep = false;
            bool keepchild = false;
            foreach (XmlNode child in node.ChildNodes)
            {
                keepchild = CheckAndDeleteNode(child);
                if (!keepchild) lnodesremove.Add(child);

                // The loop does not stop at the first kept child, so every child is still checked
                // and pruned.
                if (!keep && keepchild) keep = true;
            }

            for (int i = 0; i < lnodesremove.Count; i++)
                node.RemoveChild(lnodesremove[i]);

            return keep;
        }

        /// <summary>
        /// Recursively removes children named in UnusedNames (case-insensitive); at HHDVu the two
        /// fixups run first because they read the TTKhac child that this same call then removes.
        /// </summary>
        internal static void DelUnusedNode(XmlNode node)
        {
            if (node.NodeType != XmlNodeType.Element) return;
            List<XmlNode> lnodesremove = new List<XmlNode>();

            if (node.Name == "HHDVu")
            {
                //Check and fix TienTruocCK
                CheckTienNode(node);

                //Check and fix Thue
                CheckThueNode(node);
            }

            foreach (XmlNode childnode in node.ChildNodes)
            {
                if (UnusedNames.Any(x => x.Equals(childnode.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    lnodesremove.Add(childnode);
                }
                else
                    DelUnusedNode(childnode);
            }

            for (int i = 0; i < lnodesremove.Count; i++)
                node.RemoveChild(lnodesremove[i]);
        }

        /// <summary>
        /// Elements kept whole by the first pruning pass, matched case-sensitively.
        /// </summary>
        static string[] nodes = new string[] { "HHDVu", "TTChung", "NBan", "TToan" };
        /// <summary>
        /// Semicolon-separated lists holding one name each; UnusedNames are removed in the second
        /// pass, KeepNames are kept at any depth in the first.
        /// </summary>
        static string[] UnusedNames = "TTKhac".Split(';');
        static string[] KeepNames = "MCCQT".Split(';');

        /// <summary>
        /// If HHDVu has no TThue child, searches its TTKhac for the first entry whose TTruong text
        /// is "VATAmount" or "Tiền thuế" (case-insensitive) and appends a TThue element holding
        /// that entry's DLieu text; entries without DLieu are skipped and exceptions are swallowed.
        /// </summary>
        private static void CheckThueNode(XmlNode node)
        {
            try
            {
                if (node.ChildNodes.Cast<XmlNode>().Any(x => x.Name.Equals("TThue", StringComparison.OrdinalIgnoreCase)))
                    return;

                XmlNode ttin = node.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.Name.Equals("TTKhac", StringComparison.OrdinalIgnoreCase));
                if (ttin == null) return;

                foreach (XmlNode item in ttin.ChildNodes)
                {
                    if (item.ChildNodes.Cast<XmlNode>().Any(x =>
                    {
                        if (x.Name.Equals("TTruong", StringComparison.OrdinalIgnoreCase))
                        {
                            string vl = x.InnerText;
                            if (vl.Equals("VATAmount", StringComparison.OrdinalIgnoreCase)) return true;
                            if (vl.Equals("Tiền thuế", StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        }
                        return false;
                    }))
                    {
                        XmlNode tn = item.ChildNodes.Cast<XmlNode>().FirstOrDefault(x =>
                        {
                            if (x.Name.Equals("DLieu", StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        });
                        if (tn == null) continue;

                        XmlElement newel = node.OwnerDocument.CreateElement("TThue");
                        newel.InnerText = tn.InnerText;
                        node.AppendChild(newel);
                        // Only the first matching entry is copied, so a repeated entry cannot add
                        // a second TThue.
                        return;
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same search as CheckThueNode, matching TTruong text "Amount" and copying the DLieu text
        /// into a new TienTruocCK element when none exists.
        /// </summary>
        private static void CheckTienNode(XmlNode node)
        {
            try
            {
                if (node.ChildNodes.Cast<XmlNode>().Any(x => x.Name.Equals("TienTruocCK", StringComparison.OrdinalIgnoreCase)))
                    return;

                XmlNode ttin = node.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.Name.Equals("TTKhac", StringComparison.OrdinalIgnoreCase));
                if (ttin == null) return;

                foreach (XmlNode item in ttin.ChildNodes)
                {
                    if (item.ChildNodes.Cast<XmlNode>().Any(x =>
                    {
                        if (x.Name.Equals("TTruong", StringComparison.OrdinalIgnoreCase))
                        {
                            string vl = x.InnerText;
                            if (vl.Equals("Amount", StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        }
                        return false;
                    }))
                    {
                        XmlNode tn = item.ChildNodes.Cast<XmlNode>().FirstOrDefault(x =>
                        {
                            if (x.Name.Equals("DLieu", StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        });
                        if (tn == null) continue;

                        XmlElement newel = node.OwnerDocument.CreateElement("TienTruocCK");
                        newel.InnerText = tn.InnerText;
                        node.AppendChild(newel);
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Numbers stt_rec0 as 1, 2, 3 and so on, in view order, for every row that is neither
        /// detached nor deleted and whose trimmed stt_rec equals sttRec, formatted with
        /// Var.M_FORMAT_STT_REC0; numbering restarts at 1 in each table and other rows are
        /// untouched.
        /// </summary>
        internal static void ReorderSttrec0(string sttRec, params DataTable[] dtSrc)
        {
            sttRec = sttRec.Trim();
            foreach (DataTable dr in dtSrc)
            {
                var items = (from x in new DataView(dr).Cast<DataRowView>()
                             where x.Row.RowState != DataRowState.Detached &&
                             x.Row.RowState != DataRowState.Deleted &&
                             x["stt_rec"].ToString().Trim() == sttRec ? true : false
                             select x).ToArray();

                if (items.Length == 0) continue;

                for (int i = 0; i < items.Length; i++)
                {
                    items[i]["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i + 1);
                }
            }
        }
        internal class Pb
        {
            /// <summary>
            /// Maps Imex.Ma_ct to the header total column, detail amount column and detail tax-rate
            /// column; unlisted codes leave the data unchanged.
            /// </summary>
            internal static void Thue(DataSet ds)
            {
                switch (Imex.Ma_ct)
                {
                    case "PN1":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PNA":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "PNB":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "PNC":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "PNF":
                        Thue(ds, "t_tien2", "tien2", "thue_suati");
                        break;
                    case "PNG":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "PN3":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "HD5":
                        Thue(ds, "t_tien2", "tien2", "thue_suati");
                        break;

                    case "BN1":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PC1":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PK1":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PN2":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PN9":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                }
            }
            /// <summary>
            /// Tables[0] holds headers and Tables[1] detail lines, linked by hash_inv; nothing
            /// happens unless both exist and there is at least one detail row.
            /// </summary>
            internal static void Thue(DataSet ds, string colt_tien, string coltien, string colts)
            {
                if (ds == null || ds.Tables.Count < 2 || ds.Tables[1].Rows.Count == 0) return;

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // The currency code later chooses the rounding precision for this header's
                    // lines.
                    string ma_nt = dr["ma_nt"].ToString().Trim();

                    //Kiểm tra nếu có thuế và chiết khấu mà không có thuế chi tiết thì tự tính thuế chi tiết
                    decimal t_tien = dr[colt_tien].ToDec();
                    decimal t_thue = dr["t_thue"].ToDec();
                    // Headers with no total or no tax have nothing to spread, and the zero check
                    // on t_tien also keeps the division below from dividing by zero.
                    if (t_tien == 0 || t_thue == 0) continue;

                    string hash_inv = dr["hash_inv"].ToString();
                    DataRow[] drs = (from DataRow d in ds.Tables[1].Rows
                                     where d["hash_inv"].ToString() == hash_inv
                                     select d).ToArray();

                    if (drs.Length == 0) continue;

                    // A line that already carries a tax amount or rate means detail tax was
                    // supplied, so the whole header is left alone.
                    if (drs.Any(x => x["thue"].ToDec() != 0 || x[colts].ToDec() != 0))
                        continue;

                    // Marks the header's tax as set by this allocation, but only when the table
                    // has that column.
                    if (ds.Tables[0].Columns.Contains("sua_thue"))
                        dr["sua_thue"] = 1;
                    if (Imex.Ma_ct == "PN2")
                        dr["sua_tien"] = 1;

                    decimal tien = 0, ck = 0, ratio_ck, _thue = 0, thue = 0;
                    foreach (DataRow sdr in drs)
                    {
                        tien = sdr[coltien].ToDec();
                        ck = sdr["ck"].ToDec();
                        // Each line's share is its amount after discount over the header total,
                        // e.g. tien 100, ck 0 and t_tien 300 give one third.
                        ratio_ck = (tien - ck) / t_tien;
                        // Base-currency vouchers round with Var.M_ROUND, others with
                        // Var.M_ROUND_NT.
                        if (ma_nt == StartupBase.M_MA_NT0)
                            sdr["thue"] = _thue = SysFunc.Round(t_thue * ratio_ck, Var.M_ROUND);
                        else
                            sdr["thue"] = _thue = SysFunc.Round(t_thue * ratio_ck, Var.M_ROUND_NT);

                        thue += _thue;
                    }

                    // Rounding, and line amounts that do not add up to t_tien, leave a remainder,
                    // which goes to the line with the largest tax; the stable sort picks the first
                    // such line on ties. Example: t_thue 10 over three equal lines rounded to
                    // whole units gives 3 each, summing to 9, so the first line becomes 4.
                    DataRow maxdt = (from DataRow d in drs
                                     orderby d["thue"].ToDec() descending
                                     select d).FirstOrDefault();
                    maxdt["thue"] = maxdt["thue"].ToDec() + (t_thue - thue);
                }
            }
        }
    }
}
