/*
 * Loads invoice XML files into a DataSet and fills in tax and discount amounts on their detail
 * rows. GetFiles picks the files. ReadXml writes a pruned copy of each document to the temp
 * folder, reads that copy into a DataSet and deletes it. Pruning keeps only branches leading to a
 * few named sections, derives TThue and TienTruocCK on goods lines from their TTKhac entries, then
 * drops TTKhac. Pb spreads each master row's total tax or discount over its detail rows, in
 * proportion to their amounts, with column names chosen by Imex.Ma_ct. ReorderSttrec0 renumbers
 * the lines of one record, and GetInvHash builds an MD5 hex key from a file's bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml;
using IOFile = System.IO.File;
using static DalnoLio.Sys;
using GarriLio;
using Microsoft.Win32;
using Path = System.IO.Path;


namespace SeldaVia
{
    public class Ult
    {
        /// <summary>
        /// Shared message box; ReadXml uses it to report a document that could not be pruned or
        /// read.
        /// </summary>
        internal static DalnoLio.MsgBoxEx Msg = new DalnoLio.MsgBoxEx("SeldaVia");
        /// <summary>
        /// Element names whose whole subtree survives the first pruning pass; matched
        /// case-sensitively, unlike KeepNames.
        /// </summary>
        private static string[] nodes = new string[] { "HHDVu", "TTChung", "NBan", "TToan" };
        /// <summary>
        /// Names removed at any depth in the second pass; splitting on ';' allows several names,
        /// and here there is one.
        /// </summary>
        private static string[] UnusedNames = "TTKhac".Split(';');
        /// <summary>
        /// Names kept in the first pass whatever the node type, compared case-insensitively, with
        /// their subtree left untouched.
        /// </summary>
        private static string[] KeepNames = "MCCQT".Split(';');
        /// <summary>
        /// Cancelling the dialog yields an empty array rather than null, so callers can loop over
        /// the result without a check.
        /// </summary>
        internal static string[] GetFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Xml files (*.xml)|*.xml";
            dialog.DefaultExt = "*.xml";
            dialog.RestoreDirectory = true;
            dialog.Multiselect = true;
            // For PNF and HD5 only a single file may be chosen.
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") dialog.Multiselect = false;
            if (!dialog.ShowDialog().GetValueOrDefault())
                return new string[0];
            return dialog.FileNames;
        }

        /// <summary>
        /// Returns null for an empty name, a missing file, or any failure while pruning or reading;
        /// only the failure case shows a message.
        /// </summary>
        public static DataSet ReadXml(string filename)
        {
            try
            {
                if (string.IsNullOrEmpty(filename) || !IOFile.Exists(filename))
                    return null;
                // Everything after this works on the temp copy, so the source file is never
                // modified.
                filename = DeleteNodesAndGetNewPath(filename);
                DataSet ds = new DataSet();
                // DataSet.ReadXml infers tables and columns from the element structure, so the
                // pruning above decides which tables and columns appear.
                ds.ReadXml(filename);
                ds.DataSetName = "Inv";
                // The temp copy is deleted once loaded; a failed delete is ignored so the loaded
                // data is still returned.
                try
                {
                    IOFile.Delete(filename);
                }
                catch { }
                return ds;
            }
            catch
            {
                Msg.Show(20, "Tệp XML không hợp lệ!");
            }
            return null;
        }
        /// <summary>
        /// Prunes the document in two passes and saves it under the same file name in the temp
        /// folder (under a new unique name when the source is already there). Two inputs with the
        /// same name overwrite each other's temp copy.
        /// </summary>
        internal static string DeleteNodesAndGetNewPath(string filename)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            List<XmlNode> child = new List<XmlNode>();
            // First pass. Top-level nodes that keep nothing are removed, including non-elements
            // such as an XML declaration or a comment. They are collected and removed after the
            // loop, because removing nodes while enumerating ChildNodes would disturb the
            // enumeration.
            foreach (XmlNode n in doc.ChildNodes)
            {
                if (!CheckAndDeleteNode(n))
                    child.Add(n);
            }
            for (int i = 0; i < child.Count; i++)
                doc.RemoveChild(child[i]);
            // Second pass on the survivors: goods lines get their derived values, then TTKhac
            // branches are dropped.
            foreach (XmlNode n in doc.ChildNodes)
                DelUnusedNode(n);
            string filenameTemp = Path.GetTempPath() + Path.GetFileName(filename);
            // A source file already in the temp folder gets a new unique name for its copy, so it
            // is left untouched.
            if (string.Equals(Path.GetFullPath(filenameTemp), Path.GetFullPath(filename), StringComparison.OrdinalIgnoreCase))
                filenameTemp = Path.GetTempPath() + Guid.NewGuid().ToString("N") + ".xml";
            doc.Save(filenameTemp);
            return filenameTemp;
        }

        /// <summary>
        /// Returns true when the node must be kept; children that return false are removed here.
        /// Trace: root &gt; A &gt; TTChung plus A &gt; B &gt; text. The text returns false and is
        /// removed, so B returns false and is removed. A returns true because of TTChung, and so
        /// does root.
        /// </summary>
        internal static bool CheckAndDeleteNode(XmlNode node)
        {
            if (KeepNames.Any(x => x.Equals(node.Name, StringComparison.OrdinalIgnoreCase)))
                return true;
            // Text and other non-element nodes outside a kept section are dropped; inside a kept
            // section they survive because that subtree is never visited.
            if (node.NodeType != XmlNodeType.Element)
                return false;
            // Returns without recursing, so the whole section stays as read.
            if (nodes.Any(x => x == node.Name))
                return true;
            List<XmlNode> child = new List<XmlNode>();
            bool result = false;
            bool haveChildNode = false;
            foreach (XmlNode n in node.ChildNodes)
            {
                haveChildNode = CheckAndDeleteNode(n);
                if (!haveChildNode)
                    child.Add(n);
                // result turns true once any child is kept; the others are removed after the loop,
                // for the same enumeration reason as in the first pass.
                if (!result & haveChildNode)
                    result = true;
            }
            for (int i = 0; i < child.Count; i++)
                node.RemoveChild(child[i]);
            return result;
        }
        /// <summary>
        /// Recursively removes UnusedNames children; on each goods line it first derives the
        /// missing values from TTKhac.
        /// </summary>
        internal static void DelUnusedNode(XmlNode node)
        {
            if (node.NodeType != XmlNodeType.Element)
                return;
            List<XmlNode> child = new List<XmlNode>();
            // The derivations must run before the loop below removes TTKhac, because both read it;
            // in the other order there would be nothing to copy.
            if (node.Name == "HHDVu")
            {
                CheckTienNode(node);
                CheckThueNode(node);
            }
            foreach (XmlNode childnode in node.ChildNodes)
            {
                // A matching child is removed with its subtree and not visited; any other child is
                // recursed into.
                if (UnusedNames.Any(x => x.Equals(childnode.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    child.Add(childnode);
                }
                else
                    DelUnusedNode(childnode);
            }
            for (int i = 0; i < child.Count; i++)
                node.RemoveChild(child[i]);
        }

        //Kiểm tra xem node có chứa thông tin thue không 
        private static void CheckThueNode(XmlNode node)
        {
            // Any exception ends the method without rethrowing, and the line then has no derived
            // TThue.
            try
            {
                //Chứa duoi node Tthue
                if (node.ChildNodes.Cast<XmlNode>().Any(x => x.Name.Equals("TThue", StringComparison.OrdinalIgnoreCase)))
                    return;

                // ngược lại nếu chứa thì kiểm tra xem có thằng TTKhac ko
                // nếu có, chui duới TTKhac có thằng nào chứa TTruong là "VATAmount" hoac "Tiền thuế" không
                XmlNode tTKhacNode = node.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.Name.Equals("TTKhac", StringComparison.OrdinalIgnoreCase));
                if (tTKhacNode == null)
                    return;

                // Each TTKhac child is an entry whose TTruong text names a field. The first entry
                // named VATAmount or Tiền thuế that also has a DLieu child supplies that text to a
                // new TThue, appended as the line's last child.
                foreach (XmlNode childNode in tTKhacNode.ChildNodes)
                {
                    if (childNode.ChildNodes.Cast<XmlNode>().Any(x =>
                   {
                       if (x.Name.Equals("TTruong", StringComparison.OrdinalIgnoreCase))
                       {
                           string value = x.InnerText;
                           if (value.Equals("VATAmount", StringComparison.OrdinalIgnoreCase))
                               return true;
                           else if (value.Equals("Tiền thuế", StringComparison.OrdinalIgnoreCase))
                               return true;
                           return false;
                       }
                       return false;
                   })) // nếu là VATAmount/ Tiền thuế 
                    {
                        // thì lấy giá trị của node dlieu và ghi tthue
                        XmlNode dLieuNode = childNode.ChildNodes.Cast<XmlNode>().FirstOrDefault(x =>
                        {
                            if (x.Name.Equals("DLieu", StringComparison.OrdinalIgnoreCase))
                                return true;
                            return false;
                        });
                        // An entry without DLieu is skipped and the search goes on with the next
                        // entry.
                        if (dLieuNode == null)
                            continue;
                        XmlElement newXmlElement = node.OwnerDocument.CreateElement("TThue");
                        newXmlElement.InnerText = dLieuNode.InnerText;
                        node.AppendChild(newXmlElement);
                        // Stops at the first match, so at most one TThue is added.
                        return;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        // tham khoản code từ hàm trên.
        private static void CheckTienNode(XmlNode node)
        {
            // Same walk as CheckThueNode, looking for TTruong "Amount" and writing TienTruocCK; an
            // existing TienTruocCK leaves the line unchanged, and exceptions are swallowed the
            // same way.
            try
            {
                // Chứa duoi node TienTruocCK
                if (node.ChildNodes.Cast<XmlNode>().Any(x => x.Name.Equals("TienTruocCK", StringComparison.OrdinalIgnoreCase)))
                    return;

                // ngược lại nếu chứa thì kiểm tra xem có thằng TTKhac ko
                // nếu có, chui duới TTKhac có thằng nào chứa TTruong là "Amount" không
                XmlNode tTKhacNode = node.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.Name.Equals("TTKhac", StringComparison.OrdinalIgnoreCase));
                if (tTKhacNode == null)
                    return;

                foreach (XmlNode childNode in tTKhacNode.ChildNodes)
                {
                    if (childNode.ChildNodes.Cast<XmlNode>().Any(x =>
                    {
                        if (x.Name.Equals("TTruong", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = x.InnerText;
                            if (value.Equals("Amount", StringComparison.OrdinalIgnoreCase))
                                return true;
                            return false;
                        }
                        return false;
                    })) // nếu là Amount
                    {
                        // thì lấy giá trị của node dlieu và ghi TienTruocCK
                        XmlNode dLieuNode = childNode.ChildNodes.Cast<XmlNode>().FirstOrDefault(x =>
                        {
                            if (x.Name.Equals("DLieu", StringComparison.OrdinalIgnoreCase))
                                return true;
                            return false;
                        });
                        if (dLieuNode == null)
                            continue;
                        XmlElement newXmlElement = node.OwnerDocument.CreateElement("TienTruocCK");
                        newXmlElement.InnerText = dLieuNode.InnerText;
                        node.AppendChild(newXmlElement);
                        // At most one TienTruocCK is added per line.
                        return;
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Allocators that treat Tables[0] as master rows and Tables[1] as detail rows, linked by
        /// equal hash_inv text.
        /// </summary>
        internal class Pb
        {
            internal static void Thue(DataSet ds)
            {
                // Any voucher code not listed leaves the DataSet unchanged.
                switch (Imex.Ma_ct)
                {
                    case "PNA":
                    case "PNB":
                    case "PNC":
                    case "PNG":
                    case "PN3":
                        Thue(ds, "t_tien0", "tien0", "thue_suati");
                        break;
                    case "PN1":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                    case "PNF":
                    case "HD5":
                        Thue(ds, "t_tien2", "tien2", "thue_suati");
                        break;
                    case "BN1":
                    case "PC1":
                    case "PN2":
                    case "PK1":
                    case "PN9":
                        Thue(ds, "t_tien", "tien", "thue_suati");
                        break;
                }
                // t_tien0, tien0, thue_suati PNA PNB PNC PNG 
                //t_tien, tien thue_suati BN1, PN1, PN2, PC1, PK1, PN9 
                //t_tien2, tien2 thue_suati PNF
            }
            /// <summary>
            /// Splits the master's t_thue over its details in proportion to each line's amount
            /// after discount. Rounding differences go to the largest share, so the details' thue
            /// always sums exactly to t_thue.
            /// </summary>
            internal static void Thue(DataSet ds, string colt_tien, string coltien, string colts)
            {
                if (ds == null || ds.Tables.Count < 2 || ds.Tables[1].Rows.Count == 0)
                    return;
                foreach (DataRow rMaster in ds.Tables[0].Rows)
                {
                    string ma_nt = rMaster["ma_nt"].ToString().Trim();
                    decimal t_tien = Data.ToDec(rMaster[colt_tien]);
                    decimal t_thue = Data.ToDec(rMaster["t_thue"]);
                    // Nothing is spread when either total is zero.
                    if (t_tien == 0 || t_thue == 0)
                        continue;
                    string hash_inv = rMaster["hash_inv"].ToString();
                    DataRow[] rs = ds.Tables[1].Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == hash_inv).ToArray();
                    // A master whose details already carry any tax amount or tax rate is left as
                    // read.
                    if (rs.Any(x => Data.ToDec(x["thue"]) != 0 || Data.ToDec(x[colts]) != 0))
                        continue;
                    if (ds.Tables[0].Columns.Contains("sua_thue")) rMaster["sua_thue"] = 1;
                    if (Imex.Ma_ct == "PN2") rMaster["sua_tien"] = 1;
                    decimal ratio = (decimal)(1.0 / rs.Length);
                    decimal tien = 0;
                    decimal ck = 0;
                    decimal tong = 0;
                    decimal thue = 0;
                    foreach (DataRow rDetail in rs)
                    {
                        tien = Data.ToDec(rDetail[coltien]);
                        ck = Data.ToDec(rDetail["ck"]);
                        // Discounts already on the details reduce each line's base, so the result
                        // depends on whether Ck ran first. Base-currency masters round with
                        // M_ROUND, others with M_ROUND_NT.
                        ratio = (tien - ck) / t_tien;

                        if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                            rDetail["thue"] = thue = SysFunc.Round(t_thue * ratio, Var.M_ROUND);
                        else
                            rDetail["thue"] = thue = SysFunc.Round(t_thue * ratio, Var.M_ROUND_NT);
                        tong += thue;
                    }
                    // Example with rounding to two places: t_tien 300, t_thue 10, three lines of
                    // 100. Each line gets 3.33 and tong is 9.99. The stable sort picks the first
                    // of the tied rows, which becomes 3.34, so the total is 10.
                    DataRow rMax = rs.OrderByDescending(a => Data.ToDec(a["thue"])).FirstOrDefault();
                    rMax["thue"] = Data.ToDec(rMax["thue"]) + (t_thue - tong);
                }
            }
            internal static void Ck(DataSet ds)
            {
                switch (Imex.Ma_ct)
                {
                    case "PNA":
                    case "PNB":
                    case "PNC":
                    case "PNG":
                    case "PN3":
                        Ck(ds, "t_tien0", "tien0");
                        break;
                    case "PN1":
                        Ck(ds, "t_tien", "tien");
                        break;
                    case "PNF":
                    case "HD5":
                        Ck(ds, "t_tien2", "tien2");
                        break;
                    case "BN1":
                    case "PC1":
                    case "PN2":
                    case "PK1":
                    case "PN9":
                        Ck(ds, "t_tien", "tien");
                        break;
                }
                // t_tien0, tien0 == Tiền ngoại tệ PNA PNB PNC PNG
                // t_tien, tien == BN1 PN1 PN2 PC1 PK1 PN9
                // t_tien2, tien2 == Tiền hàng PNF

            }
            /// <summary>
            /// Splits the master's t_ck over its details by each line's share of t_tien, sets tt to
            /// amount minus discount plus tax, and flags the master.
            /// </summary>
            internal static void Ck(DataSet ds, string colt_tien, string coltien)
            {
                if (ds == null || ds.Tables.Count < 2 || ds.Tables[1].Rows.Count == 0)
                    return;
                foreach (DataRow rMaster in ds.Tables[0].Rows)
                {
                    string ma_nt = rMaster["ma_nt"].ToString().Trim();
                    decimal t_tien = Data.ToDec(rMaster[colt_tien]);
                    decimal t_ck = Data.ToDec(rMaster["t_ck"]);
                    if (t_tien == 0 || t_ck == 0)
                        continue;
                    string hash_inv = rMaster["hash_inv"].ToString();
                    DataRow[] rs = ds.Tables[1].Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == hash_inv).ToArray();
                    // Skipped when any detail already has a discount, so existing discounts are
                    // never overwritten.
                    if (rs.Any(x => Data.ToDec(x["ck"]) != 0))
                        continue;
                    rMaster["sua_tien"] = 1;
                    if (ds.Tables[0].Columns.Contains("co_ck")) rMaster["co_ck"] = 1;
                    decimal ratio = (decimal)(1.0 / rs.Length);
                    decimal tien = 0;
                    decimal ck = 0;
                    decimal tong = 0;
                    foreach (DataRow rDetail in rs)
                    {
                        tien = Data.ToDec(rDetail[coltien]);
                        ck = Data.ToDec(rDetail["ck"]);
                        // Unlike Thue, the base here is the undiscounted line amount.
                        ratio = tien / t_tien;

                        if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                            rDetail["ck"] = ck = SysFunc.Round(t_ck * ratio, Var.M_ROUND);
                        else
                            rDetail["ck"] = ck = SysFunc.Round(t_ck * ratio, Var.M_ROUND_NT);
                        rDetail["tt"] = tien - ck + Data.ToDec(rDetail["thue"]);
                        tong += ck;
                    }
                    // Example with two-place rounding: t_ck 10 over three lines of 100 gives 3.33
                    // each and tong 9.99. The first row gets 3.34 and its tt is recomputed as
                    // 96.66 plus its thue, keeping tt consistent with the adjusted ck.
                    DataRow rMax = rs.OrderByDescending(a => Data.ToDec(a["ck"])).FirstOrDefault();
                    rMax["ck"] = Data.ToDec(rMax["ck"]) + (t_ck - tong);
                    rMax["tt"] = Data.ToDec(rMax[coltien]) - Data.ToDec(rMax["ck"]) + Data.ToDec(rMax["thue"]);

                }
            }
        }

        /// <summary>
        /// For each given table, renumbers stt_rec0 from 1 over the rows whose trimmed stt_rec
        /// equals sttRec. Numbering restarts in every table, and null tables are skipped.
        /// </summary>
        internal static void ReorderSttrec0(string sttRec, params DataTable[] dtSrc)
        {
            sttRec = sttRec.Trim();
            foreach (DataTable dt in dtSrc)
            {
                if (dt == null)
                    continue;
                // An unsorted DataView follows the table's row order, so numbers follow row order;
                // deleted and detached rows are excluded and do not take a number.
                DataRowView[] views = new DataView(dt).Cast<DataRowView>().Where(x =>
                {
                    if (x.Row.RowState == DataRowState.Detached || x.Row.RowState == DataRowState.Deleted)
                        return false;
                    return x["stt_rec"].ToString().Trim() == sttRec;
                }).ToArray();

                if (views.Length == 0)
                    continue;

                for (int i = 0; i < views.Length; i++)
                    views[i]["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i + 1);
            }
        }
        /// <summary>
        /// Returns "" for an empty name and a lowercase hex MD5 of the file's bytes for an existing
        /// file; 16 hash bytes give 32 characters.
        /// </summary>
        public static string GetInvHash(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return "";
            // When no such file exists, the name string itself is passed to Data.GetMd5Hash, so
            // any non-empty input still yields a key.
            if (!IOFile.Exists(fileName))
                return Data.GetMd5Hash(fileName);
            // The stream is opened read-only, so hashing leaves the file unchanged.
            var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(stream);
            stream.Close();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
                sb.Append(retVal[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
