namespace BotDetect {
    /// <summary>Whether the captcha's URLs are rooted at the application or relative to the page</summary>
    public enum CaptchaUrls { Absolute, Relative }

    /// <summary>Where the help link goes: around the image, or as a text line below it</summary>
    public enum HelpLinkMode { Image, Text }

    /// <summary>The characters a code is drawn from (see CaptchaCodes.CharacterSets)</summary>
    public enum CodeStyle { Alpha, Numeric, Alphanumeric }

    /// <summary>The noise drawn behind the code</summary>
    public enum ImageStyle { Plain, Lines, Dots }

    /// <summary>The format the image is sent in</summary>
    public enum ImageFormat { Png, Jpeg }

    /// <summary>How fast the code is spoken</summary>
    public enum SoundStyle { Normal, Slow }

    /// <summary>The format the sound is sent in: WAV, 16 bit PCM, as the speech program writes it</summary>
    public enum SoundFormat { WavPcm16bit }

    /// <summary>Whether repeated sound requests for one code get the stored sound or a freshly spoken one</summary>
    public enum SoundRegenerationMode { None, Always }
}
