namespace CyvaBex.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11" +
        ".0.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".\\")]
        public string ConfigRootPathDevelopment {
            get {
                return ((string)(this["ConfigRootPathDevelopment"]));
            }
            set {
                this["ConfigRootPathDevelopment"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SerialInterfaceDevelopment {
            get {
                return ((string)(this["SerialInterfaceDevelopment"]));
            }
            set {
                this["SerialInterfaceDevelopment"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("G:\\")]
        public string ConfigSDCardPathDevelopment {
            get {
                return ((string)(this["ConfigSDCardPathDevelopment"]));
            }
            set {
                this["ConfigSDCardPathDevelopment"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ConfigSDCardPresentDevelopment {
            get {
                return ((bool)(this["ConfigSDCardPresentDevelopment"]));
            }
            set {
                this["ConfigSDCardPresentDevelopment"] = value;
            }
        }
    }
}
