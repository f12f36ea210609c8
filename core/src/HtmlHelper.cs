using System.Web;

namespace BotDetect.Web {
    /// <summary>
    /// Markup helpers of the captcha library
    /// </summary>
    public static class HtmlHelper {
        /// <summary>
        /// A hidden input with the given name (also its id) and value, both encoded
        /// </summary>
        public static string HiddenField(string name, string value) {
            return string.Format("<input type=\"hidden\" name=\"{0}\" id=\"{0}\" value=\"{1}\" />",
                HttpUtility.HtmlAttributeEncode(name), HttpUtility.HtmlAttributeEncode(value));
        }
    }
}
