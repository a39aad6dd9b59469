/*
 * Holds the library's application settings through ApplicationSettingsBase and exposes one shared
 * instance.
 */
namespace SysLib.Properties {


    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        
		public Settings() {}
		
		
		
        /// <summary>
        /// Synchronized wraps the instance for use from several threads, and it is built once, when
        /// the class is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
		
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
	}
}
