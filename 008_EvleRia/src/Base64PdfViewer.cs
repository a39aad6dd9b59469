/*
 * Shows a Base64-encoded PDF in the default browser by serving a one-off HTML page from a local
 * HTTP listener on port 8080. OpenPdf starts the listener and launches the browser at that
 * address. A worker task then answers the first page request with HTML that embeds the PDF as a
 * data URI in an iframe, plus a download link. The page's script calls back to /pdf-loaded when
 * the iframe finishes loading, which records success and ends the request loop. The listener is
 * stopped on every exit path, and the task's result tells the caller whether that callback
 * arrived.
 */
using FastEInvoiceService;
using Newtonsoft.Json.Linq;
using DalnoLio;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace EvleRia
{
    public class Base64PdfViewer
    {
        /// <summary>
        /// Each StartTemporaryWebServer call creates a new listener here. StopServer shares it and
        /// can be called from outside to end a blocking GetContext.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Only the /pdf-loaded callback sets this, and it is the value OpenPdf finally returns.
        /// </summary>
        private bool pdfLoadedSuccessfully = false;

        public async Task<bool> OpenPdf(string base64String, string fileName)
        {
            return await StartTemporaryWebServer(base64String, fileName);
        }

        private async Task<bool> StartTemporaryWebServer(string base64String, string fileName)
        {
            // The listener is started before the browser is launched so the browser's first
            // request finds the port open. Start throws if the prefix is already in use, for
            // example by a second viewer.
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8080/");
            listener.Start();
            string title = fileName;
            // Quotes and dots are replaced because the title goes into both the HTML title and the
            // download attribute. For example, HD.01 becomes HD_01, and then a date suffix is
            // added with slashes turned into dashes, such as HD_01 (dd-MM-yyyy) under a dd/MM/yyyy
            // pattern.
            title = title.Replace('"', '_')
                .Replace(".", "_");
            title = title + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern)
                .Replace("/", "-") + ")";
            string pdfUrl = "http://localhost:8080/";
            // This may be null when starting the browser fails or no new process is started, in
            // which case the wait after the loop is skipped.
            Process browserProcess = OpenBrowser(pdfUrl);
            // GetContext blocks, so the request loop runs on a thread-pool task and the awaiting
            // caller's thread is not held.
            bool result = await Task.Run<bool>(() =>
            {

                try
                {
                    HttpListenerContext context = null;
                    bool flag = false;
                    while (this.listener.IsListening)
                    {
                        // Blocks until the next request arrives; if StopServer is called
                        // meanwhile, this throws HttpListenerException, which is caught below.
                        context = this.listener.GetContext();
                        HttpListenerResponse response = context.Response;
                        // The page's iframe onload handler sends this request; success is recorded
                        // and the loop exits without serving anything more.
                        if (context.Request.Url.AbsolutePath == "/pdf-loaded")
                        {
                            this.pdfLoadedSuccessfully = true;
                            response.StatusCode = 200;
                            response.Close();
                            break;
                        }
                        else
                        {
                            // Only the first ordinary request gets the page, and any later one,
                            // such as a favicon request or a reload, is answered with 404.
                            if (!flag)
                            {
                                // The Base64 text goes into both data URIs unchanged, so the page
                                // is roughly twice the length of the Base64 input.
                                string s = $@"
                                        <html>
                                        <head>
                                            <title>{title}</title>
                                            <style>
                                                /* CSS để đảm bảo iframe hiển thị toàn màn hình */
                                                #pdfFrame {{
                                                    width: 100%;
                                                    height: 100vh;
                                                    border: none;
                                                }}
                                                /* Style cho nút download */
                                                #downloadLink {{
                                                    position: fixed;
                                                    top: 50px;
                                                    right: 30px;
                                                    padding: 10px 20px;
                                                    font-size: 16px;
                                                    background-color: #007bff;
                                                    color: white;
                                                    text-decoration: none;
                                                    border-radius: 5px;
                                                    z-index: 1000; /* Đảm bảo nút luôn hiển thị trên cùng */
                                                    display: block;
                                                    cursor: pointer;
                                                }}
                                                #downloadLink:hover {{
                                                    background-color: #0056b3;
                                                }}
                                            </style>
                                        </head>
                                        <body style='margin: 0; padding: 0;'>
                                            <iframe id='pdfFrame' src='data:application/pdf;base64,{base64String}'></iframe>
                                            <a id='downloadLink' href='data:application/pdf;base64,{base64String}' download='{title}.pdf'>Download PDF</a>
                                            <script>
                                                // Kiểm tra khi PDF đã tải xong
                                                const iframe = document.getElementById('pdfFrame');
                                                iframe.onload = function() {{
                                                    fetch('http://localhost:8080/pdf-loaded');
                                                }};
                                                iframe.onerror = function() {{
                                                    alert('PDF failed to load.');
                                                }};
                                            </script>
                                        </body>
                                        </html>";
                                // 1. Trả về trang HTML
                                byte[] buffer = Encoding.UTF8.GetBytes(s);
                                response.ContentLength64 = buffer.Length;
                                // Disposing the output stream ends the response.
                                using (Stream output = response.OutputStream)
                                {
                                    output.Write(buffer, 0, buffer.Length);
                                }
                                flag = true;
                            }
                            else
                            {
                                // 2. Trả về mã lỗi nếu không phải là yêu cầu cho PDF
                                response.StatusCode = 404;
                                response.Close();
                            }
                        }                        
                    }
                    // After the load callback the task keeps running until the launched browser
                    // process exits, so the await in OpenPdf does not complete before then.
                    if (browserProcess != null && !browserProcess.HasExited)
                    {                        
                        browserProcess.WaitForExit();                        
                    }
                }
                catch (HttpListenerException)
                {
                    // Listener đã dừng, có thể bỏ qua
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Lỗi: " + ex.Message);
                }
                finally
                {
                    // Runs on every path, including after the exceptions swallowed above.
                    StopServer();
                }
                return pdfLoadedSuccessfully;
            });
            return result;
        }
        /// <summary>
        /// Stop and Close are applied only to a listener that is still listening, so repeated calls
        /// do nothing.
        /// </summary>
        public void StopServer()
        {
            if (this.listener != null && this.listener.IsListening)
            {
                this.listener.Stop();
                this.listener.Close();                
            }
        }

        private Process OpenBrowser(string url)
        {
            try
            {                
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // UseShellExecute hands the URL to the system's default handler for http
                // addresses.
                return Process.Start(processStartInfo); 
            }
            catch (Exception ex)
            {
                Console.WriteLine("Không thể mở trình duyệt: " + ex.Message);
                return null;
            }
        }
    }
}
