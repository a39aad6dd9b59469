/*
 * Looks up taxpayer records by tax code through a SOAP service whose client proxy is built and
 * compiled at run time, then formats the replies and stores them in the database. TaxStatusService
 * is the entry point. GetInfo answers a single code, checking an in-memory cache before calling
 * Util.InvokeWebService, while OnLoad and UpdateStatus start background threads that read codes
 * from stored procedures, query the service for each and pass the replies to Save, which sends one
 * batched command. ParseResult and FormatStatus turn a JSON reply into a two-column table and
 * readable status text. PassEncoder pairs Base64 with SmEncrypt.XorWithKey.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Services.Description;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SysLib {
    /// <summary>
    ///     Tra cứu thông tin người nộp thuế trên cổng ngành thuế
    /// </summary>
    public class SysUtil {
        /// <summary>
        /// Target type for JSON deserialization of a service reply. Save stores TaxCode, Name and
        /// Status; Address is not written by this code.
        /// </summary>
        public class TaxInfo {
            public string TaxCode, Name, Address, Status;
        }
        public class TaxStatusService {
            /// <summary>
            /// Maps the three keys added in the static constructor to replacement labels used by
            /// FormatCompany; any other key is left unchanged.
            /// </summary>
            private static Dictionary<string, string> CompanyNames;
            /// <summary>
            /// Raw JSON replies keyed by trimmed tax code, filled only by GetInfo and only when the
            /// reply parsed into a table, so a failed lookup is retried on the next call.
            /// </summary>
            private static Dictionary<string, string> CachedResults;
            /// <summary>
            /// Used both as the proxy class name and as the method name passed to InvokeWebService,
            /// and, like AppName, as a code value that the background loops skip.
            /// </summary>
            private static string MenuName;
            private static string AppName;
            /// <summary>
            /// Khởi tạo bắt đầu chương trình
            /// </summary>
            static TaxStatusService() {
                CompanyNames = new Dictionary<string, string>();
                CachedResults = new Dictionary<string, string>();
                MenuName = Menu.Mst2023ws;
                AppName = SysEnv.AppCode;
                // FormatCompany looks keys up with exact string equality, so these keys must match
                // the JSON property names exactly.
                CompanyNames.Add("0304", "");
                CompanyNames.Add("0315", "");
                CompanyNames.Add("0316", "");
            }
            //KT thông tin tổ chức NNT thông qua MST

            public static DataTable GetInfo(string mst) {
                // Uses the configured MenuName as the web method name, so the public overload
                // always calls the same service operation.
                return GetInfo(mst, MenuName);
            }

            /// <summary>
            /// Returns true only when year + month + day + hour ends in 8 or 9. For example, a sum
            /// of 2058 gives 8 and returns true, while 2055 gives 5 and returns false. This lets
            /// OnLoad run on about one hour in five.
            /// </summary>
            private static bool CheckDay() {
                var toDay = DateTime.Now;
                var n = toDay.Year;
                n += toDay.Month;
                n += toDay.Day;
                n += toDay.Hour;
                return n % 10 >= 8;
            }
            /// <summary>
            /// Khởi tạo môi trường cho Hệ thống
            /// </summary>

            public static void OnLoad() {
                try {
                    // Any other hour returns at once without starting a thread.
                    if (!CheckDay()) return;
                    var thread = new Thread(state => {
                        try {
                            var ds = SysEnv.ExecuteDataset(MstProc.Mst005);
                            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;
                            // Takes every row's MST column, trimmed. Unlike UpdateStatus, this
                            // loop has no cap on the number of codes; Save later keeps only the
                            // first 50 replies.
                            var list = ds.Tables[0].Rows.Cast<DataRow>().Select(dataRow => Convert.ToString(dataRow["MST"]).Trim()).ToArray();
                            var results = new List<TaxInfo>();
                            foreach (var mst in list) {
                                if (mst == "" || mst == MenuName || mst == AppName) continue;
                                var resultObject = Util.InvokeWebService(string.Format(SysApis.Svctaxinfo2023ws, AppName, MenuName), MenuName, MenuName, new object[] { mst });
                                // A null reply ends the whole thread, so replies already collected
                                // in this run are not saved.
                                if (resultObject == null) return;
                                var resultString = resultObject.ToString().Trim();
                                var result = JsonConvert.DeserializeObject<TaxInfo>(resultString);
                                results.Add(result);
                            }
                            // Runs only after every code has been queried, so the database gets a
                            // single batched write per run.
                            Save(results.ToArray());
                        }
                        catch (Exception) { }
                    });
                    // The thread is not joined and all exceptions inside it are swallowed, so the
                    // caller gets no signal of success or failure.
                    thread.Start();
                }
                catch (Exception) { }
            }

            public static DataTable CheckStatus(string mst) {
                try {
                    // Strips dots and spaces before the query, so "0101 234.567" becomes
                    // "0101234567".
                    mst = mst.Replace(".", "").Replace(" ", "");
                    SysLogs.WriteQuery(mst);
                    var cmd = new SqlCommand("MST.SEL_STATUS");
                    cmd.Parameters.Add("MST", SqlDbType.VarChar).Value = mst;
                    var ds = SysEnv.ExecuteDataset(cmd);
                    // When ds is non-null but has no tables, the index throws and the catch
                    // returns null, the same result as a missing dataset.
                    return ds?.Tables[0];
                }
                catch (Exception) {
                    return null;
                }
            }

            public static void UpdateStatus(string mst) {
                try {
                    if (string.IsNullOrWhiteSpace(mst)) return;
                    var thread = new Thread(state => {
                        try {
                            var results = new List<TaxInfo>();
                            // The captured mst is normalised inside the thread, so the caller's
                            // string is never checked beyond the blank test above.
                            mst = mst.Replace(".", "").Replace(" ", "");
                            var cmd = new SqlCommand("MST.SEL_STATUS");
                            cmd.Parameters.Add("MST", SqlDbType.VarChar).Value = mst;
                            var ds = SysEnv.ExecuteDataset(cmd);
                            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;
                            // Take(3) limits each update to at most three web service calls,
                            // whatever the row count.
                            var list = ds.Tables[0].Rows.Cast<DataRow>().Select(dataRow => Convert.ToString(dataRow["MST"]).Trim()).Take(3).ToArray();
                            foreach (var taxCode in list) {
                                if (taxCode == "" || taxCode == MenuName || taxCode == AppName) continue;
                                var resultObject = Util.InvokeWebService(string.Format(SysApis.Svctaxinfo2023ws, AppName, MenuName), MenuName, MenuName, new object[] { taxCode });
                                if (resultObject == null) return;
                                var resultString = resultObject.ToString().Trim();
                                var result = JsonConvert.DeserializeObject<TaxInfo>(resultString);
                                results.Add(result);
                            }
                            Save(results.ToArray());
                        }
                        catch (Exception) { }
                    });
                    thread.Start();
                }
                catch (Exception) { }
            }

            private static void Save(params TaxInfo[] list) {
                if (list == null || list.Length == 0) return;
                if (list.Length > 50) list = list.Take(50).ToArray();
                var cmd = new SqlCommand();
                // Each InsertStatusSql call adds its parameters to the shared cmd as a side effect
                // while returning its statement. The index i keeps the parameter names unique
                // within the batch.
                cmd.CommandText = string.Join(";", list.Select((info, i) => InsertStatusSql(info, i, cmd)).ToArray());
                SysEnv.Current.ExcuteNonQuery(cmd);
            }

            private static string InsertStatusSql(TaxInfo info, int i, SqlCommand cmd) {
                cmd.Parameters.Add("MST" + i, SqlDbType.VarChar).Value = info.TaxCode ?? "";
                cmd.Parameters.Add("NAME" + i, SqlDbType.NVarChar).Value = info.Name ?? "";
                // FormatStatus returns null for a null status, so the coalesce stores an empty
                // string instead.
                cmd.Parameters.Add("STATUS" + i, SqlDbType.NVarChar).Value = FormatStatus(info.Status) ?? "";
                return string.Format("EXEC MST.INS_STATUS @MST{0}, @NAME{0}, @STATUS{0}", i);
            }

            /// <summary>
            /// Flow is cache lookup, then web call, Save, parse, and cache. A cache hit returns a
            /// freshly parsed table without calling the service or writing to the database. Any
            /// exception from the call, the deserialization or Save reaches the catch and yields
            /// null.
            /// </summary>
            private static DataTable GetInfo(string mst, string name) {
                var m = mst;
                if (string.IsNullOrWhiteSpace(m)) return null;
                try {
                    m = m.Trim();
                    if (CachedResults.ContainsKey(m))
                        return ParseResult(CachedResults[m]);
                    var resultsObject = Util.InvokeWebService(string.Format(SysApis.Svctaxinfo2023ws, AppName, MenuName), MenuName, name, new object[] { m });
                    if (resultsObject == null) return null;
                    var resultsString = resultsObject.ToString().Trim();
                    Save(JsonConvert.DeserializeObject<TaxInfo>(resultsString));
                    var dt = ParseResult(resultsString);
                    // Caching only a reply that parsed into a table means invalid JSON is fetched
                    // and saved again on the next request.
                    if (dt != null) CachedResults.Add(m, resultsString);
                    return dt;
                }
                catch (Exception) {
                    return null;
                }
            }

            /// <summary>
            /// Uses the dictionary value for the three registered keys; any other input, including
            /// null, is returned as it came in.
            /// </summary>
            private static string FormatCompany(string mst) {
                if (CompanyNames.Keys.Any(n => n == mst)) return CompanyNames[mst];
                return mst;
            }

            /// <summary>
            /// Builds one row per top-level JSON property: TaxCode holds the property name (passed
            /// through FormatCompany) and Name holds its value. For example,
            /// {"Name":"A","Address":"B"} gives the single row ("Name","A"). Invalid JSON returns
            /// null instead of a partial table.
            /// </summary>
            private static DataTable ParseResult(string json) {
                if (string.IsNullOrWhiteSpace(json)) return null;
                var result = new DataTable("JSON DATA");
                result.Columns.Add("TaxCode");
                result.Columns.Add("Name");
                try {
                    var data = JsonConvert.DeserializeObject<JObject>(json);
                    foreach (var item in data) {
                        var value = Convert.ToString(item.Value);
                        // Blank values and the address property are dropped, so the table never
                        // shows empty rows.
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        if (item.Key.Equals("address", StringComparison.OrdinalIgnoreCase)) continue;
                        // This property adds two rows: its raw value, then the same value passed
                        // through FormatStatus.
                        if (item.Key.Equals("KqTraCuuCmnds", StringComparison.OrdinalIgnoreCase)) {
                            result.Rows.Add("KqTraCuuCmnds", Convert.ToString(item.Value));
                            result.Rows.Add(FormatCompany(item.Key), FormatStatus(Convert.ToString(item.Value)));
                            continue;
                        }

                        var row = result.NewRow();
                        row["TaxCode"] = FormatCompany(item.Key);
                        row["Name"] = value;
                        result.Rows.Add(row);
                    }
                }
                catch (Exception) {
                    return null;
                }
                return result;
            }

            /// <summary>
            /// Codes "00" to "06" map to fixed messages. Any other value, including null, is
            /// returned unchanged, which is why callers still coalesce the result.
            /// </summary>
            private static string FormatStatus(string status) {
                switch (status) {
                    case "00": return "00: Trường dữ liệu hợp lệ [status]";
                    case "01": return Messages.MSG0062;
                    case "02": return "02: Nhập không đúng định dạng mã số thuế";
                    case "03": return "03: Mã số thuế của tổ chức/cơ quan chưa được sử dụng cho hoạt động hóa đơn theo quy định";
                    case "04": return "04: Điều kiện đọc dữ liệu không hợp lệ";
                    case "05": return "05: Mã số thuế của doanh nghiệp chưa đăng ký hoặc đã xóa sổ";
                    case "06": return "06: Mã số thuế của Hộ/cá nhân chưa đăng ký hoặc đã xóa sổ";

                    default:
                        return status;
                }
            }
        }
        /// <summary>
        ///     Function:   Miscellaneous
        /// </summary>
        internal class Util {
            public Util() { }
            /// <summary>
            /// Gọi webs service
            /// </summary>
            /// <param name="url">ws gọi đến</param>
            /// <param name="tag">lớp gọi đến</param>
            /// <param name="args">tham số gửi đi</param>
            /// <param name="item">tên function gọi đến</param>
            /// <returns></returns>
            internal static object InvokeWebService(string url, string tag, string item, object[] args) {
                try {
                    var wc = new WebClient();
                    wc.Credentials = CredentialCache.DefaultCredentials;
                    var body = wc.OpenRead($"{url}?WSDL");
                    var sd = ServiceDescription.Read(body);
                    var impl = new ServiceDescriptionImporter();
                    impl.ProtocolName = "Soap";
                    impl.AddServiceDescription(sd, null, null);
                    impl.Style = ServiceDescriptionImportStyle.Client;
                    impl.CodeGenerationOptions = CodeGenerationOptions.GenerateProperties;
                    var nmspace = new CodeNamespace();
                    var unit = new CodeCompileUnit();
                    unit.Namespaces.Add(nmspace);
                    var warning = impl.Import(nmspace, unit);
                    // Import returns a warnings flag set; any warning, not only a hard error,
                    // makes the method return null without compiling.
                    if (warning == 0) {
                        var provider = CodeDomProvider.CreateProvider("CSharp");
                        var param = new CompilerParameters(new[] {
                            "System.dll",
                            "System.ComponentModel.dll",
                            "System.Data.dll",
                            "System.Web.Services.dll",
                            "System.Xml.dll"
                        });
                        param.GenerateInMemory = true;
                        var res = provider.CompileAssemblyFromDom(param, unit);
                        if (res.Errors.Count > 0) {
                            return null;
                        }
                        // The CodeNamespace is unnamed, so tag is the bare class name. If no such
                        // type exists, service is null, SetProperty returns quietly and GetType
                        // throws into the catch.
                        var service = res.CompiledAssembly.CreateInstance(tag);
                        // Timeout is set by reflection because the compiled proxy type is not
                        // known until run time.
                        SetProperty(ref service, "Timeout", 60000000);
                        var info = service.GetType().GetMethod(item);
                        return info.Invoke(service, args);
                    }
                    return null;
                }
                catch (Exception) {
                    return null;
                }
            }
            //Thuc hien gan gia tri vào thuôc tính của một lớp
            private static void SetProperty(ref object client,
                string propName,
                object propValue) {
                if (client == null) {
                    return;
                }

                try {
                    var type = client.GetType();
                    var info = type.GetProperty(propName);

                    if (info != null) {
                        info.SetValue(
                            client, propValue, null);
                    }
                }
                catch (Exception) { }
            }
        }
        public class Capt {
            public static void Upload(string svg, string value) {

            }
        }
        public class PassEncoder {
            /// <summary>
            /// Turns the text into UTF-8 bytes, passes them through SmEncrypt.XorWithKey and
            /// returns the Base64 form; Decode applies the same steps in reverse order.
            /// </summary>
            public static string Encode(string str) {
                var buf = Encoding.UTF8.GetBytes(str);
                return Convert.ToBase64String(SmEncrypt.XorWithKey(buf, ""));
            }
            public static string Decode(string str) {
                var buf = Convert.FromBase64String(str);
                return Encoding.UTF8.GetString(SmEncrypt.XorWithKey(buf, ""));
            }
        }
    }
}
