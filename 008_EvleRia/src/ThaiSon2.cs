/*
 * Sends electronic-invoice requests to a SOAP web service and turns its replies into a two-table
 * result DataSet. Envelope text is either built in this class by CreateSoapData,
 * CreateSoapCancelInvoice and the template-driven CreateInvoiceInfo, or passed in by the caller.
 * The public methods post it through Invoke, which returns the reply parsed by DataSet.ReadXml, or
 * null on any failure. GetDataResult then copies the reply's result fields into table 1 and any
 * MsgError content into table 0 of a DataSet shaped by InvoiceFunc.DataResStruct. GetListInvbyFkey
 * sends its own request to list invoices and filter them by key, and ImportThongTinHoaDon uses it
 * to refuse a key already used on an invoice.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace EvleRia
{
    /// <summary>
    /// Every member is static, and apart from the two template paths, UserName and Password are the
    /// only values the class stores between calls.
    /// </summary>
    class ThaiSon2
    {
        /// <summary>
        /// Read only by ImportThongTinHoaDon, which passes it with Password to the duplicate-key
        /// check; the envelope built by GetListInvbyFkey uses neither value.
        /// </summary>
        public static string UserName { get; set; }
        public static string Password { get; set; }

        #region Invoke Web API
        /// <summary>
        /// Posts an already complete SOAP envelope to url, with the operation named in the query
        /// string, and returns the reply as a DataSet. Every failure is caught and becomes a null
        /// result, whether it is malformed xmlData, a network error or an error HTTP status.
        /// GetDataResult reports that null as error code 100, so callers never see an exception
        /// from here.
        /// </summary>
        private static DataSet Invoke(string url, string methodName, string xmlData)
        {
            try
            {
                // Each call overwrites the same file in the temp folder, so it holds only the most
                // recent request text.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), string.Format("thaison2.xml")), xmlData);
                DataSet ds = new DataSet();
                // For a service address U and method "HuyHoaDon" the request goes to
                // "U?op=HuyHoaDon".
                url = string.Format("{0}?op={1}", url, methodName);

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "text/xml;charset=\"utf-8\"";
                httpWebRequest.Accept = "text/xml";
                httpWebRequest.Method = "POST";

                var soapEnvelopeDocument = new XmlDocument();
                // Loading checks that xmlData is well-formed; a parse error throws here, before
                // anything is sent.
                soapEnvelopeDocument.LoadXml(xmlData);

                // The body has to be written and its stream closed before GetResponse is called.
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    soapEnvelopeDocument.Save(stream);
                }
                // GetResponse throws a WebException for a non-success status, so a reply sent with
                // such a status, such as a SOAP fault, is never parsed and ends as null.
                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        string soapResult = rd.ReadToEnd();
                        StringReader strr = new StringReader(soapResult.ToString());

                        // ReadXml infers tables from the reply's elements. An element with child
                        // elements, such as XuatHoaDonDienTuResult or MsgError, becomes a table of
                        // that name with one column per child, which is how GetDataResult finds it
                        // by name.
                        ds.ReadXml(strr);
                    }
                }
                return ds;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                return null;
            }
        }
        #endregion

        #region Invoice Methods

        // The templates map the provider's elements (Master, Detail; Invoice for a cancellation)
        // to the voucher's columns.
        private static string xmlInvoice = Path.Combine(Path.GetDirectoryName(typeof(DalnoLio.StartupBase).Assembly.Location), @"Template\Invoice\ThaiSon\Invoices.xml");
        /// <summary>
        /// Both template paths are resolved once, when the class is first used, from the folder of
        /// the assembly that holds DalnoLio.StartupBase; the files themselves are reread on every
        /// envelope build.
        /// </summary>
        private static string xmlCancelInvoice = Path.Combine(Path.GetDirectoryName(typeof(DalnoLio.StartupBase).Assembly.Location), @"Template\Invoice\ThaiSon\CancelInvoice.xml");

        /// <summary>
        /// Sends a new-invoice envelope under the XuatHoaDonDienTu operation. The text is escaped
        /// and re-indented, and an empty SoHoaDon element is collapsed, before it is posted;
        /// GetDataResult then maps the reply for stt_rec. The result always has the DataResStruct
        /// shape, and failures show up as table 0 rows instead of exceptions, with -200 for
        /// exceptions raised here. userName and password are not read.
        /// </summary>
        public static DataSet XuatHoaDonDienTu(string url, string userName, string password, string xmlData, string stt_rec)
        {
            DataSet dsRes = new DataSet();
            // The code below relies on table 0 having error_code and mess_text columns, and on
            // table 1 having key, mau_hddt, so_seri_hddt, so_ct_hddt and ma_hddt.
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                var action = "XuatHoaDonDienTu";
                DataSet dsRes0 = new DataSet();
                // Keeps the caller's text as received, before any of the changes below, in a
                // second temp file next to the one Invoke writes.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), string.Format("thaison3.xml")), xmlData);
                // Every '&' is escaped, so the input is expected to carry bare ampersands; text
                // that already contains "&amp;" would end up as "&amp;amp;".
                xmlData = xmlData.Replace("&", "&amp;");
                // Parsing rejects ill-formed XML with an exception that lands in the catch below;
                // ToString writes the document back indented and without an XML declaration.
                xmlData = XDocument.Parse(xmlData).ToString();
                // Only this exact spelling, with the inv prefix and nothing between the tags, is
                // turned into a self-closing element.
                xmlData = xmlData.Replace("<inv:SoHoaDon></inv:SoHoaDon>", "<inv:SoHoaDon/>");
                File.WriteAllText(Path.Combine(Path.GetTempPath(), string.Format("thaison2.xml")), xmlData);
                dsRes0 = Invoke(url, action, xmlData);
                string nameCol = "XuatHoaDonDienTuResult";
                // The operation name doubles as the log action, and the escaped text, not the raw
                // input, is what gets logged on error.
                GetDataResult(ref dsRes, dsRes0, nameCol, stt_rec, xmlData, action);
            }
            catch (Exception ex)
            {
                // Any exception in the steps above becomes one table 0 row with code -200 and the
                // exception message.
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return dsRes;
        }

        /// <summary>
        /// Turns a parsed reply into result rows. A null reply adds one table 0 row with code 100.
        /// Otherwise, a table named name adds one table 1 row for stt_rec, built from that table's
        /// first row. A MsgError table adds one table 0 row plus a log entry. Both can happen for
        /// the same reply, and a reply with neither table adds nothing.
        /// </summary>
        private static void GetDataResult(ref DataSet dsRes, DataSet dsRes0, string name, string stt_rec, string json_xml, string action)
        {
            if (dsRes0 == null)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = 100;
                row["mess_text"] = "Dữ liệu đầu vào không hợp lệ!";
                dsRes.Tables[0].Rows.Add(row);
                return;
            }

            // When M_IMPORT_HDDT is anything but "1", the XuatHoaDonDienTu callers look for a
            // different table: with M_IMPORT_HDDT "0", "XuatHoaDonDienTuResult" becomes
            // "XuatHoaDonDienTu_XMLResult", while a name such as "HuyHoaDonResult" is never
            // changed.
            bool imp = InvEnv.M_IMPORT_HDDT.Equals("1");
            if (name.Equals("XuatHoaDonDienTuResult"))
                if (!imp) name = "XuatHoaDonDienTu_XMLResult";

            // DefaultView[0] needs at least one row, so an empty result table throws here and the
            // caller's catch reports it as -200.
            if (dsRes0 != null && dsRes0.Tables.Contains(name))
            {
                DataRow row = dsRes.Tables[1].NewRow();
                row["key"] = stt_rec;
                // A reply without one of these four columns leaves the matching field as an empty
                // string instead of failing.
                row["mau_hddt"] = dsRes0.Tables[name].Columns.Contains("MauSo") ? dsRes0.Tables[name].DefaultView[0]["MauSo"] : string.Empty;
                row["so_seri_hddt"] = dsRes0.Tables[name].Columns.Contains("KyHieu") ? dsRes0.Tables[name].DefaultView[0]["KyHieu"] : string.Empty;
                row["so_ct_hddt"] = dsRes0.Tables[name].Columns.Contains("SoHoaDon") ? dsRes0.Tables[name].DefaultView[0]["SoHoaDon"] : string.Empty;
                row["ma_hddt"] = dsRes0.Tables[name].Columns.Contains("MaEinvoice") ? dsRes0.Tables[name].DefaultView[0]["MaEinvoice"] : string.Empty;
                dsRes.Tables[1].Rows.Add(row);
            }
            if (dsRes0 != null && dsRes0.Tables.Contains("MsgError"))
            {
                DataRow row = dsRes.Tables[0].NewRow();
                // Without a code column the error code falls back to stt_rec, so callers may see
                // the record key in error_code.
                row["error_code"] = dsRes0.Tables["MsgError"].Columns.Contains("code") ? dsRes0.Tables["MsgError"].DefaultView[0]["code"] : stt_rec;
                // The message is read by column position, as ReadXml inferred it. With M_LAN "V",
                // the second and fourth columns are trimmed and joined by ".\n\r"; otherwise the
                // third column is used as is. The fixed prefix goes only into the displayed text.
                row["mess_text"] = "(Thái Sơn) - " + (DalnoLio.StartupBase.M_LAN.Equals("V") ? dsRes0.Tables["MsgError"].Rows[0][1].ToString().Trim() + ".\n\r" + dsRes0.Tables["MsgError"].Rows[0][3].ToString().Trim() : dsRes0.Tables["MsgError"].Rows[0][2].ToString());
                dsRes.Tables[0].Rows.Add(row);
                // The log gets the same code, the request text passed in as json_xml, the action,
                // and the message without the prefix.
                InvoiceFunc.InsertLogHDDT(dsRes0.Tables["MsgError"].Columns.Contains("code") ? dsRes0.Tables["MsgError"].DefaultView[0]["code"].ToString() : "", json_xml, action, DalnoLio.StartupBase.M_LAN.Equals("V") ? dsRes0.Tables["MsgError"].Rows[0][1].ToString().Trim() + ".\n\r" + dsRes0.Tables["MsgError"].Rows[0][3].ToString().Trim() : dsRes0.Tables["MsgError"].Rows[0][2].ToString());
            }
        }

        /// <summary>
        /// Posts a cancellation envelope as given, without the escaping done for new invoices, so
        /// xmlData must already be well-formed; the reply is read from HuyHoaDonResult.
        /// </summary>
        public static DataSet HuyHoaDon(string url, string userName, string password, string xmlData, string stt_rec)
        {
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                var action = "HuyHoaDon";
                DataSet dsRes0 = new DataSet();
                dsRes0 = Invoke(url, action, xmlData);
                string nameCol = "HuyHoaDonResult";
                GetDataResult(ref dsRes, dsRes0, nameCol, stt_rec, xmlData, action);
            }
            catch (Exception ex)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return dsRes;
        }

        /// <summary>
        /// Sends with the same preprocessing, operation and result table as XuatHoaDonDienTu, but
        /// without its temp-file copies; anything that marks the request as a replacement has to be
        /// inside xmlData.
        /// </summary>
        public static DataSet ThayTheHoaDon(string url, string userName, string password, string xmlData, string stt_rec)
        {
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                xmlData = xmlData.Replace("&", "&amp;");
                xmlData = XDocument.Parse(xmlData).ToString();
                xmlData = xmlData.Replace("<inv:SoHoaDon></inv:SoHoaDon>", "<inv:SoHoaDon/>");
                var action = "XuatHoaDonDienTu";
                DataSet dsRes0 = new DataSet();
                dsRes0 = Invoke(url, action, xmlData);
                string nameCol = "XuatHoaDonDienTuResult";
                GetDataResult(ref dsRes, dsRes0, nameCol, stt_rec, xmlData, action);
            }
            catch (Exception ex)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return dsRes;
        }

        /// <summary>
        /// Uses the same steps and operation as ThayTheHoaDon; the adjustment is carried only by
        /// the content of xmlData.
        /// </summary>
        public static DataSet DieuChinhHoaDon(string url, string userName, string password, string xmlData, string stt_rec)
        {
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                xmlData = xmlData.Replace("&", "&amp;");
                xmlData = XDocument.Parse(xmlData).ToString();
                xmlData = xmlData.Replace("<inv:SoHoaDon></inv:SoHoaDon>", "<inv:SoHoaDon/>");
                var action = "XuatHoaDonDienTu";
                DataSet dsRes0 = new DataSet();
                dsRes0 = Invoke(url, action, xmlData);
                string nameCol = "XuatHoaDonDienTuResult";
                GetDataResult(ref dsRes, dsRes0, nameCol, stt_rec, xmlData, action);
            }
            catch (Exception ex)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return dsRes;
        }

        /// <summary>
        /// Imports invoice data for stt_rec only after checking that no listed invoice already uses
        /// that key. The check uses the static UserName and Password, not the arguments.
        /// </summary>
        public static DataSet ImportThongTinHoaDon(string url, string userName, string password, string xmlData, string stt_rec)
        {
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                //Check trùng Fkey
                DataSet dsResTFK = CheckTrungFkey(url, UserName, Password, stt_rec);
                // Errors from the listing are returned as they are, so the caller gets that
                // DataSet, whose table 1 carries the extra listing columns.
                if (dsResTFK.Tables[0].Rows.Count > 0) return dsResTFK;
                // A row here means an invoice with SO_BIEN_LAI equal to stt_rec and a non-zero
                // number already exists, so nothing is sent and code -201 is reported.
                if (dsResTFK.Tables[1].Rows.Count > 0)
                {
                    DataRow row = dsRes.Tables[0].NewRow();
                    row["error_code"] = "-201";
                    row["mess_text"] = "Key " + stt_rec + " của hóa đơn đã sử dụng!";
                    dsRes.Tables[0].Rows.Add(row);
                    return dsRes;
                }
                var action = "ImportThongTinHoaDon";
                DataSet dsRes0 = new DataSet();
                dsRes0 = Invoke(url, action, xmlData);
                // This name is not affected by the M_IMPORT_HDDT switch in GetDataResult.
                string nameCol = "ImportThongTinHoaDonResult";
                GetDataResult(ref dsRes, dsRes0, nameCol, stt_rec, xmlData, action);
            }
            catch (Exception ex)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return dsRes;
        }

        /// <summary>
        /// Fetches an invoice's HTML view in two calls and opens it from the temp folder. The first
        /// call, LayThongTinHoaDon, identifies the invoice by ma_hddt, by the form, series and
        /// number in the first row of ds0's first table, and by the registered tax code. Its reply
        /// gives dhoadonid, which the second call, LayThongTinHoaDonHtml, uses to get the HTML.
        /// </summary>
        public static string DownHoaDon(string url, string ma_hddt, DataSet ds0)
        {
            string msg = string.Empty;
            DataSet dsRes = new DataSet();
            dsRes = InvoiceFunc.DataResStruct(dsRes);
            try
            {
                var action = "LayThongTinHoaDon";
                DataSet dsRes0 = new DataSet();
                string msau = string.Empty;
                string ksau = string.Empty;
                string sct = string.Empty;
                string mstt = string.Empty;
                // ds0 must have at least one row with these three columns, or the exception goes
                // to the catch.
                msau = ds0.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
                ksau = ds0.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
                sct = ds0.Tables[0].Rows[0]["so_ct_hddt"].ToString().Trim();
                mstt = InvEnv.Reg.M_MA_THUE.Trim();
                // The values are inserted without escaping, so an '&' or '<' in them makes LoadXml
                // in Invoke fail and the call return null.
                string soapData = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:inv=\"http://thaison.vn/inv\"><soapenv:Header>       " +
                    CreateAuthenticationData("", "") + " \n</soapenv:Header><soapenv:Body><inv:LayThongTinHoaDon><inv:hoaDon><inv:MaEinvoice>" + ma_hddt +
                    "</inv:MaEinvoice><inv:MauSo>" + msau + "</inv:MauSo><inv:KyHieu>" + ksau + "</inv:KyHieu><inv:SoHoaDon>" + sct +
                    "</inv:SoHoaDon><inv:MaSoThue>" + mstt + "</inv:MaSoThue></inv:hoaDon></inv:LayThongTinHoaDon></soapenv:Body></soapenv:Envelope>";
                dsRes0 = Invoke(url, action, soapData);
                string nameCol = "LayThongTinHoaDonResult";
                GetDataResult(ref dsRes, dsRes0, nameCol, "", soapData, action);

                // A null reply, or a reply without this table, throws a NullReferenceException
                // here; it ends in the catch without writing a file.
                if (dsRes0.Tables["LayThongTinHoaDonResult"].Rows.Count > 0)
                {
                    // dhoadonid is taken from the first row and passed unchanged to the HTML
                    // request.
                    string dhoadonid = dsRes0.Tables["LayThongTinHoaDonResult"].Rows[0]["dhoadonid"].ToString().Trim();
                    action = "LayThongTinHoaDonHtml";
                    dsRes0 = new DataSet();
                    soapData = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:inv=\"http://thaison.vn/inv\"><soapenv:Header>       " +
                        CreateAuthenticationData("", "") + " \n</soapenv:Header><soapenv:Body><inv:LayThongTinHoaDonHtml><inv:idHoaDon>" + dhoadonid +
                        "</inv:idHoaDon></inv:LayThongTinHoaDonHtml></soapenv:Body></soapenv:Envelope>";
                    dsRes0 = Invoke(url, action, soapData);
                    nameCol = "LayThongTinHoaDonHtmlResult";
                    GetDataResult(ref dsRes, dsRes0, nameCol, "", soapData, action);
                }
                string FilePath = string.Format("{0}/{1}.html", Path.GetTempPath(), ma_hddt);
                // The HTML is read by position: the first column of the first row of the second
                // table ReadXml inferred from the reply held in dsRes0.
                string FileContent = dsRes0.Tables[1].Rows[0][0].ToString();
                // The file is named after ma_hddt and overwrites any earlier download of the same
                // invoice.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), string.Format("{0}.html", ma_hddt)), FileContent);
                // Process.Start is given the file path, so the HTML opens in whatever program the
                // system associates with it.
                System.Diagnostics.Process.Start(Path.Combine(Path.GetTempPath(), string.Format("{0}.html", ma_hddt)));
            }
            catch (Exception ex)
            {
                DataRow row = dsRes.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                dsRes.Tables[0].Rows.Add(row);
            }
            return msg;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Tạo dữ liệu Soap để gửi HĐĐT xuất mới, thay thế, điều chỉnh
        /// </summary>
        /// <param name="userName">Username to login</param>
        /// <param name="password">Password to login</param>
        /// <param name="dsData">Thông tin doanh nghiệp xuất HĐ, thông tin hóa đơn và danh sách hàng hóa</param>
        /// <returns>Trả về dữ liệu Soap</returns>
        internal static string CreateSoapData(string userName, string password, DataSet dsData, string ActionNode)
        {
            // Wraps CreateInvoiceInfo's fields in inv:hoaDonEntity inside a body element named by
            // ActionNode; "XuatHoaDonDienTu", for example, yields an inv:XuatHoaDonDienTu element.
            // userName and password reach only CreateAuthenticationData, which takes its values
            // from InvEnv.
            string soapData = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:inv=\"http://thaison.vn/inv\"> <soapenv:Header>" +
                              CreateAuthenticationData(userName, password) + "</soapenv:Header><soapenv:Body><inv:" + ActionNode + ">" +
                              "   <inv:hoaDonEntity>" + CreateInvoiceInfo(dsData) + "   </inv:hoaDonEntity></inv:" + ActionNode + ">" +
                              "</soapenv:Body></soapenv:Envelope>";
            return soapData;
        }

        /// <summary>
        /// Tạo dữ liệu Soap để gửi HĐĐT hủy
        /// </summary>
        /// <param name="userName">Username to login</param>
        /// <param name="password">Password to login</param>
        /// <param name="dsData">Thông tin doanh nghiệp xuất HĐ, thông tin hóa đơn và danh sách hàng hóa</param>
        /// <returns>Trả về dữ liệu Soap</returns>
        internal static string CreateSoapCancelInvoice(string userName, string password, DataSet dsData)
        {
            // Only the first table of dsData is used, and CreateCancelInvoiceInfo reads just its
            // first row, so one call covers one invoice.
            string soapData = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:inv=\"http://thaison.vn/inv\"><soapenv:Header>       " +
                              CreateAuthenticationData(userName, password) + " \n</soapenv:Header><soapenv:Body><inv:HuyHoaDon><inv:hoaDonHuy>" + CreateCancelInvoiceInfo(dsData.Tables[0]) +
                              "</inv:hoaDonHuy></inv:HuyHoaDon></soapenv:Body></soapenv:Envelope>";
            return soapData;
        }

        /// <summary>
        /// Tạo thông tin hóa đơn gửi qua Web Service
        /// </summary>
        /// <param name="dsData">Dữ liệu thông tin hóa đơn gồm thông tin doanh nghiệp xuất hóa đơn và danh sách hàng hóa</param>
        /// <returns></returns>
        private static string CreateInvoiceInfo(DataSet dsData)
        {
            // Builds the inv fields from the template in two passes over the same file. The
            // DataSet read from it gives the field names, as the columns of its Master and Detail
            // tables. The XmlDocument gives each field's text, which names the source column. A
            // template child A whose text is b makes the field inv:A take the value of column b.
            string xmlData = string.Empty;
            DataSet ds = new DataSet();
            ds.ReadXml(xmlInvoice);
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlInvoice);
            DataTable dtm = ds.Tables["Master"];
            DataTable dt = dsData.Tables[0];
            DataTable dt2 = dsData.Tables[1];
            XmlNodeList xnList = doc.SelectNodes("/Invoice/Master");
            DataColumnCollection dc = null;
            dc = dtm.Columns;
            foreach (DataColumn col in dc)
            {
                string stt = string.Empty;
                foreach (XmlNode xn in xnList)
                {
                    // Only the first Master node is read; a template column with no child element
                    // there makes the indexer return null and throw here.
                    stt = xn[col.ColumnName].InnerText;
                    break;
                }
                // The key field is left out of the master part.
                if (!col.ColumnName.Equals("key"))
                {
                    string value = string.Empty;
                    if (!stt.Equals(string.Empty))
                    {
                        // Only the first row of dsData's first table feeds the master fields, and
                        // a template text naming a column that table lacks throws.
                        value = dt.Rows[0][stt].ToString().Trim();
                        if (dt.Rows[0][stt].GetType() == typeof(string))
                            value = value.Equals(string.Empty) ? string.Empty : value;
                        else if (dt.Rows[0][stt].GetType() == typeof(decimal))
                        {
                            // Zero is written as "0" whatever its scale. DBNull is neither string
                            // nor decimal, so a null source value gives an empty element. Other
                            // types, such as dates or integers, are written with their
                            // culture-dependent ToString text.
                            if (dt.Rows[0][stt].ToString().Trim().Equals(string.Empty) || (decimal)dt.Rows[0][stt] == 0)
                            {
                                value = "0";
                            }
                            else
                            {
                                // The value finally written is GetFormat's text with each
                                // InvEnv.M_NUM_POINT replaced by a dot; with a comma as
                                // M_NUM_POINT, 12,50 becomes "12.50".
                                string format = GetFormat((decimal)dt.Rows[0][stt]);
                                value = format.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                value = format.Replace(InvEnv.M_NUM_POINT, ".");
                            }
                        }
                    }

                    // Values go in unescaped: an '&' is handled later only by the senders that
                    // escape it, and a '<' makes the envelope unparseable.
                    xmlData += string.Format("<inv:{0}>{1}</inv:{0}>", col.ColumnName, value);
                }
            }

            // Writes one inv:HangHoaEntity per row of dsData's second table; with no rows the list
            // is an empty inv:HangHoas element.
            xmlData += "<inv:HangHoas>";
            DataTable dtd = ds.Tables["Detail"];
            xnList = doc.SelectNodes("/Invoice/Detail");
            dc = null;
            dc = dt2.Columns;
            int rc = dt2.Rows.Count;
            for (int j = 0; j < rc; j++)
            {
                xmlData += "<inv:HangHoaEntity>";
                // Unlike the master part, a key column in the Detail template is not skipped here.
                foreach (DataColumn col in dtd.Columns)
                {
                    string stt = string.Empty;
                    foreach (XmlNode xn in xnList)
                    {
                        stt = xn[col.ColumnName].InnerText;
                        break;
                    }
                    string value = string.Empty;
                    if (!stt.Equals(string.Empty))
                    {
                        // Applies the same conversion as the master fields to row j.
                        value = dt2.Rows[j][stt].ToString().Trim();
                        if (dt2.Rows[j][stt].GetType() == typeof(string))
                            value = value.Equals(string.Empty) ? string.Empty : value;
                        else if (dt2.Rows[j][stt].GetType() == typeof(decimal))
                        {
                            if (dt2.Rows[j][stt].ToString().Trim().Equals(string.Empty) || (decimal)dt2.Rows[j][stt] == 0)
                            {
                                value = "0";
                            }
                            else
                            {
                                string format = GetFormat((decimal)dt2.Rows[j][stt]);
                                value = format.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                value = format.Replace(InvEnv.M_NUM_POINT, ".");
                            }
                        }
                    }
                    xmlData += string.Format("<inv:{0}>{1}</inv:{0}>", col.ColumnName, value);
                }
                xmlData += "</inv:HangHoaEntity>";
            }
            xmlData += "</inv:HangHoas>";
            return xmlData;
        }

        /// <summary>
        /// Tạo thông tin hóa đơn bị hủy để gửi qua Web Service
        /// </summary>
        /// <param name="dtData">Thông tin các hóa đơn bị hủy</param>
        /// <returns></returns>
        private static string CreateCancelInvoiceInfo(DataTable dtData)
        {
            // Builds the cancellation fields the same way as the master part of CreateInvoiceInfo,
            // from the Invoice table and root node of the cancel template and from the first row
            // of dtData only.
            string xmlData = string.Empty;
            DataSet ds = new DataSet();
            ds.ReadXml(xmlCancelInvoice);
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlCancelInvoice);
            DataTable dtm = ds.Tables["Invoice"];
            XmlNodeList xnList = doc.SelectNodes("/Invoice");
            DataColumnCollection dc = null;
            dc = dtm.Columns;
            foreach (DataColumn col in dc)
            {
                string stt = string.Empty;
                foreach (XmlNode xn in xnList)
                {
                    stt = xn[col.ColumnName].InnerText;
                    break;
                }
                if (!col.ColumnName.Equals("key"))
                {
                    string value = string.Empty;
                    if (!stt.Equals(string.Empty))
                    {
                        value = dtData.Rows[0][stt].ToString().Trim();
                        if (dtData.Rows[0][stt].GetType() == typeof(string))
                            value = value.Equals(string.Empty) ? string.Empty : value;
                        else if (dtData.Rows[0][stt].GetType() == typeof(decimal))
                        {
                            if (dtData.Rows[0][stt].ToString().Trim().Equals(string.Empty) || (decimal)dtData.Rows[0][stt] == 0)
                            {
                                value = "0";
                            }
                            else
                            {
                                string format = GetFormat((decimal)dtData.Rows[0][stt]);
                                value = format.Replace(InvEnv.M_NUM_SEPARATOR, "");
                                value = format.Replace(InvEnv.M_NUM_POINT, ".");
                            }
                        }
                    }
                    xmlData += string.Format("<inv:{0}>{1}</inv:{0}>", col.ColumnName, value);
                }
            }
            return xmlData;
        }

        /// <summary>
        /// Shortens a decimal's text by dropping a fractional part that holds only zeros. With a
        /// comma culture, 1500,00 splits into "1500" and "00", and rounding gives 1500. That equals
        /// the value, because decimal comparison ignores scale, so "1500" is returned. By contrast,
        /// 12,50 differs from its rounding, 13, and comes back as "12,50".
        /// </summary>
        private static string GetFormat(decimal value)
        {
            // This splits on a comma and assumes the current culture uses comma as its decimal
            // separator. Under a dot culture the value is always returned by value.ToString()
            // unchanged.
            string[] result = value.ToString().Split(',');

            // A second part exists only when the text contained a comma.
            if (result.Count() > 1)
            {
                if (value != decimal.Parse(Math.Round(value, MidpointRounding.AwayFromZero).ToString()))
                {
                    bool allZero = false;
                    // allZero ends true only when every fraction character is '0', and stays false
                    // for an empty fraction.
                    char[] chars = value.ToString().Split(',')[1].ToCharArray();
                    foreach (char a in chars)
                    {
                        if (a == '0')
                            allZero = true;
                        else
                        {
                            allZero = false;
                            break;
                        }
                    }
                    if (allZero) return result[0];
                    else return value.ToString();
                }
                else
                    return result[0];
            }
            else
                return value.ToString();
        }

        /// <summary>
        /// Tạo thông tin chứng thực gửi lên thông qua Web Service
        /// </summary>
        /// <param name="ma_so_thue">Mã số thuế của khách hàng</param>
        /// <param name="ma_bao_mat">Mã bảo mật của khách hàng</param>
        /// <returns>Trả về chuỗi chứng thực</returns>
        private static string CreateAuthenticationData(string ma_so_thue, string ma_bao_mat)
        {
            // The two parameters do not decide the header: ma_bao_mat is replaced by
            // InvEnv.M_MSBM_TS2, ma_so_thue is not read, and MaDonVi is the registered tax code,
            // so every envelope built here gets the same header.
            ma_bao_mat = InvEnv.M_MSBM_TS2;
            string authenData = "<inv:Authentication xmlns=\"http://thaison.vn/inv\">" +
                                "           <inv:MaDonVi>" + InvEnv.Reg.M_MA_THUE.Trim() + "</inv:MaDonVi>" +
                                "           <inv:MaBaoMat>" + ma_bao_mat + "</inv:MaBaoMat>" +
                                "</inv:Authentication>";
            return authenData;
        }


        /// <summary>
        /// Lists the seller's invoices through DanhSachHoaDon, optionally within a date range. It
        /// keeps those whose SO_BIEN_LAI matches one of the ';'-separated keys and whose SO_HOA_DON
        /// is a non-zero number. Matches go into table 1 with their form, series, number and mapped
        /// status, and an exception gives a -200 row in table 0. username and pass are not used,
        /// since the header comes from InvEnv.
        /// </summary>
        public static DataSet GetListInvbyFkey(string url, string FromDay, string ToDay, string username, string pass, string listFkey)
        {
            DataSet ds = new DataSet();
            ds = InvoiceFunc.DataResStruct(ds);
            // Columns are added only when missing, so this works whether or not DataResStruct
            // already defines them.
            if (!ds.Tables[1].Columns.Contains("stt_rec")) ds.Tables[1].Columns.Add("stt_rec");
            if (!ds.Tables[1].Columns.Contains("tinh_trang_hddt")) ds.Tables[1].Columns.Add("tinh_trang_hddt");
            if (!ds.Tables[1].Columns.Contains("mau_hddt")) ds.Tables[1].Columns.Add("mau_hddt");
            if (!ds.Tables[1].Columns.Contains("so_seri_hddt")) ds.Tables[1].Columns.Add("so_seri_hddt");
            if (!ds.Tables[1].Columns.Contains("so_ct_hddt")) ds.Tables[1].Columns.Add("so_ct_hddt");
            
            // "A;B" gives the keys "A" and "B", and a trailing ';' adds an empty key.
            string[] keys = listFkey.Split(';');
            string msg = string.Empty;
            string ma_bao_mat = InvEnv.M_MSBM_TS2;
            string action = "DanhSachHoaDon";
            DataSet dss = new DataSet();
            try
            {
                // Date arguments are parsed with the current culture and sent as yyyy-MM-dd. A
                // null or empty date leaves its element out, so CheckTrungFkey's call sends no
                // date range.
                string soapData = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:inv=\"http://thaison.vn/inv\"><soapenv:Header>" +
                     "<inv:Authentication xmlns=\"http://thaison.vn/inv\"><inv:MaDonVi>" + InvEnv.Reg.M_MA_THUE.Trim() + "</inv:MaDonVi><inv:MaBaoMat>" + ma_bao_mat + "</inv:MaBaoMat></inv:Authentication></soapenv:Header><soapenv:Body><inv:DanhSachHoaDon>" +
                    (FromDay != null && FromDay != string.Empty ? "<inv:TuNgay>" + DateTime.Parse(FromDay).ToString("yyyy-MM-dd") + "</inv:TuNgay>" : string.Empty) +
                    (ToDay != null && ToDay != string.Empty ? "<inv:DenNgay>" + DateTime.Parse(ToDay).ToString("yyyy-MM-dd") + "</inv:DenNgay>" : string.Empty) +
                    "<inv:BenBanMST>" + InvEnv.Reg.M_MA_THUE.Trim() + "</inv:BenBanMST></inv:DanhSachHoaDon></soapenv:Body></soapenv:Envelope>";

                // The request is built here instead of through Invoke because the listing arrives
                // as text that must be parsed a second time.
                var url0 = string.Format("{0}?op={1}", url, action);
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url0);
                httpWebRequest.ContentType = "text/xml;charset=\"utf-8\"";
                httpWebRequest.Accept = "text/xml";
                httpWebRequest.Method = "POST";

                var soapEnvelopeDocument = new XmlDocument();
                soapEnvelopeDocument.LoadXml(soapData);

                using (var stream = httpWebRequest.GetRequestStream())
                {
                    soapEnvelopeDocument.Save(stream);
                }
                //Get respone
                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        string soapResult = rd.ReadToEnd();
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(soapResult.ToString());
                        XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
                        xmlns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        xmlns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        xmlns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                        // InnerText joins every text node in the envelope; the listing is expected
                        // to be XML text carried inside it, which ReadXml then parses into tables.
                        var json = doc.SelectSingleNode("//soap:Envelope", xmlns).InnerText;
                        if (string.IsNullOrEmpty(json))
                        {
                            // An empty reply text returns the result with no rows in either table.
                            return ds;
                        }
                        StringReader strr = new StringReader(json.ToString());
                        dss.ReadXml(strr);
                        // tbl has the listing's columns but no rows; dss must hold at least one
                        // table, or this line throws into the catch.
                        DataTable tbl = dss.Tables[0].Copy().Clone();
                        if (dss.Tables.Count > 0 && dss.Tables[0].Rows.Count > 0)
                        {
                            // Keeps only the rows whose SO_BIEN_LAI equals one of the requested
                            // keys. Each row is paired with every key, so a key repeated in
                            // listFkey adds the same row more than once, and a row with a null
                            // SO_BIEN_LAI matches no key.
                            var b = dss.Tables[0].AsEnumerable().SelectMany(a => keys, (a, b) => new { a, b }).Where(a => a.b.Equals(a.a.Field<string>("SO_BIEN_LAI"))).Select(a => a.a).ToList();
                            foreach (var k in b)
                            {
                                int i = 0;
                                // Rows whose SO_HOA_DON is blank, zero or not an int are dropped,
                                // so only numbered invoices count as matches.
                                int.TryParse(k["SO_HOA_DON"].ToString(), out i);
                                if (!i.Equals(0))
                                {
                                    DataRow rnew = tbl.NewRow();
                                    rnew.ItemArray = k.ItemArray;
                                    tbl.Rows.Add(rnew);
                                }
                            }
                            
                            if (tbl.Rows.Count > 0)
                            {
                                foreach (DataRow row in tbl.Rows)
                                {
                                    DataRow r = ds.Tables[1].NewRow();
                                    // The listing's SO_BIEN_LAI serves as both stt_rec and key,
                                    // matching the key the caller asked about.
                                    r["stt_rec"] = row["SO_BIEN_LAI"];
                                    r["key"] = row["SO_BIEN_LAI"];
                                    // A blank or non-numeric status parses to 0.
                                    int st = 0;
                                    int.TryParse(row["TRANG_THAI_DIEU_CHINH"].ToString(), out st);
                                    r["tinh_trang_hddt"] = GetStatus(st);
                                    r["mau_hddt"] = row["MAU_SO"];
                                    r["so_seri_hddt"] = row["KY_HIEU"];
                                    r["so_ct_hddt"] = row["SO_HOA_DON"];
                                    ds.Tables[1].Rows.Add(r);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataRow row = ds.Tables[0].NewRow();
                row["error_code"] = "-200";
                row["mess_text"] = ex.Message;
                ds.Tables[0].Rows.Add(row);
            }
            return ds;
        }

        /// <summary>
        /// Maps the listing's TRANG_THAI_DIEU_CHINH value to the code stored in tinh_trang_hddt: 1
        /// gives 2, 3 gives 4, 5 gives 3 and 7 gives 9. Every other value gives 0, including the 0
        /// from an unparsable one. The int is returned boxed as object for the DataRow.
        /// </summary>
        private static object GetStatus(int p)
        {
            
            int result = 0;
            switch (p)
            {
                case 1:
                    result = 2; 
                    break;
                case 3:
                    result = 4;
                    break;
                case 5:
                    result = 3;
                    break;
                case 7:
                    result = 9;
                    break;
                default:
                    result = 0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Runs the listing for Key with no date range; a Key containing ';' checks several keys.
        /// Rows in table 0 mean the check itself failed, and rows in table 1 mean the key is
        /// already in use.
        /// </summary>
        private static DataSet CheckTrungFkey(string url, string Account, string ACpass, string Key)
        {
            var arr = GetListInvbyFkey(url, string.Empty,string.Empty, Account, ACpass, Key);
            return arr;
        }
        #endregion
    }
}
