using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace BotDetect.Web {
    /// <summary>
    /// Keeps a captcha's settings as XML in the user's session, where the requests after the one
    /// that rendered it (its image, sound and icons, and the post) find them
    /// </summary>
    public static class CaptchaPersistence {

        // The settings: the control's public settable properties
        private static readonly PropertyInfo[] settings = typeof(CaptchaControl)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.GetSetMethod() != null).ToArray();

        private static string Key(string captchaId) {
            return "LBD_Settings_" + captchaId;
        }

        /// <summary>
        /// Saves the settings of the control that differ from the defaults, under its captcha id
        /// </summary>
        public static void Save(CaptchaControl control) {
            if (CaptchaControl.Session == null) {
                return;
            }
            CaptchaControl defaults = new CaptchaControl(control.CaptchaId);
            XElement xml = new XElement("CaptchaSettings");
            foreach (PropertyInfo setting in settings) {
                object value = setting.GetValue(control, null);
                if (!Equals(value, setting.GetValue(defaults, null))) {
                    xml.Add(new XElement(setting.Name, TypeDescriptor.GetConverter(setting.PropertyType).ConvertToInvariantString(value)));
                }
            }
            CaptchaControl.Session[Key(control.CaptchaId)] = xml.ToString();
        }

        /// <summary>
        /// Sets the settings saved under the captcha id on the control; with none saved the
        /// control keeps its defaults
        /// </summary>
        public static void Load(CaptchaControl control, string captchaId) {
            string saved = (CaptchaControl.Session == null) ? null : CaptchaControl.Session[Key(captchaId)] as string;
            if (saved == null) {
                return;
            }
            foreach (XElement value in XElement.Parse(saved).Elements()) {
                PropertyInfo setting = typeof(CaptchaControl).GetProperty(value.Name.LocalName);
                setting.SetValue(control, TypeDescriptor.GetConverter(setting.PropertyType).ConvertFromInvariantString(value.Value), null);
            }
        }
    }
}
