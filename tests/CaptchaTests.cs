/*
 * Drives the MVC captcha end to end through TestUser: markup from Html.Captcha, posts through
 * CaptchaValidationAttribute, and image, sound and error responses from CaptchaHandler.
 * GeneratedCaptchaCode handlers fill the code field, so a test renders first and then posts or
 * requests with that code. The tests change statics: HttpContext.Current, CaptchaConfiguration,
 * MvcCaptcha.BannedSequences and the logging provider. So they run one at a time, and finally
 * blocks put changed settings back.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using BotDetect;
using BotDetect.Configuration;
using BotDetect.Logging;
using BotDetect.Web;
using BotDetect.Web.UI.Mvc;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CaptchaTests {
    private readonly TestUser user = new TestUser();
    /// <summary>
    /// Collects the log4net events raised during the test. The constructor adds it as an appender,
    /// and xUnit builds a new class instance for each test, so each test reads a fresh appender.
    /// </summary>
    private readonly MemoryAppender log = new MemoryAppender();
    /// <summary>
    /// The last code passed to a GeneratedCaptchaCode handler; a later render or image reload
    /// overwrites it.
    /// </summary>
    private string code;

    public CaptchaTests() {
        // Set before any request so that library errors and traces reach log4net, where the
        // logging tests read them back from the appender.
        CaptchaLogging.LoggingProvider = Log4NetLoggingProvider.Instance;
        BasicConfigurator.Configure(log);
    }

    /// <summary>The example site's captcha, rendered; the code it got is in 'code'</summary>
    private MvcCaptcha Rendered(out string markup) {
        // The input id matches the form field name that Post sends and that the validation
        // attribute reads.
        MvcCaptcha captcha = new MvcCaptcha("ExampleCaptcha") { UserInputClientID = "CaptchaCode" };
        captcha.GeneratedCaptchaCode += (sender, e) => code = e.Code;
        markup = user.Render(captcha);
        return captcha;
    }

    private ActionExecutingContext Post(MvcCaptcha captcha, string input) {
        // The instance field is named LBD_VCID_ plus the captcha id, as rendered. Its value ties
        // the post to this rendered instance's code; for example, input wrong gives
        // CaptchaCode=wrong&LBD_VCID_ExampleCaptcha= followed by the instance id.
        return user.Post("CaptchaCode=" + input + "&LBD_VCID_ExampleCaptcha=" + captcha.CurrentInstanceId);
    }

    [Fact]
    public void Captcha_RendersImageHelpLinkIconsScriptAndInstanceField() {
        string markup;
        MvcCaptcha captcha = Rendered(out markup);
        // The image URL carries the captcha id in c and the instance id in t; the image tag and
        // the script setup both use it.
        string image = "/CaptchaHandler.ashx?get=image&c=ExampleCaptcha&t=" + captcha.CurrentInstanceId;
        // What stays once the comments that hide white space are taken out
        string shown = Regex.Replace(markup, "<!--.*?-->", "", RegexOptions.Singleline);
        Assert.Contains("<a target=\"_blank\" href=\"https://en.wikipedia.org/wiki/CAPTCHA\" title=\"What is a CAPTCHA?\" onclick=\"ExampleCaptcha.OnHelpLinkClick(); return ExampleCaptcha.FollowHelpLink;\"><img class=\"LBD_CaptchaImage\" id=\"ExampleCaptcha_CaptchaImage\" src=\"" + image + "\"", shown);
        Assert.Contains("onclick=\"ExampleCaptcha.ReloadImage(); this.blur(); return false;\"", shown);
        Assert.Contains("<a class=\"LBD_SoundLink\" id=\"ExampleCaptcha_SoundLink\" href=\"/CaptchaHandler.ashx?get=sound", shown);
        Assert.Contains("<div class=\"LBD_Placeholder\" id=\"ExampleCaptcha_AudioPlaceholder\">", shown);
        Assert.Contains("<script type=\"text/javascript\" src=\"/CaptchaHandler.ashx?get=script", shown);
        Assert.Contains("var ExampleCaptcha = new Captcha({\"image\":\"" + image + "\"", shown);
        Assert.Contains("<input type=\"hidden\" name=\"LBD_VCID_ExampleCaptcha\" id=\"LBD_VCID_ExampleCaptcha\" value=\"" + captcha.CurrentInstanceId + "\" />", shown);
        Assert.Contains("width: 275px !important; height: 50px", shown);
        // No web.config exists in the tests' folder, so the handler warning shows. The user's
        // shared session keeps any session warning out.
        Assert.Contains("The captcha handler is not registered", shown);
        Assert.DoesNotContain("session", shown);
    }

    [Fact]
    public void Captcha_TextHelpLinkShrinksImageAndTabIndexAdvances() {
        // TabIndex 5 goes to the help link, and the reload and sound links take 6 and 7 after it.
        MvcCaptcha captcha = new MvcCaptcha("TextLinkCaptcha") { TabIndex = 5 };
        captcha.CaptchaControl.HelpLinkMode = HelpLinkMode.Text;
        string markup = user.Render(captcha);
        Assert.Contains("style=\"width:250px; height:38px;\"><img class=\"LBD_CaptchaImage\"", markup);
        Assert.Contains("title=\"What is a CAPTCHA?\" tabindex=\"5\"", markup);
        Assert.Contains("tabindex=\"6\" onclick=\"TextLinkCaptcha.ReloadImage()", markup);
        Assert.Contains("tabindex=\"7\" onclick=\"TextLinkCaptcha.PlaySound()", markup);
        // The image the handler draws leaves the room too
        Assert.Equal(38, Image.FromStream(user.Get(captcha.CaptchaControl.CaptchaImageUrl).Body).Height);
    }

    [Fact]
    public void Captcha_WithoutSessionWarns() {
        // Clearing the current context leaves the render with no request or session. The expected
        // paragraph is the text SessionTroubleshooting.HtmlReport gives when
        // CaptchaControl.Session is null.
        HttpContext.Current = null;
        string markup = new System.Web.Mvc.HtmlHelper(new ViewContext(), new ViewPage()).Captcha(new MvcCaptcha("NoSession")).ToHtmlString();
        Assert.Contains("<p class=\"LBD_Warning\">Captcha NoSession cannot be validated: the request has no session state.</p>", markup);
    }

    [Fact]
    public void Post_PassesWithStoredCodeInAnyCase_AndStaysSolvedUntilReset() {
        string markup;
        MvcCaptcha captcha = Rendered(out markup);
        // The lower-cased stored code still passes, so the check ignores case. The filter writes
        // the result to the action parameter, the route data and the model state.
        ActionExecutingContext post = Post(captcha, code.ToLowerInvariant());
        Assert.Equal(true, post.ActionParameters["captchaValid"]);
        Assert.Equal(true, post.RouteData.Values["BotDetectCaptchaValid"]);
        Assert.True(post.Controller.ViewData.ModelState.IsValid);
        Assert.True(MvcCaptcha.IsCaptchaSolved("ExampleCaptcha"));
        // Once solved, a post passes without its input being read
        Assert.Equal(true, Post(captcha, "wrong").ActionParameters["captchaValid"]);
        // Reset clears the solved state, so the next post must answer a fresh code.
        MvcCaptcha.ResetCaptcha("ExampleCaptcha");
        Assert.False(MvcCaptcha.IsCaptchaSolved("ExampleCaptcha"));
    }

    [Theory]
    [InlineData("wrong")]
    [InlineData("")]
    [InlineData(null)]
    public void Post_FailsWithWrongOrMissingInput(string input) {
        string markup;
        MvcCaptcha captcha = Rendered(out markup);
        // The null case posts the right code but no instance field, which leaves validation with
        // no instance to check.
        ActionExecutingContext post = (input == null) ? user.Post("CaptchaCode=" + code) : Post(captcha, input);
        Assert.Equal(false, post.ActionParameters["captchaValid"]);
        Assert.Equal(false, post.RouteData.Values["BotDetectCaptchaValid"]);
        Assert.Equal("Incorrect code", post.Controller.ViewData.ModelState["CaptchaCode"].Errors.Single().ErrorMessage);
        Assert.False(MvcCaptcha.IsCaptchaSolved("ExampleCaptcha"));
        // A code answers one validation; a post without the instance field validates nothing
        Assert.Equal(input == null, Post(captcha, code).ActionParameters["captchaValid"]);
    }

    [Fact]
    public void Events_PreparedCodeIsShownAndValidated() {
        MvcCaptcha captcha = new MvcCaptcha("EventCaptcha");
        List<string> raised = new List<string>();
        captcha.InitializedCaptchaControl += (sender, e) => raised.Add("initialized " + e.CaptchaId);
        // Setting e.Code replaces the generated code, so the image shows PREP1 and validation
        // expects it.
        captcha.GeneratingCaptchaCode += (sender, e) => e.Code = "PREP1";
        captcha.GeneratedCaptchaImage += (sender, e) => raised.Add("image " + e.Code + " " + e.Image.Width);
        captcha.ValidatedUserInput += (sender, e) => raised.Add("validated " + e.UserInput + " " + e.IsHuman);
        user.Render(captcha);
        // Requesting the image URL draws the image and raises GeneratedCaptchaImage, which puts
        // that event between the other two.
        user.Get(captcha.CaptchaControl.CaptchaImageUrl);
        Assert.True(captcha.Validate("prep1", captcha.CurrentInstanceId));
        Assert.Equal(new[] { "initialized EventCaptcha", "image PREP1 250", "validated prep1 True" }, raised);
    }

    [Fact]
    public void ControlInfo_NamesAssemblyAndRuntime() {
        // The string must name the assembly and its four-part version, then the runtime's
        // four-part version, and end in a full stop.
        Assert.Matches(@"^Assembly ""Captcha.Mvc"" version 1\.0\.0\.0 running on \.NET version \d+\.\d+\.\d+\.\d+\.$", MvcCaptcha.ControlInfo);
    }

    [Fact]
    public void Log4NetProvider_WritesErrorsAndTraces() {
        CaptchaLogging.Error("Handler", "failed", null);
        CaptchaLogging.Trace("Warning", "traced", null);
        // Errors go to the logger ErrorLogger at ERROR and traces to DebugLogger at DEBUG. Each
        // message is category, colon and message, as CaptchaLogging.Format builds it with no
        // exception.
        Assert.Equal(new[] { "ErrorLogger ERROR Handler: failed", "DebugLogger DEBUG Warning: traced" },
            log.GetEvents().Select(e => e.LoggerName + " " + e.Level + " " + e.RenderedMessage));
    }

    [Fact]
    public void TestMode_GivesTheSameCodeEveryTimeAndWarns() {
        // This setting is static and shared by every test, so the finally block turns it off
        // again.
        CaptchaConfiguration.CaptchaCodes.TestMode.Enabled = true;
        try {
            string markup;
            Rendered(out markup);
            string first = code;
            Rendered(out markup);
            // Two renders of separate instances get the same code while test mode is on.
            Assert.Equal(first, code);
            Assert.Contains("<p class=\"LBD_Warning\">Test Mode Enabled</p>", markup);
        } finally {
            CaptchaConfiguration.CaptchaCodes.TestMode.Enabled = false;
        }
    }

    [Fact]
    public void Code_ComesFromTheCustomSetAndHoldsNoBannedSequence() {
        // With only A and B allowed and a banned, the only 4-character code left is BBBB, so the
        // assertion also shows that banned sequences match regardless of case.
        CaptchaConfiguration.CaptchaCodes.CharacterSets["AB"] = "AB";
        MvcCaptcha.BannedSequences = new List<string> { "a" };
        try {
            MvcCaptcha captcha = new MvcCaptcha("ExampleCaptcha") { CustomCharacterSetName = "AB", CodeLength = 4 };
            captcha.GeneratedCaptchaCode += (sender, e) => code = e.Code;
            user.Render(captcha);
            Assert.Equal("BBBB", code);
        } finally {
            // BannedSequences is static, so it is emptied again for the other tests.
            MvcCaptcha.BannedSequences = new List<string>();
        }
    }

    /// <summary>
    /// The first byte checks that the body really is in the reported format. The third case expects
    /// JPEG for that browser string even though PNG is set.
    /// </summary>
    [Theory]
    [InlineData(ImageFormat.Png, null, "image/png", 0x89)]
    [InlineData(ImageFormat.Jpeg, null, "image/jpeg", 0xFF)]
    [InlineData(ImageFormat.Png, "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_7_3) AppleWebKit/534.53.11 (KHTML, like Gecko) Version/5.1.3 Safari/534.53.10", "image/jpeg", 0xFF)]
    public void Image_IsSentInItsSizeAndFormat(ImageFormat format, string userAgent, string contentType, int firstByte) {
        MvcCaptcha captcha = new MvcCaptcha("ImageCaptcha") { ImageSize = new Size(200, 60), ImageFormat = format };
        user.Render(captcha);
        // The user agent reaches the handler through the header that TestRequest returns for
        // HeaderUserAgent.
        TestRequest image = user.Get(captcha.CaptchaControl.CaptchaImageUrl, userAgent);
        Assert.Equal(contentType, image.ContentType);
        Assert.Equal(firstByte, image.Body.ToArray()[0]);
        Assert.Equal(new Size(200, 60), Image.FromStream(image.Body).Size);
    }

    [Fact]
    public void Reload_ChangesTheCodeValidationExpects() {
        string markup;
        MvcCaptcha captcha = Rendered(out markup);
        string first = code;
        // reload=1 makes the handler generate a new code for the same instance, and the handler
        // attached in Rendered records it.
        Assert.Equal(200, user.Get(captcha.CaptchaControl.CaptchaImageUrl + "&reload=1").Status);
        Assert.NotEqual(first, code);
        // Validation under the unchanged instance id now expects the new code.
        Assert.True(MvcCaptcha.Validate("ExampleCaptcha", code, captcha.CurrentInstanceId));
    }

    [Fact]
    public void Sound_IsSpokenAsWavAndSentAgainForTheSameCode() {
        string markup;
        MvcCaptcha captcha = Rendered(out markup);
        TestRequest sound = user.Get(captcha.CaptchaControl.CaptchaSoundUrl);
        Assert.Equal("audio/wav", sound.ContentType);
        // A WAV file starts with the ASCII bytes RIFF.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(sound.Body.ToArray(), 0, 4));
        Assert.True(sound.Body.Length > 20000);
        // A second request for the same code returns byte-identical audio.
        Assert.Equal(sound.Body.ToArray(), user.Get(captcha.CaptchaControl.CaptchaSoundUrl).Body.ToArray());
    }

    [Fact]
    public void UnknownInstance_GetsAnErrorStatusAndIsLogged() {
        string markup;
        Rendered(out markup);
        // t names an instance that was never rendered, so the handler answers 404 and logs a
        // single error that names both ids.
        Assert.Equal(404, user.Get("/CaptchaHandler.ashx?get=image&c=ExampleCaptcha&t=unknown").Status);
        Assert.Contains("Unknown captcha instance unknown of captcha ExampleCaptcha", log.GetEvents().Single(e => e.LoggerName == "ErrorLogger").RenderedMessage);
    }
}
