/*
 * Sends invoices to a remote invoicing web service and turns its JSON replies into the program's
 * result DataSets. Each service operation gets a token from GetToken, then calls webRequest or
 * webRequest2. The DataSet-returning operations put failures in Tables[0] as error_code and
 * mess_text rows, and successes in Tables[1]. Issue, replace and adjust first pass the source data
 * through DataMapping, which renames columns from an XML template, then through
 * GenerateInvoicesXML, which builds the JSON body by reflection. Operations on an existing invoice
 * find its server id with GetIdInvoice from the local record key, and the download methods show
 * Windows Forms save dialogs and open the saved file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DalnoLio;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Reflection;

namespace EvleRia
{
    /// <summary>
    /// Has only static members and no fields, so nothing is kept between calls: every operation
    /// logs in again and works with its own token.
    /// </summary>
    class MInvoice_TT78
    {
        /// <summary>
        /// Posts the user name and password as JSON to the login endpoint and returns the token
        /// from the reply. Every failure yields an empty string: a network error, an HTTP error
        /// status (GetResponse raises it as WebException), unreadable JSON or a null reply. Every
        /// caller tests for that with IsNullOrEmpty and does not catch anything.
        /// </summary>
        public static string GetToken(string url, string username, string password)
        {
            string access_token = "";
            try
            {
                string postUrl = string.Format("{0}/api/Account/Login", url);
                LoginInfo loginInfo = new LoginInfo();
                loginInfo.username = username;
                loginInfo.password = password;
                loginInfo.ma_dvcs = "";

                string postData = JsonConvert.SerializeObject(loginInfo);
                string pzContentType = "application/json";
                string pzMethod = "POST";

                // No token exists yet, so the empty authorization argument makes webRequest leave
                // out the Authorization header.
                string data = webRequest(postUrl, postData, "", pzMethod, pzContentType);
                LoginResult result = JsonConvert.DeserializeObject<LoginResult>(data);
                // An empty reply body, or a literal null, deserializes to null and leaves the
                // token empty.
                if (result != null) access_token = result.token;
            }
            catch (Exception)
            {
                access_token = "";
            }
            return access_token;
        }


        /// <summary>
        /// Issues a new invoice from the source DataSet, which holds Master and Detail tables. On
        /// success Tables[1] gets one row with the server id, the split invoice symbol, the number
        /// and stt_rec as key. On failure Tables[0] gets one row with a code and a message.
        /// Exceptions inside the main block become code -200 with the exception text.
        /// </summary>
        public static DataSet CreateInvoice(string url, string username, string password, DataSet data, string stt_rec)
        {
            string var_key = stt_rec;

            // Adds an int edit_mode column set to 1 on every row of the caller's first table only
            // when the column is missing, so existing values are kept. The caller's DataSet is
            // changed in place.
            if (!data.Tables[0].Columns.Contains("edit_mode"))
            {
                data.Tables[0].Columns.Add("edit_mode", typeof(int));
                foreach (DataRow dr in data.Tables[0].Rows) // search whole table
                {
                    dr["edit_mode"] = 1;
                }
            }

            DataSet result = new DataSet();
            // The code below relies on the layout returned by InvoiceFunc.DataResStruct:
            // error_code and mess_text in Tables[0], and ma_hddt, mau_hddt, so_seri_hddt,
            // so_ct_hddt, key and xml_inv in Tables[1].
            result = InvoiceFunc.DataResStruct(result);
            string xmlData = string.Empty;
            try
            {
                // A failed login returns early with a -200 row. xmlData is still empty at that
                // point, so the xml_inv step at the end never runs.
                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = "-200";
                    dr["mess_text"] = "Có lỗi xảy ra khi lấy token!";
                    result.Tables[0].Rows.Add(dr);
                    return result;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/Save", url);
                // Mapping type 1 selects the issue template. JSON type 1 then wraps the invoice in
                // a root with editmode 1.
                DataSet dsData = DataMapping(data, 1);
                xmlData = GenerateInvoicesXML(dsData,1);
                // The request body is written to invoices.log in the temp folder and replaces
                // whatever the previous call of any operation wrote there.
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), xmlData);

                string pzContentType = "application/json";
                string pzMethod = "POST";
                string pzAuthorization = string.Format("{0};{1}", token, "");
                // Although it is named xmlData, the body is the indented JSON text built by
                // GenerateInvoicesXML.
                string data2 = webRequest(postUrl, xmlData, token, pzMethod, pzContentType);
                InvoiceInfo info = JsonConvert.DeserializeObject<InvoiceInfo>(data2);
                // Only code "00" counts as success. A reply without a code leaves info.code null,
                // and the NullReferenceException reaches the catch as a -200 row carrying the
                // exception message.
                if (!info.code.Equals("00"))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = info.code;
                    dr["mess_text"] = info.message;
                    result.Tables[0].Rows.Add(dr);
                }
                else
                {
                    Data d = info.data;
                    if (d != null)
                    {
                        // The invoice symbol is split after its first character: a khieu of "1ABC"
                        // gives mau_hddt "1" and so_seri_hddt "ABC". An empty or null khieu throws
                        // here, and the catch reports it as -200.
                        string mau_so_hddt = d.khieu.Substring(0, 1);
                        string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                        int so_ct_hddt = (int)d.shdon;
                        string ma_hddt = d.id;
                        DataRow dr = result.Tables[1].NewRow();
                        dr["ma_hddt"] = ma_hddt;
                        dr["mau_hddt"] = mau_so_hddt;
                        dr["so_seri_hddt"] = seri_hddt;
                        dr["so_ct_hddt"] = so_ct_hddt;
                        // key carries the caller's stt_rec, so the caller can match the result row
                        // to its own record.
                        dr["key"] = var_key;
                        result.Tables[1].Rows.Add(dr);

                    }
                }
            }
            catch (Exception ex)
            {
                DataRow dr = result.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(dr);
            }
            // After a successful issue, the first success row gets the sent JSON in xml_inv when
            // that cell is blank. A fresh row's xml_inv is DBNull, whose ToString is empty, so it
            // is filled. This check sits outside the try, so a missing xml_inv column throws to
            // the caller.
            if (xmlData!=string.Empty && result.Tables[1].Rows.Count!=0)
            {
                if (result.Tables[1].Rows[0]["xml_inv"].ToString().Trim() == string.Empty) result.Tables[1].Rows[0]["xml_inv"] = xmlData;
            }
            return result;
        }

        /// <summary>
        /// Cancels the invoice whose server id GetIdInvoice finds for stt_rec, with today's date in
        /// yyyy-MM-dd form and an empty note. Success adds a Tables[1] row holding only key, and a
        /// non-"00" code adds a Tables[0] row. Any exception, such as a stt_rec shorter than four
        /// characters, is swallowed and leaves both tables empty, so an empty result means no
        /// confirmation came back.
        /// </summary>
        public static DataSet CancelInvoice(string url, string username, string password, string stt_rec)
        {
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);

            string var_key = stt_rec;
            try
            {
                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    DataRow dr = ds.Tables[0].NewRow();
                    dr["error_code"] = "-200";
                    dr["mess_text"] = "Có lỗi xảy ra khi lấy token!";
                    ds.Tables[0].Rows.Add(dr);
                    return ds;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/HuyHoaDon", url);

                string pzContentType = "application/json";
                string pzMethod = "POST";
                string pzAuthorization = string.Format("{0};{1}", token, "");

                CancelInvoiceObj obj = new CancelInvoiceObj();
                // Here GetIdInvoice runs inside the try, unlike in GetInvoice and the download
                // methods. An empty id is not checked before it is sent.
                obj.inv_InvoiceAuth_id = GetIdInvoice(var_key);
                // DateTime.Now reads the local clock, so the document date is the machine's
                // current day.
                obj.ngayvb = DateTime.Now.Date.ToString("yyyy-MM-dd");
                obj.ghi_chu = "";

                string postData = JsonConvert.SerializeObject(obj);

                string data2 = webRequest(postUrl, postData, token, pzMethod, pzContentType);
                InvoiceInfo info = JsonConvert.DeserializeObject<InvoiceInfo>(data2);
                if (!info.code.Equals("00"))
                {
                    DataRow dr = ds.Tables[0].NewRow();
                    dr["error_code"] = info.code;
                    dr["mess_text"] = info.message;
                    ds.Tables[0].Rows.Add(dr);
                    return ds;
                }
                else
                {
                    DataRow dr = ds.Tables[1].NewRow();
                    dr["key"] = var_key;
                    ds.Tables[1].Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
            }
            return ds;
        }

        /// <summary>
        /// Replaces an existing invoice through the ThayThe endpoint, following the same steps as
        /// CreateInvoice but with JSON built as type 2. The reply is read in two shapes: one with a
        /// code, checked for "00", and one without a code, where the ok flag decides success. The
        /// caller's data gets no edit_mode column here.
        /// </summary>
        public static DataSet ReplaceInvoice(string url, string username, string password, DataSet data, string stt_rec)
        {
            string var_key = stt_rec;

            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string xmlData = string.Empty;
            try
            {

                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = "-200";
                    dr["mess_text"] = "Có lỗi xảy ra khi lấy token!";
                    result.Tables[0].Rows.Add(dr);
                    return result;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/ThayThe", url);
                // Replacement uses the same issue template (mapping type 1) as CreateInvoice; only
                // the JSON shape differs.
                DataSet dsData = DataMapping(data, 1);
                // Replace works on the whole JSON text, so every occurrence of stt_rec0 becomes
                // stt, whether it is in a property name or inside any value. For example, a key
                // "stt_rec0" turns into "stt".
                xmlData = GenerateInvoicesXML(dsData, 2).Replace("stt_rec0", "stt");
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), xmlData);


                string pzContentType = "application/json";
                string pzMethod = "POST";
                string pzAuthorization = string.Format("{0};{1}", token, "");

                string data2 = webRequest(postUrl, xmlData, token, pzMethod, pzContentType);
                InvoiceInfo info = JsonConvert.DeserializeObject<InvoiceInfo>(data2);
                // A reply without a code goes to the else branch here, where CreateInvoice would
                // throw.
                if (info.code!=null)
                {
                    if (!info.code.Equals("00"))
                    {
                        DataRow dr = result.Tables[0].NewRow();
                        dr["error_code"] = info.code;
                        dr["mess_text"] = info.message;
                        result.Tables[0].Rows.Add(dr);
                    }
                    else
                    {
                        Data d = info.data;
                        if (d != null)
                        {
                            string mau_so_hddt = d.khieu.Substring(0, 1);
                            string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                            int so_ct_hddt = (int)d.shdon;
                            string ma_hddt = d.id;
                            DataRow dr = result.Tables[1].NewRow();
                            dr["ma_hddt"] = ma_hddt;
                            dr["mau_hddt"] = mau_so_hddt;
                            dr["so_seri_hddt"] = seri_hddt;
                            dr["so_ct_hddt"] = so_ct_hddt;
                            dr["key"] = var_key;
                            result.Tables[1].Rows.Add(dr);

                        }
                    }
                }
                else //SUCCESSED
                {
                    // When there is no code and ok is false, neither table gets a row, so the
                    // result comes back empty with no error recorded.
                    if (info.ok)
                    {
                        Data d = info.data;
                        if (d != null)
                        {
                            string mau_so_hddt = d.khieu.Substring(0, 1);
                            string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                            int so_ct_hddt = (int)d.shdon;
                            string ma_hddt = d.id;
                            DataRow dr = result.Tables[1].NewRow();
                            dr["ma_hddt"] = ma_hddt;
                            dr["mau_hddt"] = mau_so_hddt;
                            dr["so_seri_hddt"] = seri_hddt;
                            dr["so_ct_hddt"] = so_ct_hddt;
                            dr["key"] = var_key;
                            result.Tables[1].Rows.Add(dr);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataRow dr = result.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(dr);
            }
            if (xmlData != string.Empty && result.Tables[1].Rows.Count != 0)
            {
                if (result.Tables[1].Rows[0]["xml_inv"].ToString().Trim() == string.Empty) result.Tables[1].Rows[0]["xml_inv"] = xmlData;
            }
            return result;
        }

        /// <summary>
        /// Adjusts an existing invoice through the DieuChinh endpoint. The token check, the two
        /// reply shapes and the xml_inv step are the same as in ReplaceInvoice; only the template
        /// and the JSON shape differ.
        /// </summary>
        public static DataSet AdjustInvoice(string url, string username, string password, DataSet data, string stt_rec)
        {
            string var_key = stt_rec;

            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);
            string xmlData = string.Empty;
            try
            {

                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = "-200";
                    dr["mess_text"] = "Có lỗi xảy ra khi lấy token!";
                    result.Tables[0].Rows.Add(dr);
                    return result;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/DieuChinh", url);
                // Mapping type 2 reads AdjustInvoices_TT78.xml, whatever InvEnv.M_TEMPLATE_FEV
                // holds.
                DataSet dsData = DataMapping(data, 2);
                // JSON type 3 makes the invoice object itself the root, and the stt_rec0 to stt
                // text replacement works as in ReplaceInvoice.
                xmlData = GenerateInvoicesXML(dsData, 3).Replace("stt_rec0","stt");
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), xmlData);

                string pzContentType = "application/json";
                string pzMethod = "POST";
                string pzAuthorization = string.Format("{0};{1}", token, "");

                string data2 = webRequest(postUrl, xmlData, token, pzMethod, pzContentType);
                InvoiceInfo info = JsonConvert.DeserializeObject<InvoiceInfo>(data2);
                if (info.code != null)
                {
                    if (!info.code.Equals("00"))
                    {
                        DataRow dr = result.Tables[0].NewRow();
                        dr["error_code"] = info.code;
                        dr["mess_text"] = info.message;
                        result.Tables[0].Rows.Add(dr);
                    }
                    else
                    {
                        Data d = info.data;
                        if (d != null)
                        {
                            string mau_so_hddt = d.khieu.Substring(0, 1);
                            string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                            int so_ct_hddt = (int)d.shdon;
                            string ma_hddt = d.id;
                            DataRow dr = result.Tables[1].NewRow();
                            dr["ma_hddt"] = ma_hddt;
                            dr["mau_hddt"] = mau_so_hddt;
                            dr["so_seri_hddt"] = seri_hddt;
                            dr["so_ct_hddt"] = so_ct_hddt;
                            dr["key"] = var_key;
                            result.Tables[1].Rows.Add(dr);

                        }
                    }
                }
                else// SUCCESSED
                {
                    if (info.ok)
                    {
                        Data d = info.data;
                        if (d != null)
                        {
                            string mau_so_hddt = d.khieu.Substring(0, 1);
                            string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                            int so_ct_hddt = (int)d.shdon;
                            string ma_hddt = d.id;
                            DataRow dr = result.Tables[1].NewRow();
                            dr["ma_hddt"] = ma_hddt;
                            dr["mau_hddt"] = mau_so_hddt;
                            dr["so_seri_hddt"] = seri_hddt;
                            dr["so_ct_hddt"] = so_ct_hddt;
                            dr["key"] = var_key;
                            result.Tables[1].Rows.Add(dr);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataRow dr = result.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(dr);
            }
            if (xmlData != string.Empty && result.Tables[1].Rows.Count != 0)
            {
                if (result.Tables[1].Rows[0]["xml_inv"].ToString().Trim() == string.Empty) result.Tables[1].Rows[0]["xml_inv"] = xmlData;
            }
            return result;
        }

        /// <summary>
        /// Fetches the current state of an invoice and returns it in Tables[1] with stt_rec, the
        /// split symbol, the number and a local status in tinh_trang_hddt. The id lookup happens
        /// before the try, so a database error or a stt_rec shorter than four characters throws to
        /// the caller. An empty id returns a -200 row without contacting the service.
        /// </summary>
        public static DataSet GetInvoice(string url, string username, string password, string stt_rec)
        {
            string var_key = stt_rec;
            string id = GetIdInvoice(var_key);

            DataSet result = new DataSet();
            result = InvoiceFunc.DataResStruct(result);

            // These columns are added only when the result layout lacks them, so the row filled
            // below has a place for stt_rec and the status.
            if (!result.Tables[1].Columns.Contains("stt_rec")) result.Tables[1].Columns.Add("stt_rec");
            if (!result.Tables[1].Columns.Contains("tinh_trang_hddt")) result.Tables[1].Columns.Add("tinh_trang_hddt");
            if (!result.Tables[1].Columns.Contains("mau_hddt")) result.Tables[1].Columns.Add("mau_hddt");
            if (!result.Tables[1].Columns.Contains("so_seri_hddt")) result.Tables[1].Columns.Add("so_seri_hddt");
            if (!result.Tables[1].Columns.Contains("so_ct_hddt")) result.Tables[1].Columns.Add("so_ct_hddt");
            if (string.IsNullOrEmpty(id))
            {
                DataRow dr = result.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = "Không tìm thấy id hoá đơn!";
                result.Tables[0].Rows.Add(dr);
                return result;
            }
            try
            {
                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = "-200";
                    dr["mess_text"] = "Có lỗi xảy ra khi lấy token!";
                    result.Tables[0].Rows.Add(dr);
                    return result;
                }

                // The id goes into the query string without URL encoding, exactly as the database
                // returned it.
                string postUrl = string.Format("{0}/api/InvoiceApi78/GetInfoInvoice?id={1}", url, id);
                // This request has no body, so the temp invoices.log is overwritten with empty
                // text.
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), "");

                string pzContentType = "application/json";
                string pzMethod = "GET";
                string pzAuthorization = string.Format("{0};{1}", token, "");
                // With an empty body webRequest writes nothing, which a GET request needs, since
                // HttpWebRequest rejects a body on GET.
                string data = webRequest(postUrl, "", token, pzMethod, pzContentType);
                InvoiceInfo info = JsonConvert.DeserializeObject<InvoiceInfo>(data);
                if (!info.code.Equals("00"))
                {
                    DataRow dr = result.Tables[0].NewRow();
                    dr["error_code"] = info.code;
                    dr["mess_text"] = info.message;
                    result.Tables[0].Rows.Add(dr);
                }
                else
                {
                    Data d = info.data;
                    if (d != null)
                    {
                        string mau_so_hddt = d.khieu.Substring(0, 1);
                        string seri_hddt = d.khieu.Substring(1, d.khieu.Length - 1);
                        int so_ct_hddt = (int)d.shdon;
                        string ma_hddt = d.id;
                        int tthdon = d.is_tthdon;

                        DataRow dr = result.Tables[1].NewRow();
                        dr["stt_rec"] = stt_rec;
                        dr["ma_hddt"] = ma_hddt;
                        dr["mau_hddt"] = mau_so_hddt;
                        dr["so_seri_hddt"] = seri_hddt;
                        dr["so_ct_hddt"] = so_ct_hddt;
                        dr["key"] = var_key;

                        // Server states outside 0 to 7 match no case and leave tinh_trang_hddt at
                        // 0. Several states share a local code: 0, 2 and 3 give 2, and 4 and 5
                        // give 1, so the local value alone can't tell them apart.
                        int tinh_trang_hddt = 0;
                        switch (tthdon)
                        {
                            //0 Hóa đơn chờ cấp mã 
                            case 0:
                                tinh_trang_hddt = 2;
                                break;
                            //1 Chờ ký số
                            case 1:
                                tinh_trang_hddt = 9;
                                break;
                            //2 Chờ gửi hóa đơn 
                            case 2:
                                tinh_trang_hddt = 2;
                                break;
                            // 3  Chờ cấp số 
                            case 3:
                                tinh_trang_hddt = 2;
                                break;
                            // 4 Cấp sô không thành công
                            case 4:
                                tinh_trang_hddt = 1;
                                break;
                            // 5  Hóa đơn đã duyệt 
                            case 5:
                                tinh_trang_hddt = 1;
                                break;
                            // 6 Hóa đơn bị thay thế 
                            case 6:
                                tinh_trang_hddt = 4;
                                break;
                            // 7 Hóa đơn bị điều chỉnh
                            case 7:
                                tinh_trang_hddt = 3;
                                break;
                        }
                        dr["tinh_trang_hddt"] = tinh_trang_hddt;
                        result.Tables[1].Rows.Add(dr);

                    }
                }
            }
            catch (Exception ex)
            {
                DataRow dr = result.Tables[0].NewRow();
                dr["error_code"] = "-200";
                dr["mess_text"] = ex.Message;
                result.Tables[0].Rows.Add(dr);
            }
            return result;
        }

        /// <summary>
        /// Downloads the printable invoice for stt_rec as raw bytes and passes them to ShowPdf for
        /// a save dialog. The result variable is never assigned, so every path returns an empty
        /// string. Exceptions are swallowed, so the only visible outcome is the dialog and the
        /// opened file.
        /// </summary>
        public static string DownloadInvoice(string url, string username, string password, string stt_rec)
        {
            string result = string.Empty;
            string var_key = stt_rec;
            string id = GetIdInvoice(var_key);
            try
            {
                string token = GetToken(url, username, password);
                // A failed login returns silently and shows no dialog.
                if (string.IsNullOrEmpty(token))
                {
                    return result;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/PrintInvoice?id={1}", url, id);

                string pzContentType = "application/json";
                string pzMethod = "GET";
                string pzAuthorization = string.Format("{0};{1}", token, "");

                // webRequest2 returns the open response stream, and ReadFully drains it into
                // memory before the dialog opens, so the bytes are complete while the user picks a
                // path.
                Stream stream= (Stream)webRequest2(postUrl, "", token, pzMethod, pzContentType);
                byte[] array = ReadFully(stream);
                ShowPdf(array, var_key);
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        /// <summary>
        /// Fetches the invoice's exported XML, which the reply carries as base64 text in data.data,
        /// decodes it and offers it in an XML save dialog. It returns the server message when the
        /// code isn't "00". Otherwise it returns an empty string, and it does the same after any
        /// swallowed exception.
        /// </summary>
        public static string DownloadXML(string url, string username, string password, string stt_rec)
        {
            string result = string.Empty;
            string var_key = stt_rec;
            string id = GetIdInvoice(var_key);
            try
            {
                string token = GetToken(url, username, password);
                if (string.IsNullOrEmpty(token))
                {
                    return result;
                }

                string postUrl = string.Format("{0}/api/InvoiceApi78/ExportXml?id={1}", url, id);

                string pzContentType = "application/json";
                string pzMethod = "GET";
                string pzAuthorization = string.Format("{0};{1}", token, "");

                string str = (string)webRequest(postUrl, "", token, pzMethod, pzContentType);
                XMLInvoice info = JsonConvert.DeserializeObject<XMLInvoice>(str);
                if (!info.code.Equals("00"))
                {
                    // A null message makes ToString throw; the catch swallows that, and the method
                    // returns empty.
                    result = info.message.ToString();
                }
                else
                {
                    string s = info.data.data.ToString();

                    // FromBase64String throws FormatException on text that isn't valid base64, and
                    // the method then returns an empty string.
                    byte[] bytes = Convert.FromBase64String(s);

                    SaveFileDialog dialog = new SaveFileDialog();
                    // The file name follows the same rule as ShowPdf: quotes and dots become
                    // underscores, and today's date is appended in brackets.
                    var_key = var_key.Replace('"', '_').Replace(".", "_");
                    var_key += " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                    dialog.FileName = var_key;
                    dialog.Filter = "XML|*.xml";
                    dialog.Title = "Save a file";
                    if (dialog.ValidateNames == false)
                    {
                        dialog.FileName = "";
                    }
                    // ShowDialog needs a single-threaded apartment thread, as Windows Forms
                    // dialogs do. On any other thread it throws, and this method swallows the
                    // exception.
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        if (!String.IsNullOrEmpty(dialog.FileName))
                        {
                            File.WriteAllBytes(dialog.FileName, bytes);
                            if (File.Exists(dialog.FileName))
                            {
                                System.Diagnostics.Process.Start(dialog.FileName);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }
            return result;
        }


        /// <summary>
        /// Copies a stream into a byte array in 16384-byte chunks until Read returns 0. Read may
        /// return fewer bytes than asked for, and only the count it reports is copied. For example,
        /// a 40,000-byte body needs at least three reads (16384, 16384, 7232) plus the final zero.
        /// The input stream is left open.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Shows a save dialog for PDF bytes, writes them to the chosen path and opens the file
        /// with its associated program. A cancelled dialog writes nothing.
        /// </summary>
        public static void ShowPdf(byte[] bytes, string file_name)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            // Quotes and dots become underscores, so "AB.12" becomes "AB_12". Then " (", today's
            // date in the current culture's short pattern with every / turned into -, and ")" are
            // appended. Separators other than / stay as they are.
            file_name = file_name.Replace('"', '_').Replace(".", "_");
            file_name += " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            dialog.FileName = file_name;
            dialog.Filter = "PDF|*.pdf";
            dialog.Title = "Save a file";
            // ValidateNames is true on a new dialog, so the suggested name is cleared only if that
            // default has been changed.
            if (dialog.ValidateNames == false)
            {
                dialog.FileName = "";
            }
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                if (!String.IsNullOrEmpty(dialog.FileName))
                {
                    File.WriteAllBytes(dialog.FileName, bytes);
                    if (File.Exists(dialog.FileName))
                    {
                        // Process.Start on a file path opens the file through its file
                        // association. If no program handles PDF, it throws; in DownloadInvoice
                        // that exception is swallowed.
                        System.Diagnostics.Process.Start(dialog.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the service's invoice id for a local record by running GetMaHDDT with the
        /// document type and the record key. It returns the trimmed ma_hddt of the first row, or an
        /// empty string when no row comes back. The type is characters 1 to 3 of stt_rec, so
        /// "A123XYZ" gives "123", and a key shorter than four characters makes Substring throw.
        /// </summary>
        private static string GetIdInvoice(string stt_rec)
        {
            string id = "";
            DataSet ds = new DataSet();
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.CommandText = "EXEC GetMaHDDT @ma_ct, @stt_rec";
            cmd.Parameters.Add("@ma_ct", SqlDbType.Char).Value = stt_rec.Substring(1, 3);
            cmd.Parameters.Add("@stt_rec", SqlDbType.Char).Value = stt_rec;
            ds = Sql.ExcuteReader(cmd);
            // If the returned DataSet has no tables, Tables[0] throws; an empty first table yields
            // "".
            if(ds.Tables[0].Rows.Count>0) id = ds.Tables[0].Rows[0]["ma_hddt"].ToString().Trim();
            return id;
        }

        /// <summary>
        /// Renames the caller's Master and Detail columns to the names the service expects. It uses
        /// an XML template whose Master and Detail tables each hold one row: each template column
        /// name is a target name, and its cell holds the source column name. Only source columns
        /// named in the template row are copied, into new tables named master and detail. Type 2
        /// uses the adjustment template; any other type uses InvEnv.M_TEMPLATE_FEV, or Invoices.xml
        /// when that is empty.
        /// </summary>
        private static DataSet DataMapping(DataSet ds, int type)
        {
            // Templates are read from Template\Invoice\M-Invoice2 beside the assembly that defines
            // StartupBase, not from the working directory.
            string dllPath = System.IO.Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            string template = InvEnv.M_TEMPLATE_FEV;
            if (template == "") template = "Invoices.xml";
            if (type == 2) template = "AdjustInvoices_TT78.xml";

            dllPath = System.IO.Path.Combine(dllPath, System.IO.Path.Combine(@"Template\Invoice\M-Invoice2", template));

            DataSet dsTemplate = new DataSet();
            dsTemplate.ReadXml(dllPath);

            //Add more column to table to get Key
            DataTable dtMTemplate = dsTemplate.Tables["Master"];
            DataTable dtDTemplate = dsTemplate.Tables["Detail"];
            // The detail template gains a Key column mapped to the source column key, so each
            // detail row carries key out under the name Key. Rows[0] must exist; an empty template
            // table throws here.
            if (!dtDTemplate.Columns.Contains("Key")) dtDTemplate.Columns.Add("Key",typeof(string));
            dtDTemplate.Rows[0]["Key"] = "key";
            dtDTemplate.AcceptChanges();

            DataRow drMTemplate = dtMTemplate.Rows[0];
            DataRow drDTemplate = dtDTemplate.Rows[0];

            // stt_rec_gc receives a copy of stt_rec on every Master row, so a template can map
            // stt_rec under a second target name. The caller's Master table is changed in place.
            if (!ds.Tables["Master"].Columns.Contains("stt_rec_gc")) ds.Tables["Master"].Columns.Add("stt_rec_gc", typeof(string));
            int rows = ds.Tables["Master"].Rows.Count;
            for (int id=0;id< rows; id++) ds.Tables["Master"].Rows[id]["stt_rec_gc"] = ds.Tables["Master"].Rows[id]["stt_rec"];
            ds.Tables["Master"].AcceptChanges();

            //Get Columns list source
            string[] originColumnNamesMaster = drMTemplate.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["Master"].Columns.Contains(b)).ToArray();
            DataTable targetMaster = ds.Tables["Master"].DefaultView.ToTable(false, originColumnNamesMaster);
            targetMaster.TableName = "master";

            //Map template to source data
            string CompareToColumn = "";
            // If two template columns name the same source column, only the first finds it,
            // because the second looks for a name that was already renamed. Renaming to a name
            // that another copied column still has throws DuplicateNameException.
            foreach (DataColumn column in dtMTemplate.Columns)
            {

                //Get mapping column name
                CompareToColumn = drMTemplate[column.ColumnName].ToString();
                if (!targetMaster.Columns.Contains(CompareToColumn))
                {
                    continue;
                }

                //Rename column
                targetMaster.Columns[CompareToColumn].ColumnName = column.ColumnName;
            }

            //Get Columns list source
            string[] originColumnNamesDetail = drDTemplate.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["Detail"].Columns.Contains(b)).ToArray();
            DataTable targetDetail = ds.Tables["Detail"].DefaultView.ToTable(false, originColumnNamesDetail);
            targetDetail.TableName = "detail";

            //Map template to source data
            foreach (DataColumn column in dtDTemplate.Columns)
            {

                //Get mapping column name
                CompareToColumn = drDTemplate[column.ColumnName].ToString();
                if (!targetDetail.Columns.Contains(CompareToColumn))
                {
                    continue;
                }
                //Rename column
                targetDetail.Columns[CompareToColumn].ColumnName = column.ColumnName;
            }

            // IsPromotion is rebuilt as an int column: the values are copied into a temporary
            // column, the original is dropped and the temporary column is renamed. The column
            // keeps its name but changes type and moves to the end. Values are converted to int on
            // assignment, so a value that can't convert throws, while DBNull stays DBNull.
            if (targetDetail.Columns.Contains("IsPromotion"))
            {
                targetDetail.Columns.Add("kmtmp1111111111111111111", typeof(int));
                foreach (DataRow dr in targetDetail.Rows)
                {
                    dr["kmtmp1111111111111111111"] = dr["IsPromotion"];
                }
                targetDetail.Columns.Remove("IsPromotion");
                targetDetail.Columns["kmtmp1111111111111111111"].ColumnName = "IsPromotion";
            }

            // Every master row must have a Key column after mapping, or dr["Key"] throws. Keys
            // shorter than 13 characters are padded on the left with dots, so "ABC" becomes
            // "..........ABC" (ten dots); longer keys stay as they are. GenerateInvoicesXML later
            // removes this column from the master.
            foreach (DataRow dr in targetMaster.Rows)
            {
                dr["Key"] = dr["Key"].ToString().PadLeft(13, '.');
            }

            // ToTable creates new tables that belong to no DataSet, so they can be added here
            // while the caller's tables stay in their own DataSet.
            DataSet result = new DataSet();
            result.Tables.Add(targetMaster);
            result.Tables.Add(targetDetail);
            return result;
        }

        /// <summary>
        /// Builds the indented JSON request body from the mapped master and detail tables. Through
        /// reflection it copies each column onto the property of the same name on the body classes.
        /// Only the first master row is used, and every detail row becomes one line item. Type 1
        /// wraps the invoice in MInvData with editmode 1 and one Detail group, type 2 uses
        /// MInvData2 with the same nesting, type 3 serializes the Datum3 invoice alone with its
        /// items directly in data, and any other type returns an empty string.
        /// </summary>
        public static string GenerateInvoicesXML(DataSet dsData, int type)
        {
            string b = "";
            if (type == 1)
            {
                DataTable dtMaster = dsData.Tables[0];
                DataTable dtDetail = dsData.Tables[1];

                // Each decimal-typed detail cell is parsed again from its string form. DBNull
                // gives an empty string, which fails to parse and becomes 0, so blank amounts are
                // sent as 0. ToString and TryParse both use the current culture, so filled values
                // round-trip.
                foreach (DataRow dr in dtDetail.Rows)
                {
                    foreach (DataColumn column in dtDetail.Columns)
                    {
                        string Namespace = column.DataType.ToString();
                        string columnName = column.ColumnName;
                        if (Namespace.Equals("System.Decimal"))
                        {
                            decimal d = 0;
                            Decimal.TryParse(dr[columnName].ToString(), out d);
                            dr[columnName] = d;
                        }

                    }
                }

                // Key and editmode are removed from the master so they aren't copied onto any
                // property of the same name. This changes the mapped DataSet that was passed in.
                if (dtMaster.Columns.Contains("Key"))
                {
                    dtMaster.Columns.Remove("Key");
                    dtMaster.AcceptChanges();
                }
                if (dtMaster.Columns.Contains("editmode"))
                {
                    dtMaster.Columns.Remove("editmode");
                    dtMaster.AcceptChanges();
                }

                MInvData rootInv = new MInvData();
                rootInv.editmode = 1;
                List<Datum> data = new List<Datum>();
                Datum d1 = new Datum();
                // Properties without a matching column keep their defaults. A value whose type
                // doesn't fit the property makes SetValue throw and is retried as its string, so
                // DBNull becomes "" for a string property. A non-string property that rejects both
                // attempts throws out of this method.
                foreach (PropertyInfo pro in d1.GetType().GetProperties())
                {
                    string name = pro.Name;
                    if (dtMaster.Columns.Contains(name))
                    {
                        object value = dtMaster.Rows[0][name];
                        Debug.WriteLine(name);
                        try
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value, null);
                        }
                        catch (Exception ex)
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value.ToString(), null);
                        }
                        
                    }
                }

                // All line items go into one Detail, and that Detail is the only entry in details.
                List<Detail> dets = new List<Detail>();
                List<Datum1> datums = new List<Datum1>();
                foreach (DataRow dr in dtDetail.Rows)
                {
                    Datum1 d = new Datum1();
                    foreach (PropertyInfo pro in d.GetType().GetProperties())
                    {
                        string name = pro.Name;
                        if (dtDetail.Columns.Contains(name))
                        {
                            object value = dr[name];
                            string dataType = pro.PropertyType.Name;
                            decimal dValue = 0;
                            bool bCheckDecimal = false;
                            // For decimal properties the value is parsed in advance, so a rejected
                            // raw value falls back to the parsed number (0 when parsing fails) and
                            // not to a string.
                            if (dataType.Equals("Decimal"))
                            {
                                bCheckDecimal = true;
                                Decimal.TryParse(value.ToString(), out dValue);
                            }

                            Debug.WriteLine(name);
                            try
                            {
                                d.GetType().GetProperty(name).SetValue(d, value, null);
                            }
                            catch (Exception ex)
                            {
                                if (bCheckDecimal)
                                {
                                    d.GetType().GetProperty(name).SetValue(d, dValue, null);
                                }
                                else
                                    d.GetType().GetProperty(name).SetValue(d, value.ToString(), null);
                            }

                        }

                    }
                    datums.Add(d);
                }
                Detail de = new Detail();
                de.data = datums.ToArray();
                dets.Add(de);

                d1.details = dets.ToArray();
                data.Add(d1);
                rootInv.data = data.ToArray();

                b = JsonConvert.SerializeObject(rootInv, Newtonsoft.Json.Formatting.Indented);
            }
            if (type == 2)
            {
                DataTable dtMaster = dsData.Tables[0];
                DataTable dtDetail = dsData.Tables[1];

                foreach (DataRow dr in dtDetail.Rows)
                {
                    foreach (DataColumn column in dtDetail.Columns)
                    {
                        string Namespace = column.DataType.ToString();
                        string columnName = column.ColumnName;
                        if (Namespace.Equals("System.Decimal"))
                        {
                            decimal d = 0;
                            Decimal.TryParse(dr[columnName].ToString(), out d);
                            dr[columnName] = d;
                        }

                    }
                }

                if (dtMaster.Columns.Contains("Key"))
                {
                    dtMaster.Columns.Remove("Key");
                    dtMaster.AcceptChanges();
                }
                if (dtMaster.Columns.Contains("editmode"))
                {
                    dtMaster.Columns.Remove("editmode");
                    dtMaster.AcceptChanges();
                }

                // No editmode is set on this root, unlike type 1.
                MInvData2 rootInv = new MInvData2();
                List<Datum> data = new List<Datum>();
                Datum d1 = new Datum();
                foreach (PropertyInfo pro in d1.GetType().GetProperties())
                {
                    string name = pro.Name;
                    if (dtMaster.Columns.Contains(name))
                    {
                        object value = dtMaster.Rows[0][name];
                        Debug.WriteLine(name);
                        try
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value, null);
                        }
                        catch (Exception ex)
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value.ToString(), null);
                        }

                    }
                }

                List<Detail> dets = new List<Detail>();
                List<Datum1> datums = new List<Datum1>();
                foreach (DataRow dr in dtDetail.Rows)
                {
                    Datum1 d = new Datum1();
                    foreach (PropertyInfo pro in d.GetType().GetProperties())
                    {
                        string name = pro.Name;
                        if (dtDetail.Columns.Contains(name))
                        {
                            object value = dr[name];
                            Debug.WriteLine(name);
                            try
                            {
                                // Unlike types 1 and 3, a rejected value here is retried only as a
                                // string. A decimal property that rejects its cell therefore makes
                                // the method throw.
                                d.GetType().GetProperty(name).SetValue(d, value, null);
                            }
                            catch (Exception ex)
                            {
                                d.GetType().GetProperty(name).SetValue(d, value.ToString(), null);
                            }

                        }

                    }
                    datums.Add(d);
                }
                Detail de = new Detail();
                de.data = datums.ToArray();
                dets.Add(de);

                d1.details = dets.ToArray();
                data.Add(d1);
                rootInv.data = data.ToArray();

                b = JsonConvert.SerializeObject(rootInv, Newtonsoft.Json.Formatting.Indented);
            }

            if (type == 3)
            {
                DataTable dtMaster = dsData.Tables[0];
                DataTable dtDetail = dsData.Tables[1];

                foreach (DataRow dr in dtDetail.Rows)
                {
                    foreach (DataColumn column in dtDetail.Columns)
                    {
                        string Namespace = column.DataType.ToString();
                        string columnName = column.ColumnName;
                        if (Namespace.Equals("System.Decimal"))
                        {
                            decimal d = 0;
                            Decimal.TryParse(dr[columnName].ToString(), out d);
                            dr[columnName] = d;
                        }

                    }
                }

                if (dtMaster.Columns.Contains("Key"))
                {
                    dtMaster.Columns.Remove("Key");
                    dtMaster.AcceptChanges();
                }
                if (dtMaster.Columns.Contains("editmode"))
                {
                    dtMaster.Columns.Remove("editmode");
                    dtMaster.AcceptChanges();
                }

                MInvData3 rootInv = new MInvData3();
                // The invoice object itself is the JSON root here, and its line items sit directly
                // in data with no Detail wrapper.
                Datum3 d1 = new Datum3();
                foreach (PropertyInfo pro in d1.GetType().GetProperties())
                {
                    string name = pro.Name;
                    if (dtMaster.Columns.Contains(name))
                    {
                        object value = dtMaster.Rows[0][name];
                        Debug.WriteLine(name);
                        try
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value, null);
                        }
                        catch (Exception ex)
                        {
                            d1.GetType().GetProperty(name).SetValue(d1, value.ToString(), null);
                        }

                    }
                }

                List<Datum1> datums = new List<Datum1>();
                foreach (DataRow dr in dtDetail.Rows)
                {
                    Datum1 d = new Datum1();
                    foreach (PropertyInfo pro in d.GetType().GetProperties())
                    {
                        string name = pro.Name;
                        if (dtDetail.Columns.Contains(name))
                        {
                            object value = dr[name];
                            string dataType = pro.PropertyType.Name;
                            decimal dValue = 0;
                            bool bCheckDecimal=false;
                            if (dataType.Equals("Decimal"))                            
                            {
                                bCheckDecimal = true;
                                Decimal.TryParse(value.ToString(), out dValue);
                            }

                            Debug.WriteLine(name);
                            try
                            {
                                // Decimal properties receive the parsed number directly, so an
                                // unparsable cell goes out as 0 without reaching the catch.
                                d.GetType().GetProperty(name).SetValue(d, bCheckDecimal? dValue:value, null);
                            }
                            catch (Exception ex)
                            {
                                if (bCheckDecimal)
                                {
                                    d.GetType().GetProperty(name).SetValue(d, dValue, null);
                                }
                                else
                                    d.GetType().GetProperty(name).SetValue(d, value.ToString(), null);
                            }

                        }

                    }
                    datums.Add(d);
                }
                d1.data = datums.ToArray();

                b = JsonConvert.SerializeObject(d1, Newtonsoft.Json.Formatting.Indented);
            }
            return b;
        }

        /// <summary>
        /// Sends one HTTP request and returns the whole response body as text. When a token is
        /// given, it goes in the Authorization header after the word Bear and a space. The body is
        /// written only when it is non-empty. Non-success statuses surface as WebException from
        /// GetResponse, which the callers catch.
        /// </summary>
        public static string webRequest(string pzUrl, string pzData, string pzAuthorization, string pzMethod, string pzContentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pzUrl);
            req.ContentType = pzContentType;
            req.Method = pzMethod;
            if (!string.IsNullOrEmpty(pzAuthorization)) req.Headers.Add("Authorization", "Bear " + pzAuthorization);

            // An empty WebProxy has no address, so the request goes out directly and not through
            // the system proxy.
            req.Proxy = new WebProxy();

            if (!string.IsNullOrEmpty(pzData))
            {
                // A StreamWriter made this way writes UTF-8 without a byte order mark, so
                // non-ASCII text in the body goes out as UTF-8, while the content type names no
                // charset.
                using (StreamWriter streamWriterHith = new StreamWriter(req.GetRequestStream()))
                {
                    string jsonObject = pzData;
                    streamWriterHith.Write(jsonObject);
                    streamWriterHith.Flush();
                    streamWriterHith.Close();
                }
            }

            // The certificate callback is a process-wide ServicePointManager setting, so it
            // applies to every HttpWebRequest in the process from this point on.
            InitiateSSLTrust();
            var httpResponse2 = (HttpWebResponse)req.GetResponse();
            string result;
            // Disposing the reader closes the response stream, which releases the connection.
            using (var streamReader = new StreamReader(httpResponse2.GetResponseStream()))
            {
                result = streamReader.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Sends the same request as webRequest but returns the raw response stream, so binary
        /// content such as the printed invoice is not decoded as text. The caller receives the open
        /// stream and must read it; the response object is not kept.
        /// </summary>
        public static object webRequest2(string pzUrl, string pzData, string pzAuthorization, string pzMethod, string pzContentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pzUrl);
            req.ContentType = pzContentType;
            req.Method = pzMethod;
            if (!string.IsNullOrEmpty(pzAuthorization)) req.Headers.Add("Authorization", "Bear " + pzAuthorization);

            req.Proxy = new WebProxy();

            if (!string.IsNullOrEmpty(pzData))
            {
                using (StreamWriter streamWriterHith = new StreamWriter(req.GetRequestStream()))
                {
                    string jsonObject = pzData;
                    streamWriterHith.Write(jsonObject);
                    streamWriterHith.Flush();
                    streamWriterHith.Close();
                }
            }

            InitiateSSLTrust();
            var httpResponse2 = (HttpWebResponse)req.GetResponse();
            var reader = new StreamReader(httpResponse2.GetResponseStream());
            return reader.BaseStream;
        }

        /// <summary>
        /// ServicePointManager holds one static callback, so each call replaces any callback set
        /// elsewhere in the process. Exceptions while assigning it are swallowed.
        /// </summary>
        public static void InitiateSSLTrust()
        {
            try
            {
                //Accept only certificates that pass the standard checks
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(
                        delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == SslPolicyErrors.None; }
                    );
            }
            catch (Exception ex)
            {
            }
        }


    }


}
