/*
 * Adds an empty public constructor to the partial settings class.
 */
namespace FwUp.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        public Settings() {
        }
    }
}
