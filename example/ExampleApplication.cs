using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BotDetect;
using BotDetect.Logging;

namespace Example {
    /// <summary>
    /// The example site: one page with a captcha, and the post that validates it
    /// </summary>
    public class ExampleApplication : HttpApplication {
        protected void Application_Start() {
            CaptchaLogging.LoggingProvider = Log4NetLoggingProvider.Instance;
            // The captcha handler is served by web.config's httpHandlers, not by MVC
            RouteTable.Routes.IgnoreRoute("{resource}.ashx/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "", new { controller = "Example", action = "Index" });
        }
    }
}
