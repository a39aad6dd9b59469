/*
 * Converts invoice DataSets and request objects into indented JSON with Newtonsoft.Json, and
 * parses JSON replies back into a key/value ResultSet. ToJSon(DataSet) turns option rows into
 * top-level properties and puts column names under "structure" and row values under "invoices"
 * inside "data". When there is more than one master row it hands off to ToJSon2, which groups
 * detail rows under each master through a "Key" column. ResultSet exposes its Success, Code and
 * Message entries, and ReadData and ReadTable parse the Message text, which is itself JSON, into a
 * MessageData or a DataTable.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using FastEInvoiceService;
using SysLib;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace EvleRia
{
    public class JSon
    {
        /// <summary>
        /// Each top-level property is stored as the token's ToString, so plain values keep their
        /// raw text and nested objects or arrays keep their JSON text, which ReadData and ReadTable
        /// later parse again.
        /// </summary>
        public static ResultSet ToResultSet(String json)
        {
            ResultSet rs = new ResultSet();
            JObject results = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);

            foreach (var item in results)
            {
                rs.Add(item.Key, item.Value.ToString());
            }
            return rs;
        }
        public static string ToJSon(DataSet ds)
        {
            DataTable t_option = ds.Tables["option"];
            DataTable t_master = ds.Tables["master"];
            DataTable t_detail = ds.Tables["detail"];

            // Only a single master row is handled here; with zero master rows, Rows[0] below
            // throws.
            if (t_master.Rows.Count > 1) return ToJSon2(ds);

            // This removes Key from the caller's own detail table, not from a copy, so the DataSet
            // passed in is changed by this call.
            if (t_detail.Columns.Contains("Key"))
            {
                t_detail.Columns.Remove("Key");
                t_detail.AcceptChanges();
            }

            // Example: master columns [a,b] with one row and a detail table with two rows give
            // structure {master:[a,b], detail:[...]} and one invoice whose detail is an array of
            // two value arrays.
            var data = new JsonData
            {
                structure = new Dictionary<string, object>
                {
                    { "master", t_master.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() },
                    { "detail", t_detail.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
                },
                invoices = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object>
                    {
                        { "master", t_master.Rows[0].ItemArray },
                        { "detail", t_detail.Rows.Cast<DataRow>().Select(r => r.ItemArray) }
                    }
                }.ToArray()
            };

            var json = new Dictionary<string, object>();
            // Each option row adds a top-level property named by its "name" column; a repeated
            // name, or one equal to "data", makes Dictionary.Add throw.
            if (t_option != null)
            {
                foreach (DataRow option in t_option.Rows) json.Add(option["name"].ToString(), option["value"]);
            }
            
            json.Add("data", data);

            var jsonString = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon2(DataSet ds)
        {
            DataTable t_option = ds.Tables["option"];
            DataTable t_master = ds.Tables["master"];
            DataTable t_detail = ds.Tables["detail"];
            // The copy without Key supplies only the structure column list, while t_detail keeps
            // Key so the matching below can use it; Remove throws if the detail table has no Key
            // column.
            DataTable dt_detail = ds.Tables["detail"].Copy();
            dt_detail.Columns.Remove("Key");
            dt_detail.AcceptChanges();
            var data = new JsonData
            {
                structure = new Dictionary<string, object>
                {
                    { "master", t_master.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() },
                    { "detail", dt_detail.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
                },
            };

            var list = new List<object>();
            DataTable dt = new DataTable();
            foreach (DataRow r in t_master.Rows)
            {
                // A detail row belongs to a master when its trimmed Key equals the master's
                // trimmed Key with every ".." removed, so master " ..A7 " matches detail "A7";
                // CopyToDataTable throws when nothing matches, so each master needs at least one
                // detail row.
                dt = t_detail.AsEnumerable().Where(x => x["Key"].ToString().Trim() == r["Key"].ToString().Trim().Replace("..", "")).CopyToDataTable();
                dt.Columns.Remove("Key");
                dt.AcceptChanges();

                // JsonVoucher serializes as {master:[...], detail:[[...],...]}, the same shape the
                // single-master path builds with a dictionary.
                object[] masters = r.ItemArray;
                object[] details = dt.Rows.Cast<DataRow>().Select(x => x.ItemArray).ToArray();
                JsonVoucher _Voucher = new JsonVoucher(masters, details);
                list.Add(_Voucher);
            }
            data.invoices = list.ToArray();

            var json = new Dictionary<string, object>();
            // Here the option table is required, unlike the null check in ToJSon.
            foreach (DataRow option in t_option.Rows) json.Add(option["name"].ToString(), option["value"]);
            json.Add("data", data);

            var jsonString = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        /// <summary>
        /// These overloads only serialize with indentation, and each public field becomes a JSON
        /// property of the same name.
        /// </summary>
        public static string ToJSon(MessageData data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(JsonKeyValue data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(JsonKeyValue2 data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(JsonKeyValue3 data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(JsonInvItem data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(JsonInvItem[] data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
        public static string ToJSon(DownloadConvert data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            return jsonString;
        }
    }
    /// <summary>
    /// One invoice entry for the multi-master output: the master row values and the value arrays of
    /// its matching detail rows.
    /// </summary>
    public class JsonVoucher
    {
        public object[] master;
        public object[] detail;
        public JsonVoucher(object[] master, object[] detail)
        {
            this.master = master;
            this.detail = detail;
        }
    }
    public class JsonKeyValue2
    {
        public string key;
        public string reason;
        public string minuteNo;
        public string minuteDate;
        /// <summary>
        /// The parameters arrive in a different order from the fields: value goes to key, so_bb to
        /// minuteNo, ngay_bb to minuteDate and ly_do to reason.
        /// </summary>
        public JsonKeyValue2(string value,string so_bb,string ngay_bb,string ly_do) 
        {
            this.key = value;
            this.reason= ly_do;
            this.minuteNo = so_bb;
            this.minuteDate = ngay_bb;
        }
    }
    public class JsonKeyValue3
    {
        public string key;
        public string date;
        public string reason;
        public string minuteNo;
        public string minuteDate;
        public JsonKeyValue3(DataSet data,string ly_do)
        {
            // For each Master row in row order, the key is ".." plus stt_rec and the date is
            // ngay_hd reformatted as yyyyMMdd; joining both lists with commas keeps the nth key
            // and the nth date paired by position. The columns must hold strings, and ngay_hd must
            // parse with DateTime.Parse under the current culture.
            var vt = data.Tables["Master"].Rows.Cast<DataRow>().Select(x => new string[] { string.Format("..{0}", x.Field<string>("stt_rec").ToString()), DateTime.Parse(x.Field<string>("ngay_hd").ToString()).ToString("yyyyMMdd") }).ToArray();
            this.key = string.Join(",", vt.Select(x => x[0]));
            this.date = string.Join(",", vt.Select(x => x[1]));
            this.reason = ly_do;
            // The minute fields are sent as empty strings.
            this.minuteNo = "";
            this.minuteDate = "";
        }
    }
    public class JsonKeyValue
    {
        public string key;
        public JsonKeyValue(string value) { this.key = value; }
    }
    public class JsonInvItem
    {
        public string key;
        public string period;
        public JsonInvItem(string key,string period)
        {
            this.key = key;
            this.period = period;
        }
    }
    /// <summary>
    /// invoices stays null until a caller assigns it; both DataSet paths fill it before
    /// serializing.
    /// </summary>
    public class JsonData
    {
        public Dictionary<string, object> structure = new Dictionary<string, object>();
        public object[] invoices = null;
    }
    public class MessageData
    {
        public string sessionKey;
        /// <summary>
        /// Filled by ReadData from the reply's "data" array.
        /// </summary>
        public System.Data.DataTable data;
    }
    /// <summary>
    /// Returned by ReadData only when the reply carries a "data2" property.
    /// </summary>
    public class MessageData2 :MessageData
    {
        public string data2;
    }
    public class DownloadConvert
    {
        public string key;
        public string convertName;
        public DownloadConvert(string key,string convertName)
        {
            this.key = key;
            this.convertName = convertName;
        }
    }
    public class ResultSet : Dictionary<string, object>
    {
        // trả kết quả
        public string Success { get { if (this.Any(x => x.Key == "Success")) return this["Success"].ToString(); else return ""; } }
        /// <summary>
        /// Each accessor returns the stored value's text, or an empty string when the key is
        /// absent.
        /// </summary>
        public string Code { get { if (this.Any(x => x.Key == "Code")) return this["Code"].ToString(); else return ""; } }
        public string Message { get { if (this.Any(x => x.Key == "Message")) return this["Message"].ToString(); else return ""; } }
        /// <summary>
        /// Parses Message as a JSON object and reads only sessionKey, data (turned into a
        /// DataTable) and data2; other properties are ignored. An empty Message gives an empty
        /// MessageData, and a reply without data2 comes back as a plain MessageData built by
        /// Convert.
        /// </summary>
        public MessageData ReadData()
        {
            var data2 = new MessageData2();
            if (Message == "") return new MessageData();

            var obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(Message);
            foreach (var p in obj)
            {
                switch (p.Key)
                {
                    case "sessionKey": 
                        data2.sessionKey = p.Value.ToString();
                        break;
                    case "data":
                        var dt = new DataTable("data");
                        // The table made on the line above is replaced by the deserialized one.
                        dt = (DataTable)JsonConvert.DeserializeObject(p.Value.ToString(), typeof(DataTable));
                        data2.data = dt;
                        break;
                    case "data2":
                        data2.data2 = p.Value.ToString();
                        break;
                }
            }

            if (data2.data2 == null) return Convert(data2);
            else return data2;
        }
        /// <summary>
        /// Copies sessionKey and data into a base MessageData so data2 is dropped; null input gives
        /// an empty instance.
        /// </summary>
        public static MessageData Convert(MessageData2 data2)
        {
            if (data2 == null) return new MessageData();
            else return new MessageData { sessionKey=data2.sessionKey,data=data2.data };
        }
        public DataTable ReadTable()
        {
            DataTable dt = new DataTable("data");
            // Only text that starts with "[" is parsed, with no trimming first, so a Message with
            // leading whitespace or holding an object returns the empty table named "data".
            if (Message == "" || !Message.StartsWith("[")) return dt;

            dt = (DataTable)JsonConvert.DeserializeObject(Message, typeof(DataTable));
            return dt;
        }
    }

}
