/*
 * Wraps calls to a remote e-invoice web service. Each public method packs its arguments into an
 * object array in the order the remote method expects, sends it with the shared service name
 * through the external Invoke helper, and turns the reply into a DataSet, a string or a launched
 * URL. Issuing and updating an invoice first build the request XML from a template mapping,
 * optionally dump it and the connection settings to text files as Options.xml directs, and do not
 * send if CheckInfoInvoices already finds the record key on the server. DataSet results are told
 * apart by the first table's name: tbRes for success, tbErr with ma_loi and noi_dung columns for
 * failure.
 */
using EvreDex.EInvoice;
using Newtonsoft.Json;
using DalnoLio;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace BeldaNex
{
    /// <summary>
    /// Stateless static helper; the only shared state is the three static fields below, read by
    /// every method.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Name given to the first table of a successful result; CheckTrungFkey compares against it
        /// with ordinal, case-sensitive Equals, so renaming it changes duplicate detection.
        /// </summary>
        public static string tbNameRes = "tbRes";
        /// <summary>
        /// Name given to the first table of an error result, whose rows carry ma_loi (code) and
        /// noi_dung (message).
        /// </summary>
        public static string tbNameErr = "tbErr";
        /// <summary>
        /// Remote service name passed to every Invoke call; only the method name varies between
        /// operations.
        /// </summary>
        static string serviceName0 = "PublishService";
        //=========================================================================
        // Phát hành hóa đơn
        public static DataSet AddIssuingInvoices(string proxyServer, string url, string Account, string ACpass, DataSet Data, string username, string pass, string serialCert, string pattern, string serial)
        {
            // Stays empty if the reply is non-null but blank, so callers can get a DataSet with no
            // tables.
            DataSet DataRes = new DataSet();
            string serviceName = serviceName0;
            string methodName = "AddIssuingInvoices";
            string strXml = string.Empty;
            // Everything in this try block, including template reading and XML building in
            // DataSetToXml, turns any exception into a -100 error table whose message carries the
            // exception text.
            try
            {
                // The XML is built before the option checks, so a bad template or input column
                // fails here and never reaches the server.
                strXml = DataSetToXml(Data);

                string filePath = "Options.xml";
                string fileStart = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
                fileStart = Path.Combine(fileStart, Path.Combine(@"Template\Invoice", filePath));

                DataSet opt = new DataSet();
                // Options.xml is read with an inferred schema; only the value column of its first
                // two rows is used, so the file needs at least two rows in its first table or the
                // indexing throws and a -100 error is returned.
                opt.ReadXml(fileStart, XmlReadMode.InferSchema);

                string FullPathFolderXmlExport = Path.Combine(Path.GetDirectoryName(typeof(StartupBase).Assembly.Location), @"Template\Invoice\XmlExport");
                // Nếu đồng bộ xuất xml
                if (opt.Tables[0].Rows[0]["value"].ToString().Equals("1"))
                {
                    if (!Directory.Exists(FullPathFolderXmlExport))
                        Directory.CreateDirectory(FullPathFolderXmlExport);
                    // Overwritten on every call, so the file only ever holds the last request XML.
                    string FullPath = Path.Combine(FullPathFolderXmlExport, "XMLStruct.txt");
                    File.WriteAllText(FullPath, strXml, Encoding.UTF8);
                }
                // Nếu đồng bộ xuất dữ liệu đầu vào
                if (opt.Tables[0].Rows[1]["value"].ToString().Equals("1"))
                {
                    if (!Directory.Exists(FullPathFolderXmlExport))
                        Directory.CreateDirectory(FullPathFolderXmlExport);
                    string FullPath = Path.Combine(FullPathFolderXmlExport, "DataHDDT.txt");
                    // Passwords are written as *** and never in clear; every other connection
                    // parameter and the local time go to the file as given.
                    File.WriteAllText(FullPath, $"+ ProxyServer: \"{proxyServer}\"\r\n+ url: \"{url}\"\r\n+ serviceName: \"{serviceName}\"\r\n+ methodName: \"{methodName}\"\r\n+ Account: \"{Account}\"" +
                        $"\r\n+ ACpass: \"***\"\r\n+ username: \"{username}\"\r\n+ pass: \"***\"\r\n+ serialCert: \"{serialCert}\"\r\n+ pattern:\"{pattern}\"\r\n+ serial :\"{serial}\"" +
                        $"\r\n+  Xuất vào lúc: {DateTime.Now}", Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-100";
                row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!\n" + ex.Message;
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;

                return DataRes;
            }

            string NinvoiceUrl = url;
            // The record key comes from row 0 of the first table in Data, which DataSetToXml also
            // reads as Master.stt_rec; the two must be the same table for the duplicate check to
            // match the key sent in the XML.
            string FKey = Data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();

            // CheckTrungFkey returns false when the server already knows this key, so an already
            // issued record is rejected with -201 before anything is sent.
            if (!CheckTrungFkey(proxyServer, url, Account, ACpass, FKey, username, pass, serialCert, pattern, serial))
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-201";
                row["noi_dung"] = $"Fkey {FKey} đã bị trùng, vui lòng đổi tham số Work station ID(M_WS_ID)!";
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;

                return DataRes;
            }

            // Order matters: the remote method reads the parameters by position, and the service
            // URL is passed again as the last argument.
            object[] param = new object[] { username, pass, strXml, Account, ACpass, serialCert, pattern, serial, NinvoiceUrl };

            object res = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);
            if (res != null && !string.IsNullOrEmpty(res.ToString().Trim()))
            {
                // Only replies starting with OK, in any case, are parsed as success; anything else
                // goes to tbError.
                if (res.ToString().Substring(0, 2).ToUpper().Equals("OK"))
                {
                    // Parsing example: a reply "OK:P1;S1-x_45,y" gives strtemp "P1;S1-x_45,y",
                    // first field "P1", serial "S1" (before '-') and number "45" (after '_',
                    // before ','), stored as "0000045". Only the second ':' piece is kept, so a
                    // reply with more colons loses the rest.
                    string strtemp = res.ToString().Split(':')[1].Trim();
                    string so_hd_hddt = strtemp.Split(';')[0].Trim();
                    string so_seri_hddt = strtemp.Split(';')[1].Split('-')[0];
                    string so_ct_hddt = strtemp.Split(';')[1].Split('-')[1].Split('_')[1].Split(',')[0];

                    DataTable tbRes = new DataTable();
                    tbRes.Columns.Add("mau_hddt");
                    tbRes.Columns.Add("so_seri_hddt");
                    tbRes.Columns.Add("so_ct_hddt");
                    tbRes.Columns.Add("Fkey");
                    DataRow row = tbRes.NewRow();
                    // The first ';' field of the reply goes into mau_hddt.
                    row["mau_hddt"] = so_hd_hddt;
                    row["so_seri_hddt"] = so_seri_hddt;
                    row["so_ct_hddt"] = so_ct_hddt.PadLeft(7, '0');
                    row["Fkey"] = FKey;
                    tbRes.Rows.Add(row);

                    //TableName: case sensitive
                    DataRes.Tables.Add(tbRes);
                    // Renamed after adding because DataTable starts unnamed; the name is how
                    // success is recognised.
                    DataRes.Tables[0].TableName = tbNameRes;

                    if (!DataRes.Tables[0].Columns.Contains("xml"))
                        DataRes.Tables[0].Columns.Add("xml", typeof(string));
                    // The XML actually sent is returned alongside the parsed numbers in a new xml
                    // column.
                    DataRes.Tables[0].Rows[0]["xml"] = strXml;
                }
                else
                {
                    // tbError may name its table tbRes when the JSON reply has an ok field, but
                    // the rename on the next line always marks this branch as an error.
                    DataRes.Tables.Clear();
                    DataRes.Tables.Add(tbError(res.ToString()));
                    DataRes.Tables[0].TableName = tbNameErr;
                }
            }
            else if (res == null)
            {
                // Same -200 table that tbLoiHopLe builds, written out inline.
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-200";
                row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!";
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;
            }

            return DataRes;
        }
      
        // Cập nhật hóa đơn được cấp
        public static DataSet UpdateIssuingInvoices(string proxyServer, string url, string Account, string ACpass, DataSet Data, string username, string pass, string serialCert, int type, string pattern, string serial, string so_hd_hddt)
        {
            DataSet DataRes = new DataSet();
            string serviceName = serviceName0;
            string methodName = "UpdateIssuingInvoices";
            string strXml = string.Empty;
            string strColumn = string.Empty;
            try
            {
                // Same template-driven XML build and option-file dumps as AddIssuingInvoices; only
                // the method name and the extra parameters differ.
                strXml = DataSetToXml(Data);

                string filePath = "Options.xml";
                string fileStart = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
                fileStart = Path.Combine(fileStart, Path.Combine(@"Template\Invoice", filePath));

                DataSet opt = new DataSet();
                opt.ReadXml(fileStart, XmlReadMode.InferSchema);

                string FullPathFolderXmlExport = Path.Combine(Path.GetDirectoryName(typeof(StartupBase).Assembly.Location), @"Template\Invoice\XmlExport");
                // Nếu đồng bộ xuất xml
                if (opt.Tables[0].Rows[0]["value"].ToString().Equals("1"))
                {
                    if (!Directory.Exists(FullPathFolderXmlExport))
                        Directory.CreateDirectory(FullPathFolderXmlExport);
                    string FullPath = Path.Combine(FullPathFolderXmlExport, "XMLStruct.txt");
                    File.WriteAllText(FullPath, strXml, Encoding.UTF8);
                }
                // Nếu đồng bộ xuất dữ liệu đầu vào
                if (opt.Tables[0].Rows[1]["value"].ToString().Equals("1"))
                {
                    if (!Directory.Exists(FullPathFolderXmlExport))
                        Directory.CreateDirectory(FullPathFolderXmlExport);
                    string FullPath = Path.Combine(FullPathFolderXmlExport, "DataHDDT.txt");
                    File.WriteAllText(FullPath, $"+ ProxyServer: \"{proxyServer}\"\r\n+ url: \"{url}\"\r\n+ serviceName: \"{serviceName}\"\r\n+ methodName: \"{methodName}\"\r\n+ Account: \"{Account}\"" +
                        $"\r\n+ ACpass: \"***\"\r\n+ username: \"{username}\"\r\n+ pass: \"***\"\r\n+ serialCert: \"{serialCert}\"\r\n+ pattern:\"{pattern}\"\r\n+ serial :\"{serial}\"" +
                        $"\r\n+  Xuất vào lúc: {DateTime.Now}", Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-100";
                row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!\n" + ex.Message;
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;

                return DataRes;
            }

            string NinvoiceUrl = url;

            string FKey = Data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();

            // The same duplicate check as for issuing runs here, so an update is refused with -201
            // whenever CheckInfoInvoices returns any rows for this key.
            if (!CheckTrungFkey(proxyServer, url, Account, ACpass, FKey, username, pass, serialCert, pattern, serial))
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-201";
                row["noi_dung"] = $"Fkey {FKey} đã bị trùng, vui lòng đổi tham số Work station ID(M_WS_ID)!";
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;

                return DataRes;
            }

            // Example: pattern "P", serial "S", so_hd_hddt "45" gives "P;S;0000045". With an empty
            // pattern strColumn stays empty and is sent that way.
            if(pattern != string.Empty)
                strColumn = string.Format("{0};{1};{2}",pattern, serial, so_hd_hddt.ToString().PadLeft(7, '0'));
            // Unlike issuing, this call also carries type and strColumn, in the positions shown,
            // before pattern and serial.
            object[] param = new object[] { username, pass, strXml, Account, ACpass, serialCert, type, strColumn, pattern, serial, NinvoiceUrl };

            object res = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);
            if (res != null && !string.IsNullOrEmpty(res.ToString().Trim()))
            {
                if (res.ToString().Substring(0, 2).ToUpper().Equals("OK"))
                {
                    string strtemp = res.ToString().Split(':')[1].Trim();
                    // Read into a separate variable so the so_hd_hddt argument used for strColumn
                    // is not overwritten.
                    string so_hd_hddt2 = strtemp.Split(';')[0].Trim();
                    string so_seri_hddt = strtemp.Split(';')[1].Split('-')[0];
                    string so_ct_hddt = strtemp.Split(';')[1].Split('-')[1].Split('_')[1].Split(',')[0];

                    DataTable tbRes = new DataTable();
                    tbRes.Columns.Add("mau_hddt");
                    tbRes.Columns.Add("so_seri_hddt");
                    tbRes.Columns.Add("so_ct_hddt");
                    tbRes.Columns.Add("Fkey");
                    DataRow row = tbRes.NewRow();
                    row["mau_hddt"] = so_hd_hddt2;
                    row["so_seri_hddt"] = so_seri_hddt;
                    row["so_ct_hddt"] = so_ct_hddt.PadLeft(7, '0');
                    row["Fkey"] = FKey;
                    tbRes.Rows.Add(row);

                    //TableName: case sensitive
                    DataRes.Tables.Add(tbRes);
                    DataRes.Tables[0].TableName = tbNameRes;

                    if (!DataRes.Tables[0].Columns.Contains("xml"))
                        DataRes.Tables[0].Columns.Add("xml", typeof(string));
                    DataRes.Tables[0].Rows[0]["xml"] = strXml;
                }
                else
                {
                    DataRes.Tables.Clear();
                    DataRes.Tables.Add(tbError(res.ToString()));
                    DataRes.Tables[0].TableName = tbNameErr;
                }
            }
            else if (res == null)
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-200";
                row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!";
                tbErr.Rows.Add(row);
                DataRes.Tables.Add(tbErr);
                DataRes.Tables[0].TableName = tbNameErr;
            }

            return DataRes;
            
        }

        // Hủy hóa đơn
        public static DataSet DeleteInvoices(string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string Serial, string InvNo)
        {
            DataSet dataRes = new DataSet();
            string serviceName = serviceName0, methodName = "CancelInvoices";
            // Serial goes in CDATA so its characters need no escaping; InvNo is inserted as raw
            // text.
            string strr = $"<Invoices><Inv><Serial><![CDATA[{Serial}]]></Serial><InvNo>{InvNo}</InvNo></Inv></Invoices>";
            string ninvoiceUrl = url;

            object[] param = new object[] { username, pass, strr, Account, ACpass, pattern, ninvoiceUrl };

            object tamRes = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);

            // A null reply gives the -200 table; any other reply, even blank, goes to tbError,
            // which names its own table tbRes or tbErr and is not renamed here.
            if (tamRes == null)
            {
                DataTable tbErr = tbLoiHopLe();
                dataRes.Tables.Add(tbErr);
                dataRes.Tables[0].TableName = tbNameErr;
            }
            else
            {
                dataRes.Tables.Clear();
                dataRes.Tables.Add(tbError(tamRes.ToString()));
            }
            return dataRes;
        }

        // Cập nhật thông tin khách hàng
        public static string UpdateCustomer(string proxyServer, string url, string username, string pass, DataTable data)
        {
            // Result: "OK:n" if any row succeeded, otherwise the last non-success reply, or empty
            // if every reply was null.
            string kq = string.Empty;
            int count = data.Rows.Count;
            int countTC = 0;
            // Each customer row is sent in its own call, and the template file is re-read for each
            // row inside DataTableToXml.
            for (int i = 0; i < count; i++)
            {
                string strXml = DataTableToXml(data.Rows[i]);
                string ninvoiceUrl = url;

                string serviceName = serviceName0, methodName = "UpdateCustomer";

                object[] param = new object[] { strXml, username, pass, ninvoiceUrl };

                object res = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);

                if (res != null)
                {
                    // Success is recognised only by this exact reply text; any other text,
                    // including success wording with extra spaces, is kept as the error.
                    if (res.ToString().Equals("Cập nhật thành công"))
                        countTC++;
                    else
                        kq = res.ToString();
                }
            }

            // Example: three rows, two successes and one reply "E" give "OK:2"; the "E" is dropped
            // once any row succeeded.
            if (countTC > 0)
                kq = "OK:" + countTC.ToString();

            return kq;
        }

        // kiểm tra hóa đơn
        public static DataSet CheckInfoInvoices(string proxyServer, string url, string Account, string ACpass,string lstKey, string username, string pass, string serialCert, string pattern, string serial)
        {
            DataSet dataRes = new DataSet();
            string serviceName = serviceName0, methodName = "CheckInfoInvoices";
            string ninvoiceUrl = url;
            // typeRes 2 and an empty strColumn are fixed for this query.
            int typeRes = 2;
            string strColumn = string.Empty;
            // lstKey is passed as given; CheckTrungFkey calls this with a single record key.
            object[] param = new object[] { username, pass, lstKey, Account, ACpass, serialCert, typeRes, strColumn, pattern, serial, ninvoiceUrl };

            object tamRes = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);

            if (tamRes != null && !string.IsNullOrEmpty(tamRes.ToString().Trim()))
            {
                StringReader stringReader = new StringReader(tamRes.ToString());
                // The reply is read as XML with an inferred schema; text that is not XML throws
                // out of this method, and through CheckTrungFkey out of the issue and update calls
                // as well.
                dataRes.ReadXml(stringReader);
                if (dataRes.Tables.Count > 0)
                    dataRes.Tables[0].TableName = tbNameRes;
                if (dataRes.Tables.Count > 0 && dataRes.Tables[0].Rows.Count > 0)
                {
                    // The local column names are added only if missing, so a reply that already
                    // has them keeps them and they are then overwritten below.
                    if(!dataRes.Tables[0].Columns.Contains("stt_rec"))
                        dataRes.Tables[0].Columns.Add("stt_rec", typeof(string));
                    if (!dataRes.Tables[0].Columns.Contains("tinh_trang_hddt"))
                        dataRes.Tables[0].Columns.Add("tinh_trang_hddt", typeof(string));
                    if (!dataRes.Tables[0].Columns.Contains("mau_hddt"))
                        dataRes.Tables[0].Columns.Add("mau_hddt", typeof(string));
                    if (!dataRes.Tables[0].Columns.Contains("so_seri_hddt"))
                        dataRes.Tables[0].Columns.Add("so_seri_hddt", typeof(string));
                    if (!dataRes.Tables[0].Columns.Contains("so_ct_hddt"))
                        dataRes.Tables[0].Columns.Add("so_ct_hddt", typeof(string));
                    // Every row must carry FKey, Status, Pattern, Serial and InvNo; a missing
                    // column makes the DataRow indexer throw.
                    foreach (DataRow row in dataRes.Tables[0].Rows)
                    {
                        row["stt_rec"] = row["FKey"];
                        // Status "1" is mapped to local status "2"; every other status is copied
                        // as it is.
                        row["tinh_trang_hddt"] = row["Status"].ToString().Trim().Equals("1") ? "2" : row["Status"];
                        row["mau_hddt"] = row["Pattern"];
                        row["so_seri_hddt"] = row["Serial"];
                        row["so_ct_hddt"] = row["InvNo"];
                    }
                }
            }
            else if (tamRes == null)
            {
                DataTable tbErr = new DataTable();
                tbErr.Columns.Add("ma_loi");
                tbErr.Columns.Add("noi_dung");
                DataRow row = tbErr.NewRow();
                row["ma_loi"] = "-200";
                row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!";
                tbErr.Rows.Add(row);
                dataRes.Tables.Add(tbErr);
                dataRes.Tables[0].TableName = tbNameErr;
            }
            return dataRes;
        }

        // download hóa đơn
        public static string DownloadInvoices(string proxyServer, string url, string Account, string ACpass, string FKey, string username, string pass)
        {
            string kq = string.Empty;
            string serviceName = serviceName0, methodName = "DownloadInvoices";
            string ninvoiceUrl = url;
            object[] param = new object[] { username, pass, FKey, Account, ACpass, ninvoiceUrl };

            object tamRes = EvreDex.EInvoice.Util.Invoke(proxyServer, url, serviceName, methodName, param);

            // A non-null blank reply leaves kq empty and returns that.
            if (tamRes != null && !string.IsNullOrEmpty(tamRes.ToString().Trim()))
            {
                try
                {
                    // The reply is taken as an absolute URI; relative or malformed text throws
                    // UriFormatException, which is caught below and its message returned.
                    Uri uriResult = new Uri(tamRes.ToString());
                    // Only http and https addresses are opened; any other scheme, such as file,
                    // gets the invalid-input message instead.
                    if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                    {
                        kq = "OK";
                        // Hands the URL to the shell, which opens it with the default handler; the
                        // method does not wait and kq is already "OK".
                        Process.Start(tamRes.ToString());
                    }
                    else
                        kq = "Dữ liệu đầu vào không hợp lệ!";
                }
                catch (Exception ex)
                {
                    kq = ex.Message;
                }
            }
            else if (tamRes == null)
            {
                kq = "Dữ liệu đầu vào không hợp lệ!";
            }
            return kq;
        }

        #region Method

        /// <summary>
        /// Turns a non-OK reply into a one-row ma_loi/noi_dung table and names it itself: tbRes for
        /// code 10, tbErr otherwise.
        /// </summary>
        private static DataTable tbError(string strRes)
        {
            DataTable tbError = new DataTable();
            tbError.Columns.Add("ma_loi");
            tbError.Columns.Add("noi_dung");
            DataRow rowE = tbError.NewRow();
            try
            {
                // The reply is wrapped in brackets so that a single JSON object is read as a
                // one-row table, e.g. {"error":"x"} becomes a table with an error column.
                DataTable dt = (DataTable)JsonConvert.DeserializeObject("[" + strRes + "]", (typeof(DataTable)));
                if (dt.Rows.Count > 0)
                {
                    // A reply with both ok and error columns ends as error, because this later
                    // check overwrites the row and the table name.
                    if (dt.Columns.Contains("ok"))
                    {
                        rowE["ma_loi"] = "10";
                        rowE["noi_dung"] = "OK";
                        tbError.TableName = tbNameRes;
                    }
                    // Only the first row's error value is shown; a null value adds nothing after
                    // the prefix.
                    if (dt.Columns.Contains("error"))
                    {
                        rowE["ma_loi"] = "11";
                        rowE["noi_dung"] = "(M-Invoice) - " + dt.Rows[0]["error"]?.ToString();
                        tbError.TableName = tbNameErr;
                    }
                }
                else
                {
                    // An empty JSON array gives zero rows and lands here with -100 and the raw
                    // reply.
                    rowE["ma_loi"] = "-100";
                    rowE["noi_dung"] = "(M-Invoice) - " + strRes + "!";
                    tbError.TableName = tbNameErr;
                }
            }
            catch
            {
                rowE["ma_loi"] = "11";
                rowE["noi_dung"] = "(M-Invoice) - " + strRes + "!";
                tbError.TableName = tbNameErr;
            }
            // If the JSON parsed into rows with neither ok nor error, the row is added with empty
            // fields and the table stays unnamed.
            tbError.Rows.Add(rowE);
            return tbError;
        }

        /// <summary>
        /// Shared -200 invalid-input table, returned unnamed so the caller sets the name.
        /// </summary>
        private static DataTable tbLoiHopLe()
        {
            DataTable tbErr = new DataTable();
            tbErr.Columns.Add("ma_loi");
            tbErr.Columns.Add("noi_dung");
            DataRow row = tbErr.NewRow();
            row["ma_loi"] = "-200";
            row["noi_dung"] = "Dữ liệu đầu vào không hợp lệ!";
            tbErr.Rows.Add(row);
            return tbErr;
        }

        // Chuyển dataset sang chuỗi xml
        static string DataSetToXml(DataSet Data)
        {
            // Builds the request XML by string concatenation; element names come from the template
            // and are not escaped, only string values get CDATA.
            string xml = string.Empty;
            string filePath = "Invoices.xml";
            // The template file name comes from a system variable, which replaces the default just
            // assigned, so that variable must be set.
            filePath = StartupBase.SysObj.GetSysVar("M_TEMPLATE_M-INVOICE").ToString().Trim();
            string fileStart = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            fileStart = Path.Combine(fileStart, Path.Combine(@"Template\Invoice\M-Invoice", filePath));

            DataSet vDataSetW = new DataSet();
            // The template is read twice: as a DataSet to get the output element order (column
            // names inferred from the child elements of Master and Detail) and as an XmlDocument
            // to read which input column each element maps to.
            vDataSetW.ReadXml(fileStart);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(fileStart);

            DataTable dtMasterW = vDataSetW.Tables["Master"];
            DataTable dtDetailW = vDataSetW.Tables["Detail"];

            // The input must have tables named Master and Detail; only row 0 of Master is used.
            DataTable dtMaster = Data.Tables["Master"];
            DataTable dtDetail = Data.Tables["Detail"];

            xml += "<Invoices>";
            xml += "<Inv>";
            // The key element is always emitted from stt_rec, which is why a template column named
            // key is skipped below.
            xml += "<key>" + dtMaster.Rows[0]["stt_rec"].ToString().Trim() + "</key>";
            xml += "<Invoice>";

            XmlNodeList RootNode = xmlDoc.SelectNodes("/Invoice/Master");
            foreach (DataColumn dr in dtMasterW.Columns)
            {
                string strelement = string.Empty;
                // Only the first Master node in the template is read; the break stops after it,
                // and its child text is the input column name to copy.
                foreach (XmlNode childrenNode in RootNode)
                {
                    strelement = childrenNode[dr.ColumnName].InnerText;
                    break;
                }
                if (!dr.ColumnName.Equals("key"))
                {
                    string strvalue = string.Empty;
                    // A template element with empty text produces an empty element in the output.
                    if (strelement != string.Empty)
                    {
                        strvalue = dtMaster.Rows[0][strelement].ToString().Trim();
                        // Values are typed by their runtime type: DBNull is neither string nor
                        // decimal, so a null cell is emitted as empty, and other types such as
                        // dates or ints go out as ToString().Trim() with no wrapping.
                        if (dtMaster.Rows[0][strelement].GetType() == typeof(string))
                            strvalue = strvalue.Equals(string.Empty) ? string.Empty : "<![CDATA[" + strvalue + "]]>";
                        else if (dtMaster.Rows[0][strelement].GetType() == typeof(decimal))
                        {
                            // Zero decimals are always sent as "0", whatever GetFormat would give.
                            if (dtMaster.Rows[0][strelement].ToString().Trim().Equals(string.Empty) || ((decimal)dtMaster.Rows[0][strelement]) == 0)
                            {
                                strvalue = "0";
                            }
                            else
                            {
                                // Non-zero decimals go through GetFormat, and the character set in
                                // option M_NUM_POINT is then turned into '.'; e.g. with a comma
                                // point, 12,5 becomes "12.5".
                                string tien = GetFormat((decimal)dtMaster.Rows[0][strelement]);
                                strvalue = tien.Replace(StartupBase.SysObj.GetOption("M_NUM_SEPARATOR").ToString(), "");
                                strvalue = tien.Replace(StartupBase.SysObj.GetOption("M_NUM_POINT").ToString(), ".");
                            }
                        }
                    }
                    xml += string.Format("<{0}>{1}</{0}>", dr.ColumnName, strvalue);
                }
            }
            // PaymentStatus is always sent as 0; it is not taken from the input.
            xml += $"<PaymentStatus>0</PaymentStatus>";
            xml += "<Products>";
            RootNode = xmlDoc.SelectNodes("/Invoice/Detail");
            // One Product element per detail row, all using the mapping from the first Detail node
            // of the template.
            int cDetail = dtDetail.Rows.Count;
            for (int indexD = 0; indexD < cDetail; indexD++)
            {
                xml += "<Product>";
                foreach (DataColumn dr in dtDetailW.Columns)
                {
                    string strelement = string.Empty;
                    foreach (XmlNode childrenNode in RootNode)
                    {
                        // Same mapping rule as for Master: the first Detail template node's child
                        // text names the input column.
                        strelement = childrenNode[dr.ColumnName].InnerText;
                        break;
                    }
                    string strvalue = string.Empty;
                    if (strelement != string.Empty)
                    {
                        // Detail values follow the same type rules as Master: strings in CDATA,
                        // zero decimals as "0", others through GetFormat and the decimal point
                        // option.
                        strvalue = dtDetail.Rows[indexD][strelement].ToString().Trim();
                        if (dtDetail.Rows[indexD][strelement].GetType() == typeof(string))
                            strvalue = strvalue.Equals(string.Empty) ? string.Empty : "<![CDATA[" + strvalue + "]]>";
                        else if (dtDetail.Rows[indexD][strelement].GetType() == typeof(decimal))
                        {
                            if (dtDetail.Rows[indexD][strelement].ToString().Trim().Equals(string.Empty) || ((decimal)dtDetail.Rows[indexD][strelement]) == 0)
                            {
                                strvalue = "0";
                            }
                            else
                            {
                                string tien = GetFormat((decimal)dtDetail.Rows[indexD][strelement]);
                                strvalue = tien.Replace(StartupBase.SysObj.GetOption("M_NUM_SEPARATOR").ToString(), "");
                                strvalue = tien.Replace(StartupBase.SysObj.GetOption("M_NUM_POINT").ToString(), ".");
                            }                           
                        }
                    }
                    xml += string.Format("<{0}>{1}</{0}>", dr.ColumnName, strvalue);
                }
                xml += "</Product>";
            }
            xml += "</Products>";
            xml += "</Invoice>";
            xml += "</Inv>";
            xml += "</Invoices>";

            return xml;
        }

        // Chuyển dòng dữ liệu khách hàng sang chuỗi xml
        static string DataTableToXml(DataRow Data)
        {
            // Builds one Customer element for a single row; the template path is fixed rather than
            // read from a system variable.
            string xml = string.Empty;
            string filePath = "Customers.xml";
            string fileStart = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            fileStart = Path.Combine(fileStart, Path.Combine(@"Template\Invoice\M-Invoice", filePath));

            DataSet vDataSetW = new DataSet();
            vDataSetW.ReadXml(fileStart);

            // The first inferred table gives the output element order.
            DataTable dtMasterW = vDataSetW.Tables[0];

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(fileStart);

            xml += "<Customers>";

            // Only the first Customer node's child texts are used as the input column names.
            XmlNodeList RootNode = xmlDoc.SelectNodes("/Customer");
            xml += "<Customer>";
            foreach (DataColumn dr in dtMasterW.Columns)
            {
                string strelement = string.Empty;
                foreach (XmlNode childrenNode in RootNode)
                {
                    strelement = childrenNode[dr.ColumnName].InnerText;
                    break;
                }
                string strvalue = string.Empty;
                if (strelement != string.Empty)
                {
                    strvalue = Data[strelement].ToString().Trim();
                    // Every mapped value is put in CDATA whatever its type, and an empty value
                    // gives an empty element.
                    strvalue = strvalue.Equals(string.Empty) ? string.Empty : "<![CDATA[" + strvalue + "]]>";
                }
                xml += string.Format("<{0}>{1}</{0}>", dr.ColumnName, strvalue);
            }
            
            xml += "</Customer>";

            xml += "</Customers>";

            return xml;
        }

        /// <summary>
        /// Drops a fractional part that is all zeros, but only when the current culture writes
        /// decimals with ','; with '.' the Split finds one piece and the value is returned
        /// unchanged.
        /// </summary>
        private static string GetFormat(decimal value)
        {
            string[] aValues = value.ToString().Split(',');
            if (aValues.Count() > 1)
            {
                // Example with a comma culture: 12,000 rounds to 12 and equals it, so "12" is
                // returned; 12,5 does not equal 13, so the full "12,5" is returned.
                if (value != decimal.Parse(Math.Round(value, MidpointRounding.AwayFromZero).ToString()))
                {
                    bool isAll0 = false;
                    // Scans the fractional digits; any non-zero digit keeps the full value.
                    char[] arrChar = value.ToString().Split(',')[1].ToCharArray();
                    foreach (char c in arrChar)
                    {
                        if (c == '0')
                            isAll0 = true;
                        else
                        {
                            isAll0 = false;
                            break;
                        }
                    }
                    if (isAll0)
                        return aValues[0];
                    else
                        return value.ToString();
                }
                else
                    return aValues[0];
            }
            else
                return value.ToString();
        }

        // Kiểm tra fkey có trong hóa đơn chưa
        private static bool CheckTrungFkey(string proxyServer, string url, string Account, string ACpass, string Key, string username, string pass, string serialCert, string pattern, string serial)
        {
            // True means the key is free to send; false means the server already returned at least
            // one row for it.
            bool flag = true;
            DataSet tam = new DataSet();
            // Makes a full remote query, so each issue or update costs two service calls.
            tam = CheckInfoInvoices(proxyServer, url, Account, ACpass, Key, username, pass, serialCert, pattern, serial);
            // Kiểm tra tồn tại fkey
            if(tam != null && tam.Tables.Count > 0 && tam.Tables[0].Rows.Count > 0 && tam.Tables[0].TableName.Equals(tbNameRes))
                flag= false;
            return flag;
        }
        #endregion
    }
}
