namespace TallaVia
{
    /// <summary>Fixed names and texts of the feedback form.</summary>
    internal static class Constant
    {
        /// <summary>Date, transaction id and tag used when AD_TRANS_ID_INSERT returns no row.</summary>
        internal const string DefaultDate = "19000101";
        internal const string GMailUrl = "smtp.gmail.com";
        internal const string OutlookUrl = "smtp-mail.outlook.com";
        internal const string AttachmentSuffix = " (tệp đính kèm đã tải lên máy chủ)";
        /// <summary>Columns of SysObject.VersionInfo and SysObject.UserInfo.</summary>
        internal const string VersionColumn = "version";
        internal const string UserColumn = "user_id";
        /// <summary>Preview page: {0} site, {1} factory key, {2} one-time key, {3} signature, {4} Cc.</summary>
        internal const string PreviewFormat = "{0}?f={1}&k={2}&u={3}&cc={4}";
        internal const string SupportFormatFile = "jpg, jpeg, png, bmp, pdf, doc, docx, xls, xlsx, txt, zip, rar";
        internal const string ExtensionFormat = "*.{0}";
        /// <summary>Receiver line built from the OM_Mail_Select row.</summary>
        internal const string ReceiverPrefix = "Người nhận: ";
        internal const string ReceiverColumn = "ten_nguoi_nhan";
        internal const string ReceiverSuffix = "";
        /// <summary>The user's mail row: procedure, its parameter and the address column.</summary>
        internal const string UserMailSelect = "OM_UserMail_Select";
        internal const string UserParameter = "@v_user";
        internal const string EmailColumn = "email";
        /// <summary>Characters of the random prefixes and preview keys (62).</summary>
        internal const string ConstrandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    }
}
