namespace Intel.Manageability.UserConsent
{
    /// <summary>
    /// State of the consent process, as the device reports it in OptInState.
    /// </summary>
    public enum ConsentProcessState
    {
        /// <summary>
        /// No consent was requested.
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// Consent was requested; the code is not displayed yet.
        /// </summary>
        Requested = 1,

        /// <summary>
        /// The code is displayed.
        /// </summary>
        Displayed = 2,

        /// <summary>
        /// The right code was received; a session can start.
        /// </summary>
        ReadyForSessionStart = 3,

        /// <summary>
        /// A session is running.
        /// </summary>
        InSession = 4
    }

    /// <summary>
    /// What DisplayConsentCode reports while it waits for the code to be displayed.
    /// </summary>
    public enum DisplayCodeRequestStatus
    {
        /// <summary>
        /// The code is displayed.
        /// </summary>
        CodeDisplayed,

        /// <summary>
        /// The platform is not powered on; it must be powered up to display the code.
        /// </summary>
        PowerUpRequired,

        /// <summary>
        /// The code was not displayed in time; the platform may have to be rebooted.
        /// </summary>
        RebootRequired
    }

    /// <summary>
    /// The features that need user consent, as a bit mask (OptInRequired).
    /// </summary>
    public enum FeaturesRequiringConsent : uint
    {
        /// <summary>
        /// No feature needs consent.
        /// </summary>
        None = 0,

        /// <summary>
        /// KVM sessions need consent.
        /// </summary>
        KVM = 1,

        /// <summary>
        /// Every redirection feature needs consent.
        /// </summary>
        All = 0xFFFFFFFF
    }

    /// <summary>
    /// Language of the consent code screen, sent to the device as its number. Languages that need
    /// Intel AMT 7.0 or later come after JapaneseMediumKata.
    /// </summary>
    public enum SpriteLanguage
    {
        /// <summary>
        /// English
        /// </summary>
        English = 0,

        /// <summary>
        /// Japanese (medium katakana)
        /// </summary>
        JapaneseMediumKata = 1
    }

    /// <summary>
    /// What SetSpriteLanguage does when the platform does not have the requested language.
    /// </summary>
    public enum Fallback
    {
        /// <summary>
        /// Nothing is changed.
        /// </summary>
        None,

        /// <summary>
        /// English is used.
        /// </summary>
        English
    }
}
