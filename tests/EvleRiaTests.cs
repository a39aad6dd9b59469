using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using EvleRia;
using EvreDex.Crypto;
using Stubs.Soap;
using Xunit;

namespace Enterprise.Tests
{
    // Under Mono only the cancellations run through EInvoice: issue, adjustment and replacement
    // build their request from templates named in InvEnv, whose fields are read from the
    // SysObject, which cannot load here.
    public class EvleRiaTests
    {
        static DataSet Voucher(string stt_rec, string mau, string seri, string so)
        {
            var master = new DataTable("Master");
            foreach (var c in new[] { "stt_rec", "mau_hddt", "so_seri_hddt", "so_ct_hddt" }) master.Columns.Add(c);
            master.Rows.Add(stt_rec, mau, seri, so);
            var ds = new DataSet();
            ds.Tables.Add(master);
            ds.Tables.Add("Detail");
            return ds;
        }

        // The settings as EInfo.Load leaves them: partner, the three service URLs, the stored
        // (encrypted) passwords.
        static void Settings(int partner, string url)
        {
            EInfo.Partner = partner;
            EInfo.proxyServer = "";
            EInfo.urlService = EInfo.urlVNPT_Business = EInfo.urlPortalService = url;
            EInfo.serviceUser = "acc";
            EInfo.servicePass = InvoiceFunc.Encrypt("secret");
            EInfo.username = "user";
            EInfo.password = InvoiceFunc.Encrypt("pw");
        }

        static DataSet Destroy(DataSet voucher, string fkey)
        {
            return EInvoice.EIDestroy(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService,
                EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, voucher, 9, false, "", "", "", "V", fkey, "INVOICES");
        }

        [Fact]
        public void EIDestroy_cancels_a_VNPT_invoice_by_fkey_once_and_reports_the_service_refusal_after()
        {
            var issued = new HashSet<string> { "K001" };
            using (var vnpt = new SoapServer("BusinessService").On("cancelInv", new[] { "Account", "ACpass", "fkey", "userName", "userPass" }, p =>
                p["Account"] != "acc" || p["ACpass"] != "secret" || p["userPass"] != "pw" ? "ERR:1" : issued.Remove(p["fkey"]) ? "OK:" + p["fkey"] : "ERR:2").Start())
            {
                Settings(1, vnpt.Url);
                var done = Destroy(Voucher("A1", "1", "C26TAA", "1"), "K001");
                Assert.Empty(done.Tables[0].Rows);
                Assert.Equal("OK", done.Tables[1].Rows[0]["xml_inv"]);

                var again = Destroy(Voucher("A1", "1", "C26TAA", "1"), "K001");
                Assert.Equal("ERR:2 Không tìm thấy hóa đơn", again.Tables[0].Rows[0]["mess_text"]);
            }
        }

        [Fact]
        public void EIDestroy_cancels_an_MInvoice_invoice_by_serial_and_number_and_shows_the_service_error_for_an_unknown_one()
        {
            var issued = new HashSet<string> { "01GTKT0/001|AA/22E|0000007" };
            using (var minv = new SoapServer("PublishService").On("CancelInvoices", new[] { "username", "pass", "xmlData", "Account", "ACpass", "pattern", "plugin" }, p =>
            {
                if (p["Account"] != "acc" || p["ACpass"] != "secret") return "{\"error\":\"Sai tài khoản\"}";
                var inv = XElement.Parse(p["xmlData"]).Element("Inv");
                return issued.Remove(p["pattern"] + "|" + inv.Element("Serial").Value + "|" + inv.Element("InvNo").Value)
                    ? "{\"ok\":true}" : "{\"error\":\"Không tìm thấy hóa đơn " + inv.Element("InvNo").Value + "\"}";
            }).Start())
            {
                Settings(3, minv.Url);
                Assert.Empty(Destroy(Voucher("A2", "01GTKT0/001", "AA/22E", "0000007"), "").Tables[0].Rows);
                Assert.Empty(issued);

                var unknown = Destroy(Voucher("A3", "01GTKT0/001", "AA/22E", "0000008"), "").Tables[0].Rows[0];
                Assert.Equal("11", unknown["error_code"]);
                Assert.Equal("(MInvoice) - Không tìm thấy hóa đơn 0000008!", unknown["mess_text"]);
            }
        }

        [Fact]
        public void A_stored_password_that_cannot_be_decrypted_is_refused_before_the_provider_is_called()
        {
            var ds = EInvoice.EIImportAndPublish(3, "", "", "", "", "acc", "not-encrypted", "user", InvoiceFunc.Encrypt("pw"), "", "", null,
                Voucher("A4", "", "", ""), 0, 0, true, "", "", "", "V", "INVOICES");
            Assert.Equal("Mật khẩu tài khoản dịch vụ khai báo không đúng!", ds.Tables[0].Rows.Cast<DataRow>().Single()["mess_text"]);
            Assert.Empty(ds.Tables[1].Rows);
        }

        // Partner 4's portal: identifiers come RSA-encrypted with the portal's key, answers go back
        // RSA-encrypted with the proxy's key, command data travels AES-encrypted under the
        // network key that the portal hands out for the user's password.
        [Fact]
        public void Partner4_proxy_gets_the_network_key_for_the_right_password_only_and_reads_the_portal_answer()
        {
            var portal = new RSACryptoServiceProvider(1024);
            var proxy = new RSACryptoServiceProvider(1024);
            const string netKey = "NK-7f3a";
            string challenge = Guid.NewGuid().ToString("N").Substring(0, 8);
            Func<string, string> open = s => Encoding.UTF8.GetString(portal.Decrypt(Convert.FromBase64String(s), false));
            Func<string, string> seal = s => Convert.ToBase64String(proxy.Encrypt(Encoding.UTF8.GetBytes(s), false));
            Func<string, string> md5 = s => string.Concat(MD5.Create().ComputeHash(Encoding.GetEncoding(1252).GetBytes(s)).Select(b => b.ToString("x2")));

            var info = new DataTable();
            info.Columns.Add("name");
            info.Columns.Add("value");
            info.Rows.Add("PortalPublicKey", CryptoDES.Encrypt(portal.ToXmlString(false)));
            info.Rows.Add("ProxyPublicKey", CryptoDES.Encrypt(proxy.ToXmlString(false)));
            info.Rows.Add("ProxyPrivateKey", CryptoDES.Encrypt(proxy.ToXmlString(true)));
            info.Rows.Add("ProxyCode", CryptoDES.Encrypt("PX"));
            info.Rows.Add("ClientCode", CryptoDES.Encrypt("CL"));
            FastProxy.LoadPortalInfo(info);

            using (var server = new SoapServer("PortalService")
                .On("CheckKey", new[] { "proxy", "client", "user", "key" }, p =>
                    seal(p["key"] != "" && open(p["key"]) == netKey ? "Ok" : "Ok," + challenge))
                .On("GetKey", new[] { "proxy", "client", "user", "hash" }, p =>
                    seal(open(p["user"]) == "u1" && open(p["hash"]) == md5("pw1" + challenge) + (char)254 + challenge ? netKey + "," + challenge : "ERR:password"))
                .On("ExcuteCommand", new[] { "action:int", "method:int", "user", "proxy", "client", "unit", "data", "checkSum" }, p =>
                {
                    byte[] all = Convert.FromBase64String(p["data"]);
                    var aes = Aes.Create();
                    aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(netKey));
                    aes.IV = all.Take(16).ToArray();
                    string json = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(all, 16, all.Length - 16));
                    if (md5(json) != p["checkSum"]) return "{\"Success\":0,\"Code\":\"2\"}";
                    return Crypto.AESEncrypt("{\"Success\":1,\"Unit\":\"" + open(p["unit"]) + "\",\"Data\":" + json + "}", netKey);
                }).Start())
            {
                Assert.Equal("", FastProxy.getNetworkKey("u1", "wrong", server.Url));
                Assert.Equal(netKey, FastProxy.getNetworkKey("u1", "pw1", server.Url));
                Assert.Equal(netKey, FastProxy.getNetworkKey("u1", "pw1", server.Url));

                const string request = "{\"key\":\"A5\"}";
                Assert.Equal("{\"Success\":1,\"Unit\":\"DV01\",\"Data\":" + request + "}",
                    FastProxy.ExcuteCommand(300, 310, "u1", "DV01", Crypto.AESEncrypt(request, netKey), CryptoDES.GetHashCode(request), server.Url));
                Assert.StartsWith("{\"Success\":0", FastProxy.ExcuteCommand(300, 310, "u1", "DV01", Crypto.AESEncrypt(request, netKey), "0", server.Url));
            }

            // A portal that asks for the password but then fails to hand out the key gives an error.
            using (var down = new SoapServer("PortalService")
                .On("CheckKey", new[] { "proxy", "client", "user", "key" }, p => seal("Ok," + challenge))
                .On("GetKey", new[] { "proxy", "client", "user", "hash" }, p => { throw new InvalidOperationException("down"); }).Start())
            {
                Assert.Equal("ERROR!", FastProxy.getNetworkKey("u1", "pw1", down.Url));
                // A command the portal does not answer gives a failure, not an exception.
                Assert.StartsWith("{\"Success\":0", FastProxy.ExcuteCommand(300, 310, "u1", "DV01", "", "0", down.Url));
            }
        }
    }
}
