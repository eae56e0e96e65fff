/*
 * Holds the application settings for the GWP web service address. One synchronized instance is
 * shared through Default, and its single application-scoped property reads the address from
 * configuration.
 */
namespace CommunicationLayer_GWPAuth.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that it can be used from several threads, and it is
        /// built when the class is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://gwp.service.example/GWPService.asmx")]
        public string CommunicationLayer_GWPAuth_GWPService_GWPService {
            get {
                return ((string)(this["CommunicationLayer_GWPAuth_GWPService_GWPService"]));
            }
        }
    }
}
