/*
 * Builds the HTML for a BotDetect captcha as an MVC HtmlHelper extension, returning it as an
 * IHtmlString so Razor does not encode it again. Captcha first saves the captcha's settings, then
 * passes one StringBuilder and the underlying CaptchaControl through internal render helpers in a
 * fixed order: warnings, outer div, image (with optional help link), icons, client scripts and
 * hidden fields. The helpers share the control's TabIndex, and each focusable link advances it, so
 * their call order fixes the tab order of the links. Markup between tags is wrapped in HTML
 * comments so that line breaks and indentation do not become visible whitespace. On postback,
 * CaptchaValidationAttribute reads the instance key that the hidden fields write.
 */
using System.Text;
using System.Web;
using System.Web.Mvc;
using BotDetect.Configuration;
using BotDetect.Web;

namespace BotDetect.Web.UI.Mvc
{
    /// <summary>
    ///   Represents a custom Html Helper intended to simplify generation of markup for MVC3 views
    ///   Uses the 'Captcha' namespace.
    /// </summary>
    public static class CaptchaHtmlHelper
    {
        /// <summary>
        ///   Generates the html markup for a Captcha using the internal Captcha system.
        ///   Uses the 'Captcha' namespace.
        ///   Before rendering the Captcha markup, automatically calls SaveSettings so that control values may be restored 
        ///   during the validation of the user input.
        /// </summary>
        /// <param name="helper">An instance of HtmlHelper</param>
        /// <param name="captchaInstance">A BotDetect class instance.</param>
        /// <returns>A string containing Captcha markup.</returns>
        public static IHtmlString Captcha(this System.Web.Mvc.HtmlHelper helper, object captchaInstance)
        {
            // captchaInstance must be an MvcCaptcha; any other type gives null here, and the
            // SaveSettings call below then throws.
            MvcCaptcha captcha = captchaInstance as MvcCaptcha;
            // Store the captcha settings
            captcha.SaveSettings();
            // Get the CaptchaControl instance underlying the MvcCaptcha instance
            CaptchaControl captchaControl = captcha.CaptchaControl;
            // Use the CaptchaControl to generate the captcha markup
            StringBuilder markupStringer = new StringBuilder();
            // Warnings come before the captcha div, so they show above the captcha rather than
            // inside its fixed-size box.
            markupStringer.AppendLine();
            // Each warning helper appends its own line, so this always adds three lines, even when
            // a report is empty.
            RenderWarnings(markupStringer, captchaControl);
            // The outer div is sized to the control's total width and height, which can be larger
            // than the image alone because it also holds the icons.
            markupStringer.AppendFormat("  <div class=\"LBD_CaptchaDiv\" id=\"{0}_CaptchaDiv\" style=\"width: {1}px !important; height: {2}px !important;\">",
                captchaControl.CaptchaId,
                captchaControl.TotalWidth,
                captchaControl.TotalHeight);
            // This opens an HTML comment that the next fragment closes with " -->". From here on,
            // each fragment starts by closing the open comment and ends by opening a new one, so
            // the line breaks between tags stay inside comments.
            markupStringer.AppendLine("<!--");
            // The order matters. The image fragment ends either with an open comment for the icons
            // div or with a closed comment when no icons follow, and the tab indexes are handed
            // out in this sequence.
            RenderCaptchaImageMarkup(markupStringer, captchaControl);
            RenderCaptchaIcons(markupStringer, captchaControl);
            RenderScriptIncludes(markupStringer, captchaControl);
            // The hidden fields sit inside the outer div and are posted with the form.
            RenderHiddenFields(markupStringer, captchaControl);
            // At this point the last comment has already been closed, either by the image fragment
            // or by the icons div, so the closing tag is real markup.
            markupStringer.AppendLine("  </div>");
            markupStringer.AppendLine();
            return new HtmlString(markupStringer.ToString());
        }

        /// <summary>
        /// Appends the test mode notice, then the HTTP handler report, then the session report.
        /// </summary>
        internal static void RenderWarnings(StringBuilder writer, CaptchaControl captchaControl)
        {
            RenderTestModeWarning(writer, captchaControl);
            RenderHttpHandlerWarning(writer, captchaControl);
            RenderSessionWarnings(writer, captchaControl);
        }

        /// <summary>
        /// The check reads global configuration, so every captcha shows the notice while test mode
        /// is on, whatever the control passed in.
        /// </summary>
        internal static void RenderTestModeWarning(StringBuilder writer, CaptchaControl captchaControl)
        {
            // Is captcha 'test mode' is enabled?
            if (CaptchaConfiguration.CaptchaCodes.TestMode.Enabled)
                // issue a test mode warning
                writer.AppendLine(
                    string.Format(@"<p class=""{0}"">Test Mode Enabled</p>", "LBD_Warning")
                    );
        }

        /// <summary>
        /// The report returned by the captcha handler is appended as is, on its own line.
        /// </summary>
        internal static void RenderHttpHandlerWarning(StringBuilder writer, CaptchaControl captchaControl)
        {
            writer.AppendLine(CaptchaHandler.HtmlReport());
        }

        /// <summary>
        /// The session report is built from this control and appended as is.
        /// </summary>
        internal static void RenderSessionWarnings(StringBuilder writer, CaptchaControl captchaControl)
        {
            writer.AppendLine(SessionTroubleshooting.HtmlReport(captchaControl));
        }

        /// <summary>
        /// The inner div is sized to the image alone, while the outer div uses the total size.
        /// </summary>
        internal static void RenderCaptchaImageMarkup(StringBuilder writer, CaptchaControl captchaControl)
        {
            // The captcha image is inside a captcha image div
            writer.AppendFormat(" --><div class=\"LBD_CaptchaImageDiv\" id=\"{0}_CaptchaImageDiv\" style=\"width: {1}px !important; height: {2}px !important;\"><!--",
                captchaControl.CaptchaId,
                captchaControl.ImageSize.Width,
                captchaControl.ImageSize.Height
                );
            writer.AppendLine();
            // HelpLink is not enabled - render plain image
            if (!captchaControl.HelpLinkEnabled)
            {
                // With help links off, the image carries no anchor and takes no tab index.
                RenderPlainImage(writer, captchaControl);
            }
            else
            {
                // A mode other than Image or Text matches no case, and no image markup is written.
                switch (captchaControl.HelpLinkMode)
                {
                    case HelpLinkMode.Image:
                        RenderLinkedImage(writer, captchaControl);
                        break;
                    case HelpLinkMode.Text:
                        RenderPlainImageWithTextLink(writer, captchaControl);
                        break;
                }
            }

            // When icons follow, the comment is left open so that RenderCaptchaIcons can close it.
            // Otherwise it is closed here, because no later fragment expects an open comment.
            if (captchaControl.RenderIcons)
            {
                writer.AppendLine(" --></div><!--");
            }
            else
            {
                writer.AppendLine("  --></div>");
            }
        }

        /// <summary>
        /// The plain image is not focusable, so TabIndex is left unchanged.
        /// </summary>
        internal static void RenderPlainImage(StringBuilder writer, CaptchaControl captchaControl)
        {
            // The captcha image is rendered as a plain image
            writer.AppendFormat("   --><img class=\"LBD_CaptchaImage\" id=\"{0}\" src=\"{1}\" alt=\"{2}\" /><!--",
                captchaControl.ImageClientId,
                captchaControl.CaptchaImageUrl,
                captchaControl.CaptchaImageTooltip
                );
        }

        /// <summary>
        /// Wraps the image in a help link whose onclick calls the client object named by CaptchaId
        /// and returns its FollowHelpLink value. A false value cancels the navigation. For example,
        /// with TabIndex 5, this link gets tabindex 5, and the reload link that follows gets 6.
        /// </summary>
        internal static void RenderLinkedImage(StringBuilder writer, CaptchaControl captchaControl)
        {
            // The captcha image is wrapped inside a help link anchor
            if (captchaControl.IsTabIndexSet)
            {
                // The next link takes the following tab index; -1 stays -1.
                writer.AppendFormat(
                    "   --><a target=\"_blank\" href=\"{3}\" title=\"{6}\" tabindex=\"{5}\" onclick=\"{4}.OnHelpLinkClick(); return {4}.FollowHelpLink;\"><img class=\"LBD_CaptchaImage\" id=\"{0}\" src=\"{1}\" alt=\"{2}\" /></a><!--",
                    captchaControl.ImageClientId,
                    captchaControl.CaptchaImageUrl,
                    captchaControl.CaptchaImageTooltip,
                    captchaControl.HelpPage,
                    captchaControl.CaptchaId,
                    captchaControl.TabIndex,
                    captchaControl.HelpLinkText
                    );
                // Advance the tab index by one, unless it is -1.
                if (captchaControl.TabIndex != -1) captchaControl.TabIndex += 1;
            }
            else
            {
                // With no tab index set, no tabindex attribute is written, so the browser places
                // the link in document order.
                writer.AppendFormat(
                    "   --><a target=\"_blank\" href=\"{3}\" title=\"{6}\" onclick=\"{4}.OnHelpLinkClick(); return {4}.FollowHelpLink;\"><img class=\"LBD_CaptchaImage\" id=\"{0}\" src=\"{1}\" alt=\"{2}\" /></a><!--",
                    captchaControl.ImageClientId,
                    captchaControl.CaptchaImageUrl,
                    captchaControl.CaptchaImageTooltip,
                    captchaControl.HelpPage,
                    captchaControl.CaptchaId,
                    captchaControl.TabIndex,
                    captchaControl.HelpLinkText
                    );
            }
        }

        /// <summary>
        /// The image and the help text link are rendered as two stacked blocks. The image box uses
        /// AdjustedHeight rather than the full image height, and the link below uses
        /// HelpLinkHeight.
        /// </summary>
        internal static void RenderPlainImageWithTextLink(StringBuilder writer, CaptchaControl captchaControl)
        {
            // Write a div the size of the image served, holding the image
            writer.AppendFormat(
                "   --><div class=\"LBD_CaptchaImageDiv\" style=\"width:{3}px; height:{4}px;\"><img class=\"LBD_CaptchaImage\" id=\"{0}\" src=\"{1}\" alt=\"{2}\" /></div><!--",
                captchaControl.ImageClientId,
                captchaControl.CaptchaImageUrl,
                captchaControl.CaptchaImageTooltip,
                captchaControl.ImageSize.Width,
                captchaControl.AdjustedHeight,
                captchaControl.CaptchaId
                );

            // The link's height and line-height both use HelpLinkHeight, which centers one line of
            // text vertically. The style block with !important keeps page styles from hiding or
            // restyling the link.
            if (captchaControl.IsTabIndexSet)
            {
                // Use a default A tag rendering
                writer.AppendFormat(
                    "   --><a href=\"{0}\" target=\"_blank\" title=\"{1}\" tabindex=\"{4}\" style=\"display: block !important; height: {2}px !important; margin: 0 !important; padding: 0 !important; font-size: {3}px !important; line-height: {2}px !important; visibility: visible !important; font-family: Verdana, DejaVu Sans, Bitstream Vera Sans, Verdana Ref, sans-serif !important; vertical-align: middle !important; text-align: center !important; text-decoration: none !important; background-color: #f8f8f8 !important; color: #606060 !important;\">{1}</a><!--",
                    captchaControl.HelpPage,
                    captchaControl.HelpLinkText,
                    captchaControl.HelpLinkHeight,
                    captchaControl.HelpLinkFontSize,
                    captchaControl.TabIndex
                    );
                // Advance the tab index by one, unless it is -1.
                if (captchaControl.TabIndex != -1) captchaControl.TabIndex += 1;
            }
            else
            {
                writer.AppendFormat(
                    "   --><a href=\"{0}\" target=\"_blank\" title=\"{1}\" style=\"display: block !important; height: {2}px !important; margin: 0 !important; padding: 0 !important; font-size: {3}px !important; line-height: {2}px !important; visibility: visible !important; font-family: Verdana, DejaVu Sans, Bitstream Vera Sans, Verdana Ref, sans-serif !important; vertical-align: middle !important; text-align: center !important; text-decoration: none !important; background-color: #f8f8f8 !important; color: #606060 !important;\">{1}</a><!--",
                    captchaControl.HelpPage,
                    captchaControl.HelpLinkText,
                    captchaControl.HelpLinkHeight,
                    captchaControl.HelpLinkFontSize
                    );
            }
        }

        /// <summary>
        /// Everything here depends on RenderIcons, the same flag that RenderCaptchaImageMarkup uses
        /// to decide whether to leave a comment open for this div.
        /// </summary>
        internal static void RenderCaptchaIcons(StringBuilder writer, CaptchaControl captchaControl)
        {
            if (captchaControl.RenderIcons)
            {
                // The icons div is given only a width and takes its height from its content.
                writer.AppendFormat(" --><div class=\"LBD_CaptchaIconsDiv\" id=\"{0}_CaptchaIconsDiv\" style=\"width: {1}px !important;\"><!--",
                    captchaControl.CaptchaId,
                    captchaControl.IconsDivWidth
                    );
                writer.AppendLine();

                // The reload link's onclick returns false, so href="#" is never followed and the
                // click only reloads the image on the client.
                if (captchaControl.ReloadIconEnabled)
                {
                    // The reload link uses the current TabIndex, which earlier help links may
                    // already have advanced.
                    if (captchaControl.IsTabIndexSet)
                    {
                        writer.AppendFormat(
                            "   --><a class=\"LBD_ReloadLink\" id=\"{0}_ReloadLink\" href=\"#\" tabindex=\"{3}\" onclick=\"{0}.ReloadImage(); this.blur(); return false;\" title=\"{2}\"><img class=\"LBD_ReloadIcon\" id=\"{0}_ReloadIcon\" src=\"{1}\" alt=\"{2}\" /></a><!--",
                            captchaControl.CaptchaId,
                            captchaControl.ReloadIconUrl,
                            captchaControl.ReloadIconTooltip,
                            captchaControl.TabIndex
                            );
                        // Advance the tab index by one, unless it is -1.
                        if (captchaControl.TabIndex != -1) captchaControl.TabIndex += 1;
                    }
                    else
                    {
                        writer.AppendFormat(
                            "   --><a class=\"LBD_ReloadLink\" id=\"{0}_ReloadLink\" href=\"#\" onclick=\"{0}.ReloadImage(); this.blur(); return false;\" title=\"{2}\"><img class=\"LBD_ReloadIcon\" id=\"{0}_ReloadIcon\" src=\"{1}\" alt=\"{2}\" /></a><!--",
                            captchaControl.CaptchaId,
                            captchaControl.ReloadIconUrl,
                            captchaControl.ReloadIconTooltip
                            );
                    }
                    writer.AppendLine();
                }

                // An enabled sound can still be unavailable. In that case a disabled link is
                // rendered instead of a playable one.
                if (captchaControl.CaptchaSoundEnabled)
                {
                    if (captchaControl.CaptchaSoundAvailable)
                    {
                        // The sound link's href points at the sound URL, while onclick plays the
                        // sound through the client object and cancels the navigation.
                        if (captchaControl.IsTabIndexSet)
                        {
                            writer.AppendFormat(
                                "   --><a class=\"LBD_SoundLink\" id=\"{0}_SoundLink\" href=\"{1}\" tabindex=\"{4}\" onclick=\"{0}.PlaySound(); this.blur(); return false;\" title=\"{3}\"><img class=\"LBD_SoundIcon\" id=\"{0}_SoundIcon\" src=\"{2}\" alt=\"{3}\" /></a><!--",
                                captchaControl.CaptchaId,
                                captchaControl.CaptchaSoundUrl,
                                captchaControl.SoundIconUrl,
                                captchaControl.SoundIconTooltip,
                                captchaControl.TabIndex
                                );
                        }
                        else
                        {
                            // Without a tab index, only the tabindex attribute differs from the
                            // branch above.
                            writer.AppendFormat(
                                "   --><a class=\"LBD_SoundLink\" id=\"{0}_SoundLink\" href=\"{1}\" onclick=\"{0}.PlaySound(); this.blur(); return false;\" title=\"{3}\"><img class=\"LBD_SoundIcon\" id=\"{0}_SoundIcon\" src=\"{2}\" alt=\"{3}\" /></a><!--",
                                captchaControl.CaptchaId,
                                captchaControl.CaptchaSoundUrl,
                                captchaControl.SoundIconUrl,
                                captchaControl.SoundIconTooltip
                                );
                        }
                        writer.AppendLine();
                    }
                    else
                    {
                        // When sound is enabled but unavailable, a disabled link shows the tooltip
                        // text in red.
                        writer.AppendFormat(
                            "   --><a target=\"_blank\" class=\"LBD_DisabledLink\" id=\"{0}_SoundLink\" href=\"#\" onclick=\"this.blur();\"><img class=\"LBD_SoundIcon\" id=\"{0}_SoundIcon\" src=\"{2}\" alt=\"\" /><span style=\"color:red !important;\">{1}</span></a><!--",
                            captchaControl.CaptchaId,
                            captchaControl.SoundIconTooltip,
                            captchaControl.SoundIconUrl
                            );
                        writer.AppendLine();
                    }
                }

                // The audio placeholder is written whenever sound is enabled, including the
                // unavailable case above.
                if (captchaControl.CaptchaSoundEnabled)
                {
                    writer.AppendFormat(
                        "   --><div class=\"LBD_Placeholder\" id=\"{0}\">&nbsp;</div><!--", captchaControl.AudioPlaceholderClientId);
                    writer.AppendLine();
                }

                // Closes the comment left open by the last icon fragment together with the icons
                // div, ending the comment chain when icons are rendered.
                writer.AppendLine(" --></div>");
            }
        }

        /// <summary>
        /// Client scripts are written only when a feature needs them: reload, sound, or automatic
        /// focus, clear or uppercase of the input. The input features also require a known
        /// UserInputClientID.
        /// </summary>
        internal static void RenderScriptIncludes(StringBuilder writer, CaptchaControl captchaControl)
        {
            if ((captchaControl.ReloadIconEnabled) ||
                (captchaControl.CaptchaSoundEnabled) ||
                ((captchaControl.UserInputClientID != null) &&
                    (
                        (captchaControl.AutoFocusInput) ||
                        (captchaControl.AutoClearInput) ||
                        (captchaControl.AutoUppercaseInput)
                    )
                )
            )
            {
                // The include fragment is written before the initialization fragment, so the
                // script is loaded before it is set up. The remote script is optional and comes
                // last.
                writer.AppendLine(captchaControl.ClientScriptIncludeFragment);
                writer.AppendLine(captchaControl.ClientScriptInitializationFragment);
                if (captchaControl.RemoteScriptEnabled)
                {
                    writer.AppendLine(captchaControl.RemoteScriptIncludeFragment);
                }
            }
        }

        /// <summary>
        /// The field named by ValidatingInstanceKey carries CurrentInstanceId.
        /// CaptchaValidationAttribute reads it from the posted form and fails validation when it is
        /// missing or empty.
        /// </summary>
        internal static void RenderHiddenFields(StringBuilder writer, CaptchaControl captchaControl)
        {
            // Add the unique validation key in a hidden field
            writer.AppendLine(HtmlHelper.HiddenField(captchaControl.ValidatingInstanceKey, captchaControl.CurrentInstanceId));

            // Add the back-button workaround field
            writer.AppendLine(
                HtmlHelper.HiddenField("LBD_BackWorkaround_" + captchaControl.CaptchaId,
                    "0"));
        }
    }
}
