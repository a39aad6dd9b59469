using System;
using System.Data;
using System.IO;
using System.Xml;
using DalnoLio;

namespace EvleRia
{
    /// <summary>
    /// What the providers share: the result shape, the request XML built from the templates, the
    /// log of refused requests and the encryption of the stored passwords.
    /// </summary>
    public class InvoiceFunc
    {
        /// <summary>
        /// Adds the two result tables: Tables[0] errors (error_code, mess_text) and Tables[1]
        /// issued or answered invoices.
        /// </summary>
        public static DataSet DataResStruct(DataSet ds)
        {
            DataTable err = ds.Tables.Add("error");
            err.Columns.Add("error_code");
            err.Columns.Add("mess_text");
            DataTable res = ds.Tables.Add("result");
            foreach (string col in new[] { "key", "xml_inv", "mau_hddt", "so_seri_hddt", "so_ct_hddt", "ma_hddt", "ngay_hddt", "transactionID", "result", "status" })
                res.Columns.Add(col);
            return ds;
        }

        public static string GenerateInvoicesXML(int Partner, DataSet data, bool isToken, int type, string type_hd)
        {
            return GenerateInvoicesXML(Partner, data, isToken, type, type_hd, 0);
        }

        /// <summary>
        /// Builds the request that the provider takes as text. st is 3 for an adjustment and 4
        /// for a replacement; type 9 is a cancellation and 10 an import ahead of issue. The
        /// providers that build their own request from the DataSet (partner 4, M-Invoice TT78,
        /// Smartsign) get an empty string.
        /// </summary>
        public static string GenerateInvoicesXML(int Partner, DataSet data, bool isToken, int type, string type_hd, int st)
        {
            switch (Partner)
            {
                case 1:
                    return VNPT_HSM_TT78.GenerateInvoicesXML(data, st == 3 || st == 4 ? st : (type == 9 ? 9 : 2), type_hd);
                case 2:
                case 6:
                    if (type == 9 && st == 0) return ThaiSon2.CreateSoapCancelInvoice(ThaiSon2.UserName, ThaiSon2.Password, data);
                    return ThaiSon2.CreateSoapData(ThaiSon2.UserName, ThaiSon2.Password, data, type == 10 ? "ImportThongTinHoaDon" : "XuatHoaDonDienTu");
                case 3:
                    // M-Invoice cancels by serial and number, which DeleteInvoices sends itself.
                    if (type == 9 && st == 0) return string.Empty;
                    return MInvoiceXml(data);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// M-Invoice's &lt;Invoices&gt; request. Template\Invoice\M-Invoice\{M_TEMPLATE_M-INVOICE}
        /// has a Master and a Detail node; each child element names an element of the request and
        /// its text names the source column.
        /// </summary>
        private static string MInvoiceXml(DataSet data)
        {
            string template = InvEnv.M_TEMPLATE_M_INVOICE;
            if (template == "") template = "Invoices.xml";
            template = Path.Combine(Path.GetDirectoryName(typeof(StartupBase).Assembly.Location), Path.Combine(@"Template\Invoice\M-Invoice", template));
            XmlDocument doc = new XmlDocument();
            doc.Load(template);
            DataTable master = data.Tables["Master"];
            DataTable detail = data.Tables["Detail"];

            string xml = "<Invoices><Inv><key>" + master.Rows[0]["stt_rec"].ToString().Trim() + "</key><Invoice>";
            foreach (XmlNode node in doc.SelectSingleNode("/Invoice/Master").ChildNodes)
                if (node.Name != "key")
                    xml += Element(node, master.Rows[0]);
            xml += "<PaymentStatus>0</PaymentStatus><Products>";
            XmlNode product = doc.SelectSingleNode("/Invoice/Detail");
            foreach (DataRow row in detail.Rows)
            {
                xml += "<Product>";
                foreach (XmlNode node in product.ChildNodes)
                    xml += Element(node, row);
                xml += "</Product>";
            }
            return xml + "</Products></Invoice></Inv></Invoices>";
        }

        private static string Element(XmlNode node, DataRow row)
        {
            string value = string.Empty;
            string column = node.InnerText.Trim();
            if (column != string.Empty)
            {
                object v = row[column];
                value = v.ToString().Trim();
                if (v is string)
                    value = value == string.Empty ? string.Empty : "<![CDATA[" + value + "]]>";
                else if (v is decimal)
                    value = (decimal)v == 0 ? "0" : value.Replace(InvEnv.M_NUM_SEPARATOR, "").Replace(InvEnv.M_NUM_POINT, ".");
            }
            return string.Format("<{0}>{1}</{0}>", node.Name, value);
        }

        /// <summary>
        /// Puts the request that was sent into every result row that has none of its own.
        /// </summary>
        public static void GetXml(string xml, ref DataSet ds)
        {
            if (string.IsNullOrEmpty(xml)) return;
            foreach (DataRow row in ds.Tables[1].Rows)
                if (row["xml_inv"].ToString().Trim() == string.Empty)
                    row["xml_inv"] = xml;
        }

        /// <summary>
        /// Appends a refused request to hddt.log in the temp folder: time, action, provider code,
        /// message and the request sent. A log that cannot be written never stops the call.
        /// </summary>
        public static void InsertLogHDDT(string code, string json_xml, string action, string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "hddt.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\r\n{4}\r\n", DateTime.Now, action, code, message, json_xml));
            }
            catch (Exception)
            {
            }
        }

        public static string Encrypt(string text)
        {
            return CryptoDES.Encrypt(text);
        }

        /// <summary>
        /// Gives "ERR:" and the reason when the text is not one that Encrypt made.
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                return CryptoDES.Decrypt(text);
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }
    }
}
