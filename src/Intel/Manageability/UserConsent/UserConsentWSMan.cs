/*
 * Carries out user consent (opt-in) operations on an Intel AMT device over WS-Management, using
 * two service instances. IPS_OptInService handles consent settings, consent state, and the start,
 * code and cancel methods; IPS_SecIOService handles the consent screen and sprite language.
 * Settings and screen changes read the instance, change properties locally and write the whole
 * instance back with Put. The invoke methods treat a ReturnValue of "0" as success and pass other
 * numeric values to ParseException, which may read the service again to build its message. The
 * device's major.minor version chooses between the pre-8.0 and 8.0-or-later property names and
 * screen counts.
 */
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Intel.Manageability.UserConsent
{
    [SuppressMessage("Microsoft.Globalization", "CA1303: DoNotPassLiteralsAsLocalizedParameters", Justification = "Not Supporting Localization")]
    internal class UserConsentWSMan: CimFrameworkBase, IUserConsentInternal
    {
        /// <summary>
        /// Connection address used as the machine origin in every exception raised here.
        /// </summary>
        private string machineOrigin;
        /// <summary>
        /// Major.minor version text, compared against VERSION_8_0 to choose property names and
        /// screen counts.
        /// </summary>
        private readonly string AMTVersion;

        /// <summary>
        /// Selector for the opt-in service instance, used by the settings, state and consent-flow
        /// methods.
        /// </summary>
        private const string OPT_IN_SERVICE_SQL = "SELECT * FROM IPS_OptInService WHERE Name='Intel(r) AMT OptIn Service'";
        /// <summary>
        /// Selector for the secure I/O service instance, used by the screen and sprite language
        /// methods.
        /// </summary>
        private const string SEC_IO_SERVICE_SQL = "SELECT * FROM IPS_SecIOService WHERE Name='SecIO'";
        private const string VERSION_8_0 = "8.0";

        public UserConsentWSMan(AMTInstanceManager context)
        {
            //set the internals so I can work with the CimFrameworkBase object
            this.Client = context.WsManClient;
            this.Connection = context.WsManConnection;
            this.AMTVersion = context.MajorVersion + "." + context.MinorVersion;
            this.machineOrigin = context.WsManConnection.Address; 
        }

        /// <summary>
        /// Only fetching the instance is wrapped in a consent exception. A property that fails to
        /// convert surfaces as the conversion's own exception. CanDisableUserConsent is true only
        /// for the exact text "true".
        /// </summary>
        public UserConsentSettings GetSettings()
        {
            IManagedInstance service = GetUserConsentServiceInstance();

            UserConsentSettings userConsentSettings = new UserConsentSettings
            {
                FeaturesRequiringConsent = (FeaturesRequiringConsent)Convert.ToUInt32(service.GetProperty("OptInRequired").ToString()),
                DisplayTimeout = Convert.ToUInt32(service.GetProperty("OptInDisplayTimeout").ToString()),
                SessionTimeout = Convert.ToUInt32(service.GetProperty("OptInCodeTimeout").ToString()),
                CanDisableUserConsent = service.GetProperty("CanModifyOptInPolicy").ToString().Equals("true") ? true : false
            };
            return userConsentSettings;
        }

        /// <summary>
        /// A null FeaturesRequiringConsent and zero timeouts mean "leave unchanged". These are the
        /// only values the checks accept in restricted states, and the writes below skip those
        /// properties. All checks run before any write, so a rejected call changes nothing on the
        /// device. For example, DisplayTimeout 30 while the state is Displayed throws InvalidState
        /// and Put is never reached.
        /// </summary>
        public void SetSettings(UserConsentSettings userConsentSettings)
        {
            try
            {
                IManagedReference servicesReference = Connection.NewReference(OPT_IN_SERVICE_SQL);
                IManagedInstance service = servicesReference.Get();
                // Compared as text, so only the exact value "false" blocks changing
                // FeaturesRequiringConsent.
                if (service.GetProperty("CanModifyOptInPolicy").ToString() == "false")
                {
                    //setting the value of the 'FeaturesRequiringConsent' is not allowed
                    if (userConsentSettings.FeaturesRequiringConsent != null)
                    {
                        throw new UserConsentManageabilityException("There are no permissions to change the features requiring consent value.", "SetUserConsentSettings", machineOrigin, UserConsentFailure.InvalidState, string.Empty);
                    }
                }
    
                // State is read from the same fetched instance that is later written back, so the
                // checks and the Put both use this single read.
                ConsentProcessState state = (ConsentProcessState)Convert.ToUInt32(service.GetProperty("OptInState").ToString());
                if (state == ConsentProcessState.Requested || state == ConsentProcessState.Displayed)
                {
                    //it is impossible to set the DisplayTimeout when the OptInStae is Requested or Displayed
                    if (userConsentSettings.DisplayTimeout != 0)
                    {
                        throw new UserConsentManageabilityException("Cannot set DisplayTimeout property when the consent state is in Requested or in Displayed states.", "SetUserConsentSettings", machineOrigin, UserConsentFailure.InvalidState, string.Empty);
                    }
                }
                if (state == ConsentProcessState.ReadyForSessionStart || state == ConsentProcessState.InSession)
                {
                    //it is impossible to set the SessionTimeout when the OptInStae is ReadyForSessionStart or InSession
                    if (userConsentSettings.SessionTimeout != 0)
                    {
                        throw new UserConsentManageabilityException("Cannot set SessionTimeout property when the consent state is in ReadyForSessionStart or in InSession states.", "SetUserConsentSettings", machineOrigin, UserConsentFailure.InvalidState, string.Empty);
                    }
                }

                // The nullable value is cast to uint and sent as decimal text, the same form
                // GetSettings reads back from OptInRequired.
                if (userConsentSettings.FeaturesRequiringConsent != null)
                {
                    service.SetProperty("OptInRequired", ((uint)userConsentSettings.FeaturesRequiringConsent).ToString());
                }

                if (userConsentSettings.DisplayTimeout != 0)
                {
                    service.SetProperty("OptInDisplayTimeout", userConsentSettings.DisplayTimeout.ToString());
                }

                if (userConsentSettings.SessionTimeout != 0)
                {
                    service.SetProperty("OptInCodeTimeout", userConsentSettings.SessionTimeout.ToString());
                }
                // Writes the whole instance back, including the properties that were read and left
                // unchanged.
                servicesReference.Put(service);
            }
            catch (UserConsentManageabilityException)
            {
                // Consent exceptions from the checks above pass through unchanged. Any other
                // exception becomes GeneralError with the original as its inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to set user consent settings.", "SetUserConsentSettings", machineOrigin, UserConsentFailure.GeneralError, "", ex);
            }
        }

        public ConsentProcessState GetState()
        {
            IManagedInstance service = GetUserConsentServiceInstance();
            return (ConsentProcessState)Convert.ToUInt32(service.GetProperty("OptInState").ToString());
        }

        /// <summary>
        /// Only the invoke is wrapped; building the reference and the method input happens outside
        /// the try.
        /// </summary>
        public void StartConsentFlow()
        {
            IManagedReference servicesReference = Connection.NewReference(OPT_IN_SERVICE_SQL);
            IManagedInstance input = servicesReference.CreateMethodInput("StartOptIn");

            IManagedInstance startOptInStatus;
            try
            {
                startOptInStatus = servicesReference.InvokeMethod(input);
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to start user consent flow.", "StartConsenFlow", machineOrigin, UserConsentFailure.GeneralError, "", ex);
            }

            // Success is the exact text "0". A non-zero ReturnValue that does not parse as uint,
            // or a code that ParseException does not handle, lets this method return normally.
            if (!startOptInStatus.GetProperty("ReturnValue").ToString().Equals("0"))
            {
                uint PT_STATUS;
                if (uint.TryParse(startOptInStatus.GetProperty("ReturnValue").ToString(), out PT_STATUS))
                {
                    ParseException(PT_STATUS, "StartConsentFlow");
                }
            }
        }

        public void SendCode(string consentCode)
        {
            IManagedReference servicesReference = Connection.NewReference(OPT_IN_SERVICE_SQL);
            IManagedInstance input = servicesReference.CreateMethodInput("SendOptInCode");
            // The code is passed to the device exactly as given, with no local checks.
            input.SetProperty("OptInCode", consentCode);
            IManagedInstance sendoptInStatus;
            try
            {
                sendoptInStatus = servicesReference.InvokeMethod(input);
            }
            catch (Exception ex)
            {
                // The wrapped source here is "SendConsentCode", while ParseException below
                // receives "SendCode"; only the latter affects which message ParseException
                // chooses.
                throw new UserConsentManageabilityException("Failed to send user consent code.", "SendConsentCode", machineOrigin, UserConsentFailure.GeneralError, "", ex);
            }

            if (!sendoptInStatus.GetProperty("ReturnValue").ToString().Equals("0"))
            {
                uint PT_STATUS;
                if (uint.TryParse(sendoptInStatus.GetProperty("ReturnValue").ToString(), out PT_STATUS))
                {
                    // The name must be exactly "SendCode" for ParseException to choose the
                    // send-code message.
                    ParseException(PT_STATUS, "SendCode");
                }

            }
        }

        public void StopConsentFlow()
        {
            IManagedReference servicesReference = Connection.NewReference(OPT_IN_SERVICE_SQL);
            IManagedInstance input = servicesReference.CreateMethodInput("CancelOptIn");
            IManagedInstance cancelOptInStatus;
            try
            {
                cancelOptInStatus = servicesReference.InvokeMethod(input);
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to stop consent flow.", "StopConsentFlow", machineOrigin, UserConsentFailure.GeneralError, string.Empty, ex);
            }

            if (!cancelOptInStatus.GetProperty("ReturnValue").ToString().Equals("0"))
            {
                uint PT_STATUS;
                if (uint.TryParse(cancelOptInStatus.GetProperty("ReturnValue").ToString(), out PT_STATUS))
                {
                    // "StopConsentFlow" matches neither named branch in ParseException, so an
                    // invalid-state reply gives the stop-flow message.
                    ParseException(PT_STATUS, "StopConsentFlow");
                }
            }
        }

        public void ChangeScreen()
        {
            // The reference is built outside the try, so only failures in the fetch, the edit and
            // the Put are wrapped.
            IManagedReference secIOReference = Connection.NewReference(SEC_IO_SERVICE_SQL);
            try
            {
                IManagedInstance securityIOService = secIOReference.Get();
                // A DefaultScreen value that is not an integer throws here and is wrapped as
                // GeneralError.
                int currentScreen = Convert.ToInt32(securityIOService.GetProperty("DefaultScreen").ToString());

                // ME 7.0
                if (Utils.Utils.CompareVersions(AMTVersion, VERSION_8_0) < 0)
                {
                    // Before 8.0, two screens alternate: 0 becomes 1 and 1 becomes 0.
                    securityIOService.SetProperty("DefaultScreen", ((currentScreen + 1) % 2).ToString());
                }

                // ME 8.0
                else
                {
                    // From 8.0, three screens cycle 0 to 1 to 2 and back to 0; for example,
                    // current screen 2 becomes 0.
                    securityIOService.SetProperty("DefaultScreen", ((currentScreen + 1) % 3).ToString());
                }

                // Nothing changes on the device until this Put writes the edited instance back.
                secIOReference.Put(securityIOService);               
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to change screen.", "ChangeScreen", machineOrigin, UserConsentFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// The language number is written as decimal text without a range check. The version
        /// decides which property receives it, and the Put saves it.
        /// </summary>
        public void SetSpriteLanguage(int spriteLanguage)
        {
            IManagedReference secIOReference = Connection.NewReference(SEC_IO_SERVICE_SQL);
            try
            {
                IManagedInstance securityIOService = secIOReference.Get();

                // ME 8.0
                if (Utils.Utils.CompareVersions(AMTVersion, VERSION_8_0) >= 0)
                {
                    securityIOService.SetProperty("RequestedLanguage", spriteLanguage.ToString());
                }

                // ME 7.0
                else
                {
                    securityIOService.SetProperty("language", spriteLanguage.ToString());
                }
                secIOReference.Put(securityIOService);
            }
            catch(Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to set sprite language.", "SetSpriteLanguage", machineOrigin, UserConsentFailure.GeneralError, string.Empty, ex);
            }

        }

        /// <summary>
        /// Both languages are read from one fetch of the secure I/O instance, so the two values
        /// come from the same read.
        /// </summary>
        public SpriteLanguageSettings GetSpriteLanguage()
        {
            SpriteLanguageSettings spriteLanguageSettings = new SpriteLanguageSettings();
            IManagedReference secIOReference = Connection.NewReference(SEC_IO_SERVICE_SQL);
            try
            {
                IManagedInstance securityIOService = secIOReference.Get();
                
                // ME 8.0
                if (Utils.Utils.CompareVersions(AMTVersion, VERSION_8_0) >= 0)
                {
                    spriteLanguageSettings.LanguageAfterReboot = (SpriteLanguage)Convert.ToInt32(securityIOService.GetProperty("RequestedLanguage").ToString());
                }
                
                // ME 7.0
                else
                {
                    // Before 8.0, both settings come from the same "language" property, so
                    // LanguageAfterReboot always equals CurrentLanguage.
                    spriteLanguageSettings.LanguageAfterReboot = (SpriteLanguage)Convert.ToInt32(securityIOService.GetProperty("language").ToString());
                }
                // CurrentLanguage is read from "language" on every version.
                spriteLanguageSettings.CurrentLanguage = (SpriteLanguage)Convert.ToInt32(securityIOService.GetProperty("language").ToString());
               
                return spriteLanguageSettings;
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to get sprite language.", "GetSpriteLanguage", machineOrigin, UserConsentFailure.GeneralError, string.Empty, ex);
            }

        }



        #region helper functions

        /// <summary>
        /// Shared fetch of the opt-in service. Each call does a fresh Get, so values can differ
        /// between calls, including the extra reads in ParseException.
        /// </summary>
        private IManagedInstance GetUserConsentServiceInstance()
        {
            IManagedReference servicesReference = Connection.NewReference(OPT_IN_SERVICE_SQL);
            try
            {
                IManagedInstance service = servicesReference.Get();
                return service;
            }
            catch (Exception ex)
            {
                throw new UserConsentManageabilityException("Failed to get user consent service instance.", "GetUserConsentServiceInstance", machineOrigin, UserConsentFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Returns the DescriptionAttribute text of the enum member whose name matches the value,
        /// or the member name when there is none. The value must be a single named member, since
        /// GetField finds no field for any other value.
        /// </summary>
        internal static string GetEnumDescription(Enum eValue)
        {
            var arrayDescriptionAttributes = (DescriptionAttribute[])eValue.GetType().GetField(eValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return arrayDescriptionAttributes.Length > 0 ? arrayDescriptionAttributes[0].Description : eValue.ToString();
        }

        /// <summary>
        /// Maps a device status to an exception for the calling operation. sourceFunction must
        /// match one of the literal names used by the callers, or the wrong message branch is
        /// chosen. Codes not listed here fall through without throwing.
        /// </summary>
        private void ParseException(uint PT_STATUS, string sourceFunction)
        {
            // The invalid-state messages differ by caller. Each one queries the device again for
            // the current state, so the reported state is the one at the time of that read.
            switch (PT_STATUS)
            {
                case 0x002: //Invalid State
                    {
                        if (sourceFunction.Equals("StartConsentFlow"))
                        {
                            IManagedInstance service = GetUserConsentServiceInstance();
                            // OptInRequired of 0 means no feature needs consent, so this case gets
                            // its own message instead of reporting the state.
                            if (Convert.ToUInt32(service.GetProperty("OptInRequired").ToString()) == 0)
                            {
                                throw new UserConsentManageabilityException(string.Format("Cannot display consent code when user consent is not required for any feature.", Array.Empty<object>()), sourceFunction, machineOrigin, UserConsentFailure.InvalidState, string.Empty, PT_STATUS);
                            }
                            else
                            {
                                string state = GetEnumDescription(GetState());
                                throw new UserConsentManageabilityException(string.Format("Cannot display consent code while User Consent State is {0}.", state), sourceFunction, machineOrigin, UserConsentFailure.InvalidState, string.Empty, PT_STATUS);
                            }
                        }
                        else if (sourceFunction.Equals("SendCode"))
                        {
                            string state = GetEnumDescription(GetState());
                            throw new UserConsentManageabilityException(string.Format("Cannot send consent code while User Consent State is {0}.", state), sourceFunction, machineOrigin, UserConsentFailure.InvalidState, string.Empty, PT_STATUS);
                        }
                        else
                        {
                            string state = GetEnumDescription(GetState());
                            throw new UserConsentManageabilityException(string.Format("Cannot stop consent flow while User Consent State is {0}.", state), sourceFunction, machineOrigin, UserConsentFailure.InvalidState, string.Empty, PT_STATUS);
                        }
                    }
                // Codes 0x003, 0x809 and 0x812 map to Blocked, InvalidInput and WrongCode. They
                // give the same message and tip for every caller and carry the device status as
                // the PT status.
                case 0x003: //Failure to start Consent
                    {
                        throw new UserConsentManageabilityException("The User Consent is blocked.", sourceFunction, machineOrigin, UserConsentFailure.Blocked, "Wait a few minutes before trying again.", PT_STATUS);
                    }
                case 0x809:
                    {
                        throw new UserConsentManageabilityException("Invalid Consent Code", sourceFunction, machineOrigin, UserConsentFailure.InvalidInput, "You have three trials before the user consent will be blocked for a few minute. Try again", PT_STATUS);
                    }
                case 0x812:
                    {
                        throw new UserConsentManageabilityException("The Consent Code is wrong.", sourceFunction, machineOrigin, UserConsentFailure.WrongCode, "You have three trials before the user consent will be blocked for a few minutes. Try again", PT_STATUS);
                    }
            }
        }

        #endregion

    }
}
