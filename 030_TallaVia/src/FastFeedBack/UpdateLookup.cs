using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using DalnoLio;

namespace TallaVia.FastFeedBack
{
    /// <summary>
    /// Client of the feedback service (SOAP, address in the FastFeedBackUrl setting). The mail
    /// configuration, the menus that take feedback and the user's login are read once and kept.
    /// </summary>
    [WebServiceBinding(Name = "UpdateLookupSoap", Namespace = "http://tempuri.org/")]
    public class UpdateLookup : SoapHttpClientProtocol
    {
        private string mailConfig;
        private DataTable menus;
        private LoginInfo login;

        public UpdateLookup()
        {
            Url = Properties.Settings.Default.FastFeedBackUrl;
        }

        /// <summary>The mail accounts as the XML of a DataSet.</summary>
        public string MailConfig
        {
            get { return mailConfig ?? (mailConfig = GetMailConfig()); }
        }

        /// <summary>The menus that take feedback, keyed by menu id.</summary>
        public DataTable dt2
        {
            get
            {
                if (menus == null)
                {
                    menus = GetMenuList();
                    if (menus.PrimaryKey.Length == 0) menus.PrimaryKey = new[] { menus.Columns[0] };
                }
                return menus;
            }
        }

        /// <summary>The session user's login on the service.</summary>
        public LoginInfo Login
        {
            get { return login ?? (login = GetLogin(StartupBase.SysObj.UserInfo.Rows[0][Constant.UserColumn].ToString())); }
        }

        [SoapDocumentMethod("http://tempuri.org/GetMailConfig", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public string GetMailConfig()
        {
            return (string)Invoke("GetMailConfig", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetMenuList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public DataTable GetMenuList()
        {
            return (DataTable)Invoke("GetMenuList", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetLogin", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public LoginInfo GetLogin(string userId)
        {
            return (LoginInfo)Invoke("GetLogin", new object[] { userId })[0];
        }

        /// <summary>Records one feedback; returns the service's answer.</summary>
        [SoapDocumentMethod("http://tempuri.org/InsertFeedback", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public string InsertFeedback(string factoryKey, string factory, string maMien, string sender, string title, string email, string note, int rating, int faultType,
            string content, string version, string menuId, string trxDate, string transactionId, string userTag, string fileName, string ipAddress, string permitSysId, string userId)
        {
            return (string)Invoke("InsertFeedback", new object[] { factoryKey, factory, maMien, sender, title, email, note, rating, faultType,
                content, version, menuId, trxDate, transactionId, userTag, fileName, ipAddress, permitSysId, userId })[0];
        }
    }

    public class LoginInfo
    {
        public string UserGrade { get; set; }
    }
}
