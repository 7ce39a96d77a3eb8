namespace AfasProfit2014DatasourceDll.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0" +
        ".0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://profitweb.AfasProfit2014.nl/profitservices/getconnector.asmx")]
        public string AfasProfit2014DatasourceDll_nl_AfasProfit2014_profitweb_GetConnector {
            get {
                return ((string)(this["AfasProfit2014DatasourceDll_nl_AfasProfit2014_profitweb_GetConnector"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://devhost.example/ProfitServices/GetConnector.asmx")]
        public string AfasProfit2014DatasourceDll_profitgetconnector_GetConnector {
            get {
                return ((string)(this["AfasProfit2014DatasourceDll_profitgetconnector_GetConnector"]));
            }
        }
    }
}
