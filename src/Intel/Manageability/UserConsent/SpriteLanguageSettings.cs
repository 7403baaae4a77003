using Intel.Manageability.UserConsent;

namespace Intel.Manageability.UserConsent
{
    /// <summary>
    /// Provides the required values for SetSpriteLanguage.
    /// </summary>
    public struct SpriteLanguageSettings
    {
        /// <summary>
        /// Current language set.
        /// </summary>
        public SpriteLanguage CurrentLanguage { get; set; }
        /// <summary>
        /// Language to be set after machine restart, if existing.
        /// </summary>
        public SpriteLanguage LanguageAfterReboot { get; set; }
    }
}
