/*
 * Wraps an AMT device's user consent operations: starting and stopping the on-screen consent code,
 * polling its state, sending the code the user reads back, and reading or writing consent
 * settings. Each public call on UserConsentManager checks the "Major.Minor" firmware string where
 * needed and delegates to a WS-Management backed object built from the same AMTInstanceManager.
 * Any UserConsentManageabilityException is rewrapped with the calling method's name and the
 * connection address. DisplayConsentCode drives the flow by calling StartConsentFlow, then polling
 * GetState once a second and reporting progress through a callback the caller supplies. Host-side
 * sprite language calls are in UserConsentLocal, which the Local property creates lazily.
 */
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.UserConsent;
using Intel.Manageability.Utils;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Intel.Manageability.UserConsent
{
    /// <summary>
    /// Apart from the lazily built Local object, holds only values fixed at construction, so the
    /// consent state that GetState returns is read from the device on each call rather than cached
    /// here.
    /// </summary>
    [SuppressMessage("NDepend", "ND1600:DependenciesCoupling", Justification = "Legacy")]
    [SuppressMessage("NDepend", "ND2001:TooManyTypeMethods", Justification = "Legacy")]
    [SuppressMessage("NDepend", "ND1504:ExcessiveFieldCount", Justification = "Legacy")]
    internal class UserConsentManager : IUserConsent
    {
        /// <summary>
        /// Lock for the lazy creation in Local, so two threads reading Local for the first time at
        /// once get a single UserConsentLocal.
        /// </summary>
        private readonly object syncObj = new object();
        private IUserConsentInternal userConsent;
        /// <summary>
        /// Connection address, passed as the origin of every exception this class throws.
        /// </summary>
        private string machineOrigin;
        private AMTInstanceManager amtInstanceManager;
        /// <summary>
        /// Firmware version as "Major.Minor", fixed at construction; for example, major 6 and minor
        /// 2 give "6.2", which CompareVersions parses as a System.Version.
        /// </summary>
        private string AMTVersion;
        /// <summary>
        /// Null until the Local getter first runs.
        /// </summary>
        private IUserConsentLocal local;

        //This constant is given in seconds because it's easier to work with when using the bitmasks to determine the state
        private const int CHECK_STATE_SECONDS = 120;
        /// <summary>
        /// Loop index at which RebootRequired is reported, after about 15 one-second polls without
        /// the code appearing; it is reported once and polling continues.
        /// </summary>
        private const int DISABLED_GRAPHICS_STATE_SECONDS = 15;
        /// <summary>
        /// Only firmware whose version equals exactly 6.0 takes the KVM opt-in timeout path in
        /// GetSettings and SetSettings; every other version uses the consent backend.
        /// </summary>
        private const string KVM_SUPPORTED = "6.0";
        /// <summary>
        /// Minimum firmware for the consent flow calls; for example, "6.1" compares as less than
        /// "6.2" and is rejected with NotSupported, while "7.0" passes.
        /// </summary>
        private const String USER_CONSENT_SUPPORTED = "6.2";

        public UserConsentManager(AMTInstanceManager context)
        {
            amtInstanceManager = context;
            // Because the comparison goes through System.Version, "6.10" sorts after "6.2": minor
            // parts are compared as numbers, not as text.
            AMTVersion = context.MajorVersion + "." + amtInstanceManager.MinorVersion;
            machineOrigin = context.WsManConnection.Address;
            userConsent = new UserConsentWSMan(context);
        }

        /// <summary>
        /// Blocks the calling thread for up to CHECK_STATE_SECONDS polls and reports through
        /// UpOnRequestStatus, which runs on that same thread. It either reports CodeDisplayed and
        /// returns normally, or, after every poll fails, cancels the flow and throws GeneralError.
        /// </summary>
        public void DisplayConsentCode(Action<DisplayCodeRequestStatus> UpOnRequestStatus)
        {
            // The version and argument checks run before StartConsentFlow, so a rejected call
            // sends nothing to the device.
            if (Utils.Utils.CompareVersions(AMTVersion, USER_CONSENT_SUPPORTED) < 0)
            {
                throw new UserConsentManageabilityException("DisplayConsentCode function is supported on AMT 6.2 release and later.", "DisplayConsentCode", machineOrigin, UserConsentFailure.NotSupported, "");
            }

            if (UpOnRequestStatus == null)
            {
                throw new UserConsentManageabilityException("Value cannot be null. DisplayStatusExamination should be a delegate to function that will examine the display consent status.", "DisplayConsentCode", machineOrigin, UserConsentFailure.InvalidInput, "");
            }

            try
            {
                userConsent.StartConsentFlow();
            }
            catch (UserConsentManageabilityException e)
            {
                // Rewrapped so the caller sees this method's name, while the backend's Failure,
                // Tip and PT_STATUS are kept and the original becomes the inner exception.
                throw new UserConsentManageabilityException("Failed to display consent code.", "DisplayConsentCode", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }

            // This is advisory only; after reporting PowerUpRequired, polling still goes ahead.
            if(amtInstanceManager.Power.CurrentOSPowerState.PowerState != Intel.Manageability.Power.PowerState.On)
            {
                UpOnRequestStatus(DisplayCodeRequestStatus.PowerUpRequired);
            }

            // Each pass reads the state from the device and then sleeps one second, so the total
            // wait is about 120 seconds plus request time. An exception from GetState inside this
            // loop escapes without cancelling the flow.
            for (int i = 0; i < CHECK_STATE_SECONDS; ++i)
            {
                if (GetState() == ConsentProcessState.Displayed)
                {
                    UpOnRequestStatus(DisplayCodeRequestStatus.CodeDisplayed);
                    return;
                }

                // True only on the pass where i equals 15, so RebootRequired is reported at most
                // once.
                if (i == DISABLED_GRAPHICS_STATE_SECONDS)
                {
                    UpOnRequestStatus(DisplayCodeRequestStatus.RebootRequired);
                }

                Thread.Sleep(1000);
            }

            //If it gets here, then the consent code is not shown
            //Timeout has been surpased, Thus it cancels the process.
            try
            {
                // Stops the flow started above before reporting the timeout; if stopping fails,
                // that wrapped failure is thrown instead of the timeout error.
                CancelConsentProcess();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to display consent code.", "DisplayConsentCode", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }

            throw new UserConsentManageabilityException("DisplayConsentCode waited one minute to display consent code, but it was not displayed.", "DisplayConsentCode", machineOrigin, UserConsentFailure.GeneralError, "");
        }

        /// <summary>
        /// Sends to the device the code it represented to the user
        /// </summary>
        /// <param name="consentCode">Consent code needed to create a new local KVM session</param>
        public void SendCode(String consentCode)
        {
            if (Utils.Utils.CompareVersions(AMTVersion, USER_CONSENT_SUPPORTED) < 0)
            {
                throw new UserConsentManageabilityException("SendCode function is supported on AMT 6.2 release and later.", "DisplayConsentCode", machineOrigin, UserConsentFailure.NotSupported, "");
            }

            // Null or empty codes are rejected locally with InvalidInput, before any request is
            // sent to the device.
            if (String.IsNullOrEmpty(consentCode))
            {
                throw new UserConsentManageabilityException("Consent code cannot be empty or null.", "SendCode", machineOrigin, UserConsentFailure.InvalidInput, String.Empty);
            }

            try
            {
                userConsent.SendCode(consentCode);
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to send consent code.", "SendCode", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Stops timers and cancel the consent request
        /// </summary>
        public void CancelConsentProcess()
        {
            if (Utils.Utils.CompareVersions(AMTVersion, USER_CONSENT_SUPPORTED) < 0)
            {
                throw new UserConsentManageabilityException("CancelConsentProcess function is supported on AMT 6.2 release and later.", "DisplayConsentCode", machineOrigin, UserConsentFailure.NotSupported, "");
            }
            try
            {
                userConsent.StopConsentFlow();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to stop consent flow.", "CancelConsentProcess", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
           
        }

        /// <summary>
        /// Returns the state of the consent process
        /// </summary>
        /// <returns>State enum: none, displayed</returns>
        public ConsentProcessState GetState()
        {
            if (Utils.Utils.CompareVersions(AMTVersion, USER_CONSENT_SUPPORTED) < 0)
            {
                throw new UserConsentManageabilityException("GetState function is supported on AMT 6.1 release and later.", "DisplayConsentCode", machineOrigin, UserConsentFailure.NotSupported, "");
            }
            try
            {
                // Queries the device on every call, which is what lets DisplayConsentCode poll it
                // in a loop.
                return userConsent.GetState();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to get user consent state", "GetState", machineOrigin, e.Failure, e.Tip, e.InnerException);
            }
        }

        /// <summary>
        /// Gets the user consent settings.
        /// On AMT 6.0 only the display timeout is read, using the KVM opt-in timeout.
        /// </summary>
        public UserConsentSettings GetSettings()
        {
            try
            {
                // Tests for exact equality with "6.0": versions below 6.0, and 6.1 and later, all
                // go to the consent backend.
                if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion + "." + amtInstanceManager.MinorVersion, KVM_SUPPORTED) == 0)
                {
                    // Only DisplayTimeout is filled here; SessionTimeout stays 0, and
                    // FeaturesRequiringConsent and CanDisableUserConsent stay null. The
                    // DisplayTimeout setter enforces the range 10 to 4095, so an opt-in timeout
                    // outside it makes the setter throw ManageabilityIllegalInputException.
                    return new UserConsentSettings
                    {
                        DisplayTimeout = amtInstanceManager.KVMSetup.GetCapabilities().OptInPolicyTimeout
                    };
                }

                return userConsent.GetSettings();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to get user consent settings.", "GetSettings", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
            catch(ManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to get user consent settings.", "GetSettings", machineOrigin, UserConsentFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Sets the user consent settings.
        /// On AMT 6.0 only the display timeout is set, using the KVM opt-in timeout.
        /// </summary>
        public void SetSettings(UserConsentSettings userConsentSettings)
        {
            try
            {
                if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion + "." + amtInstanceManager.MinorVersion, KVM_SUPPORTED) == 0)
                {
                    // Only DisplayTimeout is sent; the other settings are ignored on this
                    // firmware. The setter keeps the value within 10 to 4095, which fits a UInt16,
                    // but a default-constructed struct still holds 0.
                    amtInstanceManager.KVMSetup.SetOptInTimeout(Convert.ToUInt16(userConsentSettings.DisplayTimeout));
                    return;
                }

                userConsent.SetSettings(userConsentSettings);
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to set user consent settings.", "SetSettings", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
            catch (ManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to set user consent settings.", "SetSettings", machineOrigin, UserConsentFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Changes the screen on which the consent code is displayed.
        /// </summary>
        public void ChangeScreen()
        {
            try
            {
                // No version check here, unlike the consent flow methods.
                userConsent.ChangeScreen();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to change screen.", "ChangeScreen", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        
        /// <summary>
        /// Represents functionality for local/host updates.
        /// </summary>
        public IUserConsentLocal Local
        {
            get
            {
                // The null check and the assignment share the lock, so concurrent first reads
                // create one instance; later reads still take the lock.
                lock (syncObj)
                {
                    if (local == null)
                    {
                        local = new UserConsentLocal(amtInstanceManager);
                    }
                }
                return local;
            }
        }
    }

    /// <summary>
    /// Host-side consent operations over its own WS-Management backend, built from the same
    /// AMTInstanceManager as the manager that creates it.
    /// </summary>
    [SuppressMessage("NDepend", "ND2001:TooManyTypeMethods", Justification = "Legacy")]
    [SuppressMessage("NDepend", "ND1600:DependenciesCoupling", Justification = "Legacy")]
    [SuppressMessage("NDepend", "ND1504:ExcessiveFieldCount", Justification = "Legacy")]
    internal class UserConsentLocal : IUserConsentLocal
    {
        private AMTInstanceManager amtInstanceManager;
        private string AMTVersion;
        private string machineOrigin;
        private UserConsentWSMan userConsent;
        /// <summary>
        /// Minimum firmware for sprite languages whose enum value is above JapaneseMediumKata.
        /// </summary>
        private const String SUPPORTED_ADDITIONAL_LANGUAGES_VERSION = "7.0";

        public UserConsentLocal(AMTInstanceManager context)
        {
            amtInstanceManager = context;
            AMTVersion = context.MajorVersion + "." + amtInstanceManager.MinorVersion;
            machineOrigin = context.WsManConnection.Address;
            userConsent = new UserConsentWSMan(context);
        }

        /// <summary>
        /// Sets the sprite language.
        /// </summary>
        /// <param name="spriteLanguage">Selected language to be displayed on a USB redirection.</param>
        /// <param name="fallback">If invalid language is set on previous AMT versions, fallback represents what should be used as a default language.</param>
        public void SetSpriteLanguage(SpriteLanguage spriteLanguage, Fallback fallback)
        {
            try
            {
                // Languages whose enum value exceeds JapaneseMediumKata need firmware 7.0 or
                // later; lower values go straight to the device on any version.
                if (spriteLanguage > SpriteLanguage.JapaneseMediumKata)
                {
                    // For example, firmware "6.2" compares below "7.0", so the requested language
                    // is never sent and the fallback decides what happens.
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion + "." + amtInstanceManager.MinorVersion, SUPPORTED_ADDITIONAL_LANGUAGES_VERSION) < 0)
                    {
                        // Fallback.English writes English instead; Fallback.None and any other
                        // value return without writing anything, and no error tells the caller
                        // that the language was not applied.
                        if (fallback == Fallback.English)
                        {
                            userConsent.SetSpriteLanguage((int)SpriteLanguage.English);
                        }else if(fallback == Fallback.None)
                        {
                            return; //it doesn't have to do anything
                        }
                        return;
                    }
                }
                // The language is sent as its integer enum value.
                userConsent.SetSpriteLanguage((int)spriteLanguage);
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to set user consent settings.", "SetUserConsentSettings", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Returns the sprite language and the sprite language to be on if an override is set.
        /// </summary>
        /// <returns>SpriteLanguageSettings</returns>
        public SpriteLanguageSettings GetSpriteLanguage()
        {
            try
            {
                // Passes the backend's pair of the current language and the language pending after
                // reboot back unchanged.
                return userConsent.GetSpriteLanguage();
            }
            catch (UserConsentManageabilityException e)
            {
                throw new UserConsentManageabilityException("Failed to get user consent settings.", "GetSpriteLanguage", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }
    }
}
