using System;
using System.Collections.Generic;

namespace BotDetect {
    /// <summary>
    /// Identity of a captcha (its id and current instance) and the shared registry of its event
    /// handlers: one handler per captcha id and event, raised by every control with that id.
    /// </summary>
    public abstract class CaptchaBase {

        private static readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="captchaId">captcha identifier</param>
        protected CaptchaBase(string captchaId) {
            CaptchaId = captchaId;
        }

        /// <summary>
        /// Unique id of the captcha
        /// </summary>
        public string CaptchaId { get; private set; }

        /// <summary>
        /// Instance id of the captcha shown by the current request, or of the instance the
        /// current request serves or validates
        /// </summary>
        public string CurrentInstanceId { get; internal set; }

        /// <summary>
        /// Raises the handler registered for this captcha id and the event of the given arguments
        /// </summary>
        internal T Raise<T>(T args) where T : CaptchaEventArgs {
            args.CaptchaId = CaptchaId;
            args.InstanceId = CurrentInstanceId;
            Delegate handler;
            lock (handlers) {
                handlers.TryGetValue(typeof(T).Name + "/" + CaptchaId, out handler);
            }
            EventHandler<T> typed = handler as EventHandler<T>;
            if (typed != null) {
                typed(this, args);
            }
            return args;
        }

        /// <summary>
        /// Keeps the handler for the given captcha id and event; a null handler removes it
        /// </summary>
        protected static void RegisterHandler<T>(string captchaId, EventHandler<T> handler) where T : CaptchaEventArgs {
            lock (handlers) {
                handlers[typeof(T).Name + "/" + captchaId] = handler;
            }
        }

        /// <summary>Registers the handler of GeneratingCaptchaCode for the captcha id</summary>
        public static void RegisterGeneratingCaptchaCodeHandler(string captchaId, EventHandler<GeneratingCaptchaCodeEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of GeneratedCaptchaCode for the captcha id</summary>
        public static void RegisterGeneratedCaptchaCodeHandler(string captchaId, EventHandler<GeneratedCaptchaCodeEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of GeneratingCaptchaImage for the captcha id</summary>
        public static void RegisterGeneratingCaptchaImageHandler(string captchaId, EventHandler<GeneratingCaptchaImageEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of GeneratedCaptchaImage for the captcha id</summary>
        public static void RegisterGeneratedCaptchaImageHandler(string captchaId, EventHandler<GeneratedCaptchaImageEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of GeneratingCaptchaSound for the captcha id</summary>
        public static void RegisterGeneratingCaptchaSoundHandler(string captchaId, EventHandler<GeneratingCaptchaSoundEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of GeneratedCaptchaSound for the captcha id</summary>
        public static void RegisterGeneratedCaptchaSoundHandler(string captchaId, EventHandler<GeneratedCaptchaSoundEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of ValidatingUserInput for the captcha id</summary>
        public static void RegisterValidatingUserInputHandler(string captchaId, EventHandler<ValidatingUserInputEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }

        /// <summary>Registers the handler of ValidatedUserInput for the captcha id</summary>
        public static void RegisterValidatedUserInputHandler(string captchaId, EventHandler<ValidatedUserInputEventArgs> handler) {
            RegisterHandler(captchaId, handler);
        }
    }
}
