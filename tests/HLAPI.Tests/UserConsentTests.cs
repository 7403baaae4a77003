/*
 * Drives the user consent flow against a simulated device shared by every test of this class:
 * display a code, read it from the screen instance the device model keeps, send it back, or
 * cancel. Tests use OnDevice to read and change device properties directly, which makes the device
 * forbid or require things, and several tests restore those properties in finally blocks.
 * Connections go through the local Connect, which cancels any flow a previous test left running.
 * Refused checks that a call fails with UserConsentManageabilityException and returns the
 * exception, so its Failure can be compared.
 */
using System;
using System.Collections.Generic;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.UserConsent;
using Xunit;

namespace HLAPI.Tests
{
    public class UserConsentTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public UserConsentTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Reads or changes the device's state, as a person at the platform would.</summary>
        private string OnDevice(string cls, string property, string set = null)
        {
            // Finds the instance of cls with a null key and, when set is given, writes the
            // property before reading it, so the returned value is what the device now holds.
            lock (fixture.Device.Model)
            {
                Instance instance = fixture.Device.Model.Find(cls, null);
                if (set != null)
                {
                    instance[property] = set;
                }
                return instance[property];
            }
        }

        /// <summary>The code on the platform's screen, as the user reads it.</summary>
        private string CodeOnScreen()
        {
            // Reads null once no code is displayed, which the send and cancel tests assert.
            return OnDevice("StandIn_OptInScreen", "Code");
        }

        /// <summary>Starts each test with no consent flow under way.</summary>
        private IAMTInstance Connect()
        {
            IAMTInstance amt = fixture.Connect();
            // A flow can outlive a test on the shared device. Cancelling happens only when a flow
            // is under way, because cancelling with none fails with InvalidState.
            if (amt.UserConsent.GetState() != ConsentProcessState.NotStarted)
            {
                amt.UserConsent.CancelConsentProcess();
            }
            return amt;
        }

        /// <summary>
        /// Runs the action and returns the exception it must throw; the test fails if it throws
        /// nothing or a different type.
        /// </summary>
        private static UserConsentManageabilityException Refused(Action action)
        {
            return Assert.Throws<UserConsentManageabilityException>(action);
        }

        [Fact]
        public void SetSettingsIsReadBack()
        {
            using (IAMTInstance amt = Connect())
            {
                amt.UserConsent.SetSettings(new UserConsentSettings(10, 900, FeaturesRequiringConsent.KVM));
                UserConsentSettings settings = amt.UserConsent.GetSettings();
                Assert.Equal(FeaturesRequiringConsent.KVM, settings.FeaturesRequiringConsent);
                Assert.Equal(10u, settings.DisplayTimeout);
                Assert.Equal(900u, settings.SessionTimeout);
                Assert.True(settings.CanDisableUserConsent);
                // Writes 300, 120 and All back, so later tests do not inherit the KVM-only
                // setting.
                amt.UserConsent.SetSettings(new UserConsentSettings(300, 120, FeaturesRequiringConsent.All));
            }
        }

        [Fact]
        public void SetSettingsKeepsWhatTheDeviceOrTheStateForbids()
        {
            using (IAMTInstance amt = Connect())
            {
                OnDevice("IPS_OptInService", "CanModifyOptInPolicy", "false");
                try
                {
                    // With the device forbidding policy changes, a call that would change which
                    // features need consent is refused with InvalidState.
                    Assert.Equal(UserConsentFailure.InvalidState,
                        Refused(() => amt.UserConsent.SetSettings(new UserConsentSettings(20, 90, FeaturesRequiringConsent.None))).Failure);
                    // Leaving the features out means they are not changed, so the call succeeds:
                    // OptInRequired keeps its value and only the display timeout becomes 20.
                    amt.UserConsent.SetSettings(new UserConsentSettings(20, 90));
                    Assert.Equal("4294967295", OnDevice("IPS_OptInService", "OptInRequired"));
                    Assert.Equal("20", OnDevice("IPS_OptInService", "OptInDisplayTimeout"));
                }
                finally
                {
                    // Set back in finally, so a failing assertion cannot leave the device refusing
                    // changes for later tests.
                    OnDevice("IPS_OptInService", "CanModifyOptInPolicy", "true");
                }

                // The display timeout is not changed while a code is displayed.
                amt.UserConsent.DisplayConsentCode(status => { });
                Assert.Equal(UserConsentFailure.InvalidState,
                    Refused(() => amt.UserConsent.SetSettings(new UserConsentSettings(30, 90))).Failure);
                // The refused call left the display timeout at 20, not 30.
                Assert.Equal("20", OnDevice("IPS_OptInService", "OptInDisplayTimeout"));
                amt.UserConsent.CancelConsentProcess();
            }
        }

        [Fact]
        public void DisplayConsentCodeShowsACodeOnTheScreen()
        {
            using (IAMTInstance amt = Connect())
            {
                List<DisplayCodeRequestStatus> reported = new List<DisplayCodeRequestStatus>();
                // reported.Add is the status callback, so the list records each status in the
                // order the library reports it.
                amt.UserConsent.DisplayConsentCode(reported.Add);
                Assert.Equal(new List<DisplayCodeRequestStatus> { DisplayCodeRequestStatus.CodeDisplayed }, reported);
                Assert.Equal(ConsentProcessState.Displayed, amt.UserConsent.GetState());
                // The code is read from the device's screen and must be exactly six digits.
                Assert.Matches("^[0-9]{6}$", CodeOnScreen());
                amt.UserConsent.CancelConsentProcess();
            }
        }

        [Fact]
        public void DisplayConsentCodeTellsWhenThePlatformMustBePoweredUp()
        {
            using (IAMTInstance amt = Connect())
            {
                // Setting the device's power state to "8" makes the library report PowerUpRequired
                // before CodeDisplayed; the finally block sets it back to "2".
                OnDevice("CIM_AssociatedPowerManagementService", "PowerState", "8");
                try
                {
                    List<DisplayCodeRequestStatus> reported = new List<DisplayCodeRequestStatus>();
                    amt.UserConsent.DisplayConsentCode(reported.Add);
                    Assert.Equal(new List<DisplayCodeRequestStatus> { DisplayCodeRequestStatus.PowerUpRequired, DisplayCodeRequestStatus.CodeDisplayed }, reported);
                }
                finally
                {
                    OnDevice("CIM_AssociatedPowerManagementService", "PowerState", "2");
                }
                amt.UserConsent.CancelConsentProcess();
            }
        }

        [Fact]
        public void DisplayConsentCodeIsRefusedWhenNoFeatureNeedsConsent()
        {
            using (IAMTInstance amt = Connect())
            {
                // OptInRequired "0" leaves no feature needing consent, so the display request is
                // refused and the flow never starts; the finally block writes back the value the
                // settings test found stored.
                OnDevice("IPS_OptInService", "OptInRequired", "0");
                try
                {
                    Assert.Equal(UserConsentFailure.InvalidState, Refused(() => amt.UserConsent.DisplayConsentCode(status => { })).Failure);
                    Assert.Equal(ConsentProcessState.NotStarted, amt.UserConsent.GetState());
                }
                finally
                {
                    OnDevice("IPS_OptInService", "OptInRequired", "4294967295");
                }
            }
        }

        [Fact]
        public void SendCodeWithTheCodeOnTheScreenMakesTheDeviceReady()
        {
            using (IAMTInstance amt = Connect())
            {
                amt.UserConsent.DisplayConsentCode(status => { });
                // The code is taken from the screen as a user would type it. A correct code moves
                // the flow to ReadyForSessionStart and clears the screen; the next test's Connect
                // cancels that state.
                amt.UserConsent.SendCode(CodeOnScreen());
                Assert.Equal(ConsentProcessState.ReadyForSessionStart, amt.UserConsent.GetState());
                Assert.Null(CodeOnScreen());
            }
        }

        [Fact]
        public void DisplayConsentCodeWhileConsentIsGrantedFailsAtOnceAndKeepsIt()
        {
            using (IAMTInstance amt = Connect())
            {
                amt.UserConsent.DisplayConsentCode(status => { });
                amt.UserConsent.SendCode(CodeOnScreen());
                // A second display while consent is granted fails at once. The inner exception's
                // message names the current state, and the granted consent stays in place.
                UserConsentManageabilityException e = Refused(() => amt.UserConsent.DisplayConsentCode(status => { }));
                Assert.Equal(UserConsentFailure.InvalidState, e.Failure);
                Assert.Contains("ReadyForSessionStart", e.InnerException.Message);
                Assert.Equal(ConsentProcessState.ReadyForSessionStart, amt.UserConsent.GetState());
            }
        }

        [Fact]
        public void SendCodeRefusesAWrongOrMalformedCodeAndOneSentTooEarly()
        {
            using (IAMTInstance amt = Connect())
            {
                // Sending a code before any code is shown is refused as InvalidState.
                Assert.Equal(UserConsentFailure.InvalidState, Refused(() => amt.UserConsent.SendCode("123456")).Failure);

                amt.UserConsent.DisplayConsentCode(status => { });
                string code = CodeOnScreen();
                // Changes only the first digit, to 9, or to 0 if it already is 9, so the code is
                // wrong but still six digits: 123456 becomes 923456, and 987654 becomes 087654.
                string wrong = (code[0] == '9' ? "0" : "9") + code.Substring(1);
                UserConsentManageabilityException e = Refused(() => amt.UserConsent.SendCode(wrong));
                Assert.Equal(UserConsentFailure.WrongCode, e.Failure);
                Assert.Equal(0x812u, e.PT_STATUS);
                // Letters make the code malformed, which gives InvalidInput rather than WrongCode.
                Assert.Equal(UserConsentFailure.InvalidInput, Refused(() => amt.UserConsent.SendCode("12ab56")).Failure);
                // Neither refusal ends the flow; the code is still displayed and has to be
                // cancelled.
                Assert.Equal(ConsentProcessState.Displayed, amt.UserConsent.GetState());
                amt.UserConsent.CancelConsentProcess();
            }
        }

        [Fact]
        public void CancelConsentProcessEndsTheFlowAndClearsTheScreen()
        {
            using (IAMTInstance amt = Connect())
            {
                amt.UserConsent.DisplayConsentCode(status => { });
                amt.UserConsent.CancelConsentProcess();
                Assert.Equal(ConsentProcessState.NotStarted, amt.UserConsent.GetState());
                Assert.Null(CodeOnScreen());
                // With nothing under way, a second cancel is refused as InvalidState.
                Assert.Equal(UserConsentFailure.InvalidState, Refused(() => amt.UserConsent.CancelConsentProcess()).Failure);
            }
        }

        [Fact]
        public void ChangeScreenStepsThroughThreeScreens()
        {
            using (IAMTInstance amt = Connect())
            {
                // Starting from screen 1, two calls give 2 and then 0, so the screen number wraps
                // back to 0 after 2.
                OnDevice("IPS_SecIOService", "DefaultScreen", "1");
                amt.UserConsent.ChangeScreen();
                Assert.Equal("2", OnDevice("IPS_SecIOService", "DefaultScreen"));
                amt.UserConsent.ChangeScreen();
                Assert.Equal("0", OnDevice("IPS_SecIOService", "DefaultScreen"));
            }
        }

        [Fact]
        public void LocalSetSpriteLanguageTakesEffectAfterReboot()
        {
            using (IAMTInstance amt = Connect())
            {
                amt.UserConsent.Local.SetSpriteLanguage(SpriteLanguage.JapaneseMediumKata, Fallback.English);
                SpriteLanguageSettings languages = amt.UserConsent.Local.GetSpriteLanguage();
                Assert.Equal(SpriteLanguage.JapaneseMediumKata, languages.LanguageAfterReboot);
                // The new language is only stored for the next boot, so the current language still
                // reads English.
                Assert.Equal(SpriteLanguage.English, languages.CurrentLanguage);
            }
        }
    }
}
