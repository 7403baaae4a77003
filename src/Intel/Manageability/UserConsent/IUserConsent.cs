using System;

namespace Intel.Manageability.UserConsent
{
    /// <summary>
    /// User consent: the code the user reads from the platform's screen and passes to the
    /// operator before a redirection session. Every method throws
    /// UserConsentManageabilityException on failure.
    /// </summary>
    public interface IUserConsent
    {
        /// <summary>
        /// Asks the platform to display the consent code; UpOnRequestStatus is told when the code
        /// is displayed or when the platform must be powered up or rebooted first.
        /// </summary>
        void DisplayConsentCode(Action<DisplayCodeRequestStatus> UpOnRequestStatus);

        /// <summary>
        /// Sends the code the user read from the screen.
        /// </summary>
        void SendCode(string consentCode);

        /// <summary>
        /// Cancels the consent request.
        /// </summary>
        void CancelConsentProcess();

        /// <summary>
        /// Moves the consent code display to the next screen.
        /// </summary>
        void ChangeScreen();

        /// <summary>
        /// Returns the state of the consent process.
        /// </summary>
        ConsentProcessState GetState();

        /// <summary>
        /// Returns the user consent settings.
        /// </summary>
        UserConsentSettings GetSettings();

        /// <summary>
        /// Sets the user consent settings.
        /// </summary>
        void SetSettings(UserConsentSettings userConsentSettings);

        /// <summary>
        /// Settings made from the platform itself.
        /// </summary>
        IUserConsentLocal Local { get; }
    }

    /// <summary>
    /// User consent settings made from the platform itself.
    /// </summary>
    public interface IUserConsentLocal
    {
        /// <summary>
        /// Sets the language of the consent code screen. On platforms that do not have the
        /// language, fallback tells whether English is used instead or nothing is changed.
        /// </summary>
        void SetSpriteLanguage(SpriteLanguage spriteLanguage, Fallback fallback);

        /// <summary>
        /// Returns the language of the consent code screen.
        /// </summary>
        SpriteLanguageSettings GetSpriteLanguage();
    }

    /// <summary>
    /// Device side of user consent. Every method throws UserConsentManageabilityException on
    /// failure.
    /// </summary>
    internal interface IUserConsentInternal
    {
        UserConsentSettings GetSettings();
        void SetSettings(UserConsentSettings userConsentSettings);
        ConsentProcessState GetState();
        void StartConsentFlow();
        void SendCode(string consentCode);
        void StopConsentFlow();
        void ChangeScreen();
    }
}
