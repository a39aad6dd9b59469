/*
 * Wraps calls to a remote e-invoice web service, made through Util.Invoke or generated service
 * proxies, so invoices can be published, adjusted, replaced, cancelled, imported, previewed,
 * listed and downloaded, and customer records updated. Signed publishing takes two steps:
 * getHashInvWithToken sends the invoice XML with the certificate serial, then getHashInv fetches
 * the hash for the key, SignHashCert signs it with the certificate's RSA key, and the signature
 * goes back in a second call, with rolBackWithToken called when an error row appears. Most methods
 * return a DataSet from InvoiceFunc.DataResStruct whose Tables[0] holds error rows and Tables[1]
 * holds result rows. Replies beginning with "ERR" are turned into error rows, often through
 * tbError, which looks the code up in a SQL table. Several methods show WinForms dialogs, so they
 * must run where the UI can show them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Threading;
using System.Data.SqlClient;
using DalnoLio;
using System.Windows.Forms;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using FastEInvoiceService;
using EvreDex.EInvoice;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Resources;

namespace EvleRia
{
    /// <summary>
    /// Only static methods and no fields, so no state is kept between calls; the methods read
    /// InvEnv.M_PATTERN_VNPT_TT78, EInfo.IsPreview and StartupBase.M_LAN, which are set elsewhere.
    /// Pattern values without a "/" get "/" plus InvEnv.M_PATTERN_VNPT_TT78 appended before they
    /// are sent, and GetListInvbyFkey strips that same suffix on the way back.
    /// </summary>
    class VNPT
    {

        //===================== HSM (request serialCert) ================
        private static DataSet getHashInvWithToken(string proxyServer, string url, string Account, string ACpass, string xmlInvData, string username, string pass, string serialCert, int type, string pattern, string serial, string InvNo, int convert)
        {
            // First step of signed publishing. It sends the invoice XML, login data, certificate
            // serial and pattern to getHashInvWithToken. On a non-ERR reply it reads the reply as
            // XML and adds one Tables[1] row holding the returned pattern and serial and the
            // original XML. On an ERR or null reply, or an exception, it adds a Tables[0] row
            // instead. When an error row exists it calls rolBackWithToken with the idInv it
            // managed to read, which is still empty if the failure came before parsing.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            // A pattern that already holds "/" is sent unchanged; otherwise "/" and the configured
            // suffix are appended, so every later use below sees the completed form.
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PublishService";
            string action_name = "getHashInvWithToken";
            string _pattern = string.Empty;
            string idInv = string.Empty;

            try
            {

                // _pattern joins pattern, serial and invoice number with ";", for example
                // "01GTKT0/001;TC/13E;5", or "01GTKT0/001;TC/13E;" when InvNo is empty as it is
                // for a new publish.
                if (pattern != string.Empty)
                    _pattern = string.Format("{0};{1};{2}", pattern, serial, InvNo);

                // The array is passed to Util.Invoke in this order, with pattern sent both inside
                // _pattern and on its own, then serial and the convert flag.
                object[] parameters = new object[] {Account, ACpass, xmlInvData,username, pass, serialCert, type, _pattern, pattern, serial, convert};
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if ((objMess != null) && (!string.IsNullOrEmpty(objMess.ToString().Trim())))
                {
                    // Success is decided by the first three characters only: any reply not
                    // starting with "ERR", in any case, is treated as data.
                    if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR") == false)
                    {
                        // The reply is loaded as an XML DataSet, and the first row of its first
                        // table supplies idInv, pattern and serial; a reply that has no such table
                        // or columns throws and ends in the catch below.
                        StringReader theReader = new StringReader(objMess.ToString()); DataSet ds = new DataSet(); ds.ReadXml(theReader);
                        DataRow row_inv = result.Tables[1].NewRow();
                        // idInv is kept in the outer variable so the rollback call at the end can
                        // name the invoice the service created.
                        idInv = (string)ds.Tables[0].Rows[0]["idInv"];
                        row_inv["mau_hddt"] = (string)ds.Tables[0].Rows[0]["pattern"];
                        row_inv["so_seri_hddt"] = (string)ds.Tables[0].Rows[0]["serial"];
                        // xml_inv echoes the input XML, not the reply, so callers see what was
                        // sent.
                        row_inv["xml_inv"] = xmlInvData;
                        result.Tables[1].Rows.Add(row_inv);
                    }
                    else { tbError(ref result, objMess, xmlInvData, action_name); }
                }
                else if (objMess == null) { tbError(ref result, objMess, xmlInvData, action_name); }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed XML parse or cast, becomes an error row with
                // code "-200" and the exception message.
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }

            //Rollback
            if (result.Tables[0].Rows.Count > 0)
                rolBackWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, idInv);
            // The caller treats any row in Tables[0] as failure; Tables[1] holds at most one row,
            // present only on success.
            return result;
        }

        //Ky phat hanh va xuat ban
        public static DataSet PublishInvWithToken(string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, X509Certificate2 chung_thuc, string xmlInvData0, string key, int type, int convert)
        {
            // Shorter overload: passes empty strings for url2 and url3, so the preview branch of
            // the full overload calls downloadNewInvPDFFkey with an empty URL.
            return PublishInvWithToken(proxyServer, url, "", "", Account, ACpass, username, pass, pattern, serial, chung_thuc, xmlInvData0, key, type, convert);
        }
         //Ky phat hanh va xuat ban
        public static DataSet PublishInvWithToken(string proxyServer, string url, string url2, string url3,string Account, string ACpass, string username, string pass, string pattern, string serial, X509Certificate2 chung_thuc, string xmlInvData0, string key, int type, int convert)
        {
            // Full publish flow: log the XML, run getHashInvWithToken, return early on its errors
            // or go to preview, then fetch the hash with getHashInv, sign it, send the signature
            // to publishInvWithToken, parse the reply into one result row, and roll back when any
            // error row was added. The order matters: the hash for the key can only be fetched
            // after the first step has registered the invoice, and the signature must come from
            // that hash.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;

            try
            {
                // Overwrites one fixed file in the temp folder with the latest invoice XML on each
                // call; any failure to write is ignored so publishing goes on.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), xmlInvData0);
            }
            catch (Exception)
            {

            }
            string serialCert = string.Empty;
            // serialCert stays empty when no certificate is given; SignHashCert then returns an
            // empty signature for the same reason.
            if (chung_thuc != null) serialCert = chung_thuc.SerialNumber.ToString();
            
            string fkey = string.Empty;
            // stt_rec is never assigned, so the invoice-number part of _pattern in the first step
            // is empty for a new publish.
            string stt_rec = string.Empty;
            //-----start get hash and Inv -----
            DataSet ds_PublishInvWithToken = new DataSet();
            ds_PublishInvWithToken = getHashInvWithToken(proxyServer, url,Account, ACpass, xmlInvData0, username, pass, serialCert, type, pattern, serial, stt_rec, convert);

            // An error row from the first step is returned as is; that step has already made its
            // own rollback call.
            if (ds_PublishInvWithToken != null && ds_PublishInvWithToken.Tables.Count > 0 && ds_PublishInvWithToken.Tables[0].Rows.Count > 0)
            {
                return ds_PublishInvWithToken;
            }
            //-----end -----
            //-----start preview -----
            if (EInfo.IsPreview == 1)
            {
                // In preview mode the first step has already run, and instead of signing and
                // publishing, the PDF for key is fetched from url3 and offered for saving; no
                // rollback is made on this path.
                return downloadNewInvPDFFkey(proxyServer, url3, key, username, pass);
            }
            //-----end -----

            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PublishService";
            string action_name = "publishInvWithToken"; ;

            try
            {
                // getHashInv returns the raw reply text; a reply that is not XML makes LoadXml
                // throw, which ends in the catch with code "-200".
                string xml = getHashInv(proxyServer, url, Account, ACpass, username, pass, serialCert, key, pattern);

                //Get idinv and hashValue from response
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNodeList nodeList = doc.SelectNodes("/Invoices/Inv");
                string hashValue = string.Empty;
                // If several Inv nodes come back, each pass overwrites key, fkey and hashValue, so
                // only the last node is used; a node missing one of the three child elements
                // throws a NullReferenceException that the catch turns into an error row.
                foreach (XmlNode node in nodeList)
                {
                    key = node["key"].InnerText;
                    fkey = node["idInv"].InnerText;
                    hashValue = node["hashValue"].InnerText;
                }
                // SignHashCert returns an empty string when there is no certificate, no private
                // key or a signing failure, and that empty value is still placed in signValue
                // below.
                hashValue = SignHashCert(chung_thuc, hashValue);

                //End

                //sau khi setting cấu trúc gửi dữ liệu lên server, gọi hàm Invoke truyền vào 2 tham số vừa log và các tham số cấu trúc ở trên
                string strdata = string.Format("<Invoices><SerialCert>{0}</SerialCert><Inv><key>{1}</key><idInv>{2}</idInv><signValue>{3}</signValue></Inv></Invoices>", serialCert, key, fkey, hashValue);
                // strdata carries the certificate serial, key, idInv and the base64 signature; the
                // parameters are passed in this order with pattern and serial last.
                object[] parameters = new object[] { Account, ACpass, strdata, username, pass, pattern, serial };
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);

                if ((objMess != null) && (!string.IsNullOrEmpty(objMess.ToString().Trim())))
                {
                    if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR") == false)
                    {

                        // The reply is cut at ":" and ";", then "-" and "_". A reply such as
                        // "OK:01GTKT0/001;TC/13E-abc_15" gives pattern "01GTKT0/001", serial
                        // "TC/13E", key "abc" and number "15"; a reply in any other shape throws
                        // and becomes a "-200" error row.
                        string str = objMess.ToString().Split(':')[1];
                        string MauSoHoaDon = str.Split(';')[0];
                        string SerialHoaDon = str.Split(';')[1].Split('-')[0];
                        string ID = str.Split(';')[1].Split('-')[1].Split('_')[0];
                        string STT = str.Split(';')[1].Split('-')[1].Split('_')[1];
                        //return a result ID to client
                        DataRow row_inv = result.Tables[1].NewRow();
                        row_inv["mau_hddt"] = MauSoHoaDon;
                        row_inv["so_seri_hddt"] = SerialHoaDon;
                        row_inv["so_ct_hddt"] = STT;
                        row_inv["key"] = ID;
                        result.Tables[1].Rows.Add(row_inv);
                    }
                    else { tbError(ref result, objMess, strdata, action_name); }
                }
                else { tbError(ref result, objMess, strdata, action_name); }
            }
            catch (Exception ex)
            {
                // Exceptions anywhere in signing, sending or parsing produce a "-200" row, which
                // then also triggers the rollback below.
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }          

            //Rollback
            if (result.Tables[0].Rows.Count > 0)
                rolBackWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, fkey);
            // fkey is the idInv read from the hash reply; if the failure happened before that node
            // was read, the rollback is sent with an empty id.
            return result;
        }

        //------------Them ham Preview--------------
        public static DataSet downloadNewInvPDFFkey(string proxyServer, String url, string key, string user, string pass)
        {
            // Fetches a PDF by key from the PortalService. Known ERR codes become a message; any
            // other reply that looks like base64 is decoded and offered in a save dialog, then
            // opened. Tables[1] is never filled, so success shows only as an empty Tables[0].
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PortalService";
            string action_name = "downloadNewInvPDFFkey";
            string ErrorMessages = string.Empty;
            
                object[] parameters = new object[] {key, user, pass };
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if (objMess != null)
                {
                    // The first five characters, trimmed and upper-cased, choose the case; a
                    // two-digit code such as "ERR:10" is cut to "ERR:1" and gets that message.
                    switch (objMess.ToString().Substring(0, 5).Trim().ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tài khoản đăng nhập sai hoặc không có quyền ServiceRole!";
                            break;
                        case "ERR:2":
                            ErrorMessages = "(VNPT) - Fkey truyền lên rỗng!";
                            break;
                        case "ERR:4":
                            ErrorMessages = "(VNPT) - Không tìm thấy dải thông báo phát hành!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Không tìm thấy hóa đơn!";
                            break;
                        case "ERR:7":
                            ErrorMessages = "(VNPT) - User name không phù hợp, không tìm thấy thông tin công ty tương ứng cho user!";
                            break;
                        default:
                            try
                            {
                                // A reply counts as base64 when its length is a multiple of 4 and
                                // it holds only letters, digits, "+", "/" and up to three trailing
                                // "="; for example "QUJDRA==" passes. A reply that fails this
                                // check adds no row, and a decode failure is caught below.
                                if (objMess.ToString().Length % 4 == 0 && Regex.IsMatch(objMess.ToString(), @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None))
                                {
                                    byte[] bytespdf = Convert.FromBase64String(objMess.ToString());

                                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                                    // The default file name is the key, an underscore and the
                                    // short date of the current culture in brackets, with "/"
                                    // turned into "-" so the date can appear in a file name.
                                    saveFileDialog1.FileName = string.Format("{0}_{1}", key, "(" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")");
                                    saveFileDialog1.Filter = "PDF|*.pdf";
                                    saveFileDialog1.Title = "Save a file";

                                    // ValidateNames is true by default, so the file name is only
                                    // cleared when something has switched validation off.
                                    if (saveFileDialog1.ValidateNames == false)
                                    {
                                        //If this property is true, the dialog box accepts only valid Win32 file names.
                                        saveFileDialog1.FileName = "";
                                    }
                                    //Display the dialog box.
                                    if (saveFileDialog1.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(saveFileDialog1.FileName))
                                    {
                                        // The file is only written when the user confirms the
                                        // dialog with a non-empty name; cancelling adds no error
                                        // row.
                                        File.WriteAllBytes(saveFileDialog1.FileName, bytespdf);
                                        //Open file
                                        if (File.Exists(saveFileDialog1.FileName))
                                        {
                                            Process.Start(saveFileDialog1.FileName);
                                        }

                                    }
                                }
                            }
                            catch (Exception exx)
                            {
                                // Errors from decoding, the dialog, writing or opening the file
                                // are added with the exception text and no error_code.
                                DataRow row_err = result.Tables[0].NewRow();
                                row_err["mess_text"] =  exx.Message;
                                result.Tables[0].Rows.Add(row_err);
                            }
                            break;
                    }
                }
                else
                {
                    // A null reply gets a generic invalid-input message, added by the shared check
                    // below.
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                }
            
            // At most one message row is added here, after the switch, so a known ERR code and a
            // null reply both end in the same path.
            if (ErrorMessages != string.Empty)
            {
                DataRow row_err = result.Tables[0].NewRow();
                row_err["mess_text"] = ErrorMessages;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;
        }
        //---------------------------------------------------

        //Dieu chinh hoa don
        //url: url WS service
        //Account: tai khoan dang nhap WS (dung tai khoan servicerole neu chua duoc kich hoat tai khoan)
        //ACpass: password (dung password servicerole neu chua duoc kich hoat tai khoan)
        //username: user đăng nhập hệ thống
        //pass: Pass user 
        //pattern: Mẫu số hóa đơn VD: 01GTKT0/001
        //serial: Ký hiệu HD VD: TC/13E
        //InvNo: số nguyên của invoice cần trả điều chỉnh hoặc thay thế (InvNo=No)
        //chung_thuc: Chứng thư số của khách hàng X509Certificate2
        //xmlInvData0:  Dữ liệu xml chuẩn hóa dưới dạng chuỗi
        //type: type convert, 0 là convert như cũ, 1: có sử dụng attribute, 2: convert vat10, 3: convert no vat
        //convert: 1 convert no vat
        public static DataSet AdjustReplaceInvWithToken(string proxyServer, string url, string Account, string ACpass, string username, string pass, string pattern, string serial, string InvNo, X509Certificate2 chung_thuc, string xmlInvData0, int type, int convert, string key)
        {
            // Shorter overload: passes empty url2 and url3, an empty key_dctt and a null st, so in
            // preview mode the full overload returns an empty result without calling the service.
            return AdjustReplaceInvWithToken(proxyServer, url, "", "", Account, ACpass, username, pass, pattern, serial, InvNo, chung_thuc, xmlInvData0, type, convert, key, "", null);

        }


        public static DataSet AdjustReplaceInvWithToken(string proxyServer,string url,string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string InvNo, X509Certificate2 chung_thuc, string xmlInvData0, int type, int convert, string key, string key_dctt, int? st)
        {
            // Adjust or replace flow: log the XML; in preview mode call AdjustInvoiceNoPublish or
            // ReplaceInvoiceNoPublish; otherwise run getHashInvWithToken with the old invoice
            // number, fetch and sign the hash, send it to AdjustReplaceInvWithToken, parse the
            // reply into one result row, and roll back when any error row was added. Unlike
            // PublishInvWithToken, preview here happens before the hash step, so no invoice data
            // is sent to the publish service in preview mode.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            try
            {
                // Same fixed temp log file as in publishing; each call overwrites it and write
                // failures are ignored.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "invoices.log"), xmlInvData0);
            }
            catch (Exception)
            {

            }

            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);

            //-----start preview -----
            if (EInfo.IsPreview == 1)
            {
                // st picks the preview kind: 3 means adjust and 4 means replace, both sent to url2
                // with key_dctt as the fkey of the invoice being changed; any other value,
                // including null, returns the empty result structure.
                if (st == 3)
                    return AdjustInvoiceNoPublish(proxyServer, url2, Account, ACpass, xmlInvData0, username, pass, key, key_dctt, convert, pattern, serial);
                else if (st == 4)
                    return ReplaceInvoiceNoPublish(proxyServer, url2, Account, ACpass, xmlInvData0, username, pass, key, key_dctt, convert, pattern, serial);
                else
                    return result;
            }

            //-----end -----
            string serialCert = string.Empty;
            if (chung_thuc != null) serialCert = chung_thuc.SerialNumber.ToString();

            //-----start getHashInvWithToken -----
            DataSet ds_PublishInvWithToken = new DataSet();
            // InvNo is passed this time, so _pattern in the first step ends with the old invoice
            // number, for example "01GTKT0/001;TC/13E;5".
            ds_PublishInvWithToken = getHashInvWithToken(proxyServer, url, Account, ACpass, xmlInvData0, username, pass, serialCert, type, pattern, serial, InvNo, convert);

            // Errors from the first step are returned as is; that step already made its own
            // rollback call.
            if (ds_PublishInvWithToken != null && ds_PublishInvWithToken.Tables.Count > 0 && ds_PublishInvWithToken.Tables[0].Rows.Count > 0)
            {
                return ds_PublishInvWithToken;
            }
            //-----end -----

            string fkey = string.Empty;
            string api_name = "PublishService";
            string action_name = "AdjustReplaceInvWithToken"; ;

            try
            {
                // Same hash fetch as in publishing; the key from the reply replaces the key
                // argument before it goes into strdata.
                string xml = getHashInv(proxyServer, url, Account, ACpass, username, pass, serialCert, key, pattern);

                //Get idinv and hashValue from response
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNodeList nodeList = doc.SelectNodes("/Invoices/Inv");
                string hashValue = string.Empty;
                // As in publishing, only the last Inv node is kept, and a node missing a child
                // element throws into the catch below.
                foreach (XmlNode node in nodeList)
                {
                    key = node["key"].InnerText;
                    fkey = node["idInv"].InnerText;
                    hashValue = node["hashValue"].InnerText;
                }
                // An empty signature from SignHashCert is still sent.
                hashValue = SignHashCert(chung_thuc, hashValue);

                // PatternOld and SerialOld are filled from the same pattern and serial used for
                // the new invoice, and NoOlde carries InvNo; CDATA wraps the pattern, serial and
                // signature text.
                string strdata = string.Format("<Invoices><SerialCert>{0}</SerialCert><PatternOld><![CDATA[{1}]]></PatternOld><SerialOld><![CDATA[{2}]]></SerialOld><NoOlde>{3}</NoOlde><Inv><key>{4}</key><idInv>{5}</idInv><signValue><![CDATA[{6}]]></signValue></Inv></Invoices>", serialCert, pattern, serial, InvNo, key, fkey, hashValue);

                // Unlike publishing, type is sent here, between the password and the pattern.
                object[] parameters = new object[] { Account, ACpass, strdata, username, pass, type, pattern, serial };

                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);

                if ((objMess != null) && (!string.IsNullOrEmpty(objMess.ToString().Trim())))
                {
                    if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR") == false)
                    {

                        // This reply uses three ";" fields, not a "-" inside the second one. A
                        // reply such as "OK:01GTKT0/001;TC/13E;abc_16" gives pattern
                        // "01GTKT0/001", serial "TC/13E", key "abc" and number "16"; any other
                        // shape throws into the catch.
                        string str = objMess.ToString().Split(':')[1];
                        string MauSoHoaDon = str.Split(';')[0];
                        string SerialHoaDon = str.Split(';')[1];
                        string ID = str.Split(';')[2].Split('_')[0];
                        string STT = str.Split(';')[2].Split('_')[1];
                        //return a result StrInfo to client
                        DataRow row_inv = result.Tables[1].NewRow();
                        row_inv["mau_hddt"] = MauSoHoaDon;
                        row_inv["so_seri_hddt"] = SerialHoaDon;
                        row_inv["so_ct_hddt"] = STT;
                        row_inv["key"] = ID;
                        result.Tables[1].Rows.Add(row_inv);
                    }
                    else { tbError(ref result, objMess, strdata, action_name); }
                }
                else { tbError(ref result, objMess, strdata, action_name); }
            }
            catch (Exception ex)
            {
                // Any exception becomes a "-200" row and therefore also triggers the rollback
                // below.
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }

            //Rollback
            if (result.Tables[0].Rows.Count > 0)
                rolBackWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, fkey);
            // The rollback uses the idInv read from the hash reply, or an empty string if that
            // step did not finish.
            return result;

        }

        /// <summary>
        /// Preview for an adjusting invoice. It sends the new XML and the fkey of the invoice being
        /// adjusted to BusinessService, with a null final parameter. A non-ERR reply is taken as
        /// HTML text, offered in a save dialog as .html and opened. Known ERR codes become messages
        /// in Tables[0]; Tables[1] is never filled.
        /// </summary>
        public static DataSet AdjustInvoiceNoPublish(string proxyServer, string url, string Account, string ACpass, string xmlInvData, string username, string pass, string key, string fkey, int convert, string pattern, string serial)
        {
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);

            string api_name = "BusinessService";
            string action_name = "AdjustInvoiceNoPublish";
            string ErrorMessages = string.Empty;
            
                // fkey may hold several keys joined by ";", which is why the ERR:2 message below
                // checks how many parts it has.
                object[] parameters = new object[] {Account, ACpass, xmlInvData,username, pass, fkey, convert, pattern, serial, null};
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if (objMess != null)
                {
                    // The case is chosen from the first five characters, trimmed and upper-cased,
                    // so two-digit codes fall into the single-digit case that shares their first
                    // digit.
                    switch (objMess.ToString().Substring(0, 5).Trim().ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tài khoản đăng nhập sai hoặc không có quyền!";
                            break;
                        case "ERR:2":
                            // With one key, ERR:2 means the invoice to adjust was not found; with
                            // several, the message says preview cannot cover several invoices at
                            // once.
                            ErrorMessages = fkey.Split(';').Length != 1 ? "Không thể xem trước cho cùng lúc nhiều hóa đơn cần điều chỉnh!" : "(VNPT) - Hóa đơn cần điều chỉnh không tồn tại!";
                            break;
                        case "ERR:3":
                            ErrorMessages = "(VNPT) - Dữ liệu xml đầu vào không đúng quy định!";
                            break;
                        case "ERR:5":
                            ErrorMessages = "(VNPT) - Có lỗi trong quá trình tạo mới hóa đơn điều chỉnh!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Dải hóa đơn cũ đã hết!";
                            break;
                        case "ERR:7":
                            ErrorMessages = "(VNPT) - User name không phù hợp, không tìm thấy company tương ứng cho user!";
                            break;
                        case "ERR:8":
                            ErrorMessages = "(VNPT) - Hóa đơn cần điều chỉnh đã bị thay thế. Không thể điều chỉnh được nữa!";
                            break;
                        case "ERR:9":
                            ErrorMessages = "(VNPT) - Trạng thái hóa đơn không được điều chỉnh!";
                            break;
                        default:
                            // Codes not listed above, such as "ERR:4", still start with "ERR" and
                            // get the generic invalid-input message instead of being saved as a
                            // file.
                            if (objMess.ToString().Substring(0, 3).Trim().ToUpper() != "ERR")
                            {
                                try
                                {
                                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                                    saveFileDialog1.FileName = string.Format("{0}_{1}", key, "(" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")");
                                    saveFileDialog1.Filter = "HTML|*.html";
                                    saveFileDialog1.Title = "Save a file";

                                    if (saveFileDialog1.ValidateNames == false)
                                    {
                                        //If this property is true, the dialog box accepts only valid Win32 file names.
                                        saveFileDialog1.FileName = "";
                                    }
                                    //Display the dialog box.
                                    if (saveFileDialog1.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(saveFileDialog1.FileName))
                                    {
                                        // The reply text is written as is, so the .html file holds
                                        // exactly what the service returned.
                                        File.WriteAllText(saveFileDialog1.FileName, objMess.ToString());
                                        //Open file
                                        if (File.Exists(saveFileDialog1.FileName))
                                        {
                                            Process.Start(saveFileDialog1.FileName);
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures in the dialog, write or open step add a row with
                                    // the exception message and no error_code.
                                    DataRow row_err = result.Tables[0].NewRow();
                                    row_err["mess_text"] = ex.Message;
                                    result.Tables[0].Rows.Add(row_err);
                                }
                            }
                            else {
                                ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                            }
                            break;

                    }
                }
                else
                {
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                }
           
            // One message row at most is added here; a successful preview leaves both tables
            // empty.
            if (ErrorMessages != string.Empty)
            {
                DataRow row_err = result.Tables[0].NewRow();
                row_err["mess_text"] = ErrorMessages;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;
        }

        /// <summary>
        /// Preview for a replacing invoice. It works like AdjustInvoiceNoPublish, with the same
        /// parameter order, reply handling and save dialog, but calls ReplaceInvoiceNoPublish and
        /// uses replacement wording in its messages.
        /// </summary>
        public static DataSet ReplaceInvoiceNoPublish(string proxyServer, string url, string Account, string ACpass, string xmlInvData, string username, string pass, string key, string fkey, int convert, string pattern, string serial)
        {
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);

            string api_name = "BusinessService";
            string action_name = "ReplaceInvoiceNoPublish";
            string ErrorMessages = string.Empty;
            
                object[] parameters = new object[] {Account, ACpass, xmlInvData,username, pass, fkey, convert,pattern,serial,null};
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if (objMess != null)
                {
                    switch (objMess.ToString().Substring(0, 5).Trim().ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tài khoản đăng nhập sai hoặc không có quyền!";
                            break;
                        case "ERR:2":
                            // As in the adjust preview, the ERR:2 message depends on whether fkey
                            // holds more than one ";"-separated key.
                            ErrorMessages = fkey.Split(';').Length != 1 ? "Không thể xem trước cho cùng lúc nhiều hóa đơn cần điều chỉnh!" : "(VNPT) - Không tồn tại hóa đơn cần thay thế!"; ;
                            break;
                        case "ERR:3":
                            ErrorMessages = "(VNPT) - Dữ liệu xml đầu vào không đúng quy định!";
                            break;
                        case "ERR:5":
                            ErrorMessages = "(VNPT) - Có lỗi trong quá trình tạo mới hóa đơn thay thế!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Dải hóa đơn cũ đã hết!";
                            break;
                        case "ERR:7":
                            ErrorMessages = "(VNPT) - User name không phù hợp, không tìm thấy company tương ứng cho user!";
                            break;
                        case "ERR:8":
                            ErrorMessages = "(VNPT) - Hóa đơn đã được thay thế rồi. Không thể thay thế nữa!";
                            break;
                        case "ERR:9":
                            ErrorMessages = "(VNPT) - Trạng thái hóa đơn không được thay thế!";
                            break;
                        default:
                            // Unlisted ERR codes get the generic invalid-input message; everything
                            // else is saved as HTML.
                            if (objMess.ToString().Substring(0, 3).Trim().ToUpper() != "ERR")
                            {
                                try
                                {
                                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                                    saveFileDialog1.FileName = string.Format("{0}_{1}", key, "(" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")");
                                    saveFileDialog1.Filter = "HTML|*.html";
                                    saveFileDialog1.Title = "Save a file";

                                    if (saveFileDialog1.ValidateNames == false)
                                    {
                                        //If this property is true, the dialog box accepts only valid Win32 file names.
                                        saveFileDialog1.FileName = "";
                                    }
                                    //Display the dialog box.
                                    if (saveFileDialog1.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(saveFileDialog1.FileName))
                                    {
                                        File.WriteAllText(saveFileDialog1.FileName, objMess.ToString());
                                        //Open file
                                        if (File.Exists(saveFileDialog1.FileName))
                                        {
                                            Process.Start(saveFileDialog1.FileName);
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    DataRow row_err = result.Tables[0].NewRow();
                                    row_err["mess_text"] = ex.Message;
                                    result.Tables[0].Rows.Add(row_err);
                                }
                            }
                            else {
                                ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                            }
                            break;

                    }
                }
                else
                {
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                }
            
            // A successful preview leaves both tables empty; callers see failure only through this
            // row or the exception row above.
            if (ErrorMessages != string.Empty)
            {
                DataRow row_err = result.Tables[0].NewRow();
                row_err["mess_text"] = ErrorMessages;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;

            
        }

        //Huy hoa don
        //Data: ds chứa dữ liệu của hóa đơn cần xóa. Tables[0].Rows[0]["so_seri_hddt"], Tables[0].Rows[0]["mau_hddt"]...
        //return ds: ds result 
        public static DataSet CancelInvoiceWithToken(string proxyServer, string url, string Account, string ACpass, string username, string password, DataSet Data)
        {
            // Cancels one invoice given by the first row of Data.Tables[0], using its mau_hddt,
            // so_seri_hddt, so_ct_hddt and stt_rec columns. Other rows are ignored. Only an exact
            // "OK" reply counts as success; no rollback is made for cancellation.
            string pattern = string.Empty;
            string serial = string.Empty;
            string no = string.Empty;
            pattern = Data.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            // The pattern gets the same suffix as in publishing, and the completed form is also
            // what goes into the result row.
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            serial = Data.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
            // The number is parsed as an int so leading zeros are dropped, for example "0000012"
            // becomes "12"; a non-numeric value throws here, before the try, so the exception
            // reaches the caller.
            no = int.Parse(Data.Tables[0].Rows[0]["so_ct_hddt"].ToString().Trim()).ToString().Trim();
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PublishService";
            string action_name = "CancelInvoiceWithToken";

            //sau khi setting cấu trúc gửi dữ liệu lên server, gọi hàm Invoke truyền vào các tham số cấu trúc ở trên
            string strdata = string.Format("<Invoices><Inv><Serial><![CDATA[{0}]]></Serial><InvNo>{1}</InvNo></Inv></Invoices>", serial, no);

            try
            {
                object[] parameters = new object[] {Account, ACpass, strdata,username, password, pattern};
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);

                // The reply is trimmed and upper-cased and must equal "OK"; a null reply throws
                // here and the catch turns it into a "-200" row.
                if (objMess.ToString().Trim().ToUpper().Equals("OK"))
                {
                    DataRow row_inv = result.Tables[1].NewRow();
                    row_inv["mau_hddt"] = pattern;
                    row_inv["so_seri_hddt"] = serial;
                    // The number is padded back to seven digits for the result, so "12" becomes
                    // "0000012".
                    row_inv["so_ct_hddt"] = no.PadLeft(7, '0');
                    // key echoes the caller's stt_rec, and xml_inv is set to "OK" to mark the
                    // cancellation.
                    row_inv["key"] = Data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
                    row_inv["xml_inv"] = "OK";
                    result.Tables[1].Rows.Add(row_inv);
                }
                else
                {
                    // Any reply other than "OK", including an ERR code, is mapped through tbError.
                    tbError(ref result, objMess, strdata, action_name);
                }
            }
            catch (Exception ex)
            {
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;
        }

        //======================= END ======================



        //import invoice no Sign
        public static DataSet ImportInv(string proxyServer, string url, string username, string password, string xmlInvData, int convert)
        {
            // Imports invoice XML without signing or account credentials. A non-ERR reply such as
            // "OK:01GTKT0/001;TC/13E-abc" is split into pattern "01GTKT0/001", serial "TC/13E" and
            // key "abc"; so_ct_hddt stays empty because this reply carries no invoice number.
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PublishService";
            string action_name = "ImportInv";

            try
            {
                // Only the XML, user, password and convert flag are sent, in that order.
                object[] parameters = new object[] { xmlInvData, username, password, convert };
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if ((objMess != null) && (!string.IsNullOrEmpty(objMess.ToString().Trim())))
                {
                    if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR") == false)
                    {

                        // A serial containing "-" would move part of it into the key, since the
                        // split uses the first "-" only as the boundary for index 0 and takes
                        // index 1 as the key.
                        string str = objMess.ToString().Split(':')[1];
                        string MauSoHoaDon = str.Split(';')[0];
                        string SerialHoaDon = str.Split(';')[1].Split('-')[0];
                        string ID = str.Split(';')[1].Split('-')[1];
                        //return a result ID to client
                        DataRow row_inv = result.Tables[1].NewRow();
                        row_inv["mau_hddt"] = MauSoHoaDon;
                        row_inv["so_seri_hddt"] = SerialHoaDon;
                        row_inv["so_ct_hddt"] = string.Empty;
                        row_inv["key"] = ID;
                        result.Tables[1].Rows.Add(row_inv);
                    }
                    else { tbError(ref result, objMess, xmlInvData, action_name); }
                }
                else { tbError(ref result, objMess, xmlInvData, action_name); }
            }
            catch (Exception ex)
            {
                // Exceptions, including replies too short or not in the expected shape, become
                // "-200" rows.
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;
        }

        public static DataSet ImportInvWithPattern(string proxyServer, string url, string Account, string ACpass, string username, string password, string xmlInvData, int convert,string pattern,string serial)
        {
            // Same import as ImportInv, but it also sends the account, the completed pattern and
            // the serial to ImportInvByPattern and parses the reply the same way, leaving the
            // invoice number empty.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string api_name = "PublishService";
            string action_name = "ImportInvByPattern";

            try
            {
                // Parameter order here puts pattern and serial before convert, unlike ImportInv
                // where convert follows the password.
                object[] parameters = new object[] { Account, ACpass, xmlInvData, username, password, pattern, serial, convert };
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if ((objMess != null) && (!string.IsNullOrEmpty(objMess.ToString().Trim())))
                {
                    if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR") == false)
                    {

                        string str = objMess.ToString().Split(':')[1];
                        string MauSoHoaDon = str.Split(';')[0];
                        string SerialHoaDon = str.Split(';')[1].Split('-')[0];
                        string ID = str.Split(';')[1].Split('-')[1];
                        //return a result ID to client
                        DataRow row_inv = result.Tables[1].NewRow();
                        row_inv["mau_hddt"] = MauSoHoaDon;
                        row_inv["so_seri_hddt"] = SerialHoaDon;
                        row_inv["so_ct_hddt"] = string.Empty;
                        row_inv["key"] = ID;
                        result.Tables[1].Rows.Add(row_inv);
                    }
                    else { tbError(ref result, objMess, xmlInvData, action_name); }
                }
                else { tbError(ref result, objMess, xmlInvData, action_name); }
            }
            catch (Exception ex)
            {
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }
            return result;
        }
        //Download PDF
        public static string DownloadInvPDFFkeyNoPay(string proxyServer, string url, string fkey, string userName, string userPass,string file_name, string convertname)
        {
            // Downloads one invoice and returns a status string rather than a DataSet: "OK" after
            // the save step, a message for known errors or failures, or an empty string when a PDF
            // reply is not base64. An empty convertname fetches a PDF through the
            // hsmp.PortalService proxy, which uses url directly and not proxyServer; otherwise
            // convertForVerifyFkey is called through Util.Invoke and its reply is saved as HTML.
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);

            string ErrorMessages = string.Empty;
            if (string.IsNullOrEmpty(convertname))
            {
                hsmp.PortalService pt = new hsmp.PortalService();
                pt.Url = url;
                string objMess = pt.downloadInvPDFFkeyNoPay(fkey, userName, userPass);

                if (objMess != null)
                {
                    // Here the first five characters are not trimmed, so a reply with leading
                    // spaces will not match an ERR case and goes to the base64 check.
                    switch (objMess.Substring(0, 5).ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Không tìm thấy hóa đơn!";
                            break;
                        default:
                            try
                            {
                                // Same base64 shape check as the preview download; a reply that
                                // fails it leaves ErrorMessages empty, and that empty string is
                                // returned.
                                if (objMess.Length % 4 == 0 && Regex.IsMatch(objMess, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None))
                                {
                                    byte[] bytespdf = Convert.FromBase64String(objMess);
                                    SaveFileDialog a = new SaveFileDialog();
                                    // Double quotes and dots become underscores before the date is
                                    // appended; for example `HD "A".01` becomes `HD _A__01`, then
                                    // the date in brackets is added.
                                    file_name = file_name.Replace('"', '_').Replace(".", "_");
                                    file_name = file_name + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                                    a.FileName = file_name;
                                    a.Filter = "PDF|*.pdf";
                                    a.Title = "Save a file";
                                    if (a.ValidateNames == false)
                                    {
                                        //If this property is true, the dialog box accepts only valid Win32 file names.
                                        a.FileName = "";
                                    }
                                    //Display the dialog box.
                                    if (a.ShowDialog() == DialogResult.OK)
                                    {
                                        if (!string.IsNullOrEmpty(a.FileName))
                                        {
                                            File.WriteAllBytes(a.FileName, bytespdf);
                                            //Open file
                                            if (File.Exists(a.FileName))
                                            {
                                                Process.Start(a.FileName);
                                            }

                                        }
                                    }
                                    // "OK" is set whether the user saved the file or cancelled the
                                    // dialog.
                                    ErrorMessages = "OK";
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorMessages = ex.Message;
                            }
                            break;
                    }
                }
                else
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
            }
            else
            {
                string api_name = "PortalService";
                string action_name = "convertForVerifyFkey";
                object[] parameters = new object[] { fkey, userName, userPass };
                // The reply is cast to string, so this branch expects the service to return text.
                string objMess = (string)Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if (objMess != null)
                {
                    // An ERR reply is matched on its whole code, so "ERR:10" is not read as "ERR:1".
                    switch (objMess.Trim().ToUpper().StartsWith("ERR:") ? objMess.Trim().ToUpper().Split(' ')[0] : objMess.Substring(0, 5).ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                            break;
                        case "ERR:2":
                            ErrorMessages = "(VNPT) - Chuỗi token không chính xác!";
                            break;
                        case "ERR:5":
                            ErrorMessages = "(VNPT) - Có lỗi xảy ra!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Không tìm thấy hóa đơn!";
                            break;
                        case "ERR:8":
                            ErrorMessages = "(VNPT) - Hóa đơn đã chuyển đổi!";
                            break;
                        default:
                            // Remaining ERR replies, for example "ERR:3" or "ERR:10", are returned
                            // with a prefix and their full trimmed text instead of being saved.
                            if (objMess.Trim().ToUpper().StartsWith("ERR"))
                            {
                                ErrorMessages = "(VNPT) - " + objMess.Trim();
                                break;
                            }
                            try
                            {
                                SaveFileDialog a = new SaveFileDialog();
                                file_name = file_name.Replace('"', '_').Replace(".", "_");
                                file_name = file_name + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                                a.FileName = file_name;
                                a.Filter = "HTML|*.html";
                                a.Title = "Save a file";

                                if (a.ValidateNames == false)
                                {
                                    //If this property is true, the dialog box accepts only valid Win32 file names.
                                    a.FileName = "";
                                }
                                //Display the dialog box.
                                if (a.ShowDialog() == DialogResult.OK)
                                {
                                    if (!string.IsNullOrEmpty(a.FileName))
                                    {
                                        // The HTML reply is written as returned, then opened if
                                        // the file exists.
                                        File.WriteAllText(a.FileName, objMess);
                                        //Open file
                                        if (File.Exists(a.FileName))
                                        {
                                            Process.Start(a.FileName);
                                        }

                                    }
                                }
                                // As in the PDF branch, "OK" means the save step ran without an
                                // exception, not that a file was chosen.
                                ErrorMessages = "OK";
                            }
                            catch (Exception exx)
                            {
                                ErrorMessages = exx.Message;
                            }
                            break;
                    }
                }
                else
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
            }            
            return ErrorMessages;
        }
        //VNPT download bulk
        public static DataSet DownloadListInv(string proxyServer, string url, string Listfkey, string userName, string userPass, string ListInvNo)
        {
            // Downloads PDFs for several keys in one pass and saves the successful ones into a
            // folder picked once by the user. It builds its own two tables instead of using
            // DataResStruct: "Table Error" is created but no code here adds rows to it, and "Table
            // Result" gets one row per key with the key, a result text and a status of "OK" or
            // "ERR".
            DataSet result = new DataSet();

            //result table error
            System.Data.DataTable tableResultError = new System.Data.DataTable();
            DataColumn Column1E = new DataColumn("error_code");
            tableResultError.Columns.Add(Column1E);
            DataColumn Column2E = new DataColumn("mess_text");
            tableResultError.Columns.Add(Column2E);
            DataColumn Column3E = new DataColumn("xml_inv");
            tableResultError.Columns.Add(Column3E);
            result.Tables.Add(tableResultError);
            result.Tables[0].TableName = "Table Error";

            //result table result
            System.Data.DataTable tableResult = new System.Data.DataTable();
            DataColumn Column1 = new DataColumn("key");
            tableResult.Columns.Add(Column1);
            DataColumn Column2 = new DataColumn("result");
            tableResult.Columns.Add(Column2);
            DataColumn Column3 = new DataColumn("status");
            tableResult.Columns.Add(Column3);
            result.Tables.Add(tableResult);
            result.Tables[1].TableName = "Table Result";

            List<string> ret = new List<string>();
            string api_name = "PortalService";
            string action_name = "downloadInvPDFFkeyNoPay";
            // Declared outside the loop. Every branch below sets it again for each key.
            string ErrorMessages = string.Empty;
            // Keys and invoice numbers are matched by position after splitting on ";", so the i-th
            // number names the i-th key's file.
            string[] alist = Listfkey.Split(';');
            string[] alist_invno = ListInvNo.Split(';');
            int l = alist.Count();
            for (int i = 0; i < l; i++)
            {
                string fkey = alist[i];
                string invno = fkey;
                try
                {
                    // When ListInvNo has fewer entries than Listfkey, the index throws and is
                    // swallowed, leaving invno equal to the key, so the file is named after the
                    // key.
                    invno = alist_invno[i];
                }
                catch { }
                
                object[] parameters = new object[] { fkey, userName, userPass };
                // One service call is made per key, one after another, before any dialog is shown.
                object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                if (objMess != null)
                {
                    // Same five-character match as elsewhere, so "ERR:10" is read as "ERR:1".
                    switch (objMess.ToString().Substring(0, 5).Trim().ToUpper())
                    {
                        case "ERR:1":
                            ErrorMessages = "(VNPT) - Tên đăng nhập hoặc mật khẩu không đúng!";
                            break;
                        case "ERR:6":
                            ErrorMessages = "(VNPT) - Không tìm thấy hóa đơn!";
                            break;
                        default:
                            try
                            {
                                // A base64-shaped reply marks the key "OK"; any other reply,
                                // including unlisted ERR codes, is kept as the message.
                                if (objMess.ToString().Length % 4 == 0 && Regex.IsMatch(objMess.ToString(), @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None))
                                {
                                    ErrorMessages = "OK";
                                }
                                else
                                    ErrorMessages = objMess.ToString();
                            }
                            catch (Exception ex)
                            {
                                ErrorMessages = ex.Message;
                            }
                            break;
                    }
                }
                else
                    ErrorMessages = "Dữ liệu đầu vào không hợp lệ!";
                // Each entry is "key|invno|OK|base64" on success or "key|invno|ERR|message" on
                // failure; the loop below splits on "|" to read these four fields back.
                ret.Add(string.Format("{0}|{1}|{2}|{3}", fkey, invno, ErrorMessages.Equals("OK") ? ErrorMessages : "ERR", ErrorMessages.Equals("OK") ? objMess.ToString() : ErrorMessages));
            }
            #region Prepare save file
            //Start prepare save file
            string filepath = string.Empty;
            // The folder dialog is shown once, after all downloads; if it is cancelled filepath
            // stays empty, Path.Combine returns just the file name, and files are written relative
            // to the current directory.
            FolderBrowserDialog path = new FolderBrowserDialog();
            DialogResult dialogResult = path.ShowDialog();
            if (dialogResult == DialogResult.OK)
                filepath = path.SelectedPath;
            #endregion
            //Ghi file
            foreach (string x in ret)
            {
                string _key = x.Split('|')[0];
                string pdfString = x.Split('|')[3];
                string _result = x.Split('|')[2];
                string _filename = x.Split('|')[1];
                DataRow row_fkey_result = result.Tables[1].NewRow();
                row_fkey_result["key"] = _key;
                // Successful entries are written by GetPDF, whose return value (the base64 text,
                // or an exception message if writing failed) goes into result; failed entries keep
                // their message.
                row_fkey_result["result"] = _result.ToString().Trim().Equals("OK") ? GetPDF(pdfString.ToString().Trim(), Path.Combine(filepath, string.Format("{0}_{1}", _filename, "(" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")"))) : pdfString;
                // status keeps "OK" even when GetPDF failed to write, so a write failure shows
                // only in the result column.
                row_fkey_result["status"] = _result;
                result.Tables[1].Rows.Add(row_fkey_result);
            }
            return result;
        }
        //-----------
        private static string GetPDF(string ContrainFile, string file_name)
        {
            // Decodes base64 and writes it as a .pdf file, overwriting any existing file. It
            // returns its input on success or the exception message on failure, so the caller
            // cannot tell the two apart by type, only by content.
            try
            {
                byte[] bytespdf = Convert.FromBase64String(ContrainFile);
                // Quotes are replaced in the whole path, and dots only in the file name part,
                // before ".pdf" is added. A dotted date such as "15.03.2024" therefore becomes
                // "15_03_2024".
                file_name = file_name.Replace('"', '_');
                file_name = string.Format("{0}.pdf", Path.Combine(Path.GetDirectoryName(file_name), Path.GetFileName(file_name).Replace(".", "_")));
                File.WriteAllBytes(file_name, bytespdf);
                return ContrainFile;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        //----------
        public static DataSet GetListInvbyFkey(string proxyServer, string url, string username, string pass, string listFkey)
        {
            // Looks up the state of each key in a ";"-separated list and adds one Tables[1] row
            // per key with stt_rec, tinh_trang_hddt, pattern, serial and number. getNewInvViewFkey
            // is tried first; on an ERR reply the listInvByCusFkey search is used instead. errorQr
            // records whether any row path was taken; when it ends false, all result rows are
            // cleared before returning.
            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            Boolean errorQr = false;
            // Columns are added only when DataResStruct did not already create them, so the rows
            // below can set every field.
            if (result.Tables[1].Columns.Contains("stt_rec") == false) result.Tables[1].Columns.Add("stt_rec");
            if (result.Tables[1].Columns.Contains("tinh_trang_hddt") == false) result.Tables[1].Columns.Add("tinh_trang_hddt");
            if (result.Tables[1].Columns.Contains("mau_hddt") == false) result.Tables[1].Columns.Add("mau_hddt");
            if (result.Tables[1].Columns.Contains("so_seri_hddt") == false) result.Tables[1].Columns.Add("so_seri_hddt");
            if (result.Tables[1].Columns.Contains("so_ct_hddt") == false) result.Tables[1].Columns.Add("so_ct_hddt");
            string api_name = "PortalService";
            string action_name = "getNewInvViewFkey";
            string[] Listfkey = listFkey.Split(';');
            try
            {
                foreach (string fkey in Listfkey)
                {
                    // action_name is reset each pass because the fallback below changes it, and
                    // the next key must start with the view call again.
                    action_name = "getNewInvViewFkey";
                    object[] parameters = new object[] { fkey, username, pass };
                    object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                    if (objMess != null)
                    {
                        #region object != null
                        if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                        {
                            #region try listInvByCusFkey

                            action_name = "listInvByCusFkey";
                            // The fallback search sends the key with two empty strings before the
                            // user and password.
                            parameters = new object[] { fkey, string.Empty, string.Empty, username, pass };
                            objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
                            // When the fallback also returns ERR, the error is recorded, errorQr
                            // is set false and the loop stops, so rows already added for earlier
                            // keys are cleared at the end and later keys are not checked.
                            if (objMess.ToString().Substring(0, 3).ToUpper().Equals("ERR"))
                            {
                                tbError(ref result, objMess, "", action_name);
                                errorQr = false;
                                break;
                            }
                            else
                            {
                                // An empty data element means the invoice was not found; the row
                                // gets status -1 and empty fields.
                                if (objMess.ToString().ToUpper().Equals("<DATA></DATA>"))
                                {
                                    DataRow row_Fkey = result.Tables[1].NewRow();
                                    row_Fkey["stt_rec"] = fkey;
                                    row_Fkey["tinh_trang_hddt"] = -1;
                                    row_Fkey["mau_hddt"] = string.Empty;
                                    row_Fkey["so_seri_hddt"] = string.Empty;
                                    row_Fkey["so_ct_hddt"] = string.Empty;
                                    result.Tables[1].Rows.Add(row_Fkey);
                                    errorQr = true;
                                }
                                else
                                {
                                    DataRow row_Fkey = result.Tables[1].NewRow();
                                    StringReader sr = new StringReader(objMess.ToString());
                                    DataSet dsObjMess = new DataSet();
                                    dsObjMess.ReadXml(sr);
                                    if (dsObjMess.Tables.Count > 0 && dsObjMess.Tables[0].Rows.Count > 0)
                                    {
                                        row_Fkey["stt_rec"] = fkey;
                                        // Status, pattern, serial and number come from the first
                                        // row of the first table in the returned XML; a reply with
                                        // no rows adds nothing for this key but still sets
                                        // errorQr.
                                        row_Fkey["tinh_trang_hddt"] = dsObjMess.Tables[0].DefaultView[0]["status"];
                                        string p = dsObjMess.Tables[0].DefaultView[0]["pattern"].ToString().Trim();
                                        string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
                                        // The suffix that other methods append is removed, so a
                                        // pattern ending in "/" plus InvEnv.M_PATTERN_VNPT_TT78
                                        // comes back in its short form; other patterns with "/"
                                        // are left unchanged unless they contain that exact text.
                                        if (p.Contains("/")) p = p.Replace("/" + ma_dvcs, "");
                                        row_Fkey["mau_hddt"] = p;
                                        row_Fkey["so_seri_hddt"] = dsObjMess.Tables[0].DefaultView[0]["serial"];
                                        int inv_number = 0;
                                        // A number that does not parse leaves inv_number at 0,
                                        // which is stored instead of an empty value.
                                        int.TryParse(dsObjMess.Tables[0].DefaultView[0]["invNum"].ToString(), out inv_number);
                                        row_Fkey["so_ct_hddt"] = inv_number;
                                        result.Tables[1].Rows.Add(row_Fkey);
                                    }
                                    errorQr = true;
                                }
                            }
                            #endregion
                        }
                        else if (objMess.ToString().ToUpper().Contains("HTML"))
                        {
                            // A non-ERR reply that contains "HTML" means the invoice view exists;
                            // the row gets status 0 and empty fields. Any other non-ERR reply adds
                            // no row for this key.
                            DataRow row_Fkey = result.Tables[1].NewRow();
                            row_Fkey["stt_rec"] = fkey;
                            row_Fkey["tinh_trang_hddt"] = 0;
                            row_Fkey["mau_hddt"] = string.Empty;
                            row_Fkey["so_seri_hddt"] = string.Empty;
                            row_Fkey["so_ct_hddt"] = string.Empty;
                            result.Tables[1].Rows.Add(row_Fkey);
                            errorQr = true;
                        }
                        #endregion
                    }
                    else
                    {
                        //objMess = null
                        DataRow row_Fkey = result.Tables[1].NewRow();
                        // A null reply is treated like an invoice that was not found, with status
                        // -1.
                        row_Fkey["stt_rec"] = fkey;
                        row_Fkey["tinh_trang_hddt"] = -1;
                        row_Fkey["mau_hddt"] = string.Empty;
                        row_Fkey["so_seri_hddt"] = string.Empty;
                        row_Fkey["so_ct_hddt"] = string.Empty;
                        result.Tables[1].Rows.Add(row_Fkey);
                        errorQr = true;
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; errorQr keeps whatever value the last key left, so
                // rows added before the failure may be kept or cleared.
                DataRow row_err = result.Tables[0].NewRow();
                row_err["error_code"] = "-200";
                row_err["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(row_err);
            }
            if (!errorQr)
            {
                // Clearing happens when no key reached a row-adding path, or when the fallback ERR
                // path set errorQr false.
                result.Tables[1].Rows.Clear();
            }
            return result;
        }
        //=========================
        //Public function with token
        //=========================

        public static string getHashInv(string proxyServer, string url, string Account, string ACpass, string username, string pass, string serialCert, string key, string pattern)
        {
            // Sends the key wrapped in a one-invoice XML element to getHashInv and returns the raw
            // reply. The parameter order here puts the certificate serial and data before the
            // pattern. A null reply makes ToString throw, and the callers' catch blocks turn that
            // into an error row.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            string api_name = "PublishService";
            string action_name = "getHashInv";
            string Data = string.Format("<Invoices><Inv><key>{0}</key></Inv></Invoices>", key);
            object[] parameters = new object[] { Account, ACpass, username, pass, serialCert, Data, pattern };
            object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
            return objMess.ToString();
        }

        //Chung thu so
        public static X509Certificate2 GetCertificate()
        {
            // Shows the current user's personal certificate store in the standard selection
            // dialog, with captions in Vietnamese when StartupBase.M_LAN is "V" and English
            // otherwise. Only one certificate can be chosen; if the user cancels, null is
            // returned, which makes later signing return an empty string.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection currentCerificates = store.Certificates;
            X509Certificate2 currentCerificate = null;
            string csdsNoti="";
            string csdsNoti1 = "";
            if (StartupBase.M_LAN.Equals("V"))
            {
                csdsNoti = "Danh sách chữ ký số";
                csdsNoti1 = "Hãy chọn một chứng thư số";
            }
            else
            {
                csdsNoti = "List of digital certificate";
                csdsNoti1 = "Please choose a digital certificate";
            }
            
            X509Certificate2Collection signingCertificates = X509Certificate2UI.SelectFromCollection(currentCerificates, csdsNoti, csdsNoti1, X509SelectionFlag.SingleSelection);
            if (signingCertificates.Count > 0)
            {
                // The first and only item of the single-selection result is read through the
                // enumerator.
                X509Certificate2Enumerator x = signingCertificates.GetEnumerator();
                x.MoveNext();
                currentCerificate = x.Current;
            }
            // The store is closed after selection; the returned certificate object stays usable
            // without the open store.
            store.Close();
            return currentCerificate;
        }
        //Ky so
        public static string SignHashCert(X509Certificate2 current, string hashValue)
        {
            // Signs a base64 hash with the certificate's RSA private key and returns the signature
            // as base64. The hash is signed as a SHA-1 digest, so the service's hashValue should
            // be a 20-byte SHA-1 value. A null certificate or private key returns an empty string
            // at once; any exception, for example from a key that is not an
            // RSACryptoServiceProvider or a hash that is not base64, also returns an empty string
            // after writing a log.
            string result = string.Empty;
            List<string> log = new List<string>();
            try
            {
                if (current == null)
                    return string.Empty;

                RSACryptoServiceProvider privKey = null;
                // Each step adds a line to log before it runs, so the error log shows the last
                // step reached before the failure.
                log.Add("Log start");
                // The cast needs the private key to be an RSACryptoServiceProvider; any other key
                // type throws here and ends in the catch.
                privKey = (RSACryptoServiceProvider)current.PrivateKey;
                if (privKey == null)
                    return string.Empty;
                log.Add("Get hash data");
                var rgbHash = Convert.FromBase64String(hashValue);
                log.Add("Get MapNameToOID");
                // The OID for "SHA1" tells SignHash which digest the bytes are, so the signature
                // is made for a SHA-1 hash.
                var id = CryptoConfig.MapNameToOID("SHA1");
                log.Add("Get SignHash");
                var signatureBytes = privKey.SignHash(rgbHash, id);
                log.Add("ToBase64String");
                result = Convert.ToBase64String(signatureBytes);
            }
            catch (Exception ex)
            {
                try
                {
                    log.Add("=========== Error ============");
                    log.Add(ex.Message);
                    // The step log and error message overwrite signErr.log in the temp folder; a
                    // failure to write it is ignored so the method still returns.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "signErr.log"), string.Join("\r\n", log.ToArray()));
                }
                catch (Exception)
                {

                }
            }
            // An empty result means no signature; callers still send it, so the service rejects
            // the request instead of this method throwing.
            return result;
        }
        //=========== Rolback when error
        private static string rolBackWithToken(string proxyServer, string url, string Account, string ACpass, string username, string pass,string pattern ,string id)
        {
            // Asks the service to roll back the invoice with the given id after a failed token
            // step. It returns the reply text, or an empty string for a null reply. Callers ignore
            // the return value, and because they call it outside their try blocks, an exception
            // from Util.Invoke here reaches their own callers.
            string ma_dvcs = InvEnv.M_PATTERN_VNPT_TT78;
            pattern = pattern.Contains("/") ? pattern : pattern + "/" + ma_dvcs;
            string api_name = "PublishService";
            string action_name = "rolBackWithToken";

            // The id is sent third, between the account password and the user name, and the
            // completed pattern is sent last.
            object[] parameters = new object[] { Account, ACpass, id, username, pass, pattern}; 
            object objMess = Util.Invoke(proxyServer, url, api_name, action_name, parameters);
            return objMess == null ? string.Empty : objMess.ToString();
        }
        //=============================================
        private static void tbError(ref DataSet dsRes, object strRes, string json_xml, string action)
        {
            // Turns a service reply into one error row in Tables[0] and writes a log. The code is
            // the text after the first ":"; when that part is longer than three characters only
            // its first two are kept, trimmed. For example "ERR:20" gives "20", and "ERR:3 bad
            // data" gives "3".
            DataRow rowError = dsRes.Tables[0].NewRow();
            if (strRes != null && strRes.ToString().Trim() != string.Empty)
            {
                // A non-empty reply without ":" makes this index throw, so tbError expects a reply
                // that has at least one ":".
                string ErrCode = strRes.ToString().Split(':')[1];
                if (strRes.ToString().Split(':')[1].Length > 3)
                    ErrCode = strRes.ToString().Split(':')[1].Substring(0, 2).Trim();

                // The code is looked up in dmloi_hddt through a parameter, and the lookup happens
                // before the log entry is written.
                SqlCommand sqlComm = new SqlCommand("select * from dmloi_hddt where ma_loi = @ma_loi");
                sqlComm.Parameters.AddWithValue("@ma_loi", ErrCode);
                DataSet ErrMess = Sql.ExcuteReader(sqlComm);
                // The log gets the code, the request payload, the action name and the full reply,
                // whether or not the code is known.
                InvoiceFunc.InsertLogHDDT(ErrCode, json_xml, action, strRes.ToString());
                if (ErrMess.Tables.Count > 0 && ErrMess.Tables[0].Rows.Count > 0)
                {
                    rowError["error_code"] = ErrMess.Tables[0].Rows[0]["ma_loi"].ToString();
                    // A known code gets a fixed prefix and the text from noi_dung when
                    // StartupBase.M_LAN is "V", or from noi_dung2 otherwise, followed by "!".
                    rowError["mess_text"] = "(VNPT) - " + (StartupBase.M_LAN.Equals("V") ? ErrMess.Tables[0].Rows[0]["noi_dung"]?.ToString() + "!" : ErrMess.Tables[0].Rows[0]["noi_dung2"]?.ToString() + "!");
                }
                else
                {
                    // An unknown code is stored as "-100" with the raw reply text and "!".
                    rowError["error_code"] = "-100";
                    rowError["mess_text"] = strRes?.ToString() + "!";
                }
            }
            else
            {
                // A null or blank reply gets code "-200" and the generic invalid-input message,
                // without a table lookup or log entry.
                rowError["error_code"] = "-200";
                rowError["mess_text"] = "Dữ liệu đầu vào không hợp lệ!";
            }
            dsRes.Tables[0].Rows.Add(rowError);
        }
        //Dong bo danh muc
        public static string UpdateCustomer(string url, string username, string pass, DataTable data)
        {
            // Sends customer rows to UpdateCus through the hsm.PublishService proxy and turns its
            // integer result into a status string. -1, -2 and -3 get their own ERR messages; a
            // positive count n gives "OK:n:n", for example 5 gives "OK:5:5"; 0 or any other
            // negative value gives "ERR:-10". Any exception, including one from building the XML
            // or decrypting the password, also gives "ERR:-10".
            string value = "";
            // The password arrives encrypted and is decrypted with EInvoiceService.DecryptString
            // before being sent; a decrypt failure throws before the try and reaches the caller.
            pass = EInvoiceService.DecryptString(pass);
            try
            {
                hsm.PublishService customer = new hsm.PublishService();
                customer.Url = url;
                string strInvData = DataTableToXml(data);
                // The last argument is sent as 0.
                int _ret = customer.UpdateCus(strInvData, username, pass, 0);
                switch (_ret)
                {
                    case -1:
                        value = "ERR:-3:Tài khoản đăng nhập sai, không có quyền thêm khách hàng";
                        break;
                    case -2:
                        value = "ERR:-4:Không import được khách hàng vào database";
                        break;
                    case -3:
                        value = "ERR:-5:Dữ liệu xml đầu vào không đúng quy định";
                        break;
                    default:
                        if (_ret > 0)
                            value = "OK:" + _ret.ToString() + ":" + _ret.ToString();
                        else
                            value = "ERR:-10:Lỗi không xác định";
                        break;
                }

            }
            catch (Exception)
            {
                value = "ERR:-10:Lỗi không xác định";
            }
            return value;
        }
        private static string DataTableToXml(DataTable Data)
        {
            // Builds customer XML from a DataTable using the Customers.xml template under
            // Template\Invoice\VNPT next to the assembly that holds StartupBase. The template is
            // read twice: as a DataSet, whose first table's columns give the element names and
            // their order, and as an XmlDocument, whose root Customer element maps each element
            // name to a source column in Data.
            string str_result = string.Empty;
            string templatesFile = "Customers.xml";
            string path = Path.GetDirectoryName(Assembly.GetAssembly(typeof(StartupBase)).Location);
            path = Path.Combine(path, System.IO.Path.Combine("Template\\Invoice\\VNPT", templatesFile));
            DataSet dsTemplate = new DataSet();
            dsTemplate.ReadXml(path);
            DataTable dtemplate = dsTemplate.Tables[0];
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            str_result += "<Customers>";
            // Only a root element named Customer matches; if the root has any other name the list
            // is empty and every element is written empty.
            XmlNodeList nodeList = doc.SelectNodes("/Customer");
            foreach (DataRow row in Data.Rows)
            {
                str_result += "<Customer>";
                foreach (DataColumn column in dtemplate.Columns)
                {
                    string editValue = string.Empty;
                    // Only the first Customer node is read, through the break; its child named
                    // after the template column holds the source column name. A missing child
                    // throws a NullReferenceException.
                    foreach (XmlNode node in nodeList)
                    {
                        editValue = node[column.ColumnName].InnerText;
                        break;
                    }
                    string editValue1 = string.Empty;
                    if (editValue != string.Empty)
                    {
                        // The mapped name must be a column of Data, or the row indexer throws; for
                        // example a template element with text "colA" takes each row's "colA"
                        // value, trimmed.
                        editValue1 = row[editValue].ToString().Trim();
                        editValue1 = editValue1.Equals(string.Empty) ? string.Empty : editValue1;
                    }
                    // Values are XML-escaped before being inserted as text.
                    str_result += string.Format("<{0}>{1}</{0}>", column.ColumnName, System.Security.SecurityElement.Escape(editValue1));
                }
                // Each input row becomes one Customer element, and empty mappings still produce an
                // empty element, so every customer has the full set of template elements.
                str_result += "</Customer>";
            }
            str_result += "</Customers>";
            return str_result;
        }
    }
}
