namespace UsbExpertConsole.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("UsbExpertConsole.chm")]
        public string HelpFileName {
            get {
                return ((string)(this["HelpFileName"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TimecodeTriggers {
            get {
                return ((string)(this["TimecodeTriggers"]));
            }
            set {
                this["TimecodeTriggers"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("UsbDriverSetup.exe")]
        public string DriverSetupFilename {
            get {
                return ((string)(this["DriverSetupFilename"]));
            }
        }
    }
}
