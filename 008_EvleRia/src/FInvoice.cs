using EvreDex.Crypto;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using DalnoLio;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace EvleRia
{
    /// <summary>
    /// Every member is static, so the log buffer, the stopwatch and dsInfo are one set of values
    /// shared by all callers in the process.
    /// </summary>
    public class FInvoice
    {
        /// <summary>
        /// File name, relative to the user's temp folder, that StopLog writes the collected log
        /// text to. StartLog sets it.
        /// </summary>
        public static string fileph;
        /// <summary>
        /// Stopwatch whose elapsed time fills the {0} slot of each log entry. It stays null until
        /// the first StartLog, and WriteLog checks for that.
        /// </summary>
        public static Stopwatch sw;
        /// <summary>
        /// Log text built up by StartLog, WriteLog and StopLog. It reaches disk only when StopLog
        /// runs, as one write.
        /// </summary>
        static string log = string.Empty;
        /// <summary>
        /// Dataset chung chua cac thong tin sau khi thuc hien ky, phat hanh, thay the, dieu chinh,... hoa don
        /// </summary>
        public static DataSet dsInfo;
        /// <summary>
        /// Starts a timed log session. Call it before StopLog, because StopLog uses the stopwatch
        /// directly and sets no new one.
        /// </summary>
        public static void StartLog(string filename)
        {
            fileph = filename;
            sw = new Stopwatch();
            sw.Start();
            // Clears text left over from an earlier session, so each log file holds one session
            // only.
            log = string.Empty;
            // The watch has just started, so this first entry shows an elapsed time of 00:00:00.
            // The hh specifier in a TimeSpan format prints whole hours.
            log += string.Format("\nBắt đầu ghi log : {0:hh\\:mm\\:ss}", sw.Elapsed);
        }
        /// <summary>
        /// content is a composite format string whose {0} gets the elapsed TimeSpan. For example,
        /// "\t Kết thúc: {0:hh\\:mm\\:ss}" after 75 seconds appends "\t Kết thúc: 00:01:15". Any
        /// other braces in content are read as format items too.
        /// </summary>
        public static void WriteLog(string content)
        {
            // Before any StartLog the stopwatch is null and the entry is dropped. This lets
            // ExcuteCommand log without knowing whether a session is running.
            if (sw != null)
                log += string.Format(content, sw.Elapsed);
        }
        /// <summary>
        /// Ends the session: it adds a closing entry with the final elapsed time, stops the watch
        /// and writes the whole text to the file named by fileph.
        /// </summary>
        public static void StopLog()
        {
            log += string.Format("\nKết thúc ghi log : {0:hh\\:mm\\:ss}", sw.Elapsed);
            sw.Stop();
            // The file is written after the watch stops, so the time spent writing is not part of
            // any logged value.
            WriteLogFile(log);
        }
        /// <summary>
        /// Overwrites the file in the temp folder with the full log text.
        /// </summary>
        private static void WriteLogFile(string content)
        {
            try
            {
                // File.WriteAllText replaces any earlier file of the same name. Any exception,
                // such as a bad fileph, is caught here, so logging never stops the invoice work
                // around it.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), fileph), content);
            }
            catch (Exception) { }
        }
        public static DataSet EIUpdateCustomer()
        {
            return null;
        }
        /// <summary>
        /// Publishes invoices signed with the given certificate. The mapped data is sent once to
        /// get a hash per invoice key. Each hash is signed with chung_thuc and the signatures go
        /// back in a second call. Each failure adds one error row to table 0 and returns at once.
        /// On success, table 1 gets one row per invoice the server reports. With EInfo.IsPreview
        /// set to 1, a PDF is fetched and shown instead and nothing is published.
        /// </summary>
        public static DataSet EIImportAndPublish(DataSet data, X509Certificate2 chung_thuc)
        {
            // Type_HD picks the template in DataMapping, the temp log file name and every method
            // number below, so an unset value becomes INVOICES first.
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // The first cell of the option table chooses the method numbers. "invoiceKey" selects
            // 315 or 329, and any other value selects 310 or 319.
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // data2 holds the option, master and detail tables with the template's column names.
            // It is what gets serialized; the raw data is only read later for Master stt_rec.
            DataSet data2 = DataMapping(data);
            DataSet ds = new DataSet();
            // The result structure: table 0 takes error_code and mess_text rows, and table 1 takes
            // per-invoice rows such as key, so_ct_hddt, so_seri_hddt, mau_hddt and xml_inv.
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            // The mapped detail must carry a ProcessType column, which the template has to map.
            // Without it the call stops with error -1 before anything is sent. The network key has
            // already been requested by this point.
            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            // An empty key, or one starting with ERR, counts as a failed account lookup and ends
            // the call with error -1.
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            // JSon
            string json = JSon.ToJSon(data2);
            // Hash data json
            string hash = CryptoDES.GetHashCode(json);
            // Encrypt bằng key AES
            string encData = Crypto.AESEncrypt(json, netKey);

            // Keeps a plain-text copy of the outgoing JSON in the temp folder, in invoices.log or
            // issue.log by Type_HD, plus the certificate's text in signhash.log. Write errors are
            // ignored.
            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
                if(chung_thuc != null)
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"signhash.log"), chung_thuc.ToString());
            }
            catch (Exception) { }
            // Preview mode sends the same encrypted payload to the download call (action 600)
            // instead of publishing. No signing happens and no key-search row is stored.
            if (EInfo.IsPreview == 1)
            {
                object pdf;
                // INVOICES and any unknown type share method 310; only ISSUE uses 319. The option
                // flag is not read on this path.
                switch (EInvoice.Type_HD)
                {
                    case "INVOICES":
                        pdf = ExcuteDownload(600, 310, encData, hash);
                        break;
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 319, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 310, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    // ExcuteDownload returns a ResultSet when the server answered with an error or
                    // nothing. Otherwise it returns the PDF bytes.
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    // The first Master row's stt_rec is passed so that a code 835 reply can name
                    // the key in its message.
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIImportAndPublish");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    // The PDF is handed over as Base64 together with the voucher id as its name.
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    // Task.Run(...).Result blocks this thread until the viewer reports whether it
                    // opened the file.
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    // If the viewer reports false, the bytes are offered through a save dialog
                    // instead. Both ways end with ds having no rows.
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }
            else
            {
                // The next calls replace this placeholder; every branch below assigns rs.
                ResultSet rs = new ResultSet();
                // publish
                if (isKeyInvoice)
                {
                    // First round trip, action 300, sends the encrypted invoice data. A successful
                    // reply carries the hash values to sign.
                    switch (EInvoice.Type_HD)
                    {
                        case "INVOICES":
                            rs = ExcuteCommand(300, 315, encData, hash);
                            break;
                        case "ISSUE":
                            rs = ExcuteCommand(300, 329, encData, hash);
                            break;
                        default:
                            rs = ExcuteCommand(300, 315, encData, hash);
                            break;
                    }
                }
                else
                {
                    switch (EInvoice.Type_HD)
                    {
                        case "INVOICES":
                            rs = ExcuteCommand(300, 310, encData, hash);
                            break;
                        case "ISSUE":
                            rs = ExcuteCommand(300, 319, encData, hash);
                            break;
                        default:
                            rs = ExcuteCommand(300, 310, encData, hash);
                            break;
                    }
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    // A Success value of "0" marks failure. The server's code goes into
                    // error_code, and mess_text gets the text from GetErrMessage, which also logs
                    // it.
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIImportAndPublish");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    // ReadData yields the session key and a table of key/hashvalue rows, one per
                    // invoice to be signed.
                    var hashData = rs.ReadData();
                    // The reply reuses the server's sessionKey so the second call is matched to
                    // this first one.
                    MessageData ep = new MessageData();
                    ep.sessionKey = hashData.sessionKey;
                    // The reply table has exactly two columns, key and signValue, filled in the
                    // same order as the hashes arrived.
                    DataTable dtSignValue = new DataTable("data");
                    dtSignValue.Columns.Add("key");
                    dtSignValue.Columns.Add("signValue");
                    ep.data = dtSignValue;
                    // Each hash is signed with the certificate. The signature is stored at once
                    // with an empty key-search value, so it is kept even if the second call fails.
                    foreach (DataRow row in hashData.data.Rows)
                    {
                        string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                        ep.data.Rows.Add(new object[] { row["key"], signValue });
                        InsertKeySearch(row["key"].ToString(), "", signValue);
                    }
                    // 3. Publish
                    string signJson = JSon.ToJSon(ep);
                    // A new hash is taken over the signed reply's JSON before encryption,
                    // replacing the hash of the invoice data. The same netKey encrypts it.
                    hash = CryptoDES.GetHashCode(signJson);
                    signJson = Crypto.AESEncrypt(signJson, netKey);
                    // Second round trip, action 320, with the same method number as the first call
                    // so both halves refer to the same operation.
                    if (isKeyInvoice)
                    {
                        switch (EInvoice.Type_HD)
                        {
                            case "INVOICES":
                                rs = ExcuteCommand(320, 315, signJson, hash);
                                break;
                            case "ISSUE":
                                rs = ExcuteCommand(320, 329, signJson, hash);
                                break;
                            default:
                                rs = ExcuteCommand(320, 315, signJson, hash);
                                break;
                        }
                    }
                    else
                    {
                        switch (EInvoice.Type_HD)
                        {
                            case "INVOICES":
                                rs = ExcuteCommand(320, 310, signJson, hash);
                                break;
                            case "ISSUE":
                                rs = ExcuteCommand(320, 319, signJson, hash);
                                break;
                            default:
                                rs = ExcuteCommand(320, 310, signJson, hash);
                                break;
                        }
                    }
                    // trả mã lỗi
                    if (rs.Success == "0")
                    {
                        // This failure message carries no stt_rec, so a code 835 reply at this
                        // stage shows an empty key slot.
                        DataRow tmp = ds.Tables[0].NewRow();
                        tmp["error_code"] = rs.Code;
                        tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIImportAndPublish");
                        ds.Tables[0].Rows.Add(tmp);
                        return ds;
                    }
                    else
                    {
                        // ReadTable gives one row per published invoice, with key, invoiceNo,
                        // serial, pattern and keySearch.
                        DataTable dtResData = rs.ReadTable();
                        // keySearch is added only if DataResStruct did not create it, so repeated
                        // use of the structure never adds it twice.
                        if (!ds.Tables[1].Columns.Contains("keySearch"))
                            ds.Tables[1].Columns.Add("keySearch");
                        foreach (DataRow row in dtResData.Rows)
                        {
                            // Server fields map onto result columns: invoiceNo to so_ct_hddt,
                            // serial to so_seri_hddt and pattern to mau_hddt.
                            DataRow tmp = ds.Tables[1].NewRow();
                            tmp["key"] = row["key"];
                            tmp["so_ct_hddt"] = row["invoiceNo"];
                            tmp["so_seri_hddt"] = row["serial"];
                            tmp["mau_hddt"] = row["pattern"];
                            tmp["keySearch"] = row["keySearch"];
                            // xml_inv gets the whole request JSON, so every row of one batch holds
                            // the same text.
                            tmp["xml_inv"] = json;
                            ds.Tables[1].Rows.Add(tmp);
                            // Every returned invoice is stored with its own signature.
                            InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), GetSignValue(ep.data, row["key"].ToString()));
                        }
                        // Reached only after both calls succeed; table 0 then has no rows.
                        return ds;
                    }
                }
            }
        }
        /// <summary>
        /// Single-call publish for data whose signature is made by the server. Action 0 is used,
        /// and each returned row already carries signValue, so no certificate is needed. In every
        /// other way, including preview, it matches EIImportAndPublish except that signhash.log is
        /// not written.
        /// </summary>
        public static DataSet EIImportAndPublishHsm(DataSet data)
        {
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            bool isKeyInvoice = false;
            // Same option flag as in EIImportAndPublish: "invoiceKey" switches to 315 or 329.
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            DataSet data2 = DataMapping(data);
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            // JSon
            string json = JSon.ToJSon(data2);
            // Hash data json
            string hash = CryptoDES.GetHashCode(json);
            // Encrypt bằng key AES
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                // The log file follows Type_HD as in the certificate version.
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            // The preview path is identical to EIImportAndPublish and uses the same method
            // numbers.
            if (EInfo.IsPreview == 1)
            {
                object pdf;
                switch (EInvoice.Type_HD)
                {
                    case "INVOICES":
                        pdf = ExcuteDownload(600, 310, encData, hash);
                        break;
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 319, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 310, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIImportAndPublishHsm");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }
            else
            {
                ResultSet rs = new ResultSet();
                // publish
                if (isKeyInvoice)
                {
                    // ISSUE gives 329; every other Type_HD gives 315, which is the same result the
                    // switch form gives in the other methods.
                    rs = ExcuteCommand(0, EInvoice.Type_HD == "ISSUE" ? 329 : 315, encData, hash);
                }
                else
                {
                    // Without the option flag, ISSUE gives 319 and everything else gives 310.
                    switch (EInvoice.Type_HD)
                    {
                        case "INVOICES":
                            rs = ExcuteCommand(0, 310, encData, hash);
                            break;
                        case "ISSUE":
                            rs = ExcuteCommand(0, 319, encData, hash);
                            break;
                        default:
                            rs = ExcuteCommand(0, 310, encData, hash);
                            break;
                    }
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    // Error text is built without stt_rec, as in the second-stage failures of the
                    // certificate methods.
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIImportAndPublishHsm");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    // One call both publishes and returns the results, so these rows come straight
                    // from the first reply.
                    DataTable dtResData = rs.ReadTable();
                    if (!ds.Tables[1].Columns.Contains("keySearch"))
                        ds.Tables[1].Columns.Add("keySearch");
                    foreach (DataRow row in dtResData.Rows)
                    {
                        DataRow tmp = ds.Tables[1].NewRow();
                        tmp["key"] = row["key"];
                        tmp["so_ct_hddt"] = row["invoiceNo"];
                        tmp["so_seri_hddt"] = row["serial"];
                        tmp["mau_hddt"] = row["pattern"];
                        tmp["keySearch"] = row["keySearch"];
                        tmp["xml_inv"] = json;
                        ds.Tables[1].Rows.Add(tmp);
                        // The signature stored here is the signValue the server returned for that
                        // row, not one made locally.
                        InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), row["signValue"].ToString());
                    }
                    return ds;
                }
            }
        }
        /// <summary>
        /// Phat hanh hoa don dieu chinh
        /// </summary>
        /// <param name="data"> Data Xml </param>
        /// <param name="chung_thuc"> Chung thuc so </param>
        /// <returns> Tra ve 1 table result
        /// </returns>
        public static DataSet EIAdjustment(DataSet data, X509Certificate2 chung_thuc)
        {
            // Adjustment publishing with a local certificate: the same two-call flow as
            // EIImportAndPublish but with the adjustment method numbers. This method does not
            // default Type_HD itself; DataMapping on the next lines does, before the Type_HD
            // checks below use it.
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // DataMapping runs before the network key is fetched, so a missing template file fails
            // here first.
            DataSet data2 = DataMapping(data);
            // Lay encryptionKey
            string netKey = GetNetworkKey();
            // res
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // ToJSon is used here; EIAdjustmentLT differs from this method in using ToJSon2.
            string json = JSon.ToJSon(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                // Type_HD is not null here because DataMapping has already set it.
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                object pdf;
                // Only ISSUE (328) is told apart. INVOICES and any other value use 320, and
                // preview ignores the option flag.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 328, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 320, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIAdjustment");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                // For ISSUE the option flag has no effect and 328 is always used.
                case "ISSUE":
                    rs = ExcuteCommand(300, 328, encData, hash);
                    break;
                default:
                    // For the other types, "invoiceKey" selects 325 and anything else selects 320.
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(300, 325, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(300, 320, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                // This first-stage error message includes the first Master stt_rec.
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIAdjustment");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // hashData may be a plain MessageData or a MessageData2; the check below tells
                // them apart.
                var hashData = rs.ReadData();
                // The reply is always built as a MessageData2, even when the server sent the
                // simpler form.
                MessageData2 ep = new MessageData2();
                ep.sessionKey = hashData.sessionKey;
                DataTable dtSignValue = new DataTable("data");
                dtSignValue.Columns.Add("key");
                dtSignValue.Columns.Add("signValue");
                ep.data = dtSignValue;
                // Each returned hash is signed and stored at once with an empty key-search value,
                // as in the publish flow.
                foreach (DataRow row in hashData.data.Rows)
                {
                    string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                    ep.data.Rows.Add(new object[] { row["key"], signValue });
                    InsertKeySearch(row["key"].ToString(), "", signValue);
                }
                // When the server sent a MessageData2, its data2 string is JSON for a table. The
                // hashValue in that table's first row is signed separately and carried in
                // ep.data2.
                if (hashData is MessageData2)
                {
                    DataTable dt = (DataTable)JsonConvert.DeserializeObject(((MessageData2)hashData).data2, typeof(DataTable));
                    ep.data2 = VNPT.SignHashCert(chung_thuc, dt.Rows[0]["hashValue"].ToString());
                }
                // 3. Publish
                string signJson = JSon.ToJSon(hashData is MessageData2 ? ep : ResultSet.Convert(ep));
                // The JSON just built is either ep itself, when the server sent a MessageData2, or
                // ep passed through ResultSet.Convert otherwise. The new hash covers that exact
                // string before it is encrypted.
                hash = CryptoDES.GetHashCode(signJson);
                signJson = Crypto.AESEncrypt(signJson, netKey);
                // The second call must use the same method number as the first, so this switch
                // repeats the first one exactly.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        rs = ExcuteCommand(320, 328, signJson, hash);
                        break;
                    default:
                        if (isKeyInvoice)
                        {
                            rs = ExcuteCommand(320, 325, signJson, hash);
                        }
                        else
                        {
                            rs = ExcuteCommand(320, 320, signJson, hash);
                        }
                        break;
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    // Second-stage failures omit stt_rec from the message.
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIAdjustment");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    // Each returned invoice is recorded and its key-search value stored.
                    DataTable dtResData = rs.ReadTable();
                    if (!ds.Tables[1].Columns.Contains("keySearch"))
                        ds.Tables[1].Columns.Add("keySearch");
                    foreach (DataRow row in dtResData.Rows)
                    {
                        DataRow tmp = ds.Tables[1].NewRow();
                        tmp["key"] = row["key"];
                        tmp["so_ct_hddt"] = row["invoiceNo"];
                        tmp["so_seri_hddt"] = row["serial"];
                        tmp["mau_hddt"] = row["pattern"];
                        tmp["keySearch"] = row["keySearch"];
                        tmp["xml_inv"] = json;
                        ds.Tables[1].Rows.Add(tmp);
                        // GetSignValue pairs each returned key with the signature made earlier. It
                        // compares keys without leading dots and uses the first signature when no
                        // key matches.
                        InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), GetSignValue(ep.data, row["key"].ToString()));
                    }
                    return ds;
                }
            }
        }
        /// <summary>
        /// Identical to EIAdjustment except that the invoice data is serialized with ToJSon2. Its
        /// error messages and logs use the action name EIAdjustment.
        /// </summary>
        public static DataSet EIAdjustmentLT(DataSet data, X509Certificate2 chung_thuc)
        {
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // As in EIAdjustment, DataMapping sets a default Type_HD before the Type_HD checks
            // below.
            DataSet data2 = DataMapping(data);
            // Lay encryptionKey
            string netKey = GetNetworkKey();
            // res
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // ToJSon2 replaces ToJSon. The hash and encryption that follow use this output, so the
            // server receives its format.
            string json = JSon.ToJSon2(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                object pdf;
                // The preview method numbers match EIAdjustment: 328 for ISSUE and 320 otherwise.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 328, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 320, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    // The action label is EIAdjustment, so log entries from both adjustment
                    // methods look the same.
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIAdjustment");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    rs = ExcuteCommand(300, 328, encData, hash);
                    break;
                default:
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(300, 325, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(300, 320, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIAdjustment");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // The signing step matches EIAdjustment, including the separate signature of data2
                // when the server sends a MessageData2.
                var hashData = rs.ReadData();
                MessageData2 ep = new MessageData2();
                ep.sessionKey = hashData.sessionKey;
                DataTable dtSignValue = new DataTable("data");
                dtSignValue.Columns.Add("key");
                dtSignValue.Columns.Add("signValue");
                ep.data = dtSignValue;
                foreach (DataRow row in hashData.data.Rows)
                {
                    string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                    ep.data.Rows.Add(new object[] { row["key"], signValue });
                    InsertKeySearch(row["key"].ToString(), "", signValue);
                }
                if (hashData is MessageData2)
                {
                    DataTable dt = (DataTable)JsonConvert.DeserializeObject(((MessageData2)hashData).data2, typeof(DataTable));
                    ep.data2 = VNPT.SignHashCert(chung_thuc, dt.Rows[0]["hashValue"].ToString());
                }
                // 3. Publish
                string signJson = JSon.ToJSon(hashData is MessageData2 ? ep : ResultSet.Convert(ep));
                hash = CryptoDES.GetHashCode(signJson);
                signJson = Crypto.AESEncrypt(signJson, netKey);
                // The second call repeats the first call's method number.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        rs = ExcuteCommand(320, 328, signJson, hash);
                        break;
                    default:
                        if (isKeyInvoice)
                        {
                            rs = ExcuteCommand(320, 325, signJson, hash);
                        }
                        else
                        {
                            rs = ExcuteCommand(320, 320, signJson, hash);
                        }
                        break;
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIAdjustment");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    // Result rows are built as in EIAdjustment; xml_inv holds the ToJSon2 output.
                    DataTable dtResData = rs.ReadTable();
                    if (!ds.Tables[1].Columns.Contains("keySearch"))
                        ds.Tables[1].Columns.Add("keySearch");
                    foreach (DataRow row in dtResData.Rows)
                    {
                        DataRow tmp = ds.Tables[1].NewRow();
                        tmp["key"] = row["key"];
                        tmp["so_ct_hddt"] = row["invoiceNo"];
                        tmp["so_seri_hddt"] = row["serial"];
                        tmp["mau_hddt"] = row["pattern"];
                        tmp["keySearch"] = row["keySearch"];
                        tmp["xml_inv"] = json;
                        ds.Tables[1].Rows.Add(tmp);
                        InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), GetSignValue(ep.data, row["key"].ToString()));
                    }
                    return ds;
                }
            }
        }
        /// <summary>
        /// Phat hanh hoa don dieu chinh
        /// </summary>
        /// <param name="data"> Data Xml </param>
        /// <returns> Tra ve 1 table result
        /// </returns>
        public static DataSet EIAdjustmentHsm(DataSet data)
        {
            // Single-call adjustment whose signature comes from the server: action 0, the same
            // method numbers as EIAdjustment, and signValue read from each returned row.
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // DataMapping also fills in Type_HD when it is unset, which the method-number switches
            // below rely on.
            DataSet data2 = DataMapping(data);
            // Lay encryptionKey
            string netKey = GetNetworkKey();
            // res
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            string json = JSon.ToJSon(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                // This method always writes invoices.log, whatever Type_HD is.
                File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                // Preview uses 328 for ISSUE and 320 otherwise, as in the other adjustment
                // methods.
                object pdf = null;
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 328, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 320, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIAdjustmentHsm");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    // Action 0 makes this one call both publish and return results.
                    rs = ExcuteCommand(0, 328, encData, hash);
                    break;
                default:
                    // The option flag only matters for types other than ISSUE: 325 with it and 320
                    // without.
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(0, 325, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(0, 320, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIAdjustmentHsm");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // Result rows are read straight from the single reply.
                DataTable dtResData = rs.ReadTable();
                if (!ds.Tables[1].Columns.Contains("keySearch"))
                    ds.Tables[1].Columns.Add("keySearch");
                foreach (DataRow row in dtResData.Rows)
                {
                    DataRow tmp = ds.Tables[1].NewRow();
                    tmp["key"] = row["key"];
                    tmp["so_ct_hddt"] = row["invoiceNo"];
                    tmp["so_seri_hddt"] = row["serial"];
                    tmp["mau_hddt"] = row["pattern"];
                    tmp["keySearch"] = row["keySearch"];
                    tmp["xml_inv"] = json;
                    ds.Tables[1].Rows.Add(tmp);
                    // The stored signature is the server's signValue for that row.
                    InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), row["signValue"].ToString());
                }
                return ds;
            }
        }
        /// <summary>
        /// Phát hành hóa đơn thay thế
        /// </summary>
        /// <param name="data"> XML data </param>
        /// <param name="chung_thuc"> Chứng thư số </param>
        /// <returns> Table result
        /// </returns>
        public static DataSet EIReplace(DataSet data, X509Certificate2 chung_thuc)
        {
            // Replacement publishing with a local certificate: the same two-call flow and signing
            // as EIAdjustment, with methods 358 for ISSUE and otherwise 355 (invoiceKey) or 350.
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // dsInfo gets a copy of the raw input before mapping, so GetErrMessage can read the
            // original Master so_ct_hddt when the server answers with code 102.
            dsInfo = new DataSet();
            dsInfo = data.Copy();
            // Mapping works on data itself; the copy in dsInfo keeps the caller's column names.
            DataSet data2 = DataMapping(data);
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // ToJSon is used; EIReplaceLT differs here by using ToJSon2.
            string json = JSon.ToJSon(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                object pdf = null;
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        // Preview takes 358 for ISSUE and 350 for every other type, whatever the
                        // option flag.
                        pdf = ExcuteDownload(600, 358, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 350, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIReplace");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    // For ISSUE the flag is ignored and 358 is used.
                    rs = ExcuteCommand(300, 358, encData, hash);
                    break;
                default:
                    // Other types use 355 with "invoiceKey" and 350 otherwise.
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(300, 355, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(300, 350, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIReplace");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // The signing of hashes, including the optional data2 signature, matches
                // EIAdjustment.
                var hashData = rs.ReadData();
                MessageData2 ep = new MessageData2();
                ep.sessionKey = hashData.sessionKey;
                DataTable dtSignValue = new DataTable("data");
                dtSignValue.Columns.Add("key");
                dtSignValue.Columns.Add("signValue");
                ep.data = dtSignValue;
                foreach (DataRow row in hashData.data.Rows)
                {
                    string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                    ep.data.Rows.Add(new object[] { row["key"], signValue });
                    InsertKeySearch(row["key"].ToString(), "", signValue);
                }
                if (hashData is MessageData2)
                {
                    DataTable dt = (DataTable)JsonConvert.DeserializeObject(((MessageData2)hashData).data2, typeof(DataTable));
                    ep.data2 = VNPT.SignHashCert(chung_thuc, dt.Rows[0]["hashValue"].ToString());
                }
                // 3. Publish
                string signJson = JSon.ToJSon(hashData is MessageData2 ? ep : ResultSet.Convert(ep));
                hash = CryptoDES.GetHashCode(signJson);
                signJson = Crypto.AESEncrypt(signJson, netKey);
                // The second call's method number repeats the first.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        rs = ExcuteCommand(320, 358, signJson, hash);
                        break;
                    default:
                        if (isKeyInvoice)
                        {
                            rs = ExcuteCommand(320, 355, signJson, hash);
                        }
                        else
                        {
                            rs = ExcuteCommand(320, 350, signJson, hash);
                        }
                        break;
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    // Second-stage errors carry no stt_rec, so code 102 still reads its invoice
                    // number from dsInfo.
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIReplace");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    DataTable dtResData = rs.ReadTable();
                    if (!ds.Tables[1].Columns.Contains("keySearch"))
                        ds.Tables[1].Columns.Add("keySearch");
                    foreach (DataRow row in dtResData.Rows)
                    {
                        DataRow tmp = ds.Tables[1].NewRow();
                        tmp["key"] = row["key"];
                        tmp["so_ct_hddt"] = row["invoiceNo"];
                        tmp["so_seri_hddt"] = row["serial"];
                        tmp["mau_hddt"] = row["pattern"];
                        tmp["keySearch"] = row["keySearch"];
                        tmp["xml_inv"] = json;
                        ds.Tables[1].Rows.Add(tmp);
                        // Signatures are paired with returned keys through GetSignValue, as in
                        // EIAdjustment.
                        InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), GetSignValue(ep.data, row["key"].ToString()));
                    }
                    return ds;
                }
            }
        }
        /// <summary>
        /// Identical to EIReplace except that the invoice JSON comes from ToJSon2. Messages and
        /// logs use the action name EIReplace.
        /// </summary>
        public static DataSet EIReplaceLT(DataSet data, X509Certificate2 chung_thuc)
        {
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // dsInfo is refreshed the same way as in EIReplace, so code 102 messages refer to this
            // input.
            dsInfo = new DataSet();
            dsInfo = data.Copy();
            DataSet data2 = DataMapping(data);
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // ToJSon2 output is what gets hashed, encrypted, logged and stored in xml_inv.
            string json = JSon.ToJSon2(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                object pdf = null;
                // Preview method numbers are 358 for ISSUE and 350 otherwise.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 358, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 350, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIReplace");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    rs = ExcuteCommand(300, 358, encData, hash);
                    break;
                default:
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(300, 355, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(300, 350, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIReplace");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // Signing follows EIReplace.
                var hashData = rs.ReadData();
                MessageData2 ep = new MessageData2();
                ep.sessionKey = hashData.sessionKey;
                DataTable dtSignValue = new DataTable("data");
                dtSignValue.Columns.Add("key");
                dtSignValue.Columns.Add("signValue");
                ep.data = dtSignValue;
                foreach (DataRow row in hashData.data.Rows)
                {
                    string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                    ep.data.Rows.Add(new object[] { row["key"], signValue });
                    InsertKeySearch(row["key"].ToString(), "", signValue);
                }
                if (hashData is MessageData2)
                {
                    DataTable dt = (DataTable)JsonConvert.DeserializeObject(((MessageData2)hashData).data2, typeof(DataTable));
                    ep.data2 = VNPT.SignHashCert(chung_thuc, dt.Rows[0]["hashValue"].ToString());
                }
                // 3. Publish
                string signJson = JSon.ToJSon(hashData is MessageData2 ? ep : ResultSet.Convert(ep));
                hash = CryptoDES.GetHashCode(signJson);
                signJson = Crypto.AESEncrypt(signJson, netKey);
                // The second call repeats the first call's method number.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        rs = ExcuteCommand(320, 358, signJson, hash);
                        break;
                    default:
                        if (isKeyInvoice)
                        {
                            rs = ExcuteCommand(320, 355, signJson, hash);
                        }
                        else
                        {
                            rs = ExcuteCommand(320, 350, signJson, hash);
                        }
                        break;
                }

                // trả mã lỗi
                if (rs.Success == "0")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIReplace");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    DataTable dtResData = rs.ReadTable();
                    if (!ds.Tables[1].Columns.Contains("keySearch"))
                        ds.Tables[1].Columns.Add("keySearch");
                    // Result rows and key-search storage match EIReplace.
                    foreach (DataRow row in dtResData.Rows)
                    {
                        DataRow tmp = ds.Tables[1].NewRow();
                        tmp["key"] = row["key"];
                        tmp["so_ct_hddt"] = row["invoiceNo"];
                        tmp["so_seri_hddt"] = row["serial"];
                        tmp["mau_hddt"] = row["pattern"];
                        tmp["keySearch"] = row["keySearch"];
                        tmp["xml_inv"] = json;
                        ds.Tables[1].Rows.Add(tmp);
                        InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), GetSignValue(ep.data, row["key"].ToString()));
                    }
                    return ds;
                }
            }
        }
        /// <summary>
        /// Single-call replacement whose signature comes from the server: action 0 with the
        /// EIReplace method numbers. dsInfo is still refreshed so code 102 messages work.
        /// </summary>
        public static DataSet EIReplaceHsm(DataSet data)
        {
            bool isKeyInvoice = false;
            if (data.Tables["option"].Rows[0][0].ToString() == "invoiceKey")
                isKeyInvoice = true;
            // The raw input is copied into dsInfo before mapping.
            dsInfo = new DataSet();
            dsInfo = data.Copy();
            DataSet data2 = DataMapping(data);
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            if (!data2.Tables["detail"].Columns.Contains("ProcessType"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "HDDT TT 78 Template mẫu phải chứa trường ProcessType!" : "Fast Invoice circular 78 Template must contain ProcessType");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            string json = JSon.ToJSon(data2);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                // Like EIAdjustmentHsm, this method always writes invoices.log.
                File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
            }
            catch (Exception) { }
            if (EInfo.IsPreview == 1)
            {
                object pdf = null;
                // Preview uses 358 for ISSUE and 350 otherwise.
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        pdf = ExcuteDownload(600, 358, encData, hash);
                        break;
                    default:
                        pdf = ExcuteDownload(600, 350, encData, hash);
                        break;
                }

                // nếu có trả ra mã lỗi
                if (pdf is ResultSet)
                {
                    ResultSet newResult = pdf as ResultSet;
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = newResult.Code;
                    tmp["mess_text"] = GetErrMessage(newResult.Code, newResult.Message, data.Tables["Master"].Rows[0]["stt_rec"].ToString(), json, "EIReplaceHsm");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
                else
                {
                    Base64PdfViewer viewer = new Base64PdfViewer();
                    bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), data.Tables["Master"].Rows[0]["stt_rec"].ToString())).Result;
                    if (!test)
                    ShowPdf((byte[])pdf, data.Tables["Master"].Rows[0]["stt_rec"].ToString());
                    
                    return ds;
                }
            }

            ResultSet rs = new ResultSet();
            // Gọi publish

            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    // One call with action 0; the flag chooses 355 or 350 only for types other
                    // than ISSUE.
                    rs = ExcuteCommand(0, 358, encData, hash);
                    break;
                default:
                    if (isKeyInvoice)
                    {
                        rs = ExcuteCommand(0, 355, encData, hash);
                    }
                    else
                    {
                        rs = ExcuteCommand(0, 350, encData, hash);
                    }
                    break;
            }

            // trả mã lỗi
            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIReplaceHsm");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // Each returned row already holds the server's signValue, which is stored with its
                // key-search value.
                DataTable dtResData = rs.ReadTable();
                if (!ds.Tables[1].Columns.Contains("keySearch"))
                    ds.Tables[1].Columns.Add("keySearch");
                foreach (DataRow row in dtResData.Rows)
                {
                    DataRow tmp = ds.Tables[1].NewRow();
                    tmp["key"] = row["key"];
                    tmp["so_ct_hddt"] = row["invoiceNo"];
                    tmp["so_seri_hddt"] = row["serial"];
                    tmp["mau_hddt"] = row["pattern"];
                    tmp["keySearch"] = row["keySearch"];
                    tmp["xml_inv"] = json;
                    ds.Tables[1].Rows.Add(tmp);
                    InsertKeySearch(row["key"].ToString(), row["keySearch"].ToString(), row["signValue"].ToString());
                }
                return ds;
            }
        }
        /// <summary>
        /// Send Xoa hoa don GTGT
        /// </summary>
        /// <param name="stt_rec"> Stt rec </param>
        /// <returns> Tra ve 1 Table result </returns>
        public static DataSet EIDestroy(string stt_rec)
        {
            // Passing no certificate means a reply with Success "9" is not signed; the method goes
            // straight to the result row.
            return EIDestroy(stt_rec, null);
        }
        /// <summary>
        /// Sends a delete request for one voucher. The payload is its stored key-search value, plus
        /// minute number, date and reason when any of them is filled. If a certificate is given and
        /// the server answers "9", the returned hashes are signed and sent back with action 320.
        /// The result is one table 1 row holding stt_rec and the key-search value.
        /// </summary>
        public static DataSet EIDestroy(string stt_rec, X509Certificate2 chung_thuc)
        {
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // The view lookup takes a comma-separated list, so a single stt_rec works. Its first
            // row supplies keysearch, so_bb, ngay_bb and ly_do.
            DataTable info = GetKeySearch(stt_rec, true);
            // With no stored row, keySearch stays empty and the request is still sent.
            string keySearch = "";
            if (info != null && info.Rows.Count > 0)
                keySearch = info.Rows[0]["keysearch"].ToString();
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // The default payload carries only the key-search value.
            string json = JSon.ToJSon(new JsonKeyValue(keySearch));
            // If any of so_bb, ngay_bb or ly_do is non-blank after trimming, the richer
            // JsonKeyValue2 payload is sent with all three.
            if (info != null && info.Rows.Count > 0 && (info.Rows[0]["so_bb"].ToString().Trim() != "" || info.Rows[0]["ngay_bb"].ToString().Trim() != "" || info.Rows[0]["ly_do"].ToString().Trim() != ""))
                json = JSon.ToJSon(new JsonKeyValue2(keySearch, info.Rows[0]["so_bb"].ToString().Trim(), info.Rows[0]["ngay_bb"].ToString().Trim(), info.Rows[0]["ly_do"].ToString().Trim()));
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            ResultSet rs;
            // INVOICES and unknown types use 330; ISSUE uses 338. Action 0 is used for the first
            // call.
            switch (EInvoice.Type_HD)
            {
                case "INVOICES":
                    rs = ExcuteCommand(0, 330, encData, hash);
                    break;
                case "ISSUE":
                    rs = ExcuteCommand(0, 338, encData, hash);
                    break;
                default:
                    rs = ExcuteCommand(0, 330, encData, hash);
                    break;
            }

            if (rs.Success == "0")
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIDestroy");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }
            else
            {
                // Signing happens only when both a certificate was given and the server answered
                // with Success "9". Any other non-"0" answer counts as done.
                if (chung_thuc != null)
                {
                    if (rs.Success == "9")
                    {
                        // The hashes to sign arrive in the same form as in the publish flow.
                        var obj = rs.ReadData();
                        MessageData ep = new MessageData();
                        ep.sessionKey = obj.sessionKey;
                        DataTable dtSignValue = new DataTable("data");
                        dtSignValue.Columns.Add("key");
                        dtSignValue.Columns.Add("signValue");
                        ep.data = dtSignValue;
                        foreach (DataRow row in obj.data.Rows)
                        {
                            string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                            ep.data.Rows.Add(new object[] { row["key"], signValue });
                            // Each signature is stored against its key with an empty key-search
                            // value.
                            InsertKeySearch(row["key"].ToString(), "", signValue);
                        }
                        // 3. Delete
                        string signJson = JSon.ToJSon(ep);
                        // The signed reply is hashed and encrypted again before the second call
                        // with action 320.
                        hash = CryptoDES.GetHashCode(signJson);
                        signJson = Crypto.AESEncrypt(signJson, netKey);
                        switch (EInvoice.Type_HD)
                        {
                            case "INVOICES":
                                rs = ExcuteCommand(320, 330, signJson, hash);
                                break;
                            case "ISSUE":
                                rs = ExcuteCommand(320, 338, signJson, hash);
                                break;
                            default:
                                rs = ExcuteCommand(320, 330, signJson, hash);
                                break;
                        }

                        // trả mã lỗi
                        if (rs.Success == "0")
                        {
                            DataRow tmp = ds.Tables[0].NewRow();
                            tmp["error_code"] = rs.Code;
                            tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIDestroy");
                            ds.Tables[0].Rows.Add(tmp);
                            return ds;
                        }
                    }
                }
                // The result row uses the caller's stt_rec as key and leaves the invoice number,
                // serial and pattern empty.
                if (!ds.Tables[1].Columns.Contains("keySearch"))
                    ds.Tables[1].Columns.Add("keySearch");
                DataRow tmpd = ds.Tables[1].NewRow();
                tmpd["key"] = stt_rec;
                tmpd["so_ct_hddt"] = "";
                tmpd["so_seri_hddt"] = "";
                tmpd["mau_hddt"] = "";
                tmpd["keySearch"] = keySearch;
                // xml_inv holds the request payload, which is the key-search JSON, not invoice
                // data.
                tmpd["xml_inv"] = json;
                ds.Tables[1].Rows.Add(tmpd);
                return ds;
            }
        }
        /// <summary>
        /// Send Xoa hoa don multi GTGT
        /// </summary>
        /// <param name="data"> Du lieu hoa don </param>
        /// <param name="chung_thuc"> Chung thuc so </param>
        /// <returns> Tra ve 1 Table result </returns>
        public static DataSet EIDestroy(DataSet data, X509Certificate2 chung_thuc)
        {
            // Batch delete: every Master stt_rec is looked up at once, and one request covers them
            // all. Replies of "9" are signed with chung_thuc and sent back with action 320. Table
            // 1 then gets a row per voucher found in the lookup.
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // Field<string> reads each Master stt_rec, and the values are joined with commas to
            // match the split done in the SQL lookup.
            DataTable info = GetKeySearch(string.Join(",", data.Tables["Master"].Rows.Cast<DataRow>().Select(x => x.Field<string>("stt_rec").ToString())), true);
            DataSet datares = new DataSet();
            datares = InvoiceFunc.DataResStruct(datares);
            // Lay encryptionKey
            string netKey = GetNetworkKey();

            // The key check happens after the lookup, so a database error shows up before an
            // account error.
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = datares.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                datares.Tables[0].Rows.Add(tmp);
                return datares;
            }

            // Takes ly_do from the first lookup row only, so every voucher in the batch is sent
            // with the same reason; an empty lookup result sends an empty reason.
            string json = JSon.ToJSon(new JsonKeyValue3(data, info.Rows.Count > 0 ? info.Rows[0]["ly_do"].ToString().Trim() : ""));
            // The hash and encryption follow the single-voucher delete.
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            ResultSet rs;
            // The method numbers are the same as the single-voucher delete: 338 for ISSUE and 330
            // otherwise.
            switch (EInvoice.Type_HD)
            {
                case "INVOICES":
                    rs = ExcuteCommand(0, 330, encData, hash);
                    break;
                case "ISSUE":
                    rs = ExcuteCommand(0, 338, encData, hash);
                    break;
                default:
                    rs = ExcuteCommand(0, 330, encData, hash);
                    break;
            }

            if (rs.Success == "0")
            {
                DataRow tmp = datares.Tables[0].NewRow();
                tmp["error_code"] = rs.Code;
                tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIDestroy");
                datares.Tables[0].Rows.Add(tmp);
                return datares;
            }
            else
            {
                // Signing runs whenever Success is "9"; other non-"0" answers go straight to
                // building result rows.
                if (rs.Success == "9")
                {
                    var obj = rs.ReadData();
                    MessageData ep = new MessageData();
                    ep.sessionKey = obj.sessionKey;
                    DataTable dtSignValue = new DataTable("data");
                    dtSignValue.Columns.Add("key");
                    dtSignValue.Columns.Add("signValue");
                    ep.data = dtSignValue;
                    foreach (DataRow row in obj.data.Rows)
                    {
                        // Each returned hash is signed with the certificate and stored with an
                        // empty key-search value.
                        string signValue = VNPT.SignHashCert(chung_thuc, row["hashvalue"].ToString());
                        ep.data.Rows.Add(new object[] { row["key"], signValue });
                        InsertKeySearch(row["key"].ToString(), "", signValue);
                    }
                    // 3. Delete
                    string signJson = JSon.ToJSon(ep);
                    hash = CryptoDES.GetHashCode(signJson);
                    signJson = Crypto.AESEncrypt(signJson, netKey);
                    // The second call uses action 320 with the same method number as the first.
                    switch (EInvoice.Type_HD)
                    {
                        case "INVOICES":
                            rs = ExcuteCommand(320, 330, signJson, hash);
                            break;
                        case "ISSUE":
                            rs = ExcuteCommand(320, 338, signJson, hash);
                            break;
                        default:
                            rs = ExcuteCommand(320, 330, signJson, hash);
                            break;
                    }

                    // trả mã lỗi
                    if (rs.Success == "0")
                    {
                        DataRow tmp = datares.Tables[0].NewRow();
                        tmp["error_code"] = rs.Code;
                        tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIDestroy");
                        datares.Tables[0].Rows.Add(tmp);
                        return datares;
                    }
                }
                if (!datares.Tables[1].Columns.Contains("keySearch"))
                    datares.Tables[1].Columns.Add("keySearch");
                // One result row per lookup row. ItemArray fills columns by position: stt_rec
                // first, the request JSON fifth and keysearch ninth. This relies on table 1's
                // column order, with keySearch last after the Add above.
                DataRow[] rows = info.Rows.Cast<DataRow>().Select(x =>
                {
                    DataRow tmpd = datares.Tables[1].NewRow();
                    tmpd.ItemArray = new object[] { x.Field<string>("stt_rec").ToString(), "", "", "", json, "", "", "", x.Field<string>("keysearch").ToString() };
                    return tmpd;
                }).ToArray();
                // When the lookup found no rows, rows come from the input's second table instead,
                // with an empty key-search value.
                if (rows.Length == 0)
                {
                    rows = data.Tables[1].Rows.Cast<DataRow>().Select(x =>
                    {
                        DataRow tmpd = datares.Tables[1].NewRow();
                        tmpd.ItemArray = new object[] { x.Field<string>("stt_rec").ToString(), "", "", "", json, "", "", "", "" };
                        return tmpd;
                    }).ToArray();
                }
                // CopyToDataTable turns the built rows into a table, and Merge appends them to
                // table 1.
                datares.Tables[1].Merge(rows.CopyToDataTable());
                return datares;
            }
        }
        /// <summary>
        /// Gui lai email
        /// </summary>
        /// <param name="stt_rec"> Stt rec</param>
        /// <returns></returns>
        public static string EIRemail(string stt_rec, string type_hd)
        {
            // The type_hd argument overwrites the shared EInvoice.Type_HD, so later calls that do
            // not set it themselves keep this value.
            EInvoice.Type_HD = type_hd;
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // The stored key-search value for the voucher is the entire payload. It is sent as a
            // bare string, not wrapped in a JSON object.
            string keySearch = GetKeySearch(stt_rec);
            string netKey = GetNetworkKey();
            if (netKey == "" || netKey.StartsWith("ERR"))
                return "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
            string json = keySearch;
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            // 709 for ISSUE and 700 for everything else; this call has a single stage with action
            // 0.
            int methodRemail = 700;
            if (EInvoice.Type_HD == "ISSUE")
                methodRemail = 709;

            ResultSet rs = ExcuteCommand(0, methodRemail, encData, hash);

            // Callers get the formatted error text on failure and an empty string on success.
            if (rs.Success == "0")
                return GetErrMessage(rs.Code, rs.Message, json, "EIRemail");
            else
                return "";
        }
        /// <summary>
        /// Gui lai email
        /// </summary>
        /// <param name="data"> Du lieu gui email</param>
        /// <returns></returns>
        public static string EIRemailNew(DataSet data, string type_hd)
        {
            // Like EIRemail, but the payload is the first table of data, with its key replaced by
            // the stored key-search value. Type_HD is again overwritten globally.
            EInvoice.Type_HD = type_hd;
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // The first row's key cell is read as a voucher id and then overwritten in the
            // caller's own dataset with the key-search value.
            string keySearch = GetKeySearch(data.Tables[0].Rows[0]["key"].ToString());
            data.Tables[0].Rows[0]["key"] = keySearch;
            string netKey = GetNetworkKey();
            if (netKey == "" || netKey.StartsWith("ERR"))
                return "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
            // All rows of table 0 go out in the hand-built format of
            // DataTableToJSONWithStringBuilder.
            string json = DataTableToJSONWithStringBuilder(data.Tables[0]);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            int methodRemail = 700;
            if (EInvoice.Type_HD == "ISSUE")
                methodRemail = 709;

            // The method numbers are the same as EIRemail.
            ResultSet rs = ExcuteCommand(0, methodRemail, encData, hash);

            if (rs.Success == "0")
                return GetErrMessage(rs.Code, rs.Message, json, "EIRemailNew");
            else
                return "";
        }
        /// <summary>
        /// Newtonsoft writes a DataSet as an object with one property per table, each an array of
        /// row objects, for example {"T":[{"stt_rec":"..A1"}]}, with no indentation.
        /// </summary>
        public static string ToJSon(DataSet ds)
        {
            return JsonConvert.SerializeObject(ds, Formatting.None);
        }
        /// <summary>
        /// Builds row objects by hand: every value is written with ToString between double quotes,
        /// and rows are separated by commas with no surrounding brackets. Two rows with columns a
        /// and b give {"a":"1","b":"x"},{"a":"2","b":"y"}. A table with no rows gives an empty
        /// string.
        /// </summary>
        public static string DataTableToJSONWithStringBuilder(DataTable table)
        {
            var JSONString = new System.Text.StringBuilder();
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    JSONString.Append("{");
                    for (int j = 0; j < table.Columns.Count; j++)
                    {
                        // Every column but the last gets a trailing comma after its quoted value.
                        if (j < table.Columns.Count - 1)
                        {
                            JSONString.Append("\"" + table.Columns[j].ColumnName.ToString() + "\":" + "\"" + table.Rows[i][j].ToString() + "\",");
                        }
                        else if (j == table.Columns.Count - 1)
                        {
                            // The last column closes its value without a comma, so the object
                            // stays well-formed.
                            JSONString.Append("\"" + table.Columns[j].ColumnName.ToString() + "\":" + "\"" + table.Rows[i][j].ToString() + "\"");
                        }
                    }
                    // Only the final row closes with a bare brace; earlier rows end with "}," to
                    // chain to the next.
                    if (i == table.Rows.Count - 1)
                    {
                        JSONString.Append("}");
                    }
                    else
                    {
                        JSONString.Append("},");
                    }
                }
            }
            return JSONString.ToString();
        }
        public static DataSet EIImportInv()
        {
            return null;
        }
        // convertname
        public static string EIDownloadInv(string stt_rec, string file_name, string convertname)
        {
            // The unset type defaults to INVOICES here too, since it selects both the method
            // number and the log file.
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            // Without a stored key-search value for the voucher, the download is refused before
            // any network call.
            string keySearch = GetKeySearch(stt_rec);
            if (keySearch == "")
                return "Dữ liệu đầu vào không hợp lệ!";

            string netKey = GetNetworkKey();
            if (netKey == "" || netKey.StartsWith("ERR"))
                return "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
            // method
            int method = 380;
            // The plain download uses 381 for ISSUE and 380 otherwise.
            switch (EInvoice.Type_HD)
            {
                case "ISSUE":
                    method = 381;
                    break;
                default:
                    method = 380;
                    break;
            }

            string encData;
            string json = "";
            // An empty convertname sends only the key-search value. Any other value sends
            // DownloadConvert and switches to 386 for ISSUE or 385 otherwise.
            if (convertname == "")
                json = JSon.ToJSon(new JsonKeyValue(keySearch));
            else
            {
                json = JSon.ToJSon(new DownloadConvert(keySearch, convertname));
                switch (EInvoice.Type_HD)
                {
                    case "ISSUE":
                        method = 386;
                        break;
                    default:
                        method = 385;
                        break;
                }
            }
            try 
            {
                if (EInvoice.Type_HD.Equals("INVOICES"))
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"invoices.log"), json);
                else
                    File.WriteAllText(Path.Combine(Path.GetTempPath(),"issue.log"), json);
            }
            catch (Exception) { }
            // The hash is taken after the payload is final, so it matches whichever of the two
            // forms is sent.
            string hash = CryptoDES.GetHashCode(json);
            encData = Crypto.AESEncrypt(json, netKey);

            // gọi ws lấy pdf
            var pdf = ExcuteDownload(0, method, encData, hash);

            // nếu có trả ra mã lỗi
            if (pdf is ResultSet)
            {
                // An error reply, or an empty one, is turned into message text; nothing is shown
                // to the user.
                ResultSet newResult = pdf as ResultSet;
                return GetErrMessage(newResult.Code, newResult.Message, json, "EIDownloadInv");
            }
            else
            {
                // The PDF goes to the viewer named by file_name; if that fails, the save dialog in
                // ShowPdf is used. The method returns "OK" either way.
                Base64PdfViewer viewer = new Base64PdfViewer();
                bool test = Task.Run(() => viewer.OpenPdf(Convert.ToBase64String((byte[])pdf), file_name)).Result;
                if (!test)
                ShowPdf((byte[])pdf, file_name);
                
                return "OK";
            }
        }
        /// <summary>
        /// Sends a conversion request built from two tables. Table 0's rows become a JSON array
        /// with stt_rec prefixed by "..", and table 1's first row adds top-level fields. The method
        /// returns "OK" or the formatted error text.
        /// </summary>
        public static string EIConvertInv(DataSet ds, string file_name)
        {
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            string netKey = GetNetworkKey();
            if (netKey == "" || netKey.StartsWith("ERR"))
                return "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
            int method = 400;
            // 409 for ISSUE and 400 for INVOICES and anything else.
            switch (EInvoice.Type_HD)
            {
                case "INVOICES":
                    method = 400;
                    break;
                case "ISSUE":
                    method = 409;
                    break;
                default:
                    method = 400;
                    break;
            }

            DataSet xDs = new DataSet();
            // A copy is edited so the caller's table 0 keeps its original stt_rec values.
            xDs.Tables.Add(ds.Tables[0].Copy());
            foreach (DataRow item in xDs.Tables[0].Rows)
                item["stt_rec"] = string.Format("..{0}", item["stt_rec"].ToString());
            // Accepting changes leaves the copied rows unchanged in state before serialization.
            xDs.AcceptChanges();
            // json1 looks like {"TableName":[{...},...]}, with the table name carried over from
            // the copy.
            string json1 = ToJSon(xDs);
            string json2 = DataTableToJSONWithStringBuilder(ds.Tables[1].Copy());
            // The two strings are spliced: json1 loses its closing brace and json2 loses its
            // opening one. So {"T":[...]} and {"ly_do":"x"} become {"T":[...],"ly_do":"x"}. Table
            // 1 must have at least one row, because an empty json2 cannot be cut this way.
            string xReason = json1.Substring(0, json1.Length - 1) + "," + json2.Substring(1, json2.Length - 1);
            string hash = CryptoDES.GetHashCode(xReason);
            string encData = Crypto.AESEncrypt(xReason, netKey);
            // The spliced text is what gets hashed, encrypted and sent, and it is also what an
            // error message logs.
            var ws = ExcuteCommand(0, method, encData, hash);

            if (ws.Success == "0")
            {
                return GetErrMessage(ws.Code, ws.Message, xReason, "EIConvertInv");
            }
            return "OK";
        }
        /// <summary>
        /// Offers the PDF bytes through a save dialog and then opens the saved file. It shows a
        /// Windows Forms dialog, so it must run where a UI is available.
        /// </summary>
        public static void ShowPdf(byte[] bytes, string file_name)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            string name = file_name;
            // Double quotes and dots become underscores, so "AB.12" turns into AB_12 before the
            // date is added.
            name = name.Replace('"', '_').Replace(".", "_");
            // A suffix is added in brackets: today's date in the current culture's short date
            // pattern, with each "/" replaced by "-", so the name holds no path separators.
            name = $"{name} ({DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-")})";
            sfd.FileName = name;
            sfd.Filter = "PDF|*.pdf";
            sfd.Title = "Save a file";

            // ValidateNames is a dialog setting, true by default. The suggested name is cleared
            // only when that setting has been turned off.
            if (!sfd.ValidateNames)
            {
                sfd.FileName = "";
            }

            // Nothing is written if the user cancels or clears the name.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                if (!string.IsNullOrEmpty(sfd.FileName))
                {
                    File.WriteAllBytes(sfd.FileName, bytes);

                    if (File.Exists(sfd.FileName))
                    {
                        // Process.Start with a file path opens it in the program associated with
                        // .pdf.
                        Process.Start(sfd.FileName);
                    }
                }
            }
        }
        public static DataSet EIDownloadListInv()
        {
            return null;
        }
        /// <summary>
        /// Asks the server for the state of each voucher in data and returns one table 1 row per
        /// input row. Vouchers the server does not know get status "0" and empty invoice fields.
        /// Key-search values found in the reply are stored along the way.
        /// </summary>
        public static DataSet EIGetListInv(DataTable data)
        {
            // Init
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Lấy enckey
            string netKey = GetNetworkKey();
            if (netKey == "" || netKey.StartsWith("ERR"))
            {
                DataRow tmp = ds.Tables[0].NewRow();
                tmp["error_code"] = -1;
                tmp["mess_text"] = "(HDDT) - " + (StartupBase.M_LAN.Equals("V") ? "Vui lòng kiểm tra lại khai báo tài khoản hóa đơn điện tử!" : "Please check your account connect electric invoice!");
                ds.Tables[0].Rows.Add(tmp);
                return ds;
            }

            // These columns are added only when the structure lacks them, so the row assignments
            // below never hit a missing column.
            if (!ds.Tables[1].Columns.Contains("keySearch"))
                ds.Tables[1].Columns.Add("keySearch");
            if (!ds.Tables[1].Columns.Contains("stt_rec"))
                ds.Tables[1].Columns.Add("stt_rec");
            if (!ds.Tables[1].Columns.Contains("tinh_trang_hddt"))
                ds.Tables[1].Columns.Add("tinh_trang_hddt");
            if (!ds.Tables[1].Columns.Contains("mau_hddt"))
                ds.Tables[1].Columns.Add("mau_hddt");
            if (!ds.Tables[1].Columns.Contains("so_seri_hddt"))
                ds.Tables[1].Columns.Add("so_seri_hddt");
            if (!ds.Tables[1].Columns.Contains("so_ct_hddt"))
                ds.Tables[1].Columns.Add("so_ct_hddt");

            // Each request item pairs the stt_rec, padded on the left with dots to 13 characters,
            // with ngay_ct as yyyyMM. For example, A123 becomes nine dots followed by A123.
            // ngay_ct must hold a DateTime for the cast.
            var arr = data.Rows.Cast<DataRow>().Select(x => new JsonInvItem(x["stt_rec"].ToString().PadLeft(13, '.'),((DateTime)x["ngay_ct"]).ToString("yyyyMM"))).ToArray();
            string json = JSon.ToJSon(arr);
            string hash = CryptoDES.GetHashCode(json);
            string encData = Crypto.AESEncrypt(json, netKey);

            // 379 for ISSUE and 370 otherwise, with a single call using action 0.
            int method = 370;
            switch (EInvoice.Type_HD)
            {
                case "INVOICES":
                    method = 370;
                    break;
                case "ISSUE":
                    method = 379;
                    break;
                default:
                    method = 370;
                    break;
            }

            ResultSet rs = ExcuteCommand(0, method, encData, hash);

            if (rs.Success == "0")
            {
                // A failure with code 888 is not treated as an error. The code goes on to read the
                // reply and marks unmatched vouchers with status "0".
                if (rs.Code != "888")
                {
                    DataRow tmp = ds.Tables[0].NewRow();
                    tmp["error_code"] = rs.Code;
                    tmp["mess_text"] = GetErrMessage(rs.Code, rs.Message, json, "EIGetListInv");
                    ds.Tables[0].Rows.Add(tmp);
                    return ds;
                }
            }
            // ReadData runs for both a success and a code 888 failure; its data table may be null.
            var rsd = rs.ReadData();
            foreach (DataRow item in data.Rows)
            {
                DataRow tmp = ds.Tables[1].NewRow();
                DataRow[] dr;
                // The reply's keys are compared after stripping leading dots, which undoes the
                // padding sent above. With no data or no match, the row gets status "0" and empty
                // invoice fields.
                if (rsd.data == null || (dr = rsd.data.Rows.Cast<DataRow>().Where(x => x["key"].ToString().TrimStart('.') == item["stt_rec"].ToString()).ToArray()).Length == 0)
                {
                    tmp["stt_rec"] = item["stt_rec"].ToString();
                    tmp["tinh_trang_hddt"] = "0";
                    tmp["mau_hddt"] = "";
                    tmp["so_seri_hddt"] = "";
                    tmp["so_ct_hddt"] = "";
                    ds.Tables[1].Rows.Add(tmp);
                }
                else
                {
                    // Only the first matching reply row is used. typeVoucher fills
                    // tinh_trang_hddt.
                    tmp["stt_rec"] = dr[0]["key"].ToString().TrimStart('.');
                    tmp["tinh_trang_hddt"] = dr[0]["typeVoucher"];
                    tmp["mau_hddt"] = dr[0]["pattern"];
                    tmp["so_seri_hddt"] = dr[0]["serial"];
                    tmp["so_ct_hddt"] = dr[0]["invoiceNo"];
                    ds.Tables[1].Rows.Add(tmp);
                    string KeyPortal = dr[0]["keySearch"].ToString();
                    // Only a non-empty key-search value is stored, together with the signValue the
                    // server returned.
                    if (KeyPortal != "")
                        InsertKeySearch(dr[0]["key"].ToString(), KeyPortal, dr[0]["signValue"].ToString());
                }
            }
            return ds;
        }
        /// <summary>
        /// Goi ws thuc thi
        /// </summary>
        /// <param name="action"> Loai action </param>
        /// <param name="method"> Phuong thuc </param>
        /// <param name="data"> Du lieu người dùng gửi lên </param>
        /// <param name="hash"> Mã hash dữ liệu người dùng </param>
        /// <returns></returns>
        private static ResultSet ExcuteCommand(int action, int method, string data, string hash)
        {
            // Calls the portal through FastProxy with the configured user, unit and URL and parses
            // the reply into a ResultSet. Any exception becomes a ResultSet with Success "0", Code
            // "-1" and the exception message, so callers only check Success.
            string result = "";
            try
            {
                // Each call adds timed start and end entries, but only while a StartLog session is
                // running.
                WriteLog("\nTruyền lên portal: {0:hh\\:mm\\:ss}");
                result = FastProxy.ExcuteCommand(action, method, EInfo.username, EInfo.Unit,
                                                data, hash, EInfo.urlPortalService);
                WriteLog("\t Kết thúc: {0:hh\\:mm\\:ss}");
            }
            catch (Exception ex)
            {
                ResultSet tmpRS = new ResultSet();
                tmpRS.Add("Success", "0");
                tmpRS.Add("Code", "-1");
                tmpRS.Add("Message", ex.Message);
                return tmpRS;
            }

            // A reply that did throw is parsed as-is; its Success and Code fields decide what
            // callers do next.
            return JSon.ToResultSet(result);
        }
        /// <summary>
        /// Goi ws download pdf
        /// </summary>
        /// <param name="action"> Loai action </param>
        /// <param name="method"> Phuong thuc </param>
        /// <param name="data"> Du lieu nguoi dung gui len </param>
        /// <param name="hash"> Ma hash du lieu neu dung </param>
        /// <param name="username"> Ten dang nhap </param>
        /// <param name="unit"> Ma don vi </param>
        /// <param name="urlportal"> Url dia chi </param>
        /// <returns> Tra ve 2 du lieu: mang byte (success) ResultSet (khi ket qua bi loi) </returns>
        public static object ExcuteDownload(int action, int method, string data, string hash, string username, string unit, string urlportal)
        {
            // Unlike ExcuteCommand, this call has no try/catch, so proxy exceptions reach the
            // caller.
            string result = FastProxy.ExcuteCommand(action, method, username, unit,
                                                data, hash, urlportal);
            // Kiem tra neu result bi rong
            if (result == "")
            {
                // An empty reply becomes a failure with code 0 and a "not found" message, in the
                // same form as server errors.
                ResultSet tmp = new ResultSet();
                tmp.Add("Success", "0");
                tmp.Add("Code", "0");
                tmp.Add("Message", "Không tìm thấy hóa đơn!");
                return tmp;
            }

            // Kiem tra loi tra ve
            if (result.StartsWith("{"))
            {
                // A reply starting with "{" is read as a JSON error object, not as file content.
                ResultSet reRs = JSon.ToResultSet(result);
                return reRs;
            }

            // Any other reply is decoded from Base64 into the file bytes; a reply that is not
            // valid Base64 throws FormatException here.
            byte[] bytes = Convert.FromBase64String(result);

            return bytes;
        }
        /// <summary>
        /// Convenience overload that fills in the user, unit and portal URL from EInfo.
        /// </summary>
        public static object ExcuteDownload(int action, int method, string data, string hash)
        {
            return ExcuteDownload(action, method, data, hash,
                                    EInfo.username, EInfo.Unit, EInfo.urlPortalService);
        }
        /// <summary>
        /// Requests the encryption key from the portal with the stored account on every call;
        /// nothing is cached between operations. Callers treat an empty result or one starting with
        /// ERR as failure.
        /// </summary>
        private static string GetNetworkKey()
        {
            string username = EInfo.username;
            string password = EInfo.password;
            string netKey = FastProxy.getNetworkKey(username, password, EInfo.urlPortalService);
            return netKey;
        }
        /// <summary>
        /// Map data tu trien khai fast -> Cau truc xml hdđt
        /// </summary>
        /// <param name="ds"> Data source Template </param>
        /// <returns> Tra ve wrap dataset chuan theo VNPT </returns>
        private static DataSet DataMapping(DataSet ds)
        {
            //ds: nguon du lieu can chuyen dinh dang
            string filePath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(DalnoLio.StartupBase)).Location);
            // Tạo mới data result
            string templateFile = "";
            // The type default is applied here too, so methods that call DataMapping before
            // checking Type_HD still have a value.
            if (string.IsNullOrEmpty(EInvoice.Type_HD))
                EInvoice.Type_HD = "INVOICES";
            if (EInvoice.Type_HD.Equals("INVOICES"))
                templateFile = InvEnv.M_TEMPLATE_FEV;
            else
                templateFile = InvEnv.M_TEMPLATE_ISSUE;
            // If the configured template name is empty, Invoices.xml is used for either type.
            if (templateFile == "")
                templateFile = "Invoices.xml";
            // The template is read from Template\Invoice\FAST under the folder holding the
            // DalnoLio assembly.
            filePath = Path.Combine(filePath, @"Template\Invoice\FAST");
            filePath = Path.Combine(filePath, templateFile);
            DataSet data2 = new DataSet();
            // The template's Master and Detail tables have target column names as headers. Their
            // single first row holds the source column name each target takes its value from.
            data2.ReadXml(filePath);
            DataTable mst = data2.Tables["Master"];
            DataTable dt = data2.Tables["Detail"];
            // The detail template always gets a Key column mapped to the source column "key", even
            // when the file does not declare it.
            if (!dt.Columns.Contains("Key"))
                dt.Columns.Add("Key", typeof(string));
            dt.Rows[0]["Key"] = "key";
            dt.AcceptChanges();
            DataRow drmst = mst.Rows[0];
            DataRow drdt = dt.Rows[0];
            // Only source Master columns named in the template row are kept, in template order.
            // Template names that do not exist in the source are dropped silently.
            string[] cols = drmst.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["Master"].Columns.Contains(b)).ToArray();
            // ToTable(false, cols) copies those columns into a new table, leaving the caller's
            // Master unchanged.
            DataTable dt1 = ds.Tables["Master"].DefaultView.ToTable(false, cols);
            dt1.TableName = "master";
            string col = "";
            // Chuyen map & Dua cac dieu kien vao de sinh
            foreach (DataColumn item in mst.Columns)
            {
                // Each kept column is renamed to its template header. For example, header
                // InvoiceNo with cell value so_ct renames source column so_ct to InvoiceNo.
                col = drmst[item.ColumnName].ToString();
                // Template columns whose source column was not kept are skipped.
                if (!dt1.Columns.Contains(col))
                    continue;
                dt1.Columns[col].ColumnName = item.ColumnName;
            }
            // Tương tự như detail
            cols = drdt.ItemArray.Select(x => x.ToString()).Where(b => ds.Tables["Detail"].Columns.Contains(b)).ToArray();
            // The detail table is projected and renamed by the same rules as the master.
            DataTable dt2 = ds.Tables["Detail"].DefaultView.ToTable(false, cols);
            dt2.TableName = "detail";
            foreach (DataColumn item in dt.Columns)
            {
                col = drdt[item.ColumnName].ToString();
                if (!dt2.Columns.Contains(col))
                    continue;
                dt2.Columns[col].ColumnName = item.ColumnName;
            }
            // IsPromotion is rebuilt as an int column. Values are copied into a temporary column,
            // the original is removed and the temporary one takes its name. Each value must
            // convert to int.
            if (dt2.Columns.Contains("IsPromotion"))
            {
                dt2.Columns.Add("kmtmp1111111111111111111", typeof(int));
                foreach (DataRow r in dt2.Rows)
                    r["kmtmp1111111111111111111"] = r["IsPromotion"];
                dt2.Columns.Remove("IsPromotion");
                dt2.Columns["kmtmp1111111111111111111"].ColumnName = "IsPromotion";
            }
            // The master Key is padded on the left with dots to 13 characters, for example A123
            // becomes nine dots followed by A123. The template must map some column to Key for
            // this line to work.
            foreach (DataRow r in dt1.Rows)
                r["Key"] = r["Key"].ToString().PadLeft(13, '.');

            DataSet ds2 = new DataSet();
            // The result holds exactly three tables: a copy of option, then master and detail
            // under lower-case names.
            ds2.Tables.Add(ds.Tables["option"].Copy());
            ds2.Tables.Add(dt1);
            ds2.Tables.Add(dt2);
            // Tra ve ket qua
            return ds2;
        }
        /// <summary>
        /// Finds the signature made for a key. Both sides are compared without leading dots, so
        /// padded and unpadded forms match. When no row matches, the first row's signValue is
        /// returned.
        /// </summary>
        private static string GetSignValue(DataTable signs, string key)
        {
            DataRow match = signs.Rows.Cast<DataRow>().FirstOrDefault(x => x["key"].ToString().TrimStart('.') == key.TrimStart('.'));
            return (match ?? signs.Rows[0])["signValue"].ToString();
        }
        /// <summary>
        /// Saves key-search value and signature for a voucher through the hddt_dmisk_InsertOrUpdate
        /// procedure, tagged with the first user_id in UserInfo. The certificate flows call it
        /// twice per invoice: first with an empty key-search value right after signing, then with
        /// the server's value.
        /// </summary>
        public static void InsertKeySearch(string stt_rec, string keysearch, string signvalue)
        {
            // Leading dots are stripped, so the stored stt_rec is the unpadded voucher id
            // whichever form the server returned.
            stt_rec = stt_rec.TrimStart('.');
            SqlCommand cmd = new SqlCommand("EXEC hddt_dmisk_InsertOrUpdate @stt_rec, @keysearch, @signvalue, @user_id");
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@keysearch", SqlDbType.NVarChar).Value = keysearch;
            cmd.Parameters.Add("@signvalue", SqlDbType.VarChar).Value = signvalue;
            cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            DalnoLio.Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Reads the stored key-search value for one voucher. It returns an empty string when no
        /// row exists or the column is NULL.
        /// </summary>
        public static string GetKeySearch(string stt_rec)
        {
            SqlCommand cmd = new SqlCommand("SELECT keysearch FROM dmisk WHERE stt_rec = @stt_rec");
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec;
            object rs = DalnoLio.Sql.ExcuteScalar(cmd);
            if (rs == null || rs == DBNull.Value)
                return "";
            return rs.ToString();
        }
        /// <summary>
        /// Looks up key-search value, stt_rec, so_bb, ngay_bb and ly_do for a comma-separated list
        /// of vouchers through dbo.Split. It returns null when the reader gives no table.
        /// </summary>
        public static DataTable GetKeySearch(string reclist, bool isnew)
        {
            SqlCommand cmd = new SqlCommand("SELECT  a.keysearch, a.stt_rec, a.so_bb, a.ngay_bb, a.ly_do FROM dbo.v_dmisk a WHERE EXISTS(SELECT 1 FROM dbo.Split(@stt_rec, ',') b WHERE a.stt_rec = b.items)");
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = reclist;
            DataSet ds = DalnoLio.Sql.ExcuteReader(cmd);
            if (ds == null || ds.Tables.Count == 0)
                return null;
            return ds.Tables[0];
        }
        /// <summary>
        /// Resolves a book code. A dmqs row flagged from_dmqs gives its ma_qs_hddt; otherwise
        /// dmqs_einvoice is tried; failing both, the input code itself is returned trimmed. A null
        /// ma_qs is sent as DBNull and yields an empty string.
        /// </summary>
        public static string GetQs(string ma_qs)
        {
            string result = string.Empty;
            SqlCommand qr = new SqlCommand("SELECT * FROM dmqs WHERE ma_qs = @ma_qs AND ISNULL(from_dmqs,0) = 1");
            qr.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = (object)ma_qs ?? DBNull.Value;
            DataSet ds = DalnoLio.Sql.ExcuteReader(qr);
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = ds.Tables[0].Rows[0]["ma_qs_hddt"].ToString().Trim();
            }
            else
            {
                SqlCommand sqlComm = new SqlCommand("SELECT ma_qs_hddt FROM dmqs_einvoice WHERE ma_qs = @ma_qs");
                sqlComm.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs;
                DataSet ds2 = DalnoLio.Sql.ExcuteReader(sqlComm);
                if (ds2.Tables[0].Rows.Count > 0)
                    result = ds2.Tables[0].Rows[0][0].ToString();
                else
                    result = ma_qs;
                // result can only be null here when ma_qs was null and neither table had a row.
                if (result == null)
                    return "";
            }
            return result.ToString().Trim();
        }
        /// <summary>
        /// Lay ma quyen so hoa don dien tu, mau va so seri
        /// </summary>
        /// <param name="ma_qs"></param>
        /// <returns></returns>
        public static object[] GetQsEx(string ma_qs)
        {
            string result = string.Empty;
            SqlCommand qr = new SqlCommand("SELECT * FROM dmqs WHERE ma_qs = @ma_qs AND ISNULL(from_dmqs,0) = 1");
            qr.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = (object)ma_qs ?? DBNull.Value;
            DataSet ds = DalnoLio.Sql.ExcuteReader(qr);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return new object[] {true, ds.Tables[0].Rows[0]["ma_qs_hddt"].ToString().Trim(), ds.Tables[0].Rows[0]["mau_hd"].ToString().Trim(), ds.Tables[0].Rows[0]["so_seri"].ToString().Trim() };
            }
            else
            {
                SqlCommand sqlComm = new SqlCommand("SELECT ma_qs_hddt FROM dmqs_einvoice WHERE ma_qs = @ma_qs");
                sqlComm.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs;
                DataSet ds2 = DalnoLio.Sql.ExcuteReader(sqlComm);
                if (ds2.Tables[0].Rows.Count > 0)
                    result = ds2.Tables[0].Rows[0][0].ToString();
                else
                    result = ma_qs;
                // A null input with no matching rows becomes an empty code.
                if (result == null)
                    result = "";
                return new object[] { false, result, "", "" };
            }
        }
        /// <summary>
        /// Overload without a voucher id; a code 835 reply then shows an empty key in its message.
        /// </summary>
        public static string GetErrMessage(string code, string msg, string json_xml, string action)
        {
            return GetErrMessage(code, msg, "", json_xml, action);
        }
        /// <summary>
        /// Turns a server code and message into user text. Code 835 names the key, and 102 names
        /// the invoice number from dsInfo, which a replace call must have filled. Code 813 with
        /// ItemName asks for an item name. These three cases return before logging. Every other
        /// case is logged through InsertLogHDDT and returned as "(FEI): code - msg", so code 500
        /// with "x" gives "(FEI): 500 - x".
        /// </summary>
        public static string GetErrMessage(string code, string msg, string stt_rec, string json_xml, string action)
        {
            // msg is trimmed first, so a reply that is only spaces counts as empty in the check
            // below.
            msg = msg.Trim();
            if (code == "835")
                return string.Format("Key {0} của hóa đơn đã sử dụng!", stt_rec);
            else if (code == "102")
                return "(FEI): " + code + " - " +
                    (StartupBase.M_LAN.Equals("V") ? 
                    string.Format(
                       "Quy trình thay thế của hóa đơn số {0} không hợp lệ!", dsInfo.Tables["Master"].Rows[0]["so_ct_hddt"].ToString().Trim())
                       : string.Format("The replacement process of invoice number {0} is invalid!", dsInfo.Tables["Master"].Rows[0]["so_ct_hddt"].ToString().Trim()));
            else
            {
                if (code == "813")
                {
                    if (msg.Contains("ItemName"))
                        return "(FEI): " + code + " - " + (StartupBase.M_LAN.Equals("V") ? "Chưa vào tên hàng hóa, dịch vụ!" : "Input item name, please!");
                }
                // An empty message, or code 3000, is replaced by the text Dmferr gives for the
                // code.
                if (msg == "" || code.Equals("3000"))
                    msg = Dmferr.GetMessage(code, msg);
                // The log entry records the code, the payload sent, the calling action and the
                // final message text.
                InvoiceFunc.InsertLogHDDT(code, json_xml, action, msg);
                string ms = "(FEI): " + code + " - " + msg;
                return ms;
            }
        }
    }
}
