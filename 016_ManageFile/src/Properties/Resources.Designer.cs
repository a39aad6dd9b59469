namespace ManageFile.Properties
{
    /// <summary>
    ///   The strongly-typed resource class of the part: each string is read by name from the
    ///   ManageFile.Properties.Resources table, whose data is not in the tree.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("ManageFile.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string Arguments { get { return ResourceManager.GetString("Arguments", Culture); } }
        internal static string ArgumentsStart { get { return ResourceManager.GetString("ArgumentsStart", Culture); } }
        internal static string ChkPath { get { return ResourceManager.GetString("ChkPath", Culture); } }
        internal static string ComDeli { get { return ResourceManager.GetString("ComDeli", Culture); } }
        internal static string ConvertExt { get { return ResourceManager.GetString("ConvertExt", Culture); } }
        internal static string ConvertExtAlt { get { return ResourceManager.GetString("ConvertExtAlt", Culture); } }
        internal static string CopyExt { get { return ResourceManager.GetString("CopyExt", Culture); } }
        internal static string CopyExtAlt { get { return ResourceManager.GetString("CopyExtAlt", Culture); } }
        internal static string DocDateFile { get { return ResourceManager.GetString("DocDateFile", Culture); } }
        internal static string DocFile { get { return ResourceManager.GetString("DocFile", Culture); } }
        internal static string EmptyString { get { return ResourceManager.GetString("EmptyString", Culture); } }
        internal static string ExecSpUpdMarine { get { return ResourceManager.GetString("ExecSpUpdMarine", Culture); } }
        internal static string FileMsg { get { return ResourceManager.GetString("FileMsg", Culture); } }
        internal static string FileName { get { return ResourceManager.GetString("FileName", Culture); } }
        internal static string FolderPath { get { return ResourceManager.GetString("FolderPath", Culture); } }
        internal static string JvpPhStr { get { return ResourceManager.GetString("JvpPhStr", Culture); } }
        internal static string KeyNo { get { return ResourceManager.GetString("KeyNo", Culture); } }
        internal static string NotExists { get { return ResourceManager.GetString("NotExists", Culture); } }
        internal static string NotProcessed { get { return ResourceManager.GetString("NotProcessed", Culture); } }
        internal static string PayDischarge { get { return ResourceManager.GetString("PayDischarge", Culture); } }
        internal static string SelectParentFileNameAll { get { return ResourceManager.GetString("SelectParentFileNameAll", Culture); } }
        internal static string UploadSuccess { get { return ResourceManager.GetString("UploadSuccess", Culture); } }
        internal static string Username { get { return ResourceManager.GetString("Username", Culture); } }
        internal static string VoyNo { get { return ResourceManager.GetString("VoyNo", Culture); } }
        internal static string Width { get { return ResourceManager.GetString("Width", Culture); } }
        internal static string Xml { get { return ResourceManager.GetString("Xml", Culture); } }
        internal static string XmlAllExt { get { return ResourceManager.GetString("XmlAllExt", Culture); } }
        internal static string XmlAllNotExistExt { get { return ResourceManager.GetString("XmlAllNotExistExt", Culture); } }
        internal static string XmlExt { get { return ResourceManager.GetString("XmlExt", Culture); } }
        internal static string XmlFile { get { return ResourceManager.GetString("XmlFile", Culture); } }
        internal static string XmlFileList { get { return ResourceManager.GetString("XmlFileList", Culture); } }
        internal static string XmlFileNotExist { get { return ResourceManager.GetString("XmlFileNotExist", Culture); } }
        internal static string XmlList { get { return ResourceManager.GetString("XmlList", Culture); } }
        internal static string XmlName { get { return ResourceManager.GetString("XmlName", Culture); } }
        internal static string XmlNotExist { get { return ResourceManager.GetString("XmlNotExist", Culture); } }
        internal static string XmlPath { get { return ResourceManager.GetString("XmlPath", Culture); } }
        internal static string XmlProcessError { get { return ResourceManager.GetString("XmlProcessError", Culture); } }
        internal static string XmlSettingExt { get { return ResourceManager.GetString("XmlSettingExt", Culture); } }
    }
}
