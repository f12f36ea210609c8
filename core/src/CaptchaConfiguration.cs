using System.Collections.Generic;

namespace BotDetect.Configuration {
    /// <summary>
    /// Application-wide captcha settings, set by the site at start
    /// </summary>
    public static class CaptchaConfiguration {
        /// <summary>Settings of captcha code generation</summary>
        public static readonly CaptchaCodesConfiguration CaptchaCodes = new CaptchaCodesConfiguration();
    }

    /// <summary>
    /// Settings of captcha code generation
    /// </summary>
    public class CaptchaCodesConfiguration {
        /// <summary>Test mode: codes come from a fixed seed, so automated tests of a site can type them</summary>
        public TestModeConfiguration TestMode { get; } = new TestModeConfiguration();

        /// <summary>
        /// Named character sets: one for each CodeStyle, under its name, and any a site adds for
        /// CustomCharacterSetName. Letters and digits that look alike are left out.
        /// </summary>
        public Dictionary<string, string> CharacterSets { get; } = new Dictionary<string, string> {
            { "Alpha", "ABCDEFGHJKLMNPRSTUVWXYZ" },
            { "Numeric", "0123456789" },
            { "Alphanumeric", "ABCDEFGHJKLMNPRSTUVWXYZ23456789" }
        };
    }

    /// <summary>
    /// Captcha test mode settings
    /// </summary>
    public class TestModeConfiguration {
        /// <summary>Whether test mode is on; off unless the site turns it on</summary>
        public bool Enabled { get; set; }
    }
}
