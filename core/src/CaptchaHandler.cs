/*
 * Answers each request from the captcha markup by building a fresh CaptchaControl for the id in c,
 * loading that id's saved settings and setting the instance from t, then dispatching on get. Image
 * and sound read the instance's code from the session through StoredCode, so an instance without a
 * code becomes a 404. Sound bytes are kept in the session beside the code, and the
 * CaptchaControl.Code setter removes them whenever a new code is stored. Any exception is logged,
 * the partial response is discarded and an error status is sent.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using DrawingFormat = System.Drawing.Imaging.ImageFormat;

namespace BotDetect.Web {
    /// <summary>
    /// Serves what the captcha markup points at. Its query holds what to get (image, sound,
    /// reload-icon, sound-icon or script), the captcha id (c) and the instance id (t); an image
    /// request with a reload parameter first gives the instance a new code.
    /// Registered in web.config under system.web/httpHandlers as CaptchaHandler.ashx.
    /// </summary>
    public class CaptchaHandler : IHttpHandler, IRequiresSessionState {

        /// <summary>
        /// The handler keeps no state between requests
        /// </summary>
        public bool IsReusable {
            // ASP.NET may serve many requests with one instance; the class has no instance fields
            // and its helpers are static.
            get { return true; }
        }

        /// <summary>
        /// Answers one captcha request; a failure is logged and answered with an error status
        /// </summary>
        public void ProcessRequest(HttpContext context) {
            HttpResponse response = context.Response;
            try {
                // Stops browsers and proxies from reusing an earlier answer, which could show a
                // code that has since been replaced.
                response.Cache.SetCacheability(HttpCacheability.NoCache);
                string get = context.Request.QueryString["get"];
                CaptchaControl captcha = new CaptchaControl(context.Request.QueryString["c"]);
                // Settings such as ImageSize, Locale and IconSize must be loaded before anything
                // is drawn or spoken.
                CaptchaPersistence.Load(captcha, captcha.CaptchaId);
                // Session keys join the captcha id and this instance id, e.g. c=Login and t=abc
                // give "LBD_Code_Login_abc".
                captcha.CurrentInstanceId = context.Request.QueryString["t"];
                switch (get) {
                    case "script":
                        response.ContentType = "text/javascript";
                        // GetManifestResourceStream returns null when the resource is absent; the
                        // copy then throws, and the request is answered with 500.
                        typeof(CaptchaHandler).Assembly.GetManifestResourceStream("Captcha.js").CopyTo(response.OutputStream);
                        break;
                    case "reload-icon":
                    case "sound-icon":
                        // Icons depend only on IconSize (17 or 22 pixels), not on the instance,
                        // and are always sent as PNG.
                        SendImage(response, DrawIcon(captcha.IconSize, get == "reload-icon"), ImageFormat.Png);
                        break;
                    case "image":
                        if (context.Request.QueryString["reload"] != null) {
                            // The result is discarded: this call only makes an unknown instance
                            // fail with 404 before GenerateCode can store a code for it.
                            StoredCode(captcha);
                            captcha.GenerateCode();
                        }
                        string userAgent = context.Request.UserAgent ?? "";
                        // Overrides the loaded ImageFormat for this response only.
                        if (userAgent.Contains("Mac OS X 10_7") && userAgent.Contains("Version/5.1") && userAgent.Contains("Safari")) {
                            captcha.ImageFormat = ImageFormat.Jpeg;
                        }
                        // Reads the code again, so a reload above shows its new code.
                        SendImage(response, DrawImage(captcha, StoredCode(captcha)), captcha.ImageFormat);
                        break;
                    case "sound":
                        string code = StoredCode(captcha);
                        // With None the stored bytes are reused; with Always the null forces a
                        // freshly spoken sound with a new random pitch.
                        byte[] sound = (captcha.SoundRegenerationMode == SoundRegenerationMode.None) ? context.Session[captcha.SessionKey("Sound")] as byte[] : null;
                        if (sound == null) {
                            sound = Speak(captcha, code);
                            context.Session[captcha.SessionKey("Sound")] = sound;
                        }
                        response.ContentType = "audio/wav";
                        response.OutputStream.Write(sound, 0, sound.Length);
                        break;
                    default:
                        // Caught below and answered with status 400; a missing get parameter also
                        // lands here.
                        throw new HttpException(400, "Unknown captcha request: " + get);
                }
            } catch (Exception ex) {
                CaptchaLogging.Error("CaptchaHandler", "Captcha request " + context.Request.Url + " failed", ex);
                response.Clear();
                HttpException httpException = ex as HttpException;
                // HttpExceptions carry their own status (400 or 404); anything else becomes 500.
                response.StatusCode = (httpException == null) ? 500 : httpException.GetHttpCode();
            }
        }

        /// <summary>
        /// Validate sets the code to null, so after a validation every image or sound request for
        /// that instance gets 404.
        /// </summary>
        private static string StoredCode(CaptchaControl captcha) {
            string code = captcha.Code;
            if (code == null) {
                throw new HttpException(404, "Unknown captcha instance " + captcha.CurrentInstanceId + " of captcha " + captcha.CaptchaId);
            }
            return code;
        }

        private static void SendImage(HttpResponse response, Bitmap image, ImageFormat format) {
            using (image)
            using (MemoryStream stream = new MemoryStream()) {
                // GDI+ needs a seekable stream to write PNG, so the image is encoded into memory
                // before being copied to the response.
                image.Save(stream, (format == ImageFormat.Jpeg) ? DrawingFormat.Jpeg : DrawingFormat.Png);
                response.ContentType = (format == ImageFormat.Jpeg) ? "image/jpeg" : "image/png";
                stream.WriteTo(response.OutputStream);
            }
        }

        /// <summary>
        /// Draws the code, each character turned a little, over the ImageStyle's noise; the image
        /// leaves room for a text help link below it
        /// </summary>
        private static Bitmap DrawImage(CaptchaControl captcha, string code) {
            captcha.Raise(new GeneratingCaptchaImageEventArgs { Code = code });
            int width = captcha.ImageSize.Width;
            // A text help link takes HelpLinkHeight (12 pixels) from the image: the default 250x50
            // becomes 250x38.
            int height = (captcha.HelpLinkEnabled && captcha.HelpLinkMode == HelpLinkMode.Text) ? captcha.AdjustedHeight : captcha.ImageSize.Height;
            // The width is split into Length + 1 slots and characters are centred on the inner
            // boundaries: 250 / 6 = 41.7, centres at 41.7, 83.3 … 208.3.
            float step = (float)width / (code.Length + 1);
            Random random = new Random();
            Bitmap image = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(image))
            using (Pen pen = new Pen(captcha.CustomDarkColor))
            using (Brush brush = new SolidBrush(captcha.CustomDarkColor))
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Min(height * 0.6f, step * 1.2f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(captcha.CustomLightColor);
                switch (captcha.ImageStyle) {
                    case ImageStyle.Lines:
                        for (int i = 0; i < 12; i++) {
                            graphics.DrawLine(pen, random.Next(width), random.Next(height), random.Next(width), random.Next(height));
                        }
                        break;
                    case ImageStyle.Dots:
                        // Dot count scales with the area: 250 × 38 / 40 = 237 with integer
                        // division.
                        for (int i = 0; i < width * height / 40; i++) {
                            graphics.FillEllipse(brush, random.Next(width), random.Next(height), 2, 2);
                        }
                        break;
                }
                for (int i = 0; i < code.Length; i++) {
                    // Moves the origin to the character's centre so that the rotation turns it
                    // about its own middle.
                    graphics.TranslateTransform(step * (i + 1), height / 2f);
                    // Next's upper bound is exclusive, so the angle is -25 to 25 degrees.
                    graphics.RotateTransform(random.Next(-25, 26));
                    graphics.DrawString(code[i].ToString(), font, brush, 0, 0, centered);
                    // Without the reset, translations and rotations would pile up from one
                    // character to the next.
                    graphics.ResetTransform();
                }
            }
            // Handlers see the bitmap before it is encoded; SendImage disposes it afterwards, so
            // it must not be kept.
            captcha.Raise(new GeneratedCaptchaImageEventArgs { Code = code, Image = image });
            return image;
        }

        /// <summary>
        /// A reload icon (a circular arrow) or a sound icon (a speaker), drawn on a 22 pixel grid
        /// scaled to the size asked for
        /// </summary>
        private static Bitmap DrawIcon(int size, bool reload) {
            Bitmap icon = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(icon))
            using (Pen pen = new Pen(Color.DimGray, 2.5f))
            using (Brush brush = new SolidBrush(Color.DimGray)) {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Lets the coordinates below stay in 22-pixel units; for 17-pixel icons everything
                // is scaled by 17/22.
                graphics.ScaleTransform(size / 22f, size / 22f);
                if (reload) {
                    graphics.DrawArc(pen, 4, 4, 14, 14, 30, 300);
                    graphics.FillPolygon(brush, new[] { new PointF(20.5f, 5f), new PointF(13.5f, 9f), new PointF(19.5f, 12f) });
                } else {
                    graphics.FillPolygon(brush, new[] { new PointF(2, 8), new PointF(6, 8), new PointF(11, 3), new PointF(11, 19), new PointF(6, 14), new PointF(2, 14) });
                    graphics.DrawArc(pen, 9, 7, 6, 8, -60, 120);
                    graphics.DrawArc(pen, 8, 3, 12, 16, -60, 120);
                }
            }
            return icon;
        }

        /// <summary>
        /// The code spelled character by character by espeak-ng, in the Locale's voice, at the
        /// SoundStyle's speed and a random pitch, as WAV
        /// </summary>
        private static byte[] Speak(CaptchaControl captcha, string code) {
            captcha.Raise(new GeneratingCaptchaSoundEventArgs { Code = code });
            // Written to a file, so that espeak-ng gives the WAV header its real sizes
            string file = Path.GetTempFileName();
            try {
                // The flags read SSML from stdin and write WAV to the file, with a lowercase voice
                // name (en-US gives en-us), 90 or 140 words per minute, and a pitch of 30 to 69.
                ProcessStartInfo speech = new ProcessStartInfo("espeak-ng", string.Format(CultureInfo.InvariantCulture,
                    "-m --stdin -w \"{0}\" -v {1} -s {2} -p {3}", file,
                    captcha.Locale.ToLowerInvariant(), (captcha.SoundStyle == SoundStyle.Slow) ? 90 : 140, new Random().Next(30, 70)));
                speech.UseShellExecute = false;
                speech.RedirectStandardInput = true;
                using (Process process = Process.Start(speech)) {
                    // Escaping keeps characters such as < or & from breaking the markup; say-as
                    // characters makes each character be spelled out.
                    process.StandardInput.Write("<say-as interpret-as=\"characters\">" + SecurityElement.Escape(code) + "</say-as>");
                    // Closing stdin marks the end of the input; waiting for exit before closing it
                    // would leave espeak-ng waiting for more.
                    process.StandardInput.Close();
                    process.WaitForExit();
                    if (process.ExitCode != 0) {
                        throw new InvalidOperationException("espeak-ng exited with code " + process.ExitCode);
                    }
                }
                byte[] sound = File.ReadAllBytes(file);
                captcha.Raise(new GeneratedCaptchaSoundEventArgs { Code = code, Sound = sound });
                return sound;
            } finally {
                // GetTempFileName creates the file, so it is deleted whether speaking succeeded or
                // threw.
                File.Delete(file);
            }
        }

        /// <summary>
        /// A warning paragraph when this handler is not registered in the site's web.config,
        /// else an empty string
        /// </summary>
        public static string HtmlReport() {
            HttpHandlersSection handlers = WebConfigurationManager.GetSection("system.web/httpHandlers") as HttpHandlersSection;
            // Matches on the type name's prefix, so type strings that also name an assembly, such
            // as "BotDetect.Web.CaptchaHandler, SomeAssembly", count as registered.
            if ((handlers != null) && handlers.Handlers.Cast<HttpHandlerAction>().Any(handler => handler.Type.StartsWith(typeof(CaptchaHandler).FullName, StringComparison.Ordinal))) {
                return string.Empty;
            }
            return string.Format("<p class=\"LBD_Warning\">The captcha handler is not registered: add {0} to system.web/httpHandlers in web.config.</p>", typeof(CaptchaHandler).FullName);
        }
    }
}
