using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

using BotDetect;
using BotDetect.Web;
using System.Globalization;

namespace BotDetect.Web.UI.Mvc {
    public class MvcCaptcha {

        private CaptchaControl captchaControl;

        /// <summary>
        /// Identifies validation status of a captcha instance.
        /// </summary>
        private const string _isCaptchaSolvedKey = "LBD_IsCaptchaSolved";

        #region Private Members used for Event Forwarding to the Shared Logic

        // initialized, i.e. all the settings are loaded and it is time to customize events
        private EventHandler<InitializedCaptchaControlEventArgs> _initialized;

        // captcha code is about to be generated - setting or removing beforehand prepared code
        private EventHandler<GeneratingCaptchaCodeEventArgs> _generatingCode;

        // captcha code has been generated
        private EventHandler<GeneratedCaptchaCodeEventArgs> _generatedCode;

        // captcha image is about to be generated - based on captcha code
        private EventHandler<GeneratingCaptchaImageEventArgs> _generatingImage;

        // captcha image is generated, have image instance to access it
        private EventHandler<GeneratedCaptchaImageEventArgs> _generatedImage;

        // captcha sound is about to be generated - based on captcha code
        private EventHandler<GeneratingCaptchaSoundEventArgs> _generatingSound;

        // captcha sound is generated, have sound instance to access it
        private EventHandler<GeneratedCaptchaSoundEventArgs> _generatedSound;

        // user has entered captcha code to textbox and clicked on a validation button
        private EventHandler<ValidatingUserInputEventArgs> _validatingInput;

        // captcha is validated
        private EventHandler<ValidatedUserInputEventArgs> _validatedInput;

        #endregion

        #region Constructors 

        /// <summary>
        /// Constructor. Instantiate CaptchaControl
        /// </summary>
        /// <param name="captchaId"></param>
        public MvcCaptcha(string captchaId) {
            // Settings come only from persistence keyed by captchaId; values set on an earlier
            // instance take effect here only if SaveSettings stored them.
            captchaControl = new CaptchaControl(captchaId);
            // mvc version, always assume absolute urls
            captchaControl.Urls = CaptchaUrls.Absolute;

            // restore instance from xml
            CaptchaPersistence.Load(captchaControl, captchaId);

        }


        #endregion


        #region Control Public Properties

        /// <summary>
        /// Captcha control with all its properties
        /// </summary>
        public CaptchaControl CaptchaControl {
            get {
                return captchaControl;
            }
        }

        /// <summary>
        /// Is Free version
        /// </summary>
        public static bool IsFree {
            get {
                // Fixed value; nothing in this class makes it vary.
                return true;
            }
        }
        
        /// <summary>
        /// Unique id to pair the control 
        /// </summary>
        public string CaptchaId {
            get {
                return captchaControl.CaptchaId;
            }
        }        

        /// <summary>
        /// Captcha locale settings
        /// </summary>
        public string Locale {
            set {
                captchaControl.Locale = value;
            }
            get {
                return captchaControl.Locale;
            }
        }

        /// <summary>
        /// Length of visible captcha code in characters
        /// </summary>        
        public int CodeLength {
            set {
                captchaControl.CodeLength = value;
            }
            get {
                return captchaControl.CodeLength;
            }
        }

        /// <summary>
        /// Code writing style
        /// </summary>
        public CodeStyle CodeStyle {
            set {
                captchaControl.CodeStyle = value;
            }
            get {
                return captchaControl.CodeStyle;
            }
        }

        /// <summary>
        /// Name of custom letters character set to be used by the control
        /// </summary>
        public string CustomCharacterSetName {
            set {
                captchaControl.CustomCharacterSetName = value;
            }
            get {
                return captchaControl.CustomCharacterSetName;
            }
        }

        /// <summary>
        /// Image object generation style
        /// </summary>
        public ImageStyle ImageStyle {
            set {
                captchaControl.ImageStyle = value;
            }
            get {
                return captchaControl.ImageStyle;
            }
        }

        /// <summary>
        /// Image format. 
        /// 
        /// Safari v5.* browsers running on Mac OS X v10.7 Lion have 
        /// a bug causing the captcha image code not to be seen if the 
        /// image is sent using image/png HTTP content type.
        /// This is why we allow this property to be adjusted.
        /// 
        /// It defaults to ImageFormat.Png, and becomes set to ImageFormat.Jpeg 
        /// if BotDetect detects an affected Safari v5.1 browser. 
        /// </summary>        
        public ImageFormat ImageFormat {
            set {
                captchaControl.ImageFormat = value;
            }
            get {
                return captchaControl.ImageFormat;
            }
        }

        /// <summary>
        /// Captcha image size
        /// </summary>
        public Size ImageSize {
            set {
                captchaControl.ImageSize = value;
            }
            get {
                return captchaControl.ImageSize;
            }
        }

        /// <summary>
        /// Light color
        /// </summary>
        public Color CustomLightColor {
            set {
                captchaControl.CustomLightColor = value;
            }
            get {
                return captchaControl.CustomLightColor;
            }
        }

        /// <summary>
        /// Dark color
        /// </summary>
        public Color CustomDarkColor {
            set {
                captchaControl.CustomDarkColor = value;
            }
            get {
                return captchaControl.CustomDarkColor;
            }
        }

        /// <summary>
        /// SoundStyle
        /// </summary>
        public SoundStyle SoundStyle {
            set {
                captchaControl.SoundStyle = value;
            }
            get {
                return captchaControl.SoundStyle;
            }
        }

        /// <summary>
        /// Sound format
        /// </summary>
        public SoundFormat SoundFormat {
            set {
                captchaControl.SoundFormat = value;
            }
            get {
                return captchaControl.SoundFormat;
            }
        }

        /// <summary>
        /// Sound regeneration mode
        /// </summary>
        public SoundRegenerationMode SoundRegenerationMode {
            set {
                captchaControl.SoundRegenerationMode = value;
            }
            get {
                return captchaControl.SoundRegenerationMode;
            }
        }

        /// <summary>
        /// Client Side Id of the Captcha user input textbox
        /// </summary>
        public string UserInputClientID {
            set {
                captchaControl.UserInputClientID = value;
            }
            get {
                return captchaControl.UserInputClientID;
            }
        }

        /// <summary>
        /// Use small helper icons 
        /// </summary>
        public bool UseSmallIcons {
            set {
                captchaControl.UseSmallIcons = value;
            }
            get {
                return captchaControl.UseSmallIcons;
            }
        }

        /// <summary>
        /// Use horizontal icons layout
        /// </summary>
        public bool UseHorizontalIcons {
            set {
                captchaControl.UseHorizontalIcons = value;
            }
            get {
                return captchaControl.UseHorizontalIcons;
            }
        }

        /// <summary>
        /// Icons layout width in pixels
        /// </summary>
        public int IconsDivWidth {
            set {
                captchaControl.IconsDivWidth = value;
            }
            get {
                return captchaControl.IconsDivWidth;
            }
        }

        /// <summary>
        /// TabIndex 
        /// </summary>
        public short TabIndex {
            set {
                captchaControl.TabIndex = value;
            }
            get {
                return captchaControl.TabIndex;
            }
        }

        /// <summary>
        /// Captcha image tooltip
        /// </summary>
        public string CaptchaImageTooltip {
            set {
                captchaControl.CaptchaImageTooltip = value;
            }
            get {
                return captchaControl.CaptchaImageTooltip;
            }
        }

        /// <summary>
        /// Reload icon tooltip
        /// </summary>
        public string ReloadIconTooltip {
            set {
                captchaControl.ReloadIconTooltip = value;
            }
            get {
                return captchaControl.ReloadIconTooltip;
            }
        }

        /// <summary>
        /// Sound icon tooltip
        /// </summary>
        public string SoundIconTooltip {
            set {
                captchaControl.SoundIconTooltip = value;
            }
            get {
                return captchaControl.SoundIconTooltip;
            }
        }

        /// <summary>
        /// List of banned captcha code sequences, which are not to be shown by the CaptchaControl
        /// </summary>
        public static List<string> BannedSequences {
            set {
                // Static pass-through: the banned list is shared by every captcha in the
                // application, not held per instance or per id.
                BotDetect.Web.CaptchaControl.BannedSequences = value;
            }
            get {
                return BotDetect.Web.CaptchaControl.BannedSequences;
            }
        }


        #endregion

        #region Control Public Events exposing the shared logic events

        /// <summary>
        /// Event triggered once per postback when captcha control is ready to serve its properties
        /// </summary>
        public event EventHandler<InitializedCaptchaControlEventArgs> InitializedCaptchaControl {
            add {
                // Handlers are only collected here; they reach the shared logic when SaveSettings
                // forwards them, so handlers added after that call are not registered by it.
                _initialized += value;
            }
            remove {
                _initialized -= value;
            }
        }

        /// <summary>
        /// Event triggered once per captcha code, i.e. new generated captcha
        /// </summary>
        public event EventHandler<GeneratingCaptchaCodeEventArgs> GeneratingCaptchaCode {
            add {
                _generatingCode += value;
            }
            remove {
                _generatingCode -= value;
            }
        }

        /// <summary>
        /// Event triggered once per captcha code, i.e. new generated captcha
        /// </summary>
        public event EventHandler<GeneratedCaptchaCodeEventArgs> GeneratedCaptchaCode {
            add {
                _generatedCode += value;
            }
            remove {
                _generatedCode -= value;
            }
        }

        /// <summary>
        /// Event triggered once per captcha image getting generated calls to image getter, based on same captcha code
        /// </summary>
        /// <example>
        /// Using captcha image:
        /// 1. page view - code is generated, the image is generated, image base64 is given to image/img
        /// 2. user clicks icon to play sound, code is reused, the image is NOT generated, image base64 is appended to image/img with delay
        /// 3. user clicks reload icon, captcha code is replaced, the image is generated, image base64 is appended to image/img again with delay
        /// 4. user clicks validate, the code remains the same, the image is NOT generated
        /// </example>
        public event EventHandler<GeneratingCaptchaImageEventArgs> GeneratingCaptchaImage {
            add {
                _generatingImage += value;
            }
            remove {
                _generatingImage -= value;
            }
        }

        /// <summary>
        /// Event triggered after captcha image is generated
        /// <example>
        /// See GeneratingCaptchaImage summary
        /// </example>
        /// </summary>
        public event EventHandler<GeneratedCaptchaImageEventArgs> GeneratedCaptchaImage {
            add {
                _generatedImage += value;
            }
            remove {
                _generatedImage -= value;
            }
        }

        /// <summary>
        /// Event triggered once per captcha sound getting generated calls to audio src, based on same captcha code
        /// <example>
        /// See GeneratingCaptchaImage summary
        /// </example>
        /// </summary>
        public event EventHandler<GeneratingCaptchaSoundEventArgs> GeneratingCaptchaSound {
            add {
                _generatingSound += value;
            }
            remove {
                _generatingSound -= value;
            }
        }

        /// <summary>
        /// Event triggered after captcha sound is generated
        /// <example>
        /// See GeneratingCaptchaImage summary
        /// </example>
        /// </summary>
        public event EventHandler<GeneratedCaptchaSoundEventArgs> GeneratedCaptchaSound {
            add {
                _generatedSound += value;
            }
            remove {
                _generatedSound -= value;
            }
        }

        /// <summary>
        /// Event triggered after a user clicks its validation button
        /// </summary>
        public event EventHandler<ValidatingUserInputEventArgs> ValidatingUserInput {
            add {
                _validatingInput += value;
            }
            remove {
                _validatingInput -= value;
            }
        }

        /// <summary>
        /// Event triggered after a captcha is validated
        /// </summary>
        public event EventHandler<ValidatedUserInputEventArgs> ValidatedUserInput {
            add {
                _validatedInput += value;
            }
            remove {
                _validatedInput -= value;
            }
        }
        #endregion


        #region Local Event Handling Code

        /// <summary>
        /// Registers the handlers attached to this instance with the shared
        /// per-captcha handler registry.
        /// </summary>
        protected void ForwardInstanceHandlersToGlobal() {
            // Each registration is keyed by captcha id, so handlers reach the shared logic only
            // for this id; a null delegate is passed when no handler was attached to that event.
            BotDetect.Web.CaptchaControl.RegisterInitializedCaptchaControlHandler(captchaControl.CaptchaId, _initialized);
            CaptchaBase.RegisterGeneratingCaptchaCodeHandler(captchaControl.CaptchaId, _generatingCode);
            CaptchaBase.RegisterGeneratedCaptchaCodeHandler(captchaControl.CaptchaId, _generatedCode);
            CaptchaBase.RegisterGeneratingCaptchaImageHandler(captchaControl.CaptchaId, _generatingImage);
            CaptchaBase.RegisterGeneratedCaptchaImageHandler(captchaControl.CaptchaId, _generatedImage);
            CaptchaBase.RegisterGeneratingCaptchaSoundHandler(captchaControl.CaptchaId, _generatingSound);
            CaptchaBase.RegisterGeneratedCaptchaSoundHandler(captchaControl.CaptchaId, _generatedSound);
            CaptchaBase.RegisterValidatingUserInputHandler(captchaControl.CaptchaId, _validatingInput);
            CaptchaBase.RegisterValidatedUserInputHandler(captchaControl.CaptchaId, _validatedInput);
        }


        #endregion


        #region Solved Status and Control Instance Storage

        /// <summary>
        /// Get session cache key for per-instance captcha is solved var
        /// </summary>
        public string IsCaptchaSolvedKey {
            get {
                // One session flag per captcha id, so two captchas with different ids on the same
                // site keep separate solved states; two instances sharing an id share one flag.
                return _isCaptchaSolvedKey + "_" + CaptchaId;
            }
        }

        /// <summary>
        /// Have any captcha instances been validated successfully using this control
        /// </summary>
        public bool IsSolved {
            get {
                bool result = false;
                try{
                    // A missing session entry unboxes null to bool and throws, as does a missing
                    // session or HttpContext; the empty catch turns all of these into false, so
                    // "never validated" and "failed" read the same.
                    result = (bool)HttpContext.Current.Session[IsCaptchaSolvedKey];
                } catch {}
                    return result;
            }
        }

        /// <summary>
        /// Checks if a captcha is solved
        /// </summary>
        /// <param name="captchaId">captcha identifier</param>
        /// <returns>true if solved, false otherwise</returns>
        public static bool IsCaptchaSolved(string captchaId) {
            // A new instance is built only to compute the session key; the persisted settings it
            // loads are not needed for the answer.
            MvcCaptcha instance = new MvcCaptcha(captchaId);
            return instance.IsSolved;
        }


        /// <summary>
        /// Logic event (not UI event) name used to reset captcha object stored in session
        /// </summary>
        public void Reset() {
            // Unlike IsSolved, this writes to the session directly and throws when there is no
            // current HttpContext or session.
            HttpContext.Current.Session[IsCaptchaSolvedKey] = false;
        }

        /// <summary>
        /// Requests instance reset
        /// </summary>
        /// <param name="captchaId">captcha identifier</param>
        public static void ResetCaptcha(string captchaId) {
            // As with IsCaptchaSolved, a throwaway instance supplies the per-id session key.
            MvcCaptcha instance = new MvcCaptcha(captchaId);
            instance.Reset();
        }

        /// <summary>
        /// Instance Id of the current (current request) CaptchaControl. 
        /// If the current request is a captcha request, this property
        /// returns the id of the instance that generated current response.
        /// </summary>
        public string CurrentInstanceId {
            get {
                return captchaControl.CurrentInstanceId;
            }
        }

        #endregion


        #region Load and Save Code

        /// <summary>
        /// Save the settings of the CaptchaControl and initialize it.
        /// </summary>
        public void SaveSettings() {

            // save into xml file
            CaptchaPersistence.Save(captchaControl);

            // Handlers must be registered before Initialize runs, so that handlers attached to
            // InitializedCaptchaControl are already known to the shared registry when it is
            // raised.
            ForwardInstanceHandlersToGlobal();
            // Runs after Save, so initialization works with the settings just persisted for this
            // id.
            captchaControl.Initialize();

        }

        #endregion


        #region Input Validation Code


        /// <summary>
        /// Instance ID of the currently Validated CaptchaControl
        /// </summary>
        public string ValidatingInstanceKey {
            get {
                return captchaControl.ValidatingInstanceKey;
            }
        }

        /// <summary>
        /// Validates the user input, i.e. the captcha code user entered to the textbox
        /// </summary>
        /// <param name="userInput">text entered to the validation textbox</param>
        /// <param name="validatingInstanceId">instance identifier provided in page that contains captcha</param>
        public bool Validate(string userInput, string validatingInstanceId) {
            bool result = captchaControl.Validate(userInput, validatingInstanceId);

            // Overwritten on every call, so a failed retry after a success clears the solved
            // state; IsSolved reflects only the latest validation for this id.
            HttpContext.Current.Session[IsCaptchaSolvedKey] = result;

            return result;
        }

        /// <summary>
        /// Validates the user input, i.e. the captcha code user entered to the textbox
        /// </summary>
        /// <param name="captchaId">captcha identifier</param>
        /// <param name="userInput">text entered to the validation textbox</param>
        /// <param name="validatingInstanceId">instance identifier provided in page that contains captcha</param>
        /// <returns>true if user input matches captcha code, false otherwise</returns>
        public static bool Validate(string captchaId, string userInput, string validatingInstanceId) {
            // This overload goes straight to the shared control and never writes the session flag,
            // so IsSolved and IsCaptchaSolved do not see its result.
            return BotDetect.Web.CaptchaControl.Validate(captchaId, userInput, validatingInstanceId);
        }


        #endregion

        /// <summary>
        /// Provides information about this control
        /// </summary>
        public static string ControlInfo {
            get {
                // Gets assembly and framework version info for reporting
                string result = "";
                try {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string assemblyTitle = "";
                    object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                    // Title stays empty unless exactly one AssemblyTitleAttribute is found.
                    if ((attributes != null) && (attributes.Length == 1)) {
                        assemblyTitle = ((AssemblyTitleAttribute)attributes[0]).Title;
                    }
                    string assemblyVersion = assembly.GetName().Version.ToString();                    

                    // Invariant culture keeps the report text the same whatever the server's
                    // culture is; ToString(4) gives all four parts of the runtime version, for
                    // example 4.0.30319.42000.
                    result = String.Format(CultureInfo.InvariantCulture,
                        "Assembly \"{0}\" version {1} running on .NET version {2}.",
                        assemblyTitle, assemblyVersion, Environment.Version.ToString(4));
                } catch (Exception ex) {
                    // Reflection failures are logged and an empty string is returned instead of
                    // throwing from a property getter.
                    CaptchaLogging.Trace("Warning",
                        "Unable to access control info", ex);
                }

                return result;
            }
        }

        /// <summary>
        /// Identifies if we are in design mode
        /// </summary>
        public static bool IsDesignMode = HttpContext.Current == null;

    }
}
