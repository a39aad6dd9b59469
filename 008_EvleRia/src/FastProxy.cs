/*
 * Keeps the portal connection settings in static fields and wraps the CheckKey, GetKey and
 * ExcuteCommand calls to the portal service. LoadPortalInfo must run first: it reads name/value
 * rows from feinvoice for one ma_kn and decrypts each value with CryptoDES. Later calls
 * RSA-encrypt their identifiers with PortalPublicKey and RSA-decrypt replies with ProxyPrivateKey.
 * getNetworkKey checks the stored NetworkKey through CheckKey, asks GetKey for a new one when the
 * portal's reply carries a pass, and saves it to feinvoice; ExcuteCommand then AES-decrypts
 * results with that key.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DalnoLio;
using EvreDex.Crypto;
using EvreDex.EInvoice;
using Microsoft.VisualBasic;

namespace EvleRia
{
    public class FastProxy
    {
        /// <summary>
        /// These hold plain values once LoadPortalInfo has decrypted them, are shared by every
        /// caller of the static class, and stay null until loaded.
        /// </summary>
        static string PortalPublicKey;
        static string ProxyPublicKey;
        static string ProxyPrivateKey;
        static string ProxyCode ;
        static string ClientCode;
        static string NetworkKey;
        static string desKey;
        static string serviceName ;
        static string proxyServer ;

        /// <summary>
        /// serviceName and proxyServer go unchanged into every Util.Invoke call.
        /// </summary>
        static FastProxy()
        {          
            serviceName = "PortalService";
            proxyServer = "";
        }

        /// <summary>
        /// Returns the first pqndhddt row whose ma_nsd equals the trimmed user_name of the current
        /// user's first info row, or null when no table or row comes back.
        /// </summary>
        public static DataRow UserReleasedInv ()
        {
            SqlCommand cmd = new SqlCommand("SELECT * FROM pqndhddt WHERE ma_nsd = @ma_nsd");

            cmd.Parameters.Add("@ma_nsd", SqlDbType.VarChar).Value = StartupBase.SysObj.UserInfo.Rows[0]["user_name"].ToString().Trim();
            DataSet ds = Sql.ExcuteReader(cmd);
            if (ds != null && ds.Tables.Count>0 && ds.Tables[0].Rows.Count>0)
                return ds.Tables[0].Rows[0];
            return null;
        }

        public static void LoadPortalInfo(string ma_kn)
        {
            // Any exception, such as an empty result with no table, is caught here and nothing is
            // reported to the caller.
            try
            {
                SqlCommand cmd = new SqlCommand("SELECT * FROM feinvoice WHERE ma_kn = @Ma_kn");
                cmd.Parameters.Add("@Ma_kn", SqlDbType.VarChar).Value = ma_kn;
                DataSet ds = Sql.ExcuteReader(cmd);
                LoadPortalInfo(ds.Tables[0]);
            }
            catch (Exception)
            {  
            }
        }

        public static void LoadPortalInfo (DataTable tbl)
        {
            // Rows whose name matches no case are ignored, and for a repeated name the last row
            // wins.
            foreach (DataRow dr in tbl.Rows)
                switch (dr["name"].ToString())
                {
                    case "PortalPublicKey":
                        PortalPublicKey = (dr["value"].ToString().Trim());
                        break;
                    case "ProxyPublicKey":
                        ProxyPublicKey = (dr["value"].ToString().Trim());
                        break;
                    case "ProxyPrivateKey":
                        ProxyPrivateKey = (dr["value"].ToString().Trim());
                        break;
                    case "ProxyCode":
                        ProxyCode = (dr["value"].ToString().Trim());
                        break;
                    case "ClientCode":
                        ClientCode = (dr["value"].ToString().Trim());
                        break;
                    case "NetworkKey":
                        NetworkKey = (dr["value"].ToString().Trim());
                        break;
                }
            // Every field is decrypted after the loop, including ones no row set; only ProxyCode
            // and ClientCode are trimmed again after decryption.
            PortalPublicKey = CryptoDES.Decrypt(PortalPublicKey);
            ProxyPublicKey = CryptoDES.Decrypt(ProxyPublicKey);
            ProxyPrivateKey = CryptoDES.Decrypt(ProxyPrivateKey);      
            ProxyCode = CryptoDES.Decrypt(ProxyCode).Trim();
            ClientCode = CryptoDES.Decrypt(ClientCode).Trim();
            NetworkKey = CryptoDES.Decrypt(NetworkKey);
        }

        public static string getNetworkKey (string user, string pwd, string urlPortal)
        {
            if (string.IsNullOrEmpty(PortalPublicKey))
                return "ERROR!";
            
            // The stored NetworkKey is sent RSA-encrypted first; no stored key or an empty reply
            // leads to a second CheckKey with an empty key.
            string check = "";
            if (NetworkKey!=null)
                check = CheckKey(user, pwd, Crypto.RSAEncrypt(PortalPublicKey, NetworkKey), urlPortal);
            if (check == "")
                check = CheckKey(user, pwd, "", urlPortal);

            string networkKey = "";
            if (string.IsNullOrEmpty(check))                // loi
                networkKey = "ERROR!";
            else
            {
                // Ok means the stored key is still valid; any other non-empty reply without Ok
                // leaves the result as an empty string, not ERROR!.
                if (check == "Ok")
                    networkKey = NetworkKey;
                else
                    if (check.Contains("Ok") && check.Length>2)
                    {
                        // Substring(3) skips Ok and one separator, so the reply Ok,abc gives pass
                        // abc; h is the hash of pwd+pass, a separator character, then pass.
                        string pass = check.Substring(3);
                        string h = CryptoDES.GetHashCode(pwd + pass) + Strings.ChrW(254).ToString() + pass;
                    
                        object[] para = {
                        Crypto.RSAEncrypt(PortalPublicKey, ProxyCode),
                        Crypto.RSAEncrypt(PortalPublicKey, ClientCode),
                        Crypto.RSAEncrypt(PortalPublicKey, user),
                        Crypto.RSAEncrypt(PortalPublicKey, h)
                        };
                        // A missing answer from GetKey ends the method with ERROR! before anything
                        // is decrypted.
                        object obj = EvreDex.EInvoice.Util.Invoke(proxyServer, urlPortal, serviceName, "GetKey", para);
                        if (obj == null)
                            return "ERROR!";
                        string st = obj.ToString();
                        st = Crypto.RSADecrypt(ProxyPrivateKey, st);

                        // The decrypted answer is read as key,pass: K123,abc with pass abc yields
                        // K123.
                        if (st.Contains(pass))
                        {
                            st = st.Substring(0, st.IndexOf("," + pass));
                            // Only a changed key is stored and returned; if the portal sends the
                            // same key, the method returns an empty string.
                            if (NetworkKey != st)               
                            {
                                NetworkKey = st;
                                networkKey = st;
                                // save data
                                string sql = @"UPDATE feinvoice SET value = @Value WHERE name = '{0}';";
                                // The row name is formatted into the text and the value goes as a
                                // parameter, encrypted with CryptoDES as LoadPortalInfo expects;
                                // the new key stays in memory even when the update fails.
                                SqlCommand cmdUpdate = new SqlCommand("");
                                cmdUpdate.Parameters.Add("@Value", SqlDbType.VarChar).Value = "";
                                cmdUpdate.CommandText = string.Format(sql, "NetworkKey");
                                cmdUpdate.Parameters["@Value"].Value = CryptoDES.Encrypt(NetworkKey);
                                try
                                {
                                    Sql.ExcuteNonQuery(cmdUpdate);
                                }
                                catch (Exception)
                                {                     
                                }                        
                            }
                        }
                    }
                
            }
            return networkKey;
        }

        /// <summary>
        /// Returns an empty string when the portal gives no answer, otherwise the reply decrypted
        /// with ProxyPrivateKey, such as Ok or Ok,pass; key is sent as the caller passed it.
        /// </summary>
        public static string CheckKey(string user, string pwd, string key, string urlPortal)
        {
            object[] para = {
                Crypto.RSAEncrypt (PortalPublicKey, ProxyCode),
                Crypto.RSAEncrypt (PortalPublicKey, ClientCode),
                Crypto.RSAEncrypt (PortalPublicKey, user),
                key
            };
            object obj = EvreDex.EInvoice.Util.Invoke(proxyServer, urlPortal, serviceName, "CheckKey", para);

            if (obj == null)
                return "";          
            string st = obj.ToString();
            st = Crypto.RSADecrypt(ProxyPrivateKey, st);
            return st;                
        }
        
        /// <summary>
        /// action, method, data and checkSum go as given, while the four identifiers are
        /// RSA-encrypted; NetworkKey is copied before the call, so this reply is decrypted with the
        /// key in use when the call began.
        /// </summary>
        public static string ExcuteCommand(int action, int method, string user, string unitCode, string data, string checkSum, string urlPortal)
        {
            string key = NetworkKey;
            object[] para = {
                action,
                method,
                Crypto.RSAEncrypt(PortalPublicKey, user),
                Crypto.RSAEncrypt(PortalPublicKey, ProxyCode),
                Crypto.RSAEncrypt(PortalPublicKey, ClientCode),
                Crypto.RSAEncrypt(PortalPublicKey, unitCode),
                data,
                checkSum
            };
            object obj = EvreDex.EInvoice.Util.Invoke(proxyServer, urlPortal, serviceName, "ExcuteCommand", para);
            // A call that gets no answer fails like a portal error, with code -1.
            if (obj == null)
                return "{\"Success\":0,\"Code\":\"-1\"}";
            // Replies carrying Success 0 are returned as plain text; anything else is
            // AES-decrypted with the NetworkKey that getNetworkKey must already have set.
            if (obj.ToString ().Contains ("{\"Success\":0"))
                return obj.ToString();

            return Crypto.AESDecrypt(obj.ToString(), key);
        }
    }
}
