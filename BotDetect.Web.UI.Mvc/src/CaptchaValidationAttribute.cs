using System;
using System.Globalization;
using System.Web.Mvc;
using BotDetect.Configuration;
using BotDetect.Web;

namespace BotDetect.Web.UI.Mvc
{
    /// <summary>
    ///   Represents a filter applying  MVC forms Captcha validation using default parameter names: 'captchaCode', 'SampleCaptcha'.
    ///   Applying this filter on a controller's POST action method allows BotDetect to be an integrated part of the MVC request lifetime.
    /// 
    ///   MVC Framework 5 will automatically add the captcha validation result to the action parameters, however MVC Framework 4 will not do so.
    ///   Thus, in order to add the captcha validation result to the action parameters when using MVC Framework 4, 
    ///   some 'helper' code must be added to the action. In the case of an 'Edit' action the code should be as follows:
    ///   
    ///     [HttpPost]
    ///     [CaptchaValidation]
    ///     public new ActionResult OnPostEditAction(EntryModel entryModel, bool captchaValid)
    ///     {
    /// 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class CaptchaValidationAttribute : ActionFilterAttribute
    {
        /// <summary>
        ///   Represents a filter applying  MVC forms Captcha validation using the following parameter names: 'captchaCode', 'SampleCaptcha'.
        ///   Applying this filter on a controller's POST action method allows BotDetect to be an integrated part of the MVC request lifetime.
        /// 
        ///   MVC Framework 5 will automatically add the captcha validation result to the action parameters, however MVC Framework 4 will not do so.
        ///   Thus, in order to add the captcha validation result to the action parameters when using MVC Framework 4, 
        ///   some 'helper' code must be added to the action. In the case of an 'Edit' action the code should be as follows:
        ///   
        ///     [HttpPost]
        ///     [CaptchaValidation]
        ///     public new ActionResult OnPostEditAction(EntryModel entryModel, bool captchaValid)
        ///     {
        /// 
        /// </summary>
        public CaptchaValidationAttribute()
            : this("captchaCode", "SampleCaptcha", "Captcha validation failed.")
        {
        }

        /// <summary>
        ///   Represents a filter applying  MVC forms Captcha validation using the specified parameter names:
        ///   
        ///   Applying this filter on a controller's POST action method allows BotDetect to be an integrated part of the MVC request lifetime.
        /// 
        ///   MVC Framework 5 will automatically add the captcha validation result to the action parameters, however MVC Framework 4 will not do so.
        ///   Thus, in order to add the captcha validation result to the action parameters when using MVC Framework 4, 
        ///   some 'helper' code must be added to the action. In the case of an 'Edit' action the code should be as follows:
        ///   
        ///     [HttpPost]
        ///     [CaptchaValidation("captchaCode", "SampleCaptcha")]
        ///     public new ActionResult OnPostEditAction(EntryModel entryModel, bool captchaValid)
        ///     {
        /// 
        ///   In the example above the default values  'captchaCode' and 'SampleCaptcha' may be replaced by values of your choice.
        /// </summary>
        /// <param name="inputfield">
        /// The name of the input field that is used you to submit the user's response to the Captcha. 
        /// This should normally not be left blank, as the action must be able to access the user input field in order to perform validation.
        /// </param>
        /// <param name="captchaId">
        /// The identifier of the captcha instance to be used for validation.
        /// This should normally not be left blank, as the action must be able to identify the captcha instance in order to perform validation.
        /// </param>
        public CaptchaValidationAttribute(string inputfield, string captchaId)
            : this(inputfield, captchaId, "Captcha validation failed.")
        {
        }

        /// <summary>
        ///   Represents a filter applying MVC Captcha validation first parameter
        /// 
        /// Applying this filter on a controller's POST action method allows BotDetect to be an integrated part of the MVC request lifetime.
        /// 
        ///   MVC Framework 5 will automatically add the captcha validation result to the action parameters, however MVC Framework 4 will not do so.
        ///   Thus, in order to add the captcha validation result to the action parameters when using MVC Framework 4, 
        ///   some 'helper' code must be added to the action. In the case of an 'Edit' action the code should be as follows:
        ///   
        ///     [HttpPost]
        ///     [CaptchaValidation("captchaCode", "SampleCaptcha", "")]
        ///     public new ActionResult OnPostEditAction(EntryModel entryModel, bool captchaValid)
        ///     {
        /// 
        ///   In the example above the default values  'captchaCode' and 'SampleCaptcha' may be replaced by values of your choice.
        /// 
        /// </summary>
        /// <param name="inputfield">
        /// The name of the input field that is used you to submit the user's response to the Captcha. 
        /// This should normally not be left blank, as the action must be able to access the user input field in order to perform validation.
        /// </param>
        /// <param name="captchaId">
        /// The identifier of the captcha instance to be used for validation.
        /// This should normally not be left blank, as the action must be able to identify the captcha instance in order to perform validation.
        /// </param>
        /// <param name="errorMessage">
        /// An <see cref="System.String"></see> containing an error message that may be inserted into the view.
        /// This may be used to indicate that the Captcha validation failed.
        /// N.B. This message will be used ONLY if a forms input is provided.
        /// </param>
        public CaptchaValidationAttribute(string inputfield, string captchaId, string errorMessage)
        {
            // Both names are stored as given; a null or empty one is only caught at request time,
            // where validation then always fails.
            InputField = inputfield;
            CaptchaId = captchaId;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        ///   The input field for the validation process.
        /// </summary>
        protected string InputField { get; set; }
        /// <summary>
        ///   The captcha id for the validation process.
        /// </summary>
        protected string CaptchaId { get; set; }
        /// <summary>
        /// Contains the error message if validation fails.
        /// </summary>
        protected string ErrorMessage { get; set; }

        /// <summary>
        /// Runs before the action, so the action sees the outcome as its 'captchaValid' parameter
        /// and the route value 'BotDetectCaptchaValid'. Every path ends in exactly one call to the
        /// passed or failed handler.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Without both names the filter cannot read the answer or identify the instance, so
            // the request is treated as a failed validation rather than skipped.
            if (string.IsNullOrEmpty(CaptchaId) || string.IsNullOrEmpty(InputField))
            {
                CaptchaValidationFailed(filterContext);
                return;
            }

            // A new MvcCaptcha is built per request from CaptchaId; it must use the same id the
            // view helper rendered, or the state saved at render time is not found.
            MvcCaptcha captcha = new MvcCaptcha(CaptchaId);
            // An already solved captcha passes without reading the form, so a repeat post after a
            // correct answer is not checked again.
            if (captcha.IsSolved)
            {
                CaptchaValidationPassed(filterContext);
                return;
            }

            // May be null when the field is missing from the form; it is passed to Validate as is.
            string inputValue = filterContext.HttpContext.Request.Form[InputField];

            // The form field name is the instance key the view helper wrote as a hidden field, so
            // the field is only present when the posted form was rendered with that helper.
            string captchaInstanceKeyValue = filterContext.HttpContext.Request.Form[captcha.ValidatingInstanceKey];

            // With no instance key there is nothing to validate against, so a post that lacks the
            // hidden field fails before Validate is called.
            if (string.IsNullOrEmpty(captchaInstanceKeyValue))
            {
                CaptchaValidationFailed(filterContext);
                return;
            }

            bool validationResult = captcha.Validate(inputValue, captchaInstanceKeyValue);

            if (validationResult)
            {
                CaptchaValidationPassed(filterContext);
                return;
            }

            // Reached only when Validate returned false.
            CaptchaValidationFailed(filterContext);
        }

        /// <summary>
        /// Records the failure in three places: model state (only when InputField is set), the
        /// action parameter and the route data.
        /// </summary>
        protected void CaptchaValidationFailed(ActionExecutingContext filterContext)
        {
            // IsValidField guards against adding a second error for the same field when it already
            // holds one.
            if (!string.IsNullOrEmpty(InputField) &&
                filterContext.Controller.ViewData.ModelState.IsValidField(InputField))
            {
                filterContext.Controller.ViewData.ModelState.AddModelError(InputField, ErrorMessage);
                // Replaces the posted value with an empty string so the redisplayed form shows a
                // blank input instead of the wrong answer.
                filterContext.Controller.ViewData.ModelState.SetModelValue(InputField, new ValueProviderResult("", "", CultureInfo.InvariantCulture));
            }

            // Setting the key adds the entry even when the action has no such parameter; the
            // action only receives it if it declares 'bool captchaValid'.
            filterContext.ActionParameters["captchaValid"] = false;
            // An additional notification is made through the route data
            filterContext.RouteData.Values["BotDetectCaptchaValid"] = false;
        }

        protected void CaptchaValidationPassed(ActionExecutingContext filterContext)
        {
            // Same two keys as the failure path, so callers can rely on both being present after
            // the filter runs.
            filterContext.ActionParameters["captchaValid"] = true;
            // An additional notification is made through the route data
            filterContext.RouteData.Values["BotDetectCaptchaValid"] = true;
        }
    }
}
