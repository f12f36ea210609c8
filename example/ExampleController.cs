/*
 * Serves the example page. On its post, the CaptchaValidation filter tells the action whether the
 * code was right; the action passes that to the view and resets a solved captcha.
 */
using System.Web.Mvc;
using BotDetect.Web.UI.Mvc;

namespace Example {
    public class ExampleController : Controller {
        public ActionResult Index() {
            return View();
        }

        [HttpPost]
        [CaptchaValidation("CaptchaCode", "ExampleCaptcha", "Incorrect code")]
        public ActionResult Index(bool captchaValid) {
            ViewData["CaptchaValid"] = captchaValid;
            if (captchaValid) {
                // The next form asks for a new code
                MvcCaptcha.ResetCaptcha("ExampleCaptcha");
            }
            return View();
        }
    }
}
