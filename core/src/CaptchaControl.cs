using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using BotDetect.Configuration;

namespace BotDetect.Web {
    /// <summary>
    /// A captcha on a web page: its settings, its instances and their codes (kept in the user's
    /// session), their validation, and what its markup needs.
    /// Public settable properties are its settings, kept by CaptchaPersistence.
    /// </summary>
    public class CaptchaControl : CaptchaBase {

        // Seed of all codes in test mode
        private const int TestModeSeed = 0;

        private short? tabIndex;
        private int? iconsDivWidth;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="captchaId">captcha identifier</param>
        public CaptchaControl(string captchaId)
            : base(captchaId) {
            Urls = CaptchaUrls.Relative;
            Locale = "en-US";
            CodeLength = 5;
            CodeStyle = CodeStyle.Alphanumeric;
            ImageStyle = ImageStyle.Lines;
            ImageSize = new Size(250, 50);
            CustomLightColor = Color.WhiteSmoke;
            CustomDarkColor = Color.DarkSlateBlue;
            CaptchaImageTooltip = "CAPTCHA";
            ReloadIconTooltip = "Change the CAPTCHA code";
            SoundIconTooltip = "Speak the CAPTCHA code";
            HelpLinkEnabled = true;
            HelpPage = "https://en.wikipedia.org/wiki/CAPTCHA";
            HelpLinkText = "What is a CAPTCHA?";
            ReloadIconEnabled = true;
            CaptchaSoundEnabled = true;
            AutoFocusInput = true;
            AutoClearInput = true;
            AutoUppercaseInput = true;
        }

        #region Settings

        /// <summary>Whether URLs are rooted at the application or relative to the page</summary>
        public CaptchaUrls Urls { get; set; }

        /// <summary>Locale of the sound, as language-region (en-US)</summary>
        public string Locale { get; set; }

        /// <summary>Length of the code in characters</summary>
        public int CodeLength { get; set; }

        /// <summary>Characters the code is drawn from</summary>
        public CodeStyle CodeStyle { get; set; }

        /// <summary>Name of a set in CaptchaCodes.CharacterSets to use instead of the CodeStyle's</summary>
        public string CustomCharacterSetName { get; set; }

        /// <summary>Noise drawn behind the code</summary>
        public ImageStyle ImageStyle { get; set; }

        /// <summary>Format of the image; Jpeg is sent to Safari 5.1 on Mac OS X 10.7 whatever it says</summary>
        public ImageFormat ImageFormat { get; set; }

        /// <summary>Size of the image area</summary>
        public Size ImageSize { get; set; }

        /// <summary>Background color of the image</summary>
        public Color CustomLightColor { get; set; }

        /// <summary>Color of the code and the noise</summary>
        public Color CustomDarkColor { get; set; }

        /// <summary>How fast the code is spoken</summary>
        public SoundStyle SoundStyle { get; set; }

        /// <summary>Format of the sound</summary>
        public SoundFormat SoundFormat { get; set; }

        /// <summary>Whether repeated sound requests for one code get a fresh sound</summary>
        public SoundRegenerationMode SoundRegenerationMode { get; set; }

        /// <summary>Client id of the text field the user types the code into</summary>
        public string UserInputClientID { get; set; }

        /// <summary>Use 17 pixel icons instead of 22 pixel ones</summary>
        public bool UseSmallIcons { get; set; }

        /// <summary>Lay the icons side by side instead of one above the other</summary>
        public bool UseHorizontalIcons { get; set; }

        /// <summary>Width of the icons div; by default wide enough for the icons' layout</summary>
        public int IconsDivWidth {
            get {
                int iconCount = (ReloadIconEnabled ? 1 : 0) + (CaptchaSoundEnabled ? 1 : 0);
                return iconsDivWidth ?? ((UseHorizontalIcons ? iconCount : 1) * (IconSize + 3));
            }
            set {
                iconsDivWidth = value;
            }
        }

        /// <summary>Tab index of the first focusable element of the captcha</summary>
        public short TabIndex {
            get {
                return tabIndex ?? 0;
            }
            set {
                tabIndex = value;
            }
        }

        /// <summary>Tooltip of the image</summary>
        public string CaptchaImageTooltip { get; set; }

        /// <summary>Tooltip of the reload icon</summary>
        public string ReloadIconTooltip { get; set; }

        /// <summary>Tooltip of the sound icon</summary>
        public string SoundIconTooltip { get; set; }

        /// <summary>Whether the help link is shown</summary>
        public bool HelpLinkEnabled { get; set; }

        /// <summary>How the help link is shown</summary>
        public HelpLinkMode HelpLinkMode { get; set; }

        /// <summary>Page the help link opens</summary>
        public string HelpPage { get; set; }

        /// <summary>Text (or title) of the help link</summary>
        public string HelpLinkText { get; set; }

        /// <summary>Whether the reload icon is shown</summary>
        public bool ReloadIconEnabled { get; set; }

        /// <summary>Whether the sound icon is shown</summary>
        public bool CaptchaSoundEnabled { get; set; }

        /// <summary>Focus the user input field when the page loads and after a reload</summary>
        public bool AutoFocusInput { get; set; }

        /// <summary>Clear the user input field after a reload</summary>
        public bool AutoClearInput { get; set; }

        /// <summary>Uppercase what the user types</summary>
        public bool AutoUppercaseInput { get; set; }

        /// <summary>
        /// Sequences no generated code may contain, shared by every captcha in the application
        /// </summary>
        public static List<string> BannedSequences { get; set; } = new List<string>();

        #endregion

        #region Layout

        /// <summary>Whether TabIndex has been set</summary>
        public bool IsTabIndexSet {
            get { return tabIndex.HasValue; }
        }

        /// <summary>Whether any icon is shown</summary>
        public bool RenderIcons {
            get { return ReloadIconEnabled || CaptchaSoundEnabled; }
        }

        internal int IconSize {
            get { return UseSmallIcons ? 17 : 22; }
        }

        /// <summary>Width of the whole captcha: the image and the icons beside it</summary>
        public int TotalWidth {
            get { return ImageSize.Width + (RenderIcons ? IconsDivWidth : 0); }
        }

        /// <summary>Height of the whole captcha</summary>
        public int TotalHeight {
            get { return ImageSize.Height; }
        }

        /// <summary>Height of the image above a text help link</summary>
        public int AdjustedHeight {
            get { return ImageSize.Height - HelpLinkHeight; }
        }

        /// <summary>Height of the text help link</summary>
        public int HelpLinkHeight {
            get { return 12; }
        }

        /// <summary>Font size of the text help link</summary>
        public int HelpLinkFontSize {
            get { return 10; }
        }

        /// <summary>Whether the speech program (espeak-ng) is on this machine</summary>
        public bool CaptchaSoundAvailable {
            get { return soundAvailable.Value; }
        }

        private static readonly Lazy<bool> soundAvailable = new Lazy<bool>(() =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Any(folder => File.Exists(Path.Combine(folder, "espeak-ng"))));

        /// <summary>Client id of the image</summary>
        public string ImageClientId {
            get { return CaptchaId + "_CaptchaImage"; }
        }

        /// <summary>Client id of the element that plays the sound</summary>
        public string AudioPlaceholderClientId {
            get { return CaptchaId + "_AudioPlaceholder"; }
        }

        #endregion

        #region Urls and Client Script

        private string HandlerUrl(string get) {
            string root = (Urls == CaptchaUrls.Absolute) ? (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/') + "/" : "";
            return string.Format("{0}CaptchaHandler.ashx?get={1}&c={2}&t={3}", root, get, CaptchaId, CurrentInstanceId);
        }

        /// <summary>URL of the image of the current instance</summary>
        public string CaptchaImageUrl {
            get { return HandlerUrl("image"); }
        }

        /// <summary>URL of the sound of the current instance</summary>
        public string CaptchaSoundUrl {
            get { return HandlerUrl("sound"); }
        }

        /// <summary>URL of the reload icon</summary>
        public string ReloadIconUrl {
            get { return HandlerUrl("reload-icon"); }
        }

        /// <summary>URL of the sound icon</summary>
        public string SoundIconUrl {
            get { return HandlerUrl("sound-icon"); }
        }

        /// <summary>Script tag that includes the client script</summary>
        public string ClientScriptIncludeFragment {
            get { return string.Format("<script type=\"text/javascript\" src=\"{0}\"></script>", HandlerUrl("script")); }
        }

        /// <summary>Script that creates the client object, a global named by CaptchaId</summary>
        public string ClientScriptInitializationFragment {
            get {
                string settings = new JavaScriptSerializer().Serialize(new {
                    image = CaptchaImageUrl, imageId = ImageClientId, sound = CaptchaSoundUrl, placeholderId = AudioPlaceholderClientId,
                    input = UserInputClientID, autoFocus = AutoFocusInput, autoClear = AutoClearInput, autoUppercase = AutoUppercaseInput
                });
                return string.Format("<script type=\"text/javascript\">var {0} = new Captcha({1});</script>", CaptchaId, settings);
            }
        }

        /// <summary>No remote script is served to this library's captchas</summary>
        public bool RemoteScriptEnabled {
            get { return false; }
        }

        /// <summary>No remote script is served to this library's captchas</summary>
        public string RemoteScriptIncludeFragment {
            get { return string.Empty; }
        }

        #endregion

        #region Instances, Codes and Validation

        /// <summary>Name of the form field that holds the instance id being validated</summary>
        public string ValidatingInstanceKey {
            get { return "LBD_VCID_" + CaptchaId; }
        }

        internal static HttpSessionState Session {
            get { return (HttpContext.Current == null) ? null : HttpContext.Current.Session; }
        }

        internal string SessionKey(string kind) {
            return "LBD_" + kind + "_" + CaptchaId + "_" + CurrentInstanceId;
        }

        /// <summary>
        /// Code of the current instance, kept in the session; setting it drops the instance's
        /// stored sound
        /// </summary>
        internal string Code {
            get {
                return (Session == null) ? null : Session[SessionKey("Code")] as string;
            }
            set {
                if (Session != null) {
                    Session[SessionKey("Code")] = value;
                    Session.Remove(SessionKey("Sound"));
                }
            }
        }

        /// <summary>
        /// Raises InitializedCaptchaControl, starts a new instance and generates its code
        /// </summary>
        public void Initialize() {
            Raise(new InitializedCaptchaControlEventArgs());
            CurrentInstanceId = Guid.NewGuid().ToString("N");
            GenerateCode();
        }

        /// <summary>
        /// Gives the current instance a new code: a prepared one from GeneratingCaptchaCode, or
        /// CodeLength random characters that hold no banned sequence
        /// </summary>
        internal void GenerateCode() {
            string code = Raise(new GeneratingCaptchaCodeEventArgs()).Code;
            if (code == null) {
                string characters = CaptchaConfiguration.CaptchaCodes.CharacterSets[CustomCharacterSetName ?? CodeStyle.ToString()];
                Random random = CaptchaConfiguration.CaptchaCodes.TestMode.Enabled ? new Random(TestModeSeed) : new Random(Guid.NewGuid().GetHashCode());
                do {
                    code = new string(Enumerable.Range(0, CodeLength).Select(i => characters[random.Next(characters.Length)]).ToArray());
                } while (BannedSequences.Any(banned => code.IndexOf(banned, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            Code = code;
            Raise(new GeneratedCaptchaCodeEventArgs { Code = code });
        }

        /// <summary>
        /// Compares the user input with the code of the instance, case-insensitively; the stored
        /// code answers one validation only
        /// </summary>
        /// <param name="userInput">text entered to the validation textbox</param>
        /// <param name="instanceId">instance the page that posted showed</param>
        /// <returns>true if the input matches the code</returns>
        public bool Validate(string userInput, string instanceId) {
            CurrentInstanceId = instanceId;
            string code = Code;
            Raise(new ValidatingUserInputEventArgs { Code = code, UserInput = userInput });
            bool result = (code != null) && string.Equals(code, userInput, StringComparison.OrdinalIgnoreCase);
            Code = null;
            Raise(new ValidatedUserInputEventArgs { Code = code, UserInput = userInput, IsHuman = result });
            return result;
        }

        /// <summary>
        /// Validates the user input against the code of an instance of the given captcha
        /// </summary>
        public static bool Validate(string captchaId, string userInput, string instanceId) {
            return new CaptchaControl(captchaId).Validate(userInput, instanceId);
        }

        /// <summary>Registers the handler of InitializedCaptchaControl for the captcha id</summary>
        public static void RegisterInitializedCaptchaControlHandler(string captchaId, EventHandler<InitializedCaptchaControlEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        #endregion
    }
}
