using System;
using System.IO;
using System.Net;
using System.Text;

namespace EvleRia
{
    /// <summary>
    /// Smartsign's REST calls: basic authentication, a body in the given content type, the reply
    /// as text.
    /// </summary>
    public class CreateRequest
    {
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        /// <summary>
        /// An error status still gives the body that came with it, since the service explains
        /// the refusal there; a call that gets no answer throws.
        /// </summary>
        public static string webRequest(string url, string data, string base64Login, string method, string contentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.ContentType = contentType;
            req.Headers.Add("Authorization", "Basic " + base64Login);
            if (!string.IsNullOrEmpty(data))
            {
                byte[] body = Encoding.UTF8.GetBytes(data);
                using (Stream stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            WebResponse response;
            try
            {
                response = req.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                response = ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    public class GetFileRequest
    {
        public string invoiceNo { get; set; }
        public string pattern { get; set; }
        public string strIssueDate { get; set; }
        public string fileType { get; set; }
        public string transactionUuid { get; set; }
        public string additionalReferenceDesc { get; set; }
        public string additionalReferenceDate { get; set; }
    }

    public class PDFFileResponse
    {
        public string fileName { get; set; }
        public byte[] fileToBytes { get; set; }
    }

    public class ZipFileResponse
    {
        public string fileName { get; set; }
        public byte[] fileToBytes { get; set; }
    }

    public class EmailObject
    {
        public string supplierTaxCode { get; set; }
        public string lstTransactionUuid { get; set; }
    }
}
