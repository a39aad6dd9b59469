/*
 * Talks to a remote e-invoice web service for the company tax code in InvEnv.Reg.M_MA_THUE. It can
 * create, preview, cancel, look up and re-email invoices, and it fetches PDF or ZIP files that the
 * user saves through a dialog. Outgoing invoice data is renamed column by column by DataMapping
 * from an XML template, written out by ConvertIntoJson, then has trailing zero decimals stripped.
 * Replies are parsed by JsonStringToDataTable into a table of strings. The DataSet-returning
 * methods report through the structure from InvoiceFunc.DataResStruct: errors go to Tables[0]
 * (error_code, mess_text) and successes to Tables[1]. Service error codes pass through tbError,
 * which looks up a message and logs, and thrown exceptions become code -200.
 */
using Newtonsoft.Json;

using DalnoLio;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace EvleRia
{
    /// <summary>
    /// Every member is static and the class has no fields; shared settings such as EInfo.IsPreview
    /// and EInvoice.Type_HD are read from other classes on each call.
    /// </summary>
    public class SInvoice
    {
        /// <summary>
        /// Sends one invoice to the createInvoice endpoint and returns a result DataSet. Only row 0
        /// of the generalInvoiceInfo table is read for serial, pattern and date. The caller tells
        /// success from failure by checking which of the two result tables received a row; if the
        /// parsed reply has no rows, both stay empty.
        /// </summary>
        public static DataSet CreateInvoice(string apiLink, DataSet ds, string username, string pass, string stt_rec)
        {
            // With the preview flag set to 1, nothing is issued; the same payload goes to the
            // draft preview endpoint instead, and that method's result is returned unchanged.
            if (EInfo.IsPreview == 1)
                return PreviewInvoice(apiLink, ds, username, pass, stt_rec);
            DataSet dsResult = new DataSet();
            // The result holds Tables[0] for error rows and Tables[1] for success rows, and the
            // code below fills exactly one of them or neither.
            dsResult = InvoiceFunc.DataResStruct(dsResult);
            try
            {
                // The "user:pass" pair is Base64-encoded below and handed to
                // CreateRequest.webRequest as the login, so a colon inside the user name would
                // shift the split point.
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                // The tax code is appended as the last path segment, so the endpoint is scoped to
                // the company set in InvEnv.Reg.
                apiLink = apiLink + "/InvoiceAPI/InvoiceWS/createInvoice/" + tin;

                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/json";
                var method = "POST";
                string invoicenoPreFix = ds.Tables["generalInvoiceInfo"].Rows[0]["so_seri_hddt"].ToString().Trim();
                string invnoPrefix = ds.Tables["generalInvoiceInfo"].Rows[0]["mau_hddt"].ToString().Trim();
                // When an so_ct_dc column exists, the serial is put in front of its value, as the
                // service expects full invoice numbers with the serial. The change is written into
                // the caller's DataSet, not into a copy.
                if (ds.Tables["generalInvoiceInfo"].Columns.Contains("so_ct_dc"))
                {
                    ds.Tables["generalInvoiceInfo"].Rows[0]["so_ct_dc"] = string.Format("{0}{1}", invoicenoPreFix, ds.Tables["generalInvoiceInfo"].Rows[0]["so_ct_dc"].ToString().Trim());
                }
                // DataMapping must run before serialisation: it keeps only template-listed columns
                // and renames them to the service's field names.
                var dataset = DataMapping(ds);
                var jsonMsg = ConvertIntoJson(dataset);
                // Zero fractions are removed longest pattern first. With ".00" alone, "5.0000"
                // would become "500"; in this order ".0000" is matched first and gives "5". Both
                // dot and comma forms are handled because decimal text follows the current
                // culture. The replacement works on the whole JSON text, names and string values
                // included.
                jsonMsg =  jsonMsg.Replace(".000000000000", "").Replace(",000000000000", "")
                                       .Replace(".0000", "").Replace(",0000", "")
                                       .Replace(".000", "").Replace(",000", "")
                                       .Replace(".00", "").Replace(",00", "");
                // Each call overwrites invoices.log in the user's temp folder with the JSON about
                // to be sent, so only the latest request is kept there.
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), jsonMsg);
                var responseString = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, method, httpContent);
                DataTable dt = JsonStringToDataTable(responseString);
                var ngay_hd = ds.Tables["generalInvoiceInfo"].Rows[0]["ngay_hd"].ToString().Trim();
                if (dt.Rows.Count > 0)
                {
                    // JsonStringToDataTable returns JSON null as the four-letter text null, so
                    // success is detected by that text and not by a null or empty check. A reply
                    // without an errorCode field makes this lookup throw, which the catch turns
                    // into -200.
                    if (dt.Rows[0]["errorCode"].ToString().Equals("null"))
                    {
                        DataRow row = dsResult.Tables[1].NewRow();
                        // The serial is removed from the returned number, e.g. serial AB with
                        // invoiceNo AB12 gives 12. so_seri_hddt must be non-empty here, because
                        // String.Replace throws on an empty search string and the catch would then
                        // report -200 instead of the success.
                        row["so_ct_hddt"] = dt.Rows[0]["invoiceNo"].ToString().Trim().Replace(invoicenoPreFix, "");
                        row["key"] = stt_rec;
                        row["so_seri_hddt"] = invoicenoPreFix;
                        row["mau_hddt"] = invnoPrefix;
                        // The issue date comes from the request data, not from the reply.
                        row["ngay_hddt"] = ngay_hd;
                        row["ma_hddt"] = dt.Rows[0]["reservationCode"].ToString();
                        row["transactionID"] = dt.Rows[0]["transactionID"].ToString();
                        dsResult.Tables[1].Rows.Add(row);
                    }
                    else
                    {

                        DataRow row = dsResult.Tables[0].NewRow();
                        // tbError always returns at least one row: either the stored message for
                        // this code or the service's own description. Row 0 can therefore be read
                        // without a check.
                        var dtText = tbError(dt.Rows[0]["errorCode"].ToString().Trim(), dt.Rows[0]["description"].ToString().Trim(),jsonMsg,"createInvoice");
                        row["error_code"] = dtText.Rows[0]["code"].ToString();
                        row["mess_text"] = dtText.Rows[0]["MessageText"].ToString();
                        dsResult.Tables[0].Rows.Add(row);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, from mapping, the request, parsing or a missing column, is
                // reported as code -200 with the exception text. The method itself does not throw.
                DataRow row = dsResult.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsResult.Tables[0].Rows.Add(row);
            }

            return dsResult;
        }

        /// <summary>
        /// Turns a service error code into a display message and logs the exchange. The message
        /// column depends on StartupBase.M_LAN: messagetext for "V", messagetext2 for any other
        /// value. If dmsinvoice_err has no row for the code, a row built from the code and the
        /// service description is added. Callers therefore always get at least one row.
        /// </summary>
        public static DataTable tbError(string errorCode, string description, string json_xml, string action) {
            DataTable dt = new DataTable();
            string messagetext = "messagetext";
            if (!StartupBase.M_LAN.Equals("V")) messagetext = "messagetext2";
            // Only the column name is concatenated, and it is one of the two fixed literals above;
            // the code itself is passed as the @code parameter.
            SqlCommand SqlCommand = new SqlCommand("SELECT code," + messagetext + " AS MessageText FROM dmsinvoice_err WHERE code = @code");
            SqlCommand.Parameters.Add("@code", SqlDbType.VarChar).Value = errorCode;
            dt = DalnoLio.Sql.ExcuteReader(SqlCommand).Tables[0];
            // The fallback row relies on the returned table carrying the code and MessageText
            // columns even when the query matched nothing.
            if (dt.Rows.Count == 0)
            {
                DataRow row = dt.NewRow();
                row["code"] = errorCode;
                row["MessageText"] = description;
                dt.Rows.Add(row);
            }
            // The log entry is written whether or not a stored message was found, and it records
            // the request text passed in as json_xml along with the action name.
            InvoiceFunc.InsertLogHDDT(errorCode, json_xml,  action, description);
            return dt;
        }

        /// <summary>
        /// Cancels an issued invoice by sending form fields to cancelTransactionInvoice. Unlike
        /// CreateInvoice, it reads from a table named Master, and the tax code goes in the body
        /// instead of the URL path. On success Tables[1] gets a row holding only key = stt_rec.
        /// </summary>
        public static DataSet CancelInvoice(string apiLink, DataSet ds, string username, string pass, string stt_rec)
        {
            DataSet dsResult = new DataSet();
            dsResult = InvoiceFunc.DataResStruct(dsResult);
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceWS/cancelTransactionInvoice/";

                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/x-www-form-urlencoded";

                var method = "POST";
                GetFileRequest reqcancel = new GetFileRequest();
                // The full invoice number sent is serial plus number, the reverse of the serial
                // stripping done when CreateInvoice stores so_ct_hddt.
                string invoicenoPreFix = ds.Tables["Master"].Rows[0]["so_seri_hddt"].ToString().Trim();
                reqcancel.invoiceNo = string.Format("{0}{1}", invoicenoPreFix, ds.Tables["Master"].Rows[0]["so_ct_hddt"].ToString().Trim());
                var ngay_hd = ds.Tables["Master"].Rows[0]["ngay_hd"].ToString().Trim();
                reqcancel.strIssueDate = ngay_hd;
                // The reference description is a fixed text, and the reference date reuses the
                // invoice date.
                reqcancel.additionalReferenceDesc = "File thoa thuan";
                reqcancel.additionalReferenceDate = ngay_hd;

                // Each value is URL-encoded because the body is sent as
                // application/x-www-form-urlencoded. The variable name aside, this body is not
                // JSON.
                string jsonMsg = "supplierTaxCode=" + HttpUtility.UrlEncode(tin)
                    + "&invoiceNo=" + HttpUtility.UrlEncode(reqcancel.invoiceNo)
                    + "&strIssueDate=" + HttpUtility.UrlEncode(reqcancel.strIssueDate)
                    + "&additionalReferenceDesc=" + HttpUtility.UrlEncode(reqcancel.additionalReferenceDesc)
                    + "&additionalReferenceDate=" + HttpUtility.UrlEncode(reqcancel.additionalReferenceDate);
                var responseString = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, method, httpContent);

                DataTable dt = JsonStringToDataTable(responseString);
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["errorCode"].ToString().Equals("null"))
                    {
                        DataRow row = dsResult.Tables[1].NewRow();
                        row["key"] = stt_rec;
                        dsResult.Tables[1].Rows.Add(row);
                    }
                    else
                    {

                        DataRow row = dsResult.Tables[0].NewRow();
                        var dtText = tbError(dt.Rows[0]["errorCode"].ToString().Trim(), dt.Rows[0]["description"].ToString().Trim(),jsonMsg,"CancelInvoice");
                        row["error_code"] = dtText.Rows[0]["code"].ToString();
                        row["mess_text"] = dtText.Rows[0]["MessageText"].ToString();
                        dsResult.Tables[0].Rows.Add(row);
                    }
                }

            }
            catch (Exception ex)
            {
                DataRow row = dsResult.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsResult.Tables[0].Rows.Add(row);
            }

            return dsResult;
        }

        /// <summary>
        /// Requests the PDF representation of an issued invoice, asks the user where to save it,
        /// writes the bytes and opens the file with its associated program. The invoice number sent
        /// is so_seri_hddt followed by so_hd. The caller gets an empty string whether or not a file
        /// was saved, and exceptions are caught inside.
        /// </summary>
        public static string DownloadPDF(string apiLink, string username, string pass, string so_hd, string pattern,string so_seri_hddt, string stt_rec)
        {
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceUtilsWS/getInvoiceRepresentationFile";
                so_hd = string.Format("{0}{1}", so_seri_hddt, so_hd);
                GetFileRequest req = new GetFileRequest();
               
                req.invoiceNo = so_hd;
                req.pattern = pattern;
                req.fileType = "pdf";
                req.transactionUuid = stt_rec;
                // The JSON body is built by string interpolation, so values go in exactly as
                // passed, with no escaping.
                var jsonMsg = "{\r\n" +
                                $"                            \"supplierTaxCode\":\"{tin}\",\r\n" +
                                $"                            \"invoiceNo\":\"{req.invoiceNo}\",\r\n" +
                                $"                            \"pattern\":\"{req.pattern}\",\r\n" +
                                $"                            \"transactionUuid\":\"{req.transactionUuid}\",\r\n" +
                                $"                            \"fileType\":\"{req.fileType}\"\r\n" +
                                $"                            }}";
                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/json";
                var responseString = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, "POST", httpContent);

                // The suggested file name is cut from the raw reply text between the fileName key
                // and the following fileToBytes key, so it depends on fileName coming directly
                // before fileToBytes. If either key is missing, the Substring call throws and no
                // dialog is shown.
                int sPos = responseString.IndexOf("fileName\":\"") + "\"fileName\":\"".Length;
                int ePos = responseString.IndexOf("\",\"fileToBytes") - sPos;
                string fileName = responseString.Substring(sPos, ePos);

                // The file content is read from the fileToBytes field through Newtonsoft
                // deserialisation into PDFFileResponse, separately from the text cut above.
                PDFFileResponse res = Newtonsoft.Json.JsonConvert.DeserializeObject<PDFFileResponse>(responseString);
                SaveFileDialog saveFile = new SaveFileDialog();
                // Quotes and dots in the name become underscores, and the current date in the
                // thread culture's short pattern is appended in parentheses with slashes turned to
                // dashes. For example, a.b becomes a_b followed by the date in that form.
                fileName = fileName.Replace('"', '_').Replace(".", "_") + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                saveFile.FileName = fileName;
                saveFile.Filter = "PDF|*.pdf";
                saveFile.Title = "Save a file";
                // ValidateNames defaults to true on file dialogs, so the suggested name is kept
                // unless that setting was turned off.
                if (!saveFile.ValidateNames)
                {
                    saveFile.FileName = "";
                }
                // Nothing is written unless the user confirms the dialog with OK and a non-empty
                // path.
                if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(saveFile.FileName))
                    {
                        // The file is opened with the program associated with its extension only
                        // after it has been written and confirmed to exist.
                        File.WriteAllBytes(saveFile.FileName, res.fileToBytes);
                        if (File.Exists(saveFile.FileName))
                        {
                            System.Diagnostics.Process.Start(saveFile.FileName);
                        }
                    }
                }


            }
            catch (Exception ex)
            {


            }


            return "";
        }

        /// <summary>
        /// Asks createExchangeInvoiceFile for a PDF of an invoice in its converted form, with
        /// nguoi_chuyen_doi passed as exchangeUser. It then saves and opens the file the same way
        /// DownloadPDF does. The request is a GET with its parameters in the query string and an
        /// empty body, and the caller always gets an empty string.
        /// </summary>
        public static string ConvertPDF(string apiLink, string username, string pass, string so_hd, string pattern,string so_seri_hddt, string stt_rec, string ngay_hd, string nguoi_chuyen_doi)
        {
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceWS/createExchangeInvoiceFile";
                so_hd = string.Format("{0}{1}", so_seri_hddt, so_hd);
                GetFileRequest req = new GetFileRequest();

                req.invoiceNo = so_hd;
                req.pattern = pattern;

                req.strIssueDate = ngay_hd;
                req.fileType = "pdf";
                req.transactionUuid = stt_rec;
                // Tax code, invoice number and exchange user are URL-encoded; the issue date is
                // appended as given, and the leading '?' makes this text the query part of
                // apiLink.
                string jsonMsg = "?supplierTaxCode=" + HttpUtility.UrlEncode(tin)
                     + "&invoiceNo=" + HttpUtility.UrlEncode(req.invoiceNo)
                     + "&strIssueDate=" + req.strIssueDate
                     + "&exchangeUser=" + HttpUtility.UrlEncode(nguoi_chuyen_doi);
                apiLink += jsonMsg;
                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/x-www-form-urlencoded";
                var requestVal = string.Empty;
                var responseString = CreateRequest.webRequest(apiLink, requestVal, webBase64, "GET", httpContent);

                // The file name extraction and save flow below match DownloadPDF, with the same
                // dependence on fileName being followed by fileToBytes in the reply.
                int sPos = responseString.IndexOf("fileName\":\"") + "\"fileName\":\"".Length;
                int ePos = responseString.IndexOf("\",\"fileToBytes") - sPos;
                string fileName = responseString.Substring(sPos, ePos);

                PDFFileResponse res = Newtonsoft.Json.JsonConvert.DeserializeObject<PDFFileResponse>(responseString);
                SaveFileDialog saveFile = new SaveFileDialog();
                fileName = fileName.Replace('"', '_').Replace(".", "_") + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                saveFile.FileName = fileName;
                saveFile.Filter = "PDF|*.pdf";
                saveFile.Title = "Save a file";
                if (!saveFile.ValidateNames)
                {
                    saveFile.FileName = "";
                }
                if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(saveFile.FileName))
                    {
                        File.WriteAllBytes(saveFile.FileName, res.fileToBytes);
                        if (File.Exists(saveFile.FileName))
                        {
                            System.Diagnostics.Process.Start(saveFile.FileName);
                        }
                    }
                }


            }
            catch (Exception ex)
            {


            }


            return "";
        }

        /// <summary>
        /// Downloads the invoice file package as a ZIP via a GET to getInvoiceFile and saves and
        /// opens it through a dialog. stt_rec is not used in the request. The invoice number is
        /// so_seri_hddt followed by so_hd, and the caller always gets an empty string.
        /// </summary>
        public static string DownloadXML(string apiLink, string username, string pass, string so_hd, string ngay_hddt, string stt_rec,string so_seri_hddt)
        {
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceUtilsWS/getInvoiceFile";
                GetFileRequest req = new GetFileRequest();
                req.fileType = "zip";
                so_hd = string.Format("{0}{1}", so_seri_hddt, so_hd);
                req.invoiceNo = so_hd;
                req.strIssueDate = ngay_hddt;
                // Unlike ConvertPDF, none of these query values are URL-encoded, so they must
                // already be URL-safe.
                string jsonMsg = "?supplierTaxCode=" + tin
                    + "&invoiceNo=" + req.invoiceNo
                    + "&fileType=" + req.fileType
                    + "&strIssueDate=" + req.strIssueDate;
                apiLink += jsonMsg;
                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/x-www-form-urlencoded";
                var requestVal = string.Empty;
                var responseString = CreateRequest.webRequest(apiLink, requestVal, webBase64, "GET", httpContent);
                int sPos = responseString.IndexOf("fileName\":\"") + "\"fileName\":\"".Length;
                int ePos = responseString.IndexOf("\",\"fileToBytes") - sPos;
                string fileName = responseString.Substring(sPos, ePos);

                // The bytes come from a ZipFileResponse, and the dialog filter below offers only
                // .zip files.
                ZipFileResponse res = Newtonsoft.Json.JsonConvert.DeserializeObject<ZipFileResponse>(responseString);
                SaveFileDialog saveFile = new SaveFileDialog();
                fileName = fileName.Replace('"', '_').Replace(".", "_") + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                saveFile.FileName = fileName;
                saveFile.Filter = "ZIP|*.zip";
                saveFile.Title = "Save a file";
                if (!saveFile.ValidateNames)
                {
                    saveFile.FileName = "";
                }
                if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(saveFile.FileName))
                    {
                        File.WriteAllBytes(saveFile.FileName, res.fileToBytes);
                        if (File.Exists(saveFile.FileName))
                        {
                            System.Diagnostics.Process.Start(saveFile.FileName);
                        }
                    }
                }


            }
            catch (Exception ex)
            {


            }


            return "";
        }

        /// <summary>
        /// Looks up an invoice by its transaction id, which is stt_rec, and reports its status as a
        /// tinh_trang_hddt code in Tables[1]. pattern and serial are not sent; they are only copied
        /// into the success row. A NOTFOUND reply is treated as a result with status 0, not as an
        /// error.
        /// </summary>
        public static DataSet GetInvbyFkey(string apiLink, string username, string pass,string pattern, string serial, string stt_rec)
        {
            DataSet dsResult = new DataSet();
            dsResult = InvoiceFunc.DataResStruct(dsResult);
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceWS/searchInvoiceByTransactionUuid/";
                
                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/x-www-form-urlencoded";
                var method = "POST";
                // Form-encoded body with only the tax code and transactionUuid; the same stt_rec
                // is later used as both stt_rec and key in the result row.
                string jsonMsg = "supplierTaxCode=" + HttpUtility.UrlEncode(tin)
                     + "&transactionUuid=" + HttpUtility.UrlEncode(stt_rec);

                var responseString = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, method, httpContent);
                DataTable dt = JsonStringToDataTable(responseString);
                if (dt.Rows.Count > 0)
                {
                    // These columns are added on demand, so the result table gains them even when
                    // the reply turns out to be an error.
                    if (!dsResult.Tables[1].Columns.Contains("stt_rec")) dsResult.Tables[1].Columns.Add("stt_rec", typeof(string));
                    if (!dsResult.Tables[1].Columns.Contains("tinh_trang_hddt")) dsResult.Tables[1].Columns.Add("tinh_trang_hddt", typeof(string));
                    if (!dsResult.Tables[1].Columns.Contains("mau_hddt")) dsResult.Tables[1].Columns.Add("mau_hddt", typeof(string));
                    if (!dsResult.Tables[1].Columns.Contains("so_seri_hddt")) dsResult.Tables[1].Columns.Add("so_seri_hddt", typeof(string));
                    // Status stays "0" for a status text not listed in the switch, for a reply
                    // without a status field and for NOTFOUND.
                    var tinh_trang_hddt = "0";
                    if (dt.Rows[0]["errorCode"].ToString().Equals("null"))
                    {
                        DataRow row = dsResult.Tables[1].NewRow();
                        // invoiceNo is stored as returned, without removing the serial the way
                        // CreateInvoice does.
                        row["so_ct_hddt"] = dt.Rows[0]["invoiceNo"].ToString();
                        row["stt_rec"] = stt_rec;
                        row["key"] = stt_rec;
                        row["mau_hddt"] = pattern;
                        row["so_seri_hddt"] = serial;
                        if (dt.Columns.Contains("status"))
                        {
                            // The service's status text must match a case label exactly after
                            // trimming. The first four texts map to 2, the next one to 9, the next
                            // to 4, and the last two to 3.
                            switch (dt.Rows[0]["status"].ToString().Trim()) {
                                case "Hóa đơn gốc":
                                case "Hóa đơn thay thế":
                                case "Hóa đơn điều chỉnh thông tin":
                                case "Hóa đơn điều chỉnh tiền":
                                    tinh_trang_hddt = "2";
                                    break;
                                case "Hóa đơn xóa bỏ":
                                    tinh_trang_hddt = "9";
                                    break;
                                case "Hóa đơn bị thay thế":
                                    tinh_trang_hddt = "4";
                                    break;
                                case "Hóa đơn bị điều chỉnh thông tin":
                                case "Hóa đơn bị điều chỉnh tiền":
                                    tinh_trang_hddt = "3";
                                    break;
                                default: break;
                            }

                        }
                        row["tinh_trang_hddt"] = tinh_trang_hddt;
                        dsResult.Tables[1].Rows.Add(row);
                    }
                    else if (dt.Rows[0]["errorCode"].ToString().Trim().ToUpper().Equals("NOTFOUND"))
                    {
                        DataRow row = dsResult.Tables[1].NewRow();
                        row["stt_rec"] = stt_rec;
                        row["key"] = stt_rec;
                        row["tinh_trang_hddt"] = tinh_trang_hddt;
                        dsResult.Tables[1].Rows.Add(row);
                    }
                    else
                    {

                        DataRow row = dsResult.Tables[0].NewRow();
                        var dtText = tbError(dt.Rows[0]["errorCode"].ToString().Trim(), dt.Rows[0]["description"].ToString().Trim(),jsonMsg,"searchInvoiceByTransactionUuid");
                        row["error_code"] = dtText.Rows[0]["code"].ToString();
                        row["mess_text"] = dtText.Rows[0]["MessageText"].ToString();
                        dsResult.Tables[0].Rows.Add(row);
                    }
                }

            }
            catch (Exception ex)
            {
                DataRow row = dsResult.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsResult.Tables[0].Rows.Add(row);
            }

            return dsResult;
        }

        /// <summary>
        /// Asks the service to resend the invoice e-mail for one transaction id. It returns "OK" on
        /// success, the service description on a reported failure, the raw reply if it parses to no
        /// rows, or an exception message.
        /// </summary>
        public static string ReEmail(string apiLink, string username, string pass, string stt_rec)
        {
            var strResult = string.Empty;
            // Decryption runs before the try block, so an exception from Decrypt reaches the
            // caller instead of being returned as text. Unlike the other methods here, this one
            // expects pass in encrypted form.
            pass = InvoiceFunc.Decrypt(pass);
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink += "/InvoiceAPI/InvoiceUtilsWS/sendHtmlMailProcess/";

                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/json";
                var method = "POST";
                EmailObject req = new EmailObject();
                req.supplierTaxCode = tin;
                req.lstTransactionUuid = stt_rec;
                // The EmailObject is serialised with JavaScriptSerializer, not Newtonsoft.
                // lstTransactionUuid holds the single stt_rec passed in.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var jsonMsg = serializer.Serialize(req);

                strResult = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, method, httpContent);
                DataTable dt = JsonStringToDataTable(strResult);
                if (dt.Rows.Count > 0)
                {
                    // Either a null errorCode or a description of exactly SUCCESS counts as
                    // success, so a reply carrying an error code but describing SUCCESS still
                    // yields "OK".
                    if (dt.Rows[0]["errorCode"].ToString().Equals("null") || dt.Rows[0]["description"].ToString().Equals("SUCCESS"))
                    {
                        strResult = "OK";
                    }
                    else {
                        strResult = dt.Rows[0]["description"].ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception inside the try returns its message in place of the reply text.
                return ex.Message;
            }

            return strResult;
        }

        /// <summary>
        /// Builds the same payload as CreateInvoice but posts it to createInvoiceDraftPreview; on
        /// success it offers the returned PDF for saving and opening. A success adds no row to
        /// Tables[1], so callers see only an empty result. Errors and exceptions are reported in
        /// Tables[0] as in CreateInvoice.
        /// </summary>
        public static DataSet PreviewInvoice(string apiLink, DataSet ds, string username, string pass, string stt_rec)
        {
            DataSet dsResult = new DataSet();
            dsResult = InvoiceFunc.DataResStruct(dsResult);
            try
            {
                var login = string.Format("{0}:{1}", username, pass);
                string tin = InvEnv.Reg.M_MA_THUE;
                apiLink = apiLink + "/InvoiceAPI/InvoiceUtilsWS/createInvoiceDraftPreview/" + tin;

                var webBase64 = CreateRequest.Base64Encode(login);
                var httpContent = "application/json";
                var method = "POST";

                // The preparation up to the request repeats CreateInvoice's, including the
                // in-place so_ct_dc prefix, the zero stripping and the overwrite of invoices.log.
                string invoicenoPreFix = ds.Tables["generalInvoiceInfo"].Rows[0]["so_seri_hddt"].ToString().Trim();
                string invnoPrefix = ds.Tables["generalInvoiceInfo"].Rows[0]["mau_hddt"].ToString().Trim();
                if (ds.Tables["generalInvoiceInfo"].Columns.Contains("so_ct_dc"))
                {
                    ds.Tables["generalInvoiceInfo"].Rows[0]["so_ct_dc"] = string.Format("{0}{1}", invoicenoPreFix, ds.Tables["generalInvoiceInfo"].Rows[0]["so_ct_dc"].ToString().Trim());
                }
                var dataset = DataMapping(ds);
                var jsonMsg = ConvertIntoJson(dataset);
                jsonMsg = jsonMsg.Replace(".000000000000", "").Replace(",000000000000", "")
                                       .Replace(".0000", "").Replace(",0000", "")
                                       .Replace(".000", "").Replace(",000", "")
                                       .Replace(".00", "").Replace(",00", "");
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "invoices.log"), jsonMsg);
                var responseString = CreateRequest.webRequest(apiLink, jsonMsg, webBase64, method, httpContent);

                DataTable dt = JsonStringToDataTable(responseString);
                var ngay_hd = ds.Tables["generalInvoiceInfo"].Rows[0]["ngay_hd"].ToString().Trim();
                if (dt.Rows.Count > 0)
                {
                    // A PDF is only looked for when errorCode is null; its name and bytes are read
                    // from the raw reply as in DownloadPDF.
                    if (dt.Rows[0]["errorCode"].ToString().Equals("null"))
                    {

                        int sPos = responseString.IndexOf("fileName\":\"") + "\"fileName\":\"".Length;
                        int ePos = responseString.IndexOf("\",\"fileToBytes") - sPos;
                        string fileName = responseString.Substring(sPos, ePos);

                        PDFFileResponse res = Newtonsoft.Json.JsonConvert.DeserializeObject<PDFFileResponse>(responseString);
                        SaveFileDialog saveFile = new SaveFileDialog();
                        fileName = fileName.Replace('"', '_').Replace(".", "_") + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
                        saveFile.FileName = fileName;
                        saveFile.Filter = "PDF|*.pdf";
                        saveFile.Title = "Save a file";
                        if (!saveFile.ValidateNames)
                        {
                            saveFile.FileName = "";
                        }
                        if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            if (!string.IsNullOrEmpty(saveFile.FileName))
                            {
                                File.WriteAllBytes(saveFile.FileName, res.fileToBytes);
                                if (File.Exists(saveFile.FileName))
                                {
                                    System.Diagnostics.Process.Start(saveFile.FileName);
                                }
                            }
                        }
                    }
                    else
                    {

                        DataRow row = dsResult.Tables[0].NewRow();
                        var dtText = tbError(dt.Rows[0]["errorCode"].ToString().Trim(), dt.Rows[0]["description"].ToString().Trim(),jsonMsg,"createInvoiceDraftPreview");
                        row["error_code"] = dtText.Rows[0]["code"].ToString();
                        row["mess_text"] = dtText.Rows[0]["MessageText"].ToString();
                        dsResult.Tables[0].Rows.Add(row);
                    }
                }

            }
            catch (Exception ex)
            {
                DataRow row = dsResult.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsResult.Tables[0].Rows.Add(row);
            }

            return dsResult;
        }

        /// <summary>
        /// Serialises a DataTable with Newtonsoft as an indented JSON array with one object per row
        /// and values typed by column type. ConvertIntoJson uses it for the tables the service
        /// expects as arrays. Only the indented text is returned.
        /// </summary>
        public static string ToJson(DataTable ds)
        {
            string json, jsonFormatted;

            foreach (DataColumn dc in ds.Columns)
            {
                string dt = dc.DataType.ToString();
            }
            json = Newtonsoft.Json.JsonConvert.SerializeObject(ds);

            jsonFormatted = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
            return jsonFormatted.ToString();
        }

        /// <summary>
        /// Hand-writes a table's rows as JSON objects whose values are all strings. A table with
        /// rows yields objects separated by commas and no surrounding brackets, so a one-row table
        /// comes out as a single object such as {"a":"1","b":"2"}. A table with no rows yields [].
        /// </summary>
        public static string ConvertIntoJson(System.Data.DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows.Count == 0) sb.Append("[");
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    sb.Append("{");
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        string dt1 = dt.Columns[i].DataType.ToString();
                        // Every value goes through ToString, so numbers, dates and DBNull are sent
                        // as text, with DBNull written as an empty string.
                        string txt = dt.Rows[j][i].ToString().Replace('"', '"');
                        // For decimal columns a comma decimal separator becomes a dot, e.g. "1,5"
                        // becomes "1.5" under a culture that writes commas.
                        if (dt1.Equals("System.Decimal"))
                        {
                            txt = txt.Replace(',', '.');
                        }
                        // No comma is written after the last field, which keeps each object valid.
                        sb.Append("\"" + dt.Columns[i].ColumnName + "\":\"" + txt + (i < dt.Columns.Count - 1 ? "\"," : "\""));
                    }
                    sb.Append(j < dt.Rows.Count - 1 ? "}," : "}");
                }
                if (dt.Rows.Count == 0) return sb.Append("]").ToString();
                else return sb.ToString();
            }
            else
            {
                return "[]";
            }
        }

        /// <summary>
        /// Builds the request body as one JSON object with a key per table, named after the table,
        /// in DataSet order. Tables are separated by commas, with none after the last.
        /// </summary>
        public static string ConvertIntoJson(System.Data.DataSet ds)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            for (int x = 0; x < ds.Tables.Count; x++)
            {
                sb.Append("\"" + ds.Tables[x].TableName + "\":");
                // These four tables are written as arrays through ToJson; any other table, such as
                // generalInvoiceInfo, is written by the hand-built form and so becomes a single
                // object when it has one row.
                if (ds.Tables[x].TableName.Equals("itemInfo") ||
                    ds.Tables[x].TableName.Equals("payments") ||
                    ds.Tables[x].TableName.Equals("taxBreakdowns") ||
                    ds.Tables[x].TableName.Equals("metadata"))
                {
                    var jsonString = ToJson(ds.Tables[x]);
                    sb.Append(jsonString);
                    if (x < ds.Tables.Count - 1) sb.Append(",");
                }
                else
                {
                    sb.Append(ConvertIntoJson(ds.Tables[x]));
                    if (x < ds.Tables.Count - 1) sb.Append(",");
                }

            }
            sb.Append(@"}");
            return sb.ToString();
        }


        /// <summary>
        /// Maps the source DataSet to the service's field names using an XML template. Each
        /// template table has one row: its column names are the service's field names and its cell
        /// values name the source columns. For every table, the listed source columns that exist
        /// are copied and then renamed. For example, a template column itemName holding col_a turns
        /// source column col_a into itemName. Template cells that are empty or name a missing
        /// source column are skipped, so that field is absent from the output.
        /// </summary>
        private static DataSet DataMapping(DataSet ds)
        {

            // Templates are read relative to the folder of the assembly that defines StartupBase,
            // not the working directory.
            string dir = Path.GetDirectoryName(typeof(StartupBase).Assembly.Location);
            string @type_xml = "";
            // An empty Type_HD is stored back as INVOICES, a change to shared static state that
            // later calls also see.
            if (string.IsNullOrEmpty(EInvoice.Type_HD)) EInvoice.Type_HD = "INVOICES";
            if (EInvoice.Type_HD.Equals("INVOICES"))
                type_xml = InvEnv.M_TEMPLATE_FEV;
            else type_xml = InvEnv.M_TEMPLATE_ISSUE;
            // INVOICES selects InvEnv.M_TEMPLATE_FEV and any other type selects M_TEMPLATE_ISSUE.
            // If the chosen setting is empty, Invoices.xml is used.
            if (type_xml == "") type_xml = "Invoices.xml";
            dir = Path.Combine(dir, Path.Combine("Template\\Invoice\\SInvoice", type_xml));
            DataSet dstem;

            dstem = new DataSet();
            // The template must contain generalInvoiceInfo, buyerInfo, sellerInfo, payments,
            // itemInfo, summarizeInfo and taxBreakdowns, each with at least one row; otherwise the
            // row reads below throw. The source DataSet needs tables of the same names.
            dstem.ReadXml(dir);
            DataTable dt = dstem.Tables["generalInvoiceInfo"];
            DataTable dt1 = dstem.Tables["buyerInfo"];
            DataTable dt2 = dstem.Tables["sellerInfo"];
            DataTable dt3 = dstem.Tables["payments"];
            DataTable dt4 = dstem.Tables["itemInfo"];
            DataTable dt5 = dstem.Tables["summarizeInfo"];
            DataTable dt6 = dstem.Tables["taxBreakdowns"];
            // Only row 0 of each template table is used as the mapping.
            var row = dt.Rows[0];
            var row1 = dt1.Rows[0];
            var row2 = dt2.Rows[0];
            var row3 = dt3.Rows[0];
            var row4 = dt4.Rows[0];
            var row5 = dt5.Rows[0];
            var row6 = dt6.Rows[0];


            // The selected columns follow the order of the template's columns, which also sets the
            // field order in the JSON.
            string[] col = row.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["generalInvoiceInfo"].Columns.Contains(b)).ToArray();
            // ToTable copies the data into a new table, so the renames below leave the caller's
            // columns untouched; passing false keeps every row, duplicates included.
            DataTable dtNew = ds.Tables["generalInvoiceInfo"].DefaultView.ToTable(false, col);
            dtNew.TableName = "generalInvoiceInfo";
            string tableName_fev = "";
            // After a rename the source name no longer exists. If two template columns point at
            // the same source column, only the first is applied.
            foreach (System.Data.DataColumn dc in dt.Columns)
            {
                tableName_fev = row[dc.ColumnName].ToString();
                if (!dtNew.Columns.Contains(tableName_fev))
                {
                }
                else dtNew.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }

            // buyerInfo, sellerInfo, payments and itemInfo below follow the same
            // select-then-rename steps against their own template rows.
            col = row1.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["buyerInfo"].Columns.Contains(b)).ToArray();
            DataTable dtNew1 = ds.Tables["buyerInfo"].DefaultView.ToTable(false, col);
            dtNew1.TableName = "buyerInfo";
            foreach (System.Data.DataColumn dc in dt1.Columns)
            {
                tableName_fev = row1[dc.ColumnName].ToString();
                if (!dtNew1.Columns.Contains(tableName_fev))
                {
                }
                else dtNew1.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }
            col = row2.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["sellerInfo"].Columns.Contains(b)).ToArray();
            DataTable dtNew2 = ds.Tables["sellerInfo"].DefaultView.ToTable(false, col);
            dtNew2.TableName = "sellerInfo";
            foreach (System.Data.DataColumn dc in dt2.Columns)
            {
                tableName_fev = row2[dc.ColumnName].ToString();
                if (!dtNew2.Columns.Contains(tableName_fev))
                {
                }
                else dtNew2.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }

            col = row3.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["payments"].Columns.Contains(b)).ToArray();
            DataTable dtNew3 = ds.Tables["payments"].DefaultView.ToTable(false, col);
            dtNew3.TableName = "payments";
            foreach (System.Data.DataColumn dc in dt3.Columns)
            {
                tableName_fev = row3[dc.ColumnName].ToString();
                if (!dtNew3.Columns.Contains(tableName_fev))
                {
                }
                else dtNew3.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }

            col = row4.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["itemInfo"].Columns.Contains(b)).ToArray();
            DataTable dtNew4 = ds.Tables["itemInfo"].DefaultView.ToTable(false, col);
            dtNew4.TableName = "itemInfo";
            foreach (System.Data.DataColumn dc in dt4.Columns)
            {
                tableName_fev = row4[dc.ColumnName].ToString();
                if (!dtNew4.Columns.Contains(tableName_fev))
                {
                }
                else dtNew4.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }
            // metadata is read from the template and the source only for the ISSUE type, so the
            // ISSUE template and the source DataSet must both carry a metadata table in that case.
            DataTable dtNew9 = new DataTable();
            if (EInvoice.Type_HD.Equals("ISSUE"))
            {
                DataTable dt9 = dstem.Tables["metadata"];
                var row9 = dt9.Rows[0];
                col = row9.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["metadata"].Columns.Contains(b)).ToArray();
                dtNew9 = ds.Tables["metadata"].DefaultView.ToTable(false, col);
                dtNew9.TableName = "metadata";
                foreach (System.Data.DataColumn dc in dt9.Columns)
                {
                    tableName_fev = row9[dc.ColumnName].ToString();
                    if (!dtNew9.Columns.Contains(tableName_fev))
                    {
                    }
                    else dtNew9.Columns[tableName_fev].ColumnName = dc.ColumnName;
                }
            }



            // summarizeInfo and taxBreakdowns are mapped the same way.
            col = row5.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["summarizeInfo"].Columns.Contains(b)).ToArray();
            DataTable dtNew5 = ds.Tables["summarizeInfo"].DefaultView.ToTable(false, col);
            dtNew5.TableName = "summarizeInfo";
            foreach (System.Data.DataColumn dc in dt5.Columns)
            {
                tableName_fev = row5[dc.ColumnName].ToString();
                if (!dtNew5.Columns.Contains(tableName_fev))
                {
                }
                else dtNew5.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }

            col = row6.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["taxBreakdowns"].Columns.Contains(b)).ToArray();
            DataTable dtNew6 = ds.Tables["taxBreakdowns"].DefaultView.ToTable(false, col);
            dtNew6.TableName = "taxBreakdowns";
            foreach (System.Data.DataColumn dc in dt6.Columns)
            {
                tableName_fev = row6[dc.ColumnName].ToString();
                if (!dtNew6.Columns.Contains(tableName_fev))
                {
                }
                else dtNew6.Columns[tableName_fev].ColumnName = dc.ColumnName;
            }
            // The order tables are added here becomes the key order of the JSON from
            // ConvertIntoJson.
            DataSet newSetData = new DataSet();
            newSetData.Tables.Add(dtNew);
            newSetData.Tables.Add(dtNew1);
            newSetData.Tables.Add(dtNew2);
            newSetData.Tables.Add(dtNew3);
            newSetData.Tables.Add(dtNew4);
            newSetData.Tables.Add(dtNew5);
            newSetData.Tables.Add(dtNew6);
            // For a type other than INVOICES or ISSUE, the ISSUE template is used but no metadata
            // table is added.
            if (EInvoice.Type_HD.Equals("ISSUE")) newSetData.Tables.Add(dtNew9);
            return newSetData;

        }
        /// <summary>
        /// Parses a JSON reply into a DataTable by splitting text, not by a JSON parser. Every
        /// value becomes a string with its quotes removed, so JSON null comes back as the text
        /// null. Column names are taken from the first object only; fields in later objects with
        /// other names are skipped.
        /// </summary>
        public static DataTable JsonStringToDataTable(string jsonString)
        {
            DataTable dt = new DataTable();
            // All square brackets are removed and the text is split wherever one object ends and
            // the next begins, giving one chunk per object.
            string[] jsonStringArray = Regex.Split(jsonString.Replace("[", "").Replace("]", ""), "},{");
            List<string> ColumnsName = new List<string>();
            foreach (string jSA in jsonStringArray)
            {
                string[] jsonStringData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");
                foreach (string ColumnsNameData in jsonStringData)
                {
                    try
                    {
                        // For the piece "errorCode":null, the colon is at index 11; Substring(0,
                        // 10) is the text through errorCode, and removing quotes gives errorCode.
                        int idx = ColumnsNameData.IndexOf(":");
                        string ColumnsNameString = ColumnsNameData.Substring(0, idx - 1).Replace("\"", "");
                        if (!ColumnsName.Contains(ColumnsNameString))
                        {
                            ColumnsName.Add(ColumnsNameString);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A piece without a colon makes Substring fail; in this first pass that is
                        // rethrown as a parse error, which the callers above report as -200. An
                        // empty reply also fails here.
                        throw new Exception(string.Format("Error Parsing Column Name : {0}", ColumnsNameData));
                    }
                }
                // Leaving after the first chunk makes the first object define all columns.
                break;
            }
            foreach (string AddColumnName in ColumnsName)
            {
                dt.Columns.Add(AddColumnName);
            }
            // Each chunk becomes exactly one row, so a reply that parses always has at least one
            // row.
            foreach (string jSA in jsonStringArray)
            {
                string[] RowData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");
                DataRow nr = dt.NewRow();
                foreach (string rowData in RowData)
                {
                    try
                    {
                        int idx = rowData.IndexOf(":");
                        string RowColumns = rowData.Substring(0, idx - 1).Replace("\"", "");
                        // The value is everything after the first colon with every quote removed,
                        // so a value containing a colon is kept whole.
                        string RowDataString = rowData.Substring(idx + 1).Replace("\"", "");
                        nr[RowColumns] = RowDataString;
                    }
                    catch (Exception ex)
                    {
                        // In this pass, pieces that cannot be split or that name an unknown column
                        // are skipped, and that field is left empty in the row.
                        continue;
                    }
                }
                dt.Rows.Add(nr);
            }
            return dt;
        }

    }
}
