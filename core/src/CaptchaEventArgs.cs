using System;
using System.Drawing;

namespace BotDetect {
    /// <summary>
    /// What every captcha event carries: the captcha id, the instance and its code
    /// </summary>
    public class CaptchaEventArgs : EventArgs {
        /// <summary>Captcha identifier</summary>
        public string CaptchaId { get; internal set; }

        /// <summary>Instance the event is raised for</summary>
        public string InstanceId { get; internal set; }

        /// <summary>
        /// Captcha code of the instance; a GeneratingCaptchaCode handler may set it to a prepared
        /// code, which is then used instead of a generated one
        /// </summary>
        public string Code { get; set; }
    }

    /// <summary>The settings are loaded and the control is about to start a new instance</summary>
    public class InitializedCaptchaControlEventArgs : CaptchaEventArgs { }

    /// <summary>A captcha code is about to be generated</summary>
    public class GeneratingCaptchaCodeEventArgs : CaptchaEventArgs { }

    /// <summary>A captcha code has been generated and stored</summary>
    public class GeneratedCaptchaCodeEventArgs : CaptchaEventArgs { }

    /// <summary>A captcha image is about to be drawn</summary>
    public class GeneratingCaptchaImageEventArgs : CaptchaEventArgs { }

    /// <summary>A captcha image has been drawn</summary>
    public class GeneratedCaptchaImageEventArgs : CaptchaEventArgs {
        /// <summary>The image about to be sent</summary>
        public Bitmap Image { get; internal set; }
    }

    /// <summary>A captcha sound is about to be spoken</summary>
    public class GeneratingCaptchaSoundEventArgs : CaptchaEventArgs { }

    /// <summary>A captcha sound has been spoken</summary>
    public class GeneratedCaptchaSoundEventArgs : CaptchaEventArgs {
        /// <summary>The sound about to be sent, as WAV bytes</summary>
        public byte[] Sound { get; internal set; }
    }

    /// <summary>A user input is about to be compared with the stored code</summary>
    public class ValidatingUserInputEventArgs : CaptchaEventArgs {
        /// <summary>Text the user entered</summary>
        public string UserInput { get; internal set; }
    }

    /// <summary>A user input has been compared with the stored code</summary>
    public class ValidatedUserInputEventArgs : ValidatingUserInputEventArgs {
        /// <summary>Whether the input matched the code</summary>
        public bool IsHuman { get; internal set; }
    }
}
