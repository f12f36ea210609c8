/*
 * Runs captcha requests through System.Web without a server. Each call builds a TestRequest, wraps
 * it in a new HttpContext made current, and attaches the one session the TestUser keeps, so
 * settings and codes stored by one request are found by the next. Render, Post and Get stand for
 * the page, the form post through CaptchaValidationAttribute, and a handler URL. TestRequest
 * answers the runtime's questions about the request and records the status, content type and body
 * sent back.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using BotDetect.Web;
using BotDetect.Web.UI.Mvc;

/// <summary>
/// One user of a site: each call is a request of theirs, all sharing one session, run through
/// System.Web as the site would run it.
/// </summary>
class TestUser {
    /// <summary>
    /// The shared session: id test, timeout 20, cookies, in-process. Every request of this user
    /// gets this same container.
    /// </summary>
    private readonly HttpSessionStateContainer session = new HttpSessionStateContainer("test", new SessionStateItemCollection(),
        new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);

    static TestUser() {
        // The application the requests belong to: rooted at /, in the tests' folder, with no web.config
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
    }

    public TestRequest Request(string query, string form = null, string userAgent = null) {
        TestRequest request = new TestRequest(query, form, userAgent);
        // Replacing HttpContext.Current makes every captcha call that follows see this request
        // until the next Request call.
        HttpContext.Current = new HttpContext(request);
        // Attaching the same container is what lets, for example, CaptchaPersistence.Load find
        // what an earlier Save stored.
        SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, session);
        return request;
    }

    /// <summary>The page: Html.Captcha in a view</summary>
    public string Render(MvcCaptcha captcha) {
        Request("");
        // The helper renders against the request made current just above.
        return new System.Web.Mvc.HtmlHelper(new ViewContext(), new ViewPage()).Captcha(captcha).ToHtmlString();
    }

    /// <summary>The post, through the filter the site puts on its action</summary>
    public ActionExecutingContext Post(string form) {
        Request("", form);
        // The context carries the current request, empty route data and a bare controller, whose
        // ModelState receives the filter's error message.
        ActionExecutingContext context = new ActionExecutingContext {
            HttpContext = new HttpContextWrapper(HttpContext.Current), RouteData = new RouteData(), Controller = new TestController()
        };
        // The filter's result is read back from this dictionary as captchaValid.
        context.ActionParameters = new System.Collections.Generic.Dictionary<string, object>();
        // Same arguments as the example controller's attribute: the input field, the captcha id
        // and the error message.
        new CaptchaValidationAttribute("CaptchaCode", "ExampleCaptcha", "Incorrect code").OnActionExecuting(context);
        return context;
    }

    /// <summary>A request for one of the handler's URLs</summary>
    public TestRequest Get(string url, string userAgent = null) {
        // Only the query string is passed on; for example, /CaptchaHandler.ashx?get=image&c=X&t=Y
        // gives get=image&c=X&t=Y. A URL without ? is passed whole, because IndexOf returns -1 and
        // Substring(0) keeps everything.
        TestRequest request = Request(url.Substring(url.IndexOf('?') + 1), null, userAgent);
        new CaptchaHandler().ProcessRequest(HttpContext.Current);
        // Flushing pushes the buffered response into the TestRequest, which fills Status,
        // ContentType and Body before the caller reads them.
        HttpContext.Current.Response.Flush();
        return request;
    }

    class TestController : Controller { }
}

/// <summary>
/// The server's side of one request: what it asks and what the response sends
/// </summary>
class TestRequest : HttpWorkerRequest {
    public readonly MemoryStream Body = new MemoryStream();
    public int Status;
    public string ContentType;
    private readonly string query;
    private readonly byte[] form;
    private readonly string userAgent;

    public TestRequest(string query, string form, string userAgent) {
        this.query = query;
        // The form is sent as ASCII bytes; null means a GET with no body.
        this.form = (form == null) ? null : Encoding.ASCII.GetBytes(form);
        this.userAgent = userAgent;
    }

    /// <summary>
    /// Content type and length are given only for posts, so System.Web parses the body as a
    /// url-encoded form.
    /// </summary>
    public override string GetKnownRequestHeader(int index) {
        if (index == HeaderUserAgent) return userAgent;
        if (form == null) return null;
        if (index == HeaderContentType) return "application/x-www-form-urlencoded";
        return (index == HeaderContentLength) ? form.Length.ToString() : null;
    }
    public override byte[] GetPreloadedEntityBody() { return form; }
    /// <summary>
    /// The whole body is preloaded, so the runtime asks for no further reads.
    /// </summary>
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    /// <summary>
    /// The verb follows the form: any form body, even an empty one, makes a POST.
    /// </summary>
    public override string GetHttpVerbName() { return (form == null) ? "GET" : "POST"; }
    public override string GetQueryString() { return query; }
    public override string GetRawUrl() { return "/Example?" + query; }
    public override string GetUriPath() { return "/Example"; }
    public override string GetFilePath() { return "/Example"; }
    /// <summary>
    /// Every virtual path maps to the tests' folder.
    /// </summary>
    public override string MapPath(string virtualPath) { return AppDomain.CurrentDomain.BaseDirectory; }
    public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
    /// <summary>
    /// The content type is recorded whether it is sent as a known header here or by name below.
    /// </summary>
    public override void SendKnownResponseHeader(int index, string value) { if (index == HeaderContentType) ContentType = value; }
    public override void SendUnknownResponseHeader(string name, string value) { if (name == "Content-Type") ContentType = value; }
    public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
    public override void SendResponseFromFile(string filename, long offset, long length) { }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
    public override void FlushResponse(bool finalFlush) { }
    public override void EndOfRequest() { }
    public override string GetHttpVersion() { return "HTTP/1.0"; }
    public override string GetLocalAddress() { return "127.0.0.1"; }
    public override int GetLocalPort() { return 80; }
    public override string GetRemoteAddress() { return "127.0.0.1"; }
    public override int GetRemotePort() { return 50000; }
}
