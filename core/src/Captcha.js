// Client side of a captcha: the page holds one Captcha object for each captcha, a global
// named by its captcha id, created with the settings CaptchaControl writes.
(function () {
    // Lays the icons beside the image, and keeps the audio placeholder out of sight.
    var style = document.createElement("style");
    style.innerHTML = ".LBD_CaptchaDiv { display: flow-root; } .LBD_CaptchaDiv > div { float: left; } " +
        ".LBD_CaptchaIconsDiv a { display: inline-block; margin: 0 0 3px 3px; } .LBD_CaptchaIconsDiv img { display: block; } " +
        ".LBD_Placeholder { display: none; }";
    document.getElementsByTagName("head")[0].appendChild(style);
})();

function Captcha(settings) {
    this.Settings = settings;
    // Whether a click on the help link opens the help page; a page may set it to false.
    this.FollowHelpLink = true;
    var captcha = this;
    // The input field may come after the captcha in the page, so it is set up once all is read.
    function setUpInput() {
        var input = captcha.Input();
        if (input && settings.autoFocus) {
            input.focus();
        }
        if (input && settings.autoUppercase) {
            input.addEventListener("input", function () { input.value = input.value.toUpperCase(); });
        }
    }
    if (document.readyState === "loading") {
        document.addEventListener("DOMContentLoaded", setUpInput);
    } else {
        setUpInput();
    }
}

Captcha.prototype.Input = function () {
    return this.Settings.input && document.getElementById(this.Settings.input);
};

// Asks for a new code for the same instance, and shows its image.
Captcha.prototype.ReloadImage = function () {
    document.getElementById(this.Settings.imageId).src = this.Settings.image + "&reload=" + new Date().getTime();
    var input = this.Input();
    if (input && this.Settings.autoClear) {
        input.value = "";
    }
    if (input && this.Settings.autoFocus) {
        input.focus();
    }
};

// Plays the code's sound in the audio placeholder.
Captcha.prototype.PlaySound = function () {
    var audio = document.createElement("audio");
    audio.src = this.Settings.sound + "&d=" + new Date().getTime();
    var placeholder = document.getElementById(this.Settings.placeholderId);
    placeholder.innerHTML = "";
    placeholder.appendChild(audio);
    audio.play();
};

// Called when the help link is clicked, before it is followed; a page may replace it.
Captcha.prototype.OnHelpLinkClick = function () {
};
