/*
 * Builds invoice and customer XML from DataSet rows using XML templates, sends it with Util.Invoke
 * to remote publish, business and portal service actions, and turns each reply into a result
 * DataSet or a message string. The publish, import, replace and adjust methods share one path:
 * normalize the pattern, call GenerateInvoicesXML with a type code, write the XML to invoices.log
 * in the temp folder, and invoke. They then either parse a success reply into Tables[1] or hand
 * the reply to tbError, which fills Tables[0]. The download methods fetch base64 or HTML content
 * and let the user save and open it through a SaveFileDialog. GetFormat renders decimals for the
 * generated XML, and each generator reads its template from the Template folder beside the
 * assembly of StartupBase.
 */
using System;
using System.Data.SqlClient;
using System.Web.Security;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using System.Xml;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Linq;
using SysLib;
using DalnoLio;
using EvreDex.EInvoice;
using System.Threading;

namespace EvleRia
{
    /// <summary>
    /// Holds only static members and no fields, so no state lives between calls except the
    /// invoices.log file and EInvoice.Type_HD, which GenerateInvoicesXML may set.
    /// </summary>
    class VNPT_HSM_TT78
    {
        #region Methods

        /// <summary>
        /// Publishes one new invoice: Master row 0 and all Detail rows of data become type-2 XML
        /// sent to PublishService.ImportAndPublishInv. The returned DataSet holds either one result
        /// row in Tables[1] or one error row in Tables[0].
        /// </summary>
        public static DataSet ImportAndPublishInv(DataSet data, string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, string key, int type, int convert, string _type_hd)
        {
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            // A pattern without '/' gets '/' plus InvEnv.M_PATTERN_VNPT_TT78 appended, so pattern
            // 1 is sent as 1/ followed by that constant; a pattern that already contains '/' is
            // sent unchanged.
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;

            // Type 2 selects the new-invoice branch of GenerateInvoicesXML. This call and the log
            // write sit outside the try, so a missing template, an empty Master table or a file
            // error reaches the caller as an exception instead of a -200 row. The variable is
            // named json but holds XML.
            string json = GenerateInvoicesXML(data, 2, _type_hd);
            // Overwrites invoices.log in the temp folder on every call, so it holds only the last
            // payload generated by any method here.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), json);
            string strRes = string.Empty;
            string stt_rec = string.Empty;

            string serviceName = "PublishService";
            string action = "ImportAndPublishInv";

            DataSet dsRes = new DataSet();
            // DataResStruct supplies the result tables. In this method Tables[0] receives error
            // rows with error_code and mess_text, and Tables[1] receives the success row with
            // mau_hddt, so_seri_hddt, so_ct_hddt and key.
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            try
            {
                // The array is built in a fixed order and passed whole to Util.Invoke, so moving
                // an element changes which value lands at each position of the remote call.
                object[] param = new object[]
                {
                    Account,
                    ACpass,
                    json,
                    username,
                    pass,
                    pattern,
                    serial,
                    convert
                };

                // proxyServer and url come from the caller here, unlike cancelInv and the download
                // methods, which pass an empty proxy.
                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                // A null or whitespace reply skips parsing and goes to tbError, whose empty-input
                // path records -200.
                if(strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    // The first three characters, compared without case, decide success. A
                    // non-empty reply shorter than three characters makes Substring throw, and the
                    // catch below turns that into a -200 row.
                    if (!strAll.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                    {
                        // mau_hddt
                        string _pattern = strAll.ToString().Split(':')[1];
                        // The success reply is read as prefix:pattern;serial-fkey_number, using
                        // only the text between the first and second ':'. For OK:1/C;AB23E-K9_15,
                        // _pattern is 1/C;AB23E-K9_15, mau_hddt is 1/C, so_seri_hddt is AB23E,
                        // fkey is K9 and so_ct_hddt is 15. A missing ';', '-' or '_' causes an
                        // index-out-of-range exception, which ends in the catch as -200.
                        string mau_hddt = _pattern.Split(';')[0];
                        // Removes the '/'+suffix added above when the reply echoes it back, so the
                        // row stores the pattern as the caller gave it; a different suffix stays
                        // in place.
                        if (mau_hddt.Contains("/"))
                            mau_hddt = mau_hddt.Replace("/" + pattern_vnpt, "");
                        string so_seri_hddt = _pattern.Split(';')[1].Split('-')[0];
                        string fkey = _pattern.Split(';')[1].Split('-')[1].Split('_')[0];
                        string so_ct_hddt = _pattern.Split(';')[1].Split('-')[1].Split('_')[1];
                        // One result row is added per call, built from the first
                        // pattern;serial-fkey_number group of the reply.
                        DataRow dr = dsRes.Tables[1].NewRow();
                        dr["mau_hddt"] = mau_hddt;
                        dr["so_seri_hddt"] = so_seri_hddt;
                        dr["so_ct_hddt"] = so_ct_hddt;
                        dr["key"] = fkey;

                        dsRes.Tables[1].Rows.Add(dr);
                    }
                    else
                    {
                        // A reply starting with ERR is logged and translated by tbError, which
                        // looks up its code in dmloi_hddt.
                        tbError(ref dsRes, strAll, json, action);
                    }
                }
                else
                {
                    tbError(ref dsRes, strAll, json, action);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try, whether from the call, the parsing or
                // tbError, becomes an error row with code -200 and the exception's message.
                DataRow dr = dsRes.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;

                dsRes.Tables[0].Rows.Add(dr);
            }

            return dsRes;
        }

        /// <summary>
        /// Imports a new invoice without publishing, through PublishService.ImportInvByPattern,
        /// with the same type-2 XML as ImportAndPublishInv. Its success reply carries no invoice
        /// number, so the result row holds only the pattern, the serial and the key.
        /// </summary>
        public static DataSet ImportInvWithPattern(DataSet data, string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, string key, int type, int convert, string _type_hd)
        {
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;

            string json = GenerateInvoicesXML(data, 2, _type_hd);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), json);
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            string serviceName = "PublishService";
            string action = "ImportInvByPattern";

            try
            {
                pass = InvoiceFunc.Decrypt(pass);

                // The credentials sent here come from EInfo, with servicePass and password passed
                // through InvoiceFunc.Decrypt, not from the Account, ACpass, username and pass
                // arguments.
                object[] param = new object[] {
                    EInfo.serviceUser,
                    InvoiceFunc.Decrypt(EInfo.servicePass),
                    json,
                    EInfo.username,
                    InvoiceFunc.Decrypt(EInfo.password),
                    pattern,
                    serial,
                    convert
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    // kiểm tra kết quả trả về không có ERR
                    if (!strAll.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                    {
                        // mau_hddt
                        string _pattern = strAll.ToString().Split(':')[1];
                        // The success reply is read as prefix:pattern;serial-key. For
                        // OK:1/C;AB23E-K9, mau_hddt is 1/C and so_seri_hddt is AB23E. The text
                        // after '-', K9, goes into the key column even though the variable is
                        // named so_ct_hddt.
                        string mau_hddt = _pattern.Split(';')[0];
                        string so_seri_hddt = _pattern.Split(';')[1].Split('-')[0];
                        string so_ct_hddt = _pattern.Split(';')[1].Split('-')[1];

                        DataRow dr = dsRes.Tables[1].NewRow();
                        if (mau_hddt.Contains("/"))
                            mau_hddt = mau_hddt.Replace("/" + pattern_vnpt, "");
                        dr["mau_hddt"] = mau_hddt;
                        dr["so_seri_hddt"] = so_seri_hddt;
                        // No invoice number exists at import time, so so_ct_hddt is stored empty.
                        dr["so_ct_hddt"] = string.Empty;
                        dr["key"] = so_ct_hddt;
                        dsRes.Tables[1].Rows.Add(dr);
                    }
                    else
                    {
                        tbError(ref dsRes, strAll, json, action);
                    }
                }
                else
                {
                    tbError(ref dsRes, strAll, json, action);
                }
            }
            catch (Exception ex)
            {
                DataRow dr = dsRes.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;

                dsRes.Tables[0].Rows.Add(dr);
            }

            return dsRes;
        }

        /// <summary>
        /// Cancels the invoice identified by fkey through BusinessService.cancelInv and returns a
        /// message string: OK:1 on success, a code with a Vietnamese explanation for the listed
        /// errors, and an empty string for anything else.
        /// </summary>
        public static string cancelInv(string url, string Account, string ACpass, string username, string pass, string fkey)
        {
            string strRes = "";

            string serviceName = "BusinessService";
            string action = "cancelInv";
            // An empty proxy is passed to Util.Invoke; this method takes no proxy parameter.
            string proxyServer = "";

            try
            {
                object[] param = new object[] { 
                    Account,
                    ACpass,
                    fkey,
                    username,
                    pass
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);
                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    // Any reply whose trimmed, upper-cased text begins with OK counts as success,
                    // so OK:1 and ok:xyz both return OK:1.
                    if (strAll.ToString().Trim().ToUpper().IndexOf("OK") == 0)
                        strRes = "OK:1";
                    else
                    {
                        // Matched on the exact trimmed text with case kept. An unlisted code such
                        // as ERR:3, or ERR:1 followed by more text, falls through with strRes
                        // still empty.
                        switch (strAll.ToString().Trim())
                        {
                            case "ERR:1":
                                strRes = "ERR:1 Tài khoản đăng nhập sai hoặc không có quyền";
                                break;
                            case "ERR:2":
                                strRes = "ERR:2 Không tìm thấy hóa đơn";
                                break;
                            case "ERR:6":
                                strRes = "ERR:6 Lỗi không xác định";
                                break;
                            case "ERR:7":
                                strRes = "ERR:7 Không tìm thấy thông tin công ty tương ứng, hoặc lỗi không xác định";
                                break;
                            case "ERR:8":
                                strRes = "ERR:8 Hóa đơn đã bị điều chỉnh / hủy / hóa đơn mới tạo không thể hủy được";
                                break;
                            case "ERR:9":
                                strRes = "ERR:9 Hóa đơn đã thanh toán, không cho phép hủy";
                                break;
                            case "ERR:20":
                                strRes = "ERR:20 Dải hóa đơn hết, User/Account không có quyền với Serial/Pattern và serial không phù hợp";
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Empty is returned for a null or blank reply, an unlisted error and any exception,
            // which the empty catch discards; callers can recognise success only by the OK:1
            // prefix.
            return strRes;
        }
        /// <summary>
        /// Sends a replacement for the invoice fkey to BusinessService.ReplaceInvoiceAction, using
        /// type-4 XML wrapped in ReplaceInv. The result and error tables are filled as in
        /// ImportAndPublishInv, but the success reply uses ';' instead of '-' between the serial
        /// and the key.
        /// </summary>
        public static DataSet ReplaceInvoiceAction(DataSet data, string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, string fkey, int type, int convert, string _type_hd)
        {
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;
            string json = GenerateInvoicesXML(data, 4, _type_hd);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), json);
            string strRes = string.Empty;
            string stt_rec = string.Empty;

            string serviceName = "BusinessService";
            string action = "ReplaceInvoiceAction";

            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            try
            {
                // Here fkey names the invoice being replaced, and an empty string fills the sixth
                // position. pattern and serial come after convert, an order that differs from the
                // publish call.
                object[] param = new object[] { 
                    Account,
                    ACpass,
                    json,
                    username,
                    pass,
                    fkey,
                    "",
                    convert,
                    pattern,
                    serial
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    if (!strAll.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                    {
                        // The success reply is read as prefix:pattern;serial;key_number. For
                        // OK:1/C;AB23E;K9_16, mau_hddt is 1/C, so_seri_hddt is AB23E, key is K9
                        // and so_ct_hddt is 16. Unlike the publish path, the pattern keeps any '/'
                        // suffix.
                        string _pattern = strAll.ToString().Split(':')[1];
                        string mau_hddt = _pattern.Split(';')[0];
                        string so_seri_hddt = _pattern.Split(';')[1];
                        string key = _pattern.Split(';')[2].Split('_')[0];
                        string so_ct_hddt = _pattern.Split(';')[2].Split('_')[1];
                        DataRow dr = dsRes.Tables[1].NewRow();
                        dr["mau_hddt"] = mau_hddt;
                        dr["so_seri_hddt"] = so_seri_hddt;
                        dr["so_ct_hddt"] = so_ct_hddt;
                        dr["key"] = key;

                        dsRes.Tables[1].Rows.Add(dr);
                    }
                    else
                    {
                        tbError(ref dsRes, strAll, json, action);
                    }
                }
                else
                {
                    tbError(ref dsRes, strAll, json, action);
                }
            }
            catch (Exception ex)
            {
                DataRow dr = dsRes.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;

                dsRes.Tables[0].Rows.Add(dr);
            }

            return dsRes;
        }

        /// <summary>
        /// Sends an adjustment for the invoice fkey to BusinessService.AdjustInvoiceAction with
        /// type-3 XML, which also carries the loai_dc value of Master row 0 in a Type element.
        /// Parameter order, reply parsing and error handling match ReplaceInvoiceAction.
        /// </summary>
        public static DataSet AdjustInvoiceAction(DataSet data, string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, string fkey, int type, int convert, string _type_hd)
        {
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;
            string json = GenerateInvoicesXML(data, 3, _type_hd);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), json);
            string strRes = string.Empty;
            string stt_rec = string.Empty;

            string serviceName = "BusinessService";
            string action = "AdjustInvoiceAction";

            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);

            try
            {
                object[] param = new object[] { 
                    Account,
                    ACpass,
                    json,
                    username,
                    pass,
                    fkey,
                    "",
                    convert,
                    pattern,
                    serial
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    if (!strAll.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                    {
                        // Uses the same prefix:pattern;serial;key_number layout as the replace
                        // reply; a reply without the third ';' part throws and is recorded as
                        // -200.
                        string _pattern = strAll.ToString().Split(':')[1];
                        string mau_hddt = _pattern.Split(';')[0];
                        string so_seri_hddt = _pattern.Split(';')[1];
                        string key = _pattern.Split(';')[2].Split('_')[0];
                        string so_ct_hddt = _pattern.Split(';')[2].Split('_')[1];

                        DataRow dr = dsRes.Tables[1].NewRow();
                        dr["mau_hddt"] = mau_hddt;
                        dr["so_seri_hddt"] = so_seri_hddt;
                        dr["so_ct_hddt"] = so_ct_hddt;
                        dr["key"] = key;

                        dsRes.Tables[1].Rows.Add(dr);
                    }
                    else
                    {
                        tbError(ref dsRes, strAll, json, action);
                    }
                }
                else
                {
                    tbError(ref dsRes, strAll, json, action);
                }
            }
            catch (Exception ex)
            {
                DataRow dr = dsRes.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;

                dsRes.Tables[0].Rows.Add(dr);
            }

            return dsRes;
        }

        /// <summary>
        /// Gets an invoice document by fkey and returns a message. With no convertname it downloads
        /// the PDF through downloadInvPDFFkeyNoPay and returns an empty string on success. With a
        /// convertname it fetches HTML through convertForVerifyFkey, saves it and returns OK. Only
        /// fkey and the user credentials are sent to the service.
        /// </summary>
        public static string DownloadPDF(string url, string fkey, string userName, string userPass, string file_name, string pattern, string serial, string so_ct_hddt, string convertname)
        {
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;
            string strRes = "";

            // convertname serves only to choose between the two branches; its content is not read.
            if (string.IsNullOrEmpty(convertname))
            {
                string serviceName = "PortalService";
                string action = "downloadInvPDFFkeyNoPay";
                string proxyServer = "";
                try
                {
                    string key = string.Format("{0};{1};{2}", pattern, serial, so_ct_hddt);
                    object[] param = new object[] {
                    fkey,
                    userName,
                    userPass
                };

                    object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                    if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                    {
                        // An error reply is matched on its whole text. Only ERR:1 and ERR:6 get a
                        // message; any other ERR leaves strRes empty, the same value a successful
                        // download returns.
                        if (strAll.ToString().StartsWith("ERR"))
                        {
                            switch (strAll.ToString())
                            {
                                case "ERR:1":
                                    strRes = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                                    break;
                                case "ERR:6":
                                    strRes = "(VNPT) - Không tìm thấy hóa đơn!";
                                    break;
                            }
                        }
                        else
                        {
                            // Any other reply is taken as base64 PDF content. Text that is not
                            // valid base64 throws FormatException, which the empty catch discards,
                            // so the method returns an empty string and no dialog appears.
                            byte[] bytes = Convert.FromBase64String(strAll.ToString());
                            // fkey, not file_name, becomes the suggested file name.
                            ShowPdf(bytes, fkey);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // Hóa đơn đã phát hành thì mặc định chuyển luôn sang HTML
                string serviceName = "PortalService";
                string action = "convertForVerifyFkey";
                string proxyServer = "";

                object[] param = new object[]
                {
                    fkey,
                    userName,
                    userPass
                };

                // This branch has no try, so a failure in Util.Invoke, or a reply that is not a
                // string, reaches the caller as an exception.
                string strAll = (string)Util.Invoke(proxyServer, url, serviceName, action, param);

                if (strAll != null)
                {
                    // Substring(0, 5) throws on replies shorter than 5 characters. An ERR reply is
                    // matched on its whole code, and any reply that is not an error is saved as HTML.
                    switch (strAll.Trim().ToUpper().StartsWith("ERR:") ? strAll.Trim().ToUpper().Split(' ')[0] : strAll.Substring(0, 5).ToUpper())
                    {
                        // For example, ERR:6 followed by a description is matched as ERR:6,
                        // because only the text before the first space counts.
                        case "ERR:1":
                            strRes = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                            break;
                        case "ERR:2":
                            strRes = "(VNPT) - Chuỗi token không chính xác!";
                            break;
                        case "ERR:5":
                            strRes = "(VNPT) - Có lỗi xảy ra!";
                            break;
                        case "ERR:6":
                            strRes = "(VNPT) - Không tìm thấy hóa đơn!";
                            break;
                        case "ERR:8":
                            strRes = "(VNPT) - Hóa đơn đã chuyển đổi!";
                            break;
                        // Unlisted error codes such as ERR:3 or ERR:10 reach this default and are
                        // returned with the fixed prefix. Any reply that does not start with ERR
                        // is treated as HTML.
                        default:
                            if (strAll.Trim().ToUpper().StartsWith("ERR"))
                            {
                                strRes = "(VNPT) - " + strAll.Trim();
                                break;
                            }
                            try
                            {
                                // The dialog steps repeat those of ShowPdf, but the content is
                                // written as text and the only filter offered is HTML.
                                SaveFileDialog saveFileDialog = new SaveFileDialog();
                                var filenameTemp = file_name;
                                filenameTemp = filenameTemp.Replace('"', '_').Replace(".", "_");
                                filenameTemp = $"{filenameTemp} ({DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-")})";
                                saveFileDialog.FileName = filenameTemp;
                                saveFileDialog.Filter = "HTML|*.html";
                                saveFileDialog.Title = "Save a file";
                                if (!saveFileDialog.ValidateNames)
                                {
                                    saveFileDialog.FileName = "";
                                }
                                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                {
                                    if (!String.IsNullOrEmpty(saveFileDialog.FileName))
                                    {
                                        // The reply text is written as received, not in the
                                        // trimmed form used for matching.
                                        File.WriteAllText(saveFileDialog.FileName, strAll);
                                        if (File.Exists(saveFileDialog.FileName))
                                        {
                                            System.Diagnostics.Process.Start(saveFileDialog.FileName);
                                        }
                                    }
                                }
                                // OK is returned once the dialog closes, whether the user saved
                                // the file or cancelled.
                                strRes = "OK";
                            }
                            catch (Exception ex)
                            {
                                // Only dialog and file errors are caught here; the exception
                                // message becomes the return value.
                                strRes = ex.Message;
                            }
                            break;
                    }
                }
                else strRes = "Dữ liệu đầu vào không hợp lệ!";
            }

            return strRes;
        }

        /// <summary>
        /// Tải dữ liệu XML
        /// </summary>
        public static string DownloadXML(string url, string fkey, string userName, string userPass, string file_name, string pattern, string serial, string so_ct_hddt)
        {
            // Works like the PDF branch of DownloadPDF but calls downloadInvFkeyNoPay. The same
            // two error codes are mapped, and every other outcome, success included, returns an
            // empty string.
            string pattern_vnpt = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + pattern_vnpt;
            string strRes = "";

            string serviceName = "PortalService";
            string action = "downloadInvFkeyNoPay";
            string proxyServer = "";
            try
            {
                string key = string.Format("{0};{1};{2}", pattern, serial, so_ct_hddt);
                object[] param = new object[] {
                    fkey,
                    userName,
                    userPass
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);

                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    if (strAll.ToString().StartsWith("ERR"))
                    {
                        switch (strAll.ToString())
                        {
                            case "ERR:1":
                                strRes = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                                break;
                            case "ERR:6":
                                strRes = "(VNPT) - Không tìm thấy hóa đơn!";
                                break;
                        }
                    }
                    else
                    {
                        byte[] bytes = Convert.FromBase64String(strAll.ToString());
                        // The XML filter replaces the default PDF one; fkey is again the suggested
                        // file name.
                        ShowPdf(bytes, fkey, "XML|*.xml");
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return strRes;
        }

        /// <summary>
        /// Show file PDF ra cho người dùng chọn vị trí lưu lên máy tính cá nhân
        /// </summary>
        public static void ShowPdf(byte[] bytes, string file_name, string filter = "PDF|*.pdf")
        {
            // Asks the user where to save bytes, writes them and opens the saved file. Cancelling
            // the dialog writes nothing and raises no error. The dialog is modal, so the call
            // blocks and has to run on a thread that can show WinForms dialogs.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            var filenameTemp = file_name;
            filenameTemp = filenameTemp.Replace('"', '_').Replace(".", "_");
            // Builds the suggested name from file_name with '"' and '.' turned into '_', followed
            // by today's date in the current culture's short date pattern with '/' changed to '-'.
            // Under a dd/MM/yyyy culture, K9.1 becomes K9_1 (dd-MM-yyyy) with the actual date
            // filled in, which keeps '/' out of the file name.
            filenameTemp = $"{filenameTemp} ({DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-")})";
            saveFileDialog.FileName = filenameTemp;
            saveFileDialog.Filter = filter;
            saveFileDialog.Title = "Save a file";
            if (!saveFileDialog.ValidateNames)
            {
                saveFileDialog.FileName = "";
            }
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                if (!String.IsNullOrEmpty(saveFileDialog.FileName))
                {
                    // File.WriteAllBytes replaces any existing file of that name.
                    File.WriteAllBytes(saveFileDialog.FileName, bytes);
                    if (File.Exists(saveFileDialog.FileName))
                    {
                        // Opens the file with the program the system associates with its
                        // extension. This method catches nothing itself, so a failure here reaches
                        // its caller.
                        System.Diagnostics.Process.Start(saveFileDialog.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the rows of data.Tables[0] as customer XML to PublishService.UpdateCus, with the
        /// given username and pass and a fixed 0 as the last parameter, and returns OK:1 or an ERR
        /// message.
        /// </summary>
        public static string UpdateCustomer(string url, string username, string pass, DataSet data)
        {
            string strRes = "";

            string serviceName = "PublishService";
            string action = "UpdateCus";
            string proxyServer = "";

            // The customer XML is written to the same invoices.log, replacing any invoice payload
            // left there. It is built before the try, so template or data errors reach the caller.
            string json = GenerateCustomersXML(data);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), json);

            try
            {
                object[] param = new object[] 
                {
                    json,
                    username,
                    pass,
                    0
                };

                object strAll = Util.Invoke(proxyServer, url, serviceName, action, param);
                if (strAll != null && !string.IsNullOrEmpty(strAll.ToString().Trim()))
                {
                    // The service answers with a number: -1, -2, -3 and -5 map to ERR messages,
                    // and any other non-blank reply, including other negative numbers, is taken as
                    // success.
                    switch (strAll.ToString().Trim())
                    {
                        case "-1":
                            strRes = "ERR:1:Tài khoản đăng nhập sai hoặc không có quyền thêm khách hàng";
                            break;
                        case "-2":
                            strRes = "ERR:2:Không import được khách hàng vào db";
                            break;
                        case "-3":
                            strRes = "ERR:3:Dữ liệu xml đầu vào không đúng quy định";
                            break;
                        case "-5":
                            strRes = "ERR:5:Lỗi đang chờ xác nhận phía VNPT";
                            break;
                        default:
                            strRes = "OK:1";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // An empty string means the reply was null or blank, or an exception was discarded.
            return strRes;
        }

        /// <summary>
        /// Turns Master row 0 and every Detail row into one invoice XML string for the given type:
        /// 2 wraps it in Invoices/Inv, 4 in ReplaceInv and 3 in AdjustInv, while 9 and any other
        /// type return an empty string. Element names come from the columns the template defines,
        /// and the text of each template element names the Master or Detail column to read.
        /// </summary>
        public static string GenerateInvoicesXML(DataSet dsData, int type, string type_hd)
        {
            // Templates are resolved relative to the folder of the assembly that defines
            // StartupBase, not the working directory.
            string templateFile = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            string pathTemplate = "";
            // Kiểm tra xem nếu là hóa đơn (VAT) hay tờ khai (NON-VAT) để lựa chọn template tương ứng
            if (string.IsNullOrEmpty(EInvoice.Type_HD)) EInvoice.Type_HD = "INVOICES";
            // EInvoice.Type_HD is set to INVOICES when it is empty, a change that other code
            // reading it will see. Both branches pick InvEnv.M_TEMPLATE_VNPT.
            if (EInvoice.Type_HD.Equals("INVOICES")) pathTemplate = InvEnv.M_TEMPLATE_VNPT;                
            else pathTemplate = InvEnv.M_TEMPLATE_VNPT;

            templateFile = Path.Combine(templateFile, Path.Combine("Template\\Invoice\\VNPT\\HSM_TT78", pathTemplate));

            DataSet dsTmpl = new DataSet();
            // The template is read twice. As a DataSet, its inferred Invoice and Product tables
            // give the output element names and their order. As an XmlDocument, the text of its
            // elements names the source column for each element.
            dsTmpl.ReadXml(templateFile);

            XmlDocument doc = new XmlDocument();
            doc.Load(templateFile);

            // Both tables must exist in dsData, and Master needs at least one row and a stt_rec
            // column, or the indexers throw.
            DataTable dtMaster = dsData.Tables["Master"];
            DataTable dtDetail = dsData.Tables["Detail"];

            string xml = string.Empty;

            switch (type)
            {
                case 2: // Tạo mới hoá đơn
                    #region Tạo mới hoá đơn

                    // The output is built by string concatenation, so values are inserted as text
                    // with no escaping except the CDATA wrapping applied to strings.
                    xml += "<Invoices>";
                    xml += "<Inv>";
                    // stt_rec of Master row 0 becomes the key element; the template's own key
                    // column is skipped below so that key is not written twice.
                    xml += "<key>" + dtMaster.Rows[0]["stt_rec"].ToString().Trim() + "</key>";
                    DataTable dtInvoice = dsTmpl.Tables["Invoice"];

                    xml += "<Invoice>";
                    XmlNodeList nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice");
                    // Each column of the template's Invoice table becomes one child element, in
                    // column order.
                    foreach (DataColumn dc in dtInvoice.Columns)
                    {
                        string field = string.Empty;
                        // Every path through this loop breaks, so only the first Invoice node of
                        // the template is consulted; if its inner XML lacks the column name, field
                        // stays empty.
                        foreach (XmlNode nodeList in nodeListInvoice)
                        {
                            try
                            {
                                string columnName = dc.ColumnName;

                                // InnerXml.Contains is a substring test, so a name that appears
                                // only inside a longer name passes it. The indexer then returns
                                // null, the NullReferenceException is caught, and field stays
                                // empty.
                                if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                {
                                    break;
                                }
                                
                                field = nodeList[dc.ColumnName].InnerText;
                                break;
                            }
                            catch (Exception ex)
                            {
                                break;
                            }
                        }

                        // Columns whose name appears nowhere in the template text produce no
                        // element; a template column with an empty mapping still produces an empty
                        // element.
                        if (doc.InnerXml.Contains(dc.ColumnName))
                            if (!dc.ColumnName.Equals("key"))
                            {
                                string value = string.Empty;
                                if (field != string.Empty)
                                {
                                    // DBNull gives an empty string and matches neither type test,
                                    // so it is written empty. Non-empty strings are wrapped in
                                    // CDATA, and other types such as dates or integers are written
                                    // with ToString as they are.
                                    value = dtMaster.Rows[0][field].ToString().Trim();

                                    if (dtMaster.Rows[0][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtMaster.Rows[0][field].GetType() == typeof(decimal))
                                    {
                                        // A zero decimal is written as 0 whatever its scale, so
                                        // 0.00 gives 0.
                                        if (dtMaster.Rows[0][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtMaster.Rows[0][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            // Non-zero decimals go through GetFormat; the value
                                            // written is its text with InvEnv.M_NUM_POINT replaced
                                            // by '.'.
                                            var fm = GetFormat(((decimal)dtMaster.Rows[0][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                // An empty field still yields an element such as <Name></Name>,
                                // since the tag is written whatever the mapping found.
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                    }

                    // Products is opened inside Invoice, matching the template path
                    // /Invoices/Inv/Invoice/Products/Product used for the mappings.
                    xml += "<Products>";
                    //Tạo TAG PRODUCT
                    nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice/Products/Product");
                    DataTable dtProduct = dsTmpl.Tables["Product"];
                    // One Product element is written per Detail row, in row order; an empty Detail
                    // table gives <Products></Products>.
                    int iCount = dtDetail.Rows.Count;
                    for (int i = 0; i < iCount; i++)
                    {
                        xml += "<Product>";
                        foreach (DataColumn dc in dtProduct.Columns)
                        {
                            string field = string.Empty;
                            foreach (XmlNode nodeList in nodeListInvoice)
                            {
                                try
                                {
                                    string columnName = dc.ColumnName;

                                    if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                    {
                                        break;
                                    }

                                    field = nodeList[dc.ColumnName].InnerText;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    break;
                                }
                            }

                            var value = string.Empty;

                            // Unlike the Invoice columns, a Product column named key is not
                            // skipped.
                            if (doc.InnerXml.Contains(dc.ColumnName))
                            {
                                if (field != string.Empty)
                                {
                                    value = dtDetail.Rows[i][field].ToString().Trim();
                                    if (dtDetail.Rows[i][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtDetail.Rows[i][field].GetType() == typeof(decimal))
                                    {
                                        if (dtDetail.Rows[i][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtDetail.Rows[i][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            var fm = GetFormat(((decimal)dtDetail.Rows[i][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                // Detail row i supplies the value, converted by the same rules as
                                // the Master fields.
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                        }

                        xml += "</Product>";
                    }

                    xml += "</Products>";

                    xml += "</Invoice>";
                    xml += "</Inv>";
                    xml += "</Invoices>";
                    break;
                #endregion
                // The replace payload has ReplaceInv as its root, with no Inv or Invoice wrapper:
                // the invoice fields and Products sit directly under it, while the mappings are
                // still read from the /Invoices/Inv/Invoice path of the template.
                case 4: // Thay thế hoá đơn
                    #region Thay thế hoá đơn hoá đơn

                    xml += "<ReplaceInv>";
                    xml += "<key>" + dtMaster.Rows[0]["stt_rec"].ToString().Trim() + "</key>";
                    dtInvoice = dsTmpl.Tables["Invoice"];

                    nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice");
                    foreach (DataColumn dc in dtInvoice.Columns)
                    {
                        string field = string.Empty;
                        foreach (XmlNode nodeList in nodeListInvoice)
                        {
                            try
                            {
                                string columnName = dc.ColumnName;

                                if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                {
                                    break;
                                }

                                field = nodeList[dc.ColumnName].InnerText;
                                break;
                            }
                            catch (Exception ex)
                            {
                                break;
                            }
                        }

                        if (doc.InnerXml.Contains(dc.ColumnName))
                            if (!dc.ColumnName.Equals("key"))
                            {
                                string value = string.Empty;
                                if (field != string.Empty)
                                {
                                    value = dtMaster.Rows[0][field].ToString().Trim();
                                    if (dtMaster.Rows[0][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtMaster.Rows[0][field].GetType() == typeof(decimal))
                                    {
                                        if (dtMaster.Rows[0][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtMaster.Rows[0][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            var fm = GetFormat(((decimal)dtMaster.Rows[0][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                    }

                    xml += "<Products>";
                    //Tạo TAG PRODUCT
                    nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice/Products/Product");
                    dtProduct = dsTmpl.Tables["Product"];
                    iCount = dtDetail.Rows.Count;
                    for (int i = 0; i < iCount; i++)
                    {
                        xml += "<Product>";
                        foreach (DataColumn dc in dtProduct.Columns)
                        {
                            string field = string.Empty;
                            foreach (XmlNode nodeList in nodeListInvoice)
                            {
                                try
                                {
                                    string columnName = dc.ColumnName;

                                    if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                    {
                                        break;
                                    }

                                    field = nodeList[dc.ColumnName].InnerText;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    break;
                                }
                            }

                            var value = string.Empty;

                            if (doc.InnerXml.Contains(dc.ColumnName))
                            {
                                if (field != string.Empty)
                                {
                                    value = dtDetail.Rows[i][field].ToString().Trim();
                                    if (dtDetail.Rows[i][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtDetail.Rows[i][field].GetType() == typeof(decimal))
                                    {
                                        if (dtDetail.Rows[i][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtDetail.Rows[i][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            var fm = GetFormat(((decimal)dtDetail.Rows[i][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                        }

                        xml += "</Product>";
                    }

                    xml += "</Products>";

                    xml += "</ReplaceInv>";
                    break;
                #endregion
                // The adjustment payload matches the replacement one except for the AdjustInv root
                // and a trailing Type element.
                case 3: // Điều chỉnh hoá đơn
                    #region Điều chỉnh hoá đơn

                    xml += "<AdjustInv>";
                    xml += "<key>" + dtMaster.Rows[0]["stt_rec"].ToString().Trim() + "</key>";
                    dtInvoice = dsTmpl.Tables["Invoice"];

                    nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice");
                    foreach (DataColumn dc in dtInvoice.Columns)
                    {
                        string field = string.Empty;
                        foreach (XmlNode nodeList in nodeListInvoice)
                        {
                            try
                            {
                                string columnName = dc.ColumnName;

                                if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                {
                                    break;
                                }

                                field = nodeList[dc.ColumnName].InnerText;
                                break;
                            }
                            catch (Exception ex)
                            {
                                break;
                            }
                        }

                        if (doc.InnerXml.Contains(dc.ColumnName))
                            if (!dc.ColumnName.Equals("key"))
                            {
                                string value = string.Empty;
                                if (field != string.Empty)
                                {
                                    value = dtMaster.Rows[0][field].ToString().Trim();
                                    if (dtMaster.Rows[0][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtMaster.Rows[0][field].GetType() == typeof(decimal))
                                    {
                                        if (dtMaster.Rows[0][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtMaster.Rows[0][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            var fm = GetFormat(((decimal)dtMaster.Rows[0][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                    }

                    xml += "<Products>";
                    //Tạo TAG PRODUCT
                    nodeListInvoice = doc.SelectNodes("/Invoices/Inv/Invoice/Products/Product");
                    dtProduct = dsTmpl.Tables["Product"];
                    iCount = dtDetail.Rows.Count;
                    for (int i = 0; i < iCount; i++)
                    {
                        xml += "<Product>";
                        foreach (DataColumn dc in dtProduct.Columns)
                        {
                            string field = string.Empty;
                            foreach (XmlNode nodeList in nodeListInvoice)
                            {
                                try
                                {
                                    string columnName = dc.ColumnName;

                                    if (!nodeList.InnerXml.Contains(dc.ColumnName))
                                    {
                                        break;
                                    }

                                    field = nodeList[dc.ColumnName].InnerText;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    break;
                                }
                            }

                            var value = string.Empty;

                            if (doc.InnerXml.Contains(dc.ColumnName))
                            {
                                if (field != string.Empty)
                                {
                                    value = dtDetail.Rows[i][field].ToString().Trim();

                                    if (dtDetail.Rows[i][field].GetType() == typeof(string))
                                        value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                    else if (dtDetail.Rows[i][field].GetType() == typeof(decimal))
                                    {
                                        if (dtDetail.Rows[i][field].ToString().Trim().Equals(string.Empty) || ((decimal)dtDetail.Rows[i][field] == 0))
                                            value = "0";
                                        else
                                        {
                                            var fm = GetFormat(((decimal)dtDetail.Rows[i][field]));
                                            value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                            value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                        }
                                    }
                                }
                                xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                            }
                        }

                        xml += "</Product>";
                    }

                    xml += "</Products>";

                    // loai_dc of Master row 0 goes into Type as plain text without CDATA; the
                    // column must exist or the indexer throws.
                    xml += "<Type>" + dtMaster.Rows[0]["loai_dc"].ToString().Trim() + "</Type>";

                    xml += "</AdjustInv>";
                    break;
                #endregion
                // Type 9 has its own case but, like any unlisted type, leaves xml empty.
                case 9:
                    break;
            }

            return xml;
        }

        /// <summary>
        /// Builds a Customers document with one Customer element per row of data.Tables[0], mapping
        /// columns through the Customers.xml template the same way GenerateInvoicesXML maps invoice
        /// fields.
        /// </summary>
        public static string GenerateCustomersXML(DataSet data)
        {
            string templateFile = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);

            string pathTemplate = "Customers.xml";

            templateFile = Path.Combine(templateFile, Path.Combine("Template\\Invoice\\VNPT\\HSM_TT78", pathTemplate));

            DataSet dsTmpl = new DataSet();
            dsTmpl.ReadXml(templateFile);

            XmlDocument doc = new XmlDocument();
            doc.Load(templateFile);

            // Only the first table of data is read and all its rows are sent; an empty table gives
            // <Customers></Customers>.
            DataTable dt = data.Tables[0];

            string xml = string.Empty;

            xml += "<Customers>";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                xml += "<Customer>";
                // The template table and node list are fetched again for each row, though neither
                // depends on i.
                DataTable dtCus = dsTmpl.Tables["Customer"];
                XmlNodeList nodeList = doc.SelectNodes("/Customers/Customer");
                foreach (DataColumn dc in dtCus.Columns)
                {
                    string field = string.Empty;
                    foreach (XmlNode rows in nodeList)
                    {
                        try
                        {
                            string columnName = dc.ColumnName;                            
                            // There is no InnerXml test here: when the first Customer node lacks
                            // the element, the indexer returns null, the exception is caught, and
                            // field stays empty.
                            field = rows[dc.ColumnName].InnerText;
                            break;
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                    }

                    if (doc.InnerXml.Contains(dc.ColumnName))
                        if (!dc.ColumnName.Equals("key"))
                        {
                            string value = string.Empty;
                            if (field != string.Empty)
                            {
                                value = dt.Rows[i][field].ToString().Trim();
                                if (dt.Rows[i][field].GetType() == typeof(string))
                                    value = value.Equals(string.Empty) ? string.Empty : "<![CDATA[" + value + "]]>";
                                else if (dt.Rows[i][field].GetType() == typeof(decimal))
                                {
                                    if (dt.Rows[i][field].ToString().Trim().Equals(string.Empty) || ((decimal)dt.Rows[i][field] == 0))
                                        value = "0";
                                    else
                                    {
                                        var fm = GetFormat(((decimal)dt.Rows[i][field]));
                                        value = fm.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                        value = fm.Replace(InvEnv.M_NUM_POINT, ".");
                                    }
                                }
                            }
                            // As with invoices, a key column is not written and an unmapped column
                            // yields an empty element.
                            xml += string.Format("<{0}>{1}</{0}>", dc.ColumnName, value);
                        }
                }

                xml += "</Customer>";
            }
            xml += "</Customers>";

            return xml;
        }
        #endregion

        #region Paricular Methods

        /// <summary>
        /// Turns a decimal into text for the XML using value.ToString() under the current culture,
        /// treating ',' as that text's decimal separator. Under a ',' culture, 12,50 returns 12,50,
        /// and 3,00 returns 3 because 3,00 equals the rounded 3 and only the integer part is kept.
        /// Under a '.' culture no ',' appears, so 12.50 and 3.00 are returned as ToString gives
        /// them.
        /// </summary>
        private static string GetFormat(decimal value)
        {
            if (value.ToString().Split(',').Count() > 1)
            {
                // Decimal comparison ignores scale, so 3,00 equals 3 and takes the else branch.
                // Math.Round with AwayFromZero turns 2,5 into 3, which differs from 2,5.
                if (value != decimal.Parse(Math.Round(value, MidpointRounding.AwayFromZero).ToString()))
                {
                    bool allZero = false;

                    // These are the digits after the first ','.
                    char[] chartCheck = value.ToString().Split(',')[1].ToCharArray();
                    // allZero ends true only when every fraction digit is '0'. An empty fraction
                    // leaves it false.
                    foreach (char c in chartCheck)
                    {
                        if (c == '0')
                            allZero = true;
                        else
                        {
                            allZero = false;
                            break;
                        }
                    }

                    if (allZero)
                        return value.ToString().Split(',')[0];
                    else
                        return value.ToString();
                }
                else
                    return value.ToString().Split(',')[0];
            }
            else
                return value.ToString();
        }

        /// <summary>
        /// Adds one error row to dsRes.Tables[0] for a failed reply. The code is the part after the
        /// first ':', cut to its first two characters when longer than three. It is looked up in
        /// the dmloi_hddt table by ma_loi, and the call is logged through InvoiceFunc.InsertLogHDDT
        /// with the payload and action.
        /// </summary>
        private static void tbError(ref DataSet dsRes, object strRes, string json_xml, string action)
        {
            DataRow dr = dsRes.Tables[0].NewRow();
            // A null or blank reply skips the lookup and the logging and yields -200 with the
            // invalid-input message.
            if (strRes != null && strRes.ToString().Trim() != string.Empty)
            {
                string[] mesages = strRes.ToString().Split(':');
                // A reply without ':' throws IndexOutOfRangeException here. The callers call
                // tbError inside their try, so this becomes a -200 row with the exception message.
                string error_code = strRes.ToString().Split(':')[1];
                // ERR:20 gives 20 and ERR:5 gives 5. ERR:3 bad data has a part longer than three,
                // so its first two characters, 3 and a space, are taken and trimmed to 3. A part
                // of exactly three characters, such as 123, is kept whole.
                if (strRes.ToString().Split(':')[1].Length > 3)
                    error_code = strRes.ToString().Split(':')[1].Substring(0, 2).Trim();

                // The code is passed as a parameter, not concatenated into the query text.
                SqlCommand sqlQry = new SqlCommand("select * from dmloi_hddt where ma_loi = @ma_loi");
                sqlQry.Parameters.AddWithValue("@ma_loi", error_code);
                DataSet ds = Sql.ExcuteReader(sqlQry);

                // Logging runs before the lookup result is checked, so it happens whether or not
                // the code is known.
                InvoiceFunc.InsertLogHDDT(error_code, json_xml, action, strRes.ToString());

                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    dr["error_code"] = ds.Tables[0].Rows[0]["ma_loi"].ToString();
                    // StartupBase.M_LAN equal to V selects noi_dung, any other value noi_dung2;
                    // the text gets a fixed prefix and a trailing '!'.
                    dr["mess_text"] = "(VNPT) - " + (StartupBase.M_LAN.Equals("V") ? ds.Tables[0].Rows[0]["noi_dung"] + "!" : ds.Tables[0].Rows[0]["noi_dung2"] + "!");
                }
                else
                {
                    // An unknown code yields -100 with the raw reply as the message.
                    dr["error_code"] = "-100";
                    dr["mess_text"] = strRes.ToString() + "!";
                }
            }
            else
            {
                dr["error_code"] = "-200";
                dr["mess_text"] = "Dữ liệu đầu vào không hợp lệ!";
            }

            // The row is added on every branch, so each call that returns normally adds exactly
            // one row.
            dsRes.Tables[0].Rows.Add(dr);
        }

        #endregion
    }
}
