/*
 * Typed access to the application's settings through ApplicationSettingsBase. Default holds one
 * shared instance, and each property reads or writes its value by name. LastSelectedCulture is
 * user-scoped and can be set. PermittedDeviceTypes and FactoryMode are application-scoped and have
 * getters only; their defaults come from the attributes.
 */
namespace ValteLin.Properties {
    /// <summary>
    /// The application's settings: the last language chosen (per user), the device types offered
    /// and the factory mode.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the instance so its access is synchronized across threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Defaults to "", meaning no culture has been chosen yet.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedCulture {
            get {
                return ((string)(this["LastSelectedCulture"]));
            }
            set {
                this["LastSelectedCulture"] = value;
            }
        }

        /// <summary>
        /// By default every MainDeviceTypeId of the model's list.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>00000</string>\r\n  <string>04711</string>\r\n  <string>0020</string>\r\n  <string>0021</string>\r\n  <string>0022</string>\r\n  <string>00001</string>\r\n  <string>00005</string>\r\n  <string>00004</string>\r\n  <string>00010</string>\r\n  <string>0003</string>\r\n  <string>0002</string>\r\n  <string>0004.2</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection PermittedDeviceTypes {
            // Ids are compared as strings, so entries such as "0004.2" need not be numbers.
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PermittedDeviceTypes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FactoryMode {
            // The default string "False" is read as the bool false.
            get {
                return ((bool)(this["FactoryMode"]));
            }
        }
    }
}
