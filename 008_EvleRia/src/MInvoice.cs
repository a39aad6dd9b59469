/*
 * Wraps a remote e-invoice service for issuing, replacing, cancelling and status-checking
 * invoices, downloading invoice files and updating customers. Each public method packs credentials
 * and data into a positional argument array and calls Util.Invoke with a service name and an
 * action name; UpdateCustomer instead calls a PublishService proxy directly. Each method turns the
 * reply into a DataSet whose table 0 holds error rows and table 1 holds result rows. Issue and
 * replace first call CheckTrungFkey, which runs CheckInfoInvoices on the record key and stops when
 * the service already knows that key. Replies that are not plain successes become error rows
 * through tbError, which reads them as a JSON object.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.Windows.Forms;
using System.Xml;
using EvleRia.mv;
using EvreDex.EInvoice;
using Newtonsoft.Json;
using DalnoLio;

namespace EvleRia
{
    /// <summary>
    /// All members are static, and the only shared state is the service name field below.
    /// </summary>
    internal class MInvoice
    {
        /// <summary>
        /// Service name given to Util.Invoke by every method that goes through it; UpdateCustomer
        /// calls a proxy object instead.
        /// </summary>
        private static string serviceName0 = "PublishService";

        /// <summary>
        ///     Phát Hành Hóa Đơn
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="xmlInvData"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="serialCert"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <param name="stt_rec"></param>
        /// <returns></returns>
        public static DataSet AddIssuingInvoices(string proxyServer, string url, string Account, string ACpass,
            string xmlInvData, string username, string pass, string serialCert, string pattern, string serial,
            string stt_rec)
        {
            var dsRes = new DataSet();
            // DataResStruct supplies the result layout used below: table 0 takes error rows with
            // at least error_code and mess_text, and table 1 takes result rows with at least
            // mau_hddt, so_seri_hddt, so_ct_hddt and key.
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            var serviceName = serviceName0;
            var action = "AddIssuingInvoices";
            // The endpoint URL is sent again as the last argument, under the name plugin.
            var plugin = url;
            // The caller's record number is both the key the service is asked about and the key
            // stored in the result row.
            var fkey = stt_rec;
            try
            {
                // Kiểm tra trùng key of Phan mem
                if (!CheckTrungFkey(proxyServer, url, Account, ACpass, fkey, username, pass, serialCert, pattern,
                        serial))
                {
                    var row = dsRes.Tables[0].NewRow();
                    row["error_code"] = "-201";
                    row["mess_text"] = "Key " + stt_rec + " của hóa đơn đã sử dụng!";
                    dsRes.Tables[0].Rows.Add(row);
                    return dsRes;
                }

                // The argument order must match what the AddIssuingInvoices action expects,
                // because Util.Invoke receives it as a positional array.
                object[] arr = {username, pass, xmlInvData, Account, ACpass, serialCert, pattern, serial, plugin};
                var objRes = Util.Invoke(proxyServer, url, serviceName, action, arr);
                if (objRes != null && !string.IsNullOrEmpty(objRes.ToString().Trim()))
                {
                    // A reply counts as a success only when its first two characters are OK, in
                    // any case. A reply that is non-empty after trimming but shorter than two
                    // characters makes Substring throw, and the catch turns that into a -200 row.
                    if (objRes.ToString().Substring(0, 2).ToUpper().Equals("OK"))
                    {
                        // The success text is cut at fixed separators. For the reply
                        // OK:P1;S1-A_12,B the part after the first colon is P1;S1-A_12,B. That
                        // gives pattern P1, serial S1 and number 12, which is the text between the
                        // first underscore and the first comma after the dash. A reply missing any
                        // of these separators makes indexing throw and is reported as -200.
                        var prams = objRes.ToString().Split(':')[1].Trim();
                        var pattern_new = prams.Split(';')[0].Trim();

                        var serial_new = prams.Split(';')[1].Split('-')[0];
                        var sttInv = prams.Split(';')[1].Split('-')[1].Split('_')[1].Split(',')[0];

                        // Insert row pattern, serial and Invoice NO
                        var row = dsRes.Tables[1].NewRow();
                        row["mau_hddt"] = pattern_new;
                        row["so_seri_hddt"] = serial_new;
                        // Numbers are left-padded to seven digits, so 12 becomes 0000012; longer
                        // numbers are kept as they are.
                        row["so_ct_hddt"] = sttInv.PadLeft(7, '0');
                        row["key"] = fkey;
                        dsRes.Tables[1].Rows.Add(row);
                    }
                    else
                    {
                        // A reply that does not start with OK goes to tbError, which tries to read
                        // an error message from it as JSON.
                        tbError(ref dsRes, objRes, xmlInvData, action);
                    }
                }
                else
                {
                    // A null reply becomes a -200 input error in tbError. A blank reply parses
                    // there as an empty table and gives a -100 row.
                    tbError(ref dsRes, objRes, xmlInvData, action);
                }
            }
            catch (Exception ex)
            {
                var row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        /// Phat hanh hoa don thay the
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="xmlInvData"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="serialCert"></param>
        /// <param name="type"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <param name="so_hd_hddt"></param>
        /// <param name="stt_rec"></param>
        /// <returns></returns>
        public static DataSet UpdateIssuingInvoices(string proxyServer, string url, string Account, string ACpass,
            string xmlInvData, string username, string pass, string serialCert, int type, string pattern,
            string serial,
            string so_hd_hddt, string stt_rec)
        {
            var dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            // Works like AddIssuingInvoices, with the same duplicate check, success parsing and
            // error rows. It also sends a type and the identifier of the invoice being replaced.
            var serviceName = serviceName0;
            var action = "UpdateIssuingInvoices";
            var invoiceID = string.Empty;
            var plugin = url;
            var fkey = stt_rec;
            try
            {
                // Kiểm tra trùng key of Phan mem
                if (!CheckTrungFkey(proxyServer, url, Account, ACpass, fkey, username, pass, serialCert, pattern,
                        serial))
                {
                    var row = dsRes.Tables[0].NewRow();
                    row["error_code"] = "-201";
                    row["mess_text"] = "Key " + stt_rec + " của hóa đơn đã sử dụng!";
                    dsRes.Tables[0].Rows.Add(row);
                    return dsRes;
                }

                // The target invoice is written as pattern;serial;number, so P1, S1 and 45 give
                // P1;S1;0000045. With an empty pattern the identifier stays empty. A null
                // so_hd_hddt throws here when the pattern is set, and the catch turns that into a
                // -200 row.
                if (pattern != string.Empty)
                    invoiceID = string.Format("{0};{1};{2}", pattern, serial,
                        so_hd_hddt.ToString().PadLeft(7, '0'));
                // Here type and invoiceID sit between serialCert and pattern, an order that
                // differs from the issuing call and must match this action.
                object[] arr = {username, pass, xmlInvData, Account, ACpass, serialCert, type, invoiceID, pattern, serial, plugin};
                var objRes = Util.Invoke(proxyServer, url, serviceName, action, arr);
                if (objRes != null && !string.IsNullOrEmpty(objRes.ToString().Trim()))
                {
                    // The pattern, serial and number stored in the result are read from the reply,
                    // not copied from the inputs.
                    if (objRes.ToString().Substring(0, 2).ToUpper().Equals("OK"))
                    {
                        var prams = objRes.ToString().Split(':')[1].Trim();
                        var pattern_new = prams.Split(';')[0].Trim();

                        var serial_new = prams.Split(';')[1].Split('-')[0];
                        var sttInv = prams.Split(';')[1].Split('-')[1].Split('_')[1].Split(',')[0];

                        // Insert row pattern, serial and Invoice NO
                        var row = dsRes.Tables[1].NewRow();
                        row["mau_hddt"] = pattern_new;
                        row["so_seri_hddt"] = serial_new;
                        row["so_ct_hddt"] = sttInv.PadLeft(7, '0');
                        row["key"] = fkey;
                        dsRes.Tables[1].Rows.Add(row);
                    }
                    else
                    {
                        tbError(ref dsRes, objRes, xmlInvData, action);
                    }
                }
                else
                {
                    tbError(ref dsRes, objRes, xmlInvData, action);
                }
            }
            catch (Exception ex)
            {
                var row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        ///     Xóa hóa đơn
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public static DataSet DeleteInvoices(string proxyServer, string url, string Account, string ACpass,
            string username, string pass, DataSet Data)
        {
            var mau_hddt = string.Empty;
            string so_seri_hddt;
            string so_hddt;

            // Only the first row of the first table is read, and this happens before the try
            // block. An empty or missing table therefore throws to the caller instead of producing
            // an error row.
            mau_hddt = Data.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
            so_seri_hddt = Data.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
            so_hddt = Data.Tables[0].Rows[0]["so_ct_hddt"].ToString().Trim();

            var dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            try
            {
                var serviceName = serviceName0;
                var action = "CancelInvoices";

                // The variable holds XML, not JSON. The serial goes into a CDATA section and the
                // number is inserted as it is, so S1 and 45 give
                // <Invoices><Inv><Serial><![CDATA[S1]]></Serial><InvNo>45</InvNo></Inv></Invoices>.
                var JsonData = string.Format(
                    "<Invoices><Inv><Serial><![CDATA[{0}]]></Serial><InvNo>{1}</InvNo></Inv></Invoices>",
                    so_seri_hddt, so_hddt);
                var plugin = url;
                // The pattern is sent as its own argument after the account credentials, not
                // inside the XML.
                object[] Param = {username, pass, JsonData, Account, ACpass, mau_hddt, plugin};
                var objRes = Util.Invoke(proxyServer, url, serviceName, action, Param);
                // Every reply, success or not, goes through tbError. A reply that parses as a JSON
                // object without an error field adds no row, so the caller sees success as an
                // empty error table.
                tbError(ref dsRes, objRes, JsonData, action);
            }
            catch (Exception ex)
            {
                var row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        ///     Cập nhật khách hàng
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static DataSet UpdateCustomer(string proxyServer, string url, string username, string pass,
            DataTable data)
        {
            var dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            try
            {
                var objRes = string.Empty;
                // Rows are sent one at a time. The loop stops at the first failure, which leaves
                // earlier successes in table 1 and one error row in table 0.
                for (var i = 0; i < data.Rows.Count; i++)
                {
                    var rowData = data.Rows[i];
                    // DataTableToXml maps the row through the Customers.xml template into an XML
                    // string for a single customer.
                    var Data = DataTableToXml(rowData);

                    try
                    {
                        // The XML is written to UpdateCustomer.log in the temp folder and
                        // overwritten for each row. Write failures are ignored, so this log cannot
                        // stop the upload.
                        File.WriteAllText(
                            Path.Combine(Path.GetTempPath(), MethodBase.GetCurrentMethod().Name + ".log"), Data);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    var action = url;
                    var serviceName = serviceName0;
                    var action2 = nameof(UpdateCustomer);
                    object[] Param = {Data.ToString(), username, pass, action};

                    // The proxy is pointed at url, and url is passed again as the fourth argument
                    // of the call.
                    var objRes2 = new PublishService();
                    objRes2.Url = url;
                    object objRes3 = objRes2.UpdateCustomer(Data.ToString(), username, pass, action);
                    // Success is recognised only by an exact match with the service's confirmation
                    // text; any other reply is treated as an error. If the reply is not a string
                    // the cast throws, and the catch turns that into a -200 row.
                    if (!string.IsNullOrEmpty((string) objRes3) &&
                        objRes3.ToString().Equals("Cập nhật thành công"))
                    {
                        var row = dsRes.Tables[1].NewRow();
                        // The customer code ma_kh is used as the key, and the XML that was sent is
                        // kept with it.
                        row["key"] = data.Rows[i]["ma_kh"];
                        row["xml_inv"] = Data;
                        dsRes.Tables[1].Rows.Add(row);
                    }
                    else
                    {
                        // The three-argument tbError also stores the sent XML in the error row's
                        // xml_inv column.
                        tbError(ref dsRes, objRes3, Data);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                var row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        ///     Kiem tra thong tin HD
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="lstKey"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="serialCert"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <returns></returns>
        public static DataSet CheckInfoInvoices(string proxyServer, string url, string lstKey, string Account,
            string ACpass,
            string username, string pass, string serialCert, string pattern, string serial)
        {
            var dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            var serviceName = serviceName0;
            var action = "CheckInfoInvoices";
            var plugin = url;
            var type = 2;
            var invoiceID = string.Empty;

            try
            {
                // Table 1 is widened to the status layout. Columns that DataResStruct already
                // created are left alone, so this works whatever that layout holds.
                if (!dsRes.Tables[1].Columns.Contains("key"))
                    dsRes.Tables[1].Columns.Add("key", typeof(string));
                if (!dsRes.Tables[1].Columns.Contains("stt_rec"))
                    dsRes.Tables[1].Columns.Add("stt_rec", typeof(string));
                if (!dsRes.Tables[1].Columns.Contains("tinh_trang_hddt"))
                    dsRes.Tables[1].Columns.Add("tinh_trang_hddt", typeof(string));
                if (!dsRes.Tables[1].Columns.Contains("mau_hddt"))
                    dsRes.Tables[1].Columns.Add("mau_hddt", typeof(string));
                if (!dsRes.Tables[1].Columns.Contains("so_seri_hddt"))
                    dsRes.Tables[1].Columns.Add("so_seri_hddt", typeof(string));
                if (!dsRes.Tables[1].Columns.Contains("so_ct_hddt"))
                    dsRes.Tables[1].Columns.Add("so_ct_hddt", typeof(string));

                // Keys may be given separated by ';' and are sent separated by ','; A;B becomes
                // A,B. CheckTrungFkey passes a single key, which goes out unchanged.
                lstKey = lstKey.Replace(';', ',');
                // type is fixed at 2 and invoiceID is empty, in the same argument order as
                // UpdateIssuingInvoices.
                object[] arr =
                {
                    username, pass, lstKey, Account, ACpass, serialCert, type, invoiceID, pattern, serial, plugin
                };
                var objRes = Util.Invoke(proxyServer, url, serviceName, action, arr);
                if (objRes != null && !string.IsNullOrEmpty(objRes.ToString().Trim()))
                {
                    // Đọc xml
                    var strReader = new StringReader(objRes.ToString());
                    var Ds = new DataSet();
                    // The reply is read as XML. A reply that is not XML throws, and the catch
                    // turns that into a -200 row.
                    Ds.ReadXml(strReader);

                    // Only the first table of the parsed reply is used. Each of its rows must have
                    // FKey, Status, Pattern, Serial and InvNo, or the column lookup throws.
                    if (Ds.Tables.Count > 0 && Ds.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow dr in Ds.Tables[0].Rows)
                        {
                            var row = dsRes.Tables[1].NewRow();
                            // The service key fills both the key and stt_rec columns.
                            row["key"] = dr["FKey"];
                            row["stt_rec"] = dr["FKey"];
                            // Status 1 is stored as 2; every other status is copied unchanged.
                            row["tinh_trang_hddt"] = dr["Status"].ToString().Trim().Equals("1") ? "2" : dr["Status"];
                            row["mau_hddt"] = dr["Pattern"];
                            row["so_seri_hddt"] = dr["Serial"];
                            row["so_ct_hddt"] = dr["InvNo"];
                            dsRes.Tables[1].Rows.Add(row);
                        }
                    }
                }
                else
                {
                    // Only a null or blank reply reaches tbError here. Valid XML with no rows adds
                    // nothing to either table, which CheckTrungFkey reads as the key being unused.
                    tbError(ref dsRes, objRes, "", action);
                }
            }
            catch (Exception ex)
            {
                var row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        ///     Tải File HD PDF
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="FKey"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="file_name"></param>
        /// <returns></returns>
        public static string DownloadInvoices(string proxyServer, string url, string Account, string ACpass,
            string FKey,
            string username, string pass, string file_name)
        {
            var result = string.Empty;
            var serviceName = serviceName0;
            var action = "DownloadInvoices";
            var plugin = url;
            // The request carries only the key, the credentials and the endpoint.
            object[] myParam = {username, pass, FKey, Account, ACpass, plugin};

            var objRes = Util.Invoke(proxyServer, url, serviceName, action, myParam);
            if (objRes != null && !string.IsNullOrEmpty(objRes.ToString().Trim()))
                try
                {
                    // The reply counts as a link only if it parses as an absolute URI with the
                    // http or https scheme. In that case the method returns OK and hands the link
                    // to the system shell, which opens it with the default handler.
                    var myUri = new Uri(objRes.ToString());
                    if (myUri.Scheme == Uri.UriSchemeHttp || myUri.Scheme == Uri.UriSchemeHttps)
                    {
                        result = "OK";
                        System.Diagnostics.Process.Start(myUri.AbsoluteUri);
                    }
                    else
                    {
                        // Other absolute URIs are returned as text. Text that is not an absolute
                        // URI makes the Uri constructor throw, so the exception message is
                        // returned instead of the reply.
                        result = objRes.ToString();
                    }
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            else if (objRes == null)
                result = "Dữ liệu đầu vào không hợp lệ!";

            return result;
        }

        /// <summary>
        ///     Tải danh nhiều sách HĐ
        /// </summary>
        /// <param name="proxyServer"></param>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="Listfkey"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="ListInvNo">S? HHD trong InvKey</param>
        /// <returns></returns>
        public static DataSet DownloadListInv(string proxyServer, string url, string Account, string ACpass,
            string Listfkey, string username, string pass, string ListInvNo)
        {
            // Builds its own two tables instead of calling DataResStruct: errors with error_code,
            // mess_text and xml_inv, and results with key, result and status. Nothing below adds
            // rows to the error table.
            var dsRes = new DataSet();
            var dttb = new DataTable();
            dttb.Columns.Add("error_code");
            dttb.Columns.Add("mess_text");
            dttb.Columns.Add("xml_inv");
            dsRes.Tables.Add(dttb);
            dsRes.Tables[0].TableName = "Table Error";

            var dt = new DataTable();
            dt.Columns.Add("key");
            dt.Columns.Add("result");
            dt.Columns.Add("status");
            dsRes.Tables.Add(dt);
            dsRes.Tables[1].TableName = "Table Result";

            var lstRes = new System.Collections.Generic.List<string>();
            var serviceName = serviceName0;
            var action = "DownloadInvoices";
            var result = string.Empty;
            // Keys and invoice numbers are paired by position, so K1;K2 with 12;13 pairs K1 with
            // 12 and K2 with 13. When the number list is shorter, the lookup throws and the key
            // itself is used as the number.
            var lstFkey = Listfkey.Split(';');
            var lst_so_hd = ListInvNo.Split(';');
            var nKinh = lstFkey.Count();
            for (var i = 0; i < nKinh; i++)
            {
                var key = lstFkey[i];
                var sohd = key;
                try
                {
                    sohd = lst_so_hd[i];
                }
                catch
                {
                    // ignored
                }

                result = string.Empty;
                var plugin = url;
                object[] myParam = {username, pass, key, Account, ACpass, plugin};
                // Each key is a separate DownloadInvoices call, and no link is opened here.
                var objRes = Util.Invoke(proxyServer, url, serviceName, action, myParam);
                if (objRes != null && !string.IsNullOrEmpty(objRes.ToString().Trim()))
                {
                    // A reply counts as a link whenever it contains http anywhere, a looser test
                    // than the one in DownloadInvoices.
                    if (objRes.ToString().Contains("http"))
                        result = "OK";
                    else
                        result = objRes.ToString();
                }
                else
                {
                    result = "Dữ liệu đầu vào không hợp lệ!";
                }

                // Each outcome is stored as key|number|OK or ERR|link or message, and is split
                // again after a folder is chosen.
                lstRes.Add(string.Format("{0}|{1}|{2}|{3}", key, sohd, result.Equals("OK") ? result : "ERR",
                    result.Equals("OK") ? objRes.ToString() : result));
            }

            var FolderName = string.Empty;

            // The folder is asked for only after every call has finished. If the dialog is
            // cancelled, FolderName stays empty and files are written relative to the current
            // directory.
            var fbd = new FolderBrowserDialog();
            var result2 = fbd.ShowDialog();
            if (result2 == DialogResult.OK) FolderName = fbd.SelectedPath;
            foreach (var res in lstRes)
            {
                // The fields are read back by position from the pipe-joined string.
                var key_ = res.Split('|')[0];
                var key_hdon = res.Split('|')[1];
                var status = res.Split('|')[2];
                var objRes2 = res.Split('|')[3];
                var row = dsRes.Tables[1].NewRow();
                row["key"] = key_;
                // The name is the invoice number followed by today's date in parentheses, in the
                // current culture's short pattern with / replaced by -. GetPDF later swaps dots
                // for underscores and adds .pdf.
                var FileName = Path.Combine(FolderName,
                    string.Format("{0}_{1}", key_hdon,
                        "(" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") +
                        ")"));
                // On OK the result is whatever GetPDF returns, either the link or an exception
                // message. Otherwise it is the service's own text.
                row["result"] = status.ToString().Trim().Equals("OK")
                    ? GetPDF(objRes2.ToString().Trim(), FileName)
                    : objRes2;
                row["status"] = status;
                dsRes.Tables[1].Rows.Add(row);
            }

            return dsRes;
        }

        /// <summary>
        /// Saves the file behind a link under a .pdf name built from file_name. A link that cannot
        /// be parsed also ends in the catch.
        /// </summary>
        private static string GetPDF(string ContrainFile, string file_name)
        {
            try
            {
                var myUri = new Uri(ContrainFile);
                // Quotes are replaced in the whole path, and dots only in the file name, for
                // example "C:\a.b\x.y" becomes "C:\a.b\x_y.pdf".
                file_name = file_name.Replace('"', '_');
                file_name = Path.Combine(Path.GetDirectoryName(file_name) ?? string.Empty,
                    string.Format("{0}.pdf", Path.GetFileName(file_name).Replace('.', '_')));
                using (var myWebClient = new WebClient())
                {
                    // The download completes before the WebClient is disposed. A failed download
                    // throws, and its message is returned instead of the URL.
                    myWebClient.DownloadFile(myUri, file_name);
                }

                return ContrainFile;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns a service reply into rows of dsRes. The reply is wrapped in brackets so that one
        /// JSON object parses as a one-row table; {"error":"x"} becomes a row whose error column is
        /// x.
        /// </summary>
        private static void tbError(ref DataSet dsRes, object strRes, string json_xml, string action)
        {
            var row = dsRes.Tables[0].NewRow();
            var row2 = dsRes.Tables[1].NewRow();

            // A null reply means the call returned nothing and is reported as -200.
            if (strRes == null)
            {
                row["error_code"] = "-200";
                row["mess_text"] = "Dữ liệu đầu vào không hợp lệ!";
                dsRes.Tables[0].Rows.Add(row);
                return;
            }

            try
            {
                var Dtable = JsonConvert.DeserializeObject<DataTable>("[" + strRes + "]");

                if (Dtable.Rows.Count > 0)
                {
                    if (Dtable.Columns.Contains("ok") == true)
                    {
                        //Result OK
                        row2["key"] = 10;
                        row2["xml_inv"] = "OK";
                    }

                    // An error field adds code 11 with the service message. It also logs the sent
                    // data, the action and the message through InvoiceFunc.InsertLogHDDT.
                    if (Dtable.Columns.Contains("error") == true)
                    {
                        //Result NOK
                        row["error_code"] = 11;
                        row["mess_text"] = "(MInvoice) - " + Dtable.Rows[0]["error"] + "!";
                        dsRes.Tables[0].Rows.Add(row);
                        InvoiceFunc.InsertLogHDDT("", json_xml, action, Dtable.Rows[0]["error"].ToString());
                    }
                }
                else
                {
                    // An empty array, such as the one a blank reply produces, gives -100 with the
                    // raw text.
                    row["error_code"] = "-100";
                    row["mess_text"] = "(MInvoice) - " + strRes + "!";
                    dsRes.Tables[0].Rows.Add(row);
                }
            }
            catch
            {
                row["error_code"] = 11;
                row["mess_text"] = "(MInvoice) - " + strRes + "!";
                dsRes.Tables[0].Rows.Add(row);
            }
        }

        /// <summary>
        /// Follows the same rules as the four-argument version, except that every error row also
        /// carries the sent XML in xml_inv and nothing is logged.
        /// </summary>
        private static void tbError(ref DataSet dsRes, object strRes, string xml)
        {
            var row = dsRes.Tables[0].NewRow();
            var row2 = dsRes.Tables[1].NewRow();

            if (strRes == null)
            {
                row["error_code"] = "-200";
                row["mess_text"] = "Dữ liệu đầu vào không hợp lệ!";
                row["xml_inv"] = xml;
                dsRes.Tables[0].Rows.Add(row);
                return;
            }

            try
            {
                var Dtable = JsonConvert.DeserializeObject<DataTable>("[" + strRes + "]");

                if (Dtable.Rows.Count > 0)
                {
                    if (Dtable.Columns.Contains("ok") == true)
                    {
                        //Result OK
                        row2["key"] = 10;
                        row2["xml_inv"] = "OK";
                    }

                    if (Dtable.Columns.Contains("error") == true)
                    {
                        //Result NOK
                        row["error_code"] = 11;
                        row["mess_text"] = "(MInvoice) - " + Dtable.Rows[0]["error"] + "!";
                        row["xml_inv"] = xml;
                        dsRes.Tables[0].Rows.Add(row);
                    }
                }
                else
                {
                    row["error_code"] = "-100";
                    row["mess_text"] = "(MInvoice) - " + strRes + "!";
                    row["xml_inv"] = xml;
                    dsRes.Tables[0].Rows.Add(row);
                }
            }
            catch
            {
                row["error_code"] = 11;
                row["mess_text"] = "(MInvoice) - " + strRes + "!";
                row["xml_inv"] = xml;
                dsRes.Tables[0].Rows.Add(row);
            }
        }

        /// <summary>
        /// Builds customer XML from a mapping template, Customers.xml, kept in the Template folder
        /// beside the assembly that holds StartupBase.
        /// </summary>
        private static string DataTableToXml(DataRow Data)
        {
            var xml = string.Empty;
            var xmlName = "Customers.xml";
            var xmlPath = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            xmlPath = Path.Combine(xmlPath, Path.Combine("Template\\Invoice\\M-Invoice", xmlName));
            var dsXml = new DataSet();
            // The template is read twice. As a DataSet, the columns of its first table give the
            // output element names and their order. As an XmlDocument, its text gives the source
            // column for each element.
            dsXml.ReadXml(xmlPath);
            var dtXml = dsXml.Tables[0];

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);

            xml += "<Customers>";
            // The path /Customer matches only a root element named Customer. With any other root
            // no node is found and every element is written empty.
            var lstKeyXml = xmlDoc.SelectNodes("/Customer");
            xml += "<Customer>";
            foreach (DataColumn dc in dtXml.Columns)
            {
                var ColumnName = string.Empty;
                foreach (XmlNode n in lstKeyXml)
                {
                    // Only the first matched node is used. Its child named after the output column
                    // holds the name of the row column to read; if that child is missing the
                    // indexer returns null and InnerText throws.
                    ColumnName = n[dc.ColumnName].InnerText;
                    break;
                }

                var dataValue = string.Empty;
                if (ColumnName != string.Empty)
                {
                    // Values are trimmed, and non-empty ones are wrapped in CDATA, so KH01 for an
                    // output column Code becomes <Code><![CDATA[KH01]]></Code>. Empty values give
                    // an empty element. A source column missing from the row throws.
                    dataValue = Data[ColumnName].ToString().Trim();
                    dataValue = dataValue.Equals(string.Empty) ? string.Empty : "<![CDATA[" + dataValue + "]]>";
                }

                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, dataValue);
            }

            xml += "</Customer>";
            xml += "</Customers>";

            return xml;
        }

        /// <summary>
        ///     Kiểm tra trùng fkey
        /// </summary>
        /// <param name="url"></param>
        /// <param name="Account"></param>
        /// <param name="ACpass"></param>
        /// <param name="Key"></param>
        /// <param name="username"></param>
        /// <param name="pass"></param>
        /// <param name="serialCert"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <returns></returns>
        private static bool CheckTrungFkey(string proxyServer, string url, string Account, string ACpass, string Key,
            string username, string pass,
            string serialCert, string pattern, string serial)
        {
            // Returns true when the key is free to use. Any row in table 1 of the status check
            // means the service knows the key and makes the result false. A failed check adds no
            // result row, so it leaves the result true.
            var has = true;

            // Is Released?
            var dsCheckedInv = CheckInfoInvoices(proxyServer, url, Key, Account, ACpass, username, pass, serialCert,
                pattern, serial);
            if (dsCheckedInv != null && dsCheckedInv.Tables.Count > 0 && dsCheckedInv.Tables[1].Rows.Count > 0)
                has = false;

            return has;
        }
    }
}
