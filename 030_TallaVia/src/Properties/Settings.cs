namespace TallaVia.Properties
{
    /// <summary>
    /// Mail account of the feedback form (Port 1 = GMail, 2 = Outlook), the copies it sends to,
    /// the FTP server of the attachments, the address of the feedback service and its preview page.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Username
        {
            get { return ((string)(this["Username"])); }
            set { this["Username"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Password
        {
            get { return ((string)(this["Password"])); }
            set { this["Password"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int Port
        {
            get { return ((int)(this["Port"])); }
            set { this["Port"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DisplayName
        {
            get { return ((string)(this["DisplayName"])); }
            set { this["DisplayName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CCUser
        {
            get { return ((string)(this["CCUser"])); }
            set { this["CCUser"] = value; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string FtpServer
        {
            get { return ((string)(this["FtpServer"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/FastFeedBack/UpdateLookup.asmx")]
        public string FastFeedBackUrl
        {
            get { return ((string)(this["FastFeedBackUrl"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/FastFeedBack/")]
        public string PreviewUrl
        {
            get { return ((string)(this["PreviewUrl"])); }
        }
    }
}
