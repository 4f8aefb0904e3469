namespace VELNORA.Desktop.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Wassup : global::System.Configuration.ApplicationSettingsBase {
        
        private static Wassup defaultInstance = ((Wassup)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Wassup())));
        
        public static Wassup Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("wassup")]
        public string WassupDefaultPassword {
            get {
                return ((string)(this["WassupDefaultPassword"]));
            }
        }
    }
}
