namespace Weltezo.HippoPlugin.Properties {
    
    
    /// <summary>
    ///   The media server's file locations. The defaults stand in the program's .exe.config
    ///   (app.config), where a person points them at the media server's files.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer/Settings/stage.xml")]
        public string HippoStageFile {
            get {
                return ((string)(this["HippoStageFile"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer/Settings/express.xml")]
        public string HippoExpressFile {
            get {
                return ((string)(this["HippoExpressFile"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer/Settings/mediamap.xml")]
        public string HippoMediaMapFile {
            get {
                return ((string)(this["HippoMediaMapFile"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer3/DMXMediaMap.xml")]
        public string Hippo3MediaMap {
            get {
                return ((string)(this["Hippo3MediaMap"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer3/DmxMap.xml")]
        public string Hippo3DmxMap {
            get {
                return ((string)(this["Hippo3DmxMap"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/Hippotizer3/Media")]
        public string Hipp03MediaFolder {
            get {
                return ((string)(this["Hipp03MediaFolder"]));
            }
        }
    }
}
