namespace BotDetect.Web {
    /// <summary>
    /// Tells a site's developer when captchas cannot work for lack of session state
    /// </summary>
    public static class SessionTroubleshooting {
        /// <summary>
        /// A warning paragraph when the current request has no session, else an empty string
        /// </summary>
        public static string HtmlReport(CaptchaControl control) {
            if (CaptchaControl.Session != null) {
                return string.Empty;
            }
            return string.Format("<p class=\"LBD_Warning\">Captcha {0} cannot be validated: the request has no session state.</p>", control.CaptchaId);
        }
    }
}
