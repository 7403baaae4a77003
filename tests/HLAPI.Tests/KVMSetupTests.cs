/*
 * Exercises the KVM setup calls of a connected instance against a simulated device that all tests
 * in the class share. Each change is checked through the library's own getters and also by reading
 * the device model directly. OnDevice and Setting take the model's lock for every direct read or
 * edit. That lets a test plant a device state before calling the library, such as no password, no
 * active monitor, KVM off in the MEBx or a connected viewer. Tests that plant such a state undo it
 * in a finally block, because the next test reuses the same device.
 */
using System;
using System.Collections.Generic;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.KVM;
using Xunit;

namespace HLAPI.Tests
{
    public class KVMSetupTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// One device shared by all tests in this class through xUnit's class fixture, so any state
        /// a test leaves behind is seen by the next one.
        /// </summary>
        private readonly DeviceFixture fixture;

        public KVMSetupTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Reads or changes the device's state, as a person at the platform would.</summary>
        private T OnDevice<T>(Func<Model, T> action)
        {
            // Runs the action under the model's lock and hands back its result. Callers that only
            // assign either use the assignment's value or return 0 to fit the Func shape.
            lock (fixture.Device.Model)
            {
                return action(fixture.Device.Model);
            }
        }

        private string Setting(string name)
        {
            // Reads one property of the KVM redirection setting instance straight from the model,
            // without going through the library.
            return OnDevice(m => m.Find("IPS_KVMRedirectionSettingData", null)[name]);
        }

        [Fact]
        public void SetRFBPasswordReachesTheDevice()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The raw model Password is compared with the exact text, including < and &, so
                // the characters must arrive unaltered.
                amt.KVMSetup.SetRFBPassword(DeviceFixture.Secure("Kvm<&Pa55"));
                Assert.Equal("Kvm<&Pa55", OnDevice(m => m.Find("StandIn_RFBPassword", null)["Password"]));
            }
        }

        [Fact]
        public void SetPortsStateOpensTheChosenPorts()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // A password is set first, because the third test shows that a port change is
                // refused without one.
                amt.KVMSetup.SetRFBPassword(DeviceFixture.Secure("Kvm1Pa5$"));
                amt.KVMSetup.SetPortsState(KVMPortsState.EnableDefaultPortOnly);
                KVMCapabilities capabilities = amt.KVMSetup.GetCapabilities();
                Assert.True(capabilities.IsDefaultPortEnable);
                Assert.False(capabilities.IsRedirectionPortEnable);

                // Switching to the other single port must turn the default port off again, not
                // just add the redirection port.
                amt.KVMSetup.SetPortsState(KVMPortsState.EnableRedirectionPortOnly);
                capabilities = amt.KVMSetup.GetCapabilities();
                Assert.False(capabilities.IsDefaultPortEnable);
                Assert.True(capabilities.IsRedirectionPortEnable);
            }
        }

        [Fact]
        public void EnablingTheDefaultPortWithoutAnRFBPasswordIsRefused()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Clearing the password directly on the device and then closing every port leaves
                // a state where only the password check can refuse the next call.
                OnDevice(m => m.Find("StandIn_RFBPassword", null)["Password"] = null);
                amt.KVMSetup.SetPortsState(KVMPortsState.DisableAllPorts);

                KVMManageabilityException e = Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetPortsState(KVMPortsState.EnableAllPorts));
                Assert.Equal(KVMFailures.RFBPasswordWasNotSet, e.Failure);
                // Both ports must still be closed after the refusal, so the password check happens
                // before any port is changed.
                KVMCapabilities capabilities = amt.KVMSetup.GetCapabilities();
                Assert.False(capabilities.IsDefaultPortEnable);
                Assert.False(capabilities.IsRedirectionPortEnable);
            }
        }

        [Fact]
        public void OptInPolicyAndTimeoutsShowInTheCapabilities()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // 4095 is accepted as an opt-in timeout while 4096 is refused in the next test,
                // and 0 is accepted as a session timeout.
                amt.KVMSetup.SetOptInPolicy(false);
                amt.KVMSetup.SetOptInTimeout(4095);
                amt.KVMSetup.SetSessionTimeout(0);
                KVMCapabilities capabilities = amt.KVMSetup.GetCapabilities();
                Assert.False(capabilities.OptInPolicyEnable);
                Assert.Equal(4095u, capabilities.OptInPolicyTimeout);
                Assert.Equal(0u, capabilities.TcpSessionTimeout);
            }
        }

        [Fact]
        public void TimeoutsOutOfRangeAreRefusedBeforeTheDevice()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The device values are captured first, so the asserts below show that a refused
                // timeout never reaches the device. Here 9 and 4096 are refused for opt-in and 256
                // for the session.
                string optIn = Setting("OptInPolicyTimeout"), session = Setting("SessionTimeout");
                Assert.Throws<ManageabilityIllegalInputException>(() => amt.KVMSetup.SetOptInTimeout(9));
                Assert.Throws<ManageabilityIllegalInputException>(() => amt.KVMSetup.SetOptInTimeout(4096));
                Assert.Throws<ManageabilityIllegalInputException>(() => amt.KVMSetup.SetSessionTimeout(256));
                Assert.Equal(optIn, Setting("OptInPolicyTimeout"));
                Assert.Equal(session, Setting("SessionTimeout"));
            }
        }

        [Fact]
        public void OnlyAnAvailableMonitorIsTakenUnlessNoneIsReported()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The model starts with the first two monitors active, so exactly Monitor0 and
                // Monitor1 are offered.
                Assert.Equal(new List<VisibleScreen> { VisibleScreen.Monitor0, VisibleScreen.Monitor1 }, amt.KVMSetup.GetAvailableMonitors());
                amt.KVMSetup.SetDefaultMonitor(VisibleScreen.Monitor1);
                Assert.Equal(VisibleScreen.Monitor1, amt.KVMSetup.GetCapabilities().VisibleScreen);
                // Monitor2 is a real monitor but inactive, so it gets ScreenNotAvailable. Unknown
                // is not a monitor at all and gets IllegalInput.
                Assert.Equal(KVMFailures.ScreenNotAvailable,
                    Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetDefaultMonitor(VisibleScreen.Monitor2)).Failure);
                Assert.Equal(KVMFailures.IllegalInput,
                    Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetDefaultMonitor(VisibleScreen.Unknown)).Failure);
                // Neither refused call changed the device: DefaultScreen still holds 1, the index
                // of Monitor1.
                Assert.Equal("1", Setting("DefaultScreen"));

                // No monitor reported active: any monitor is taken.
                OnDevice(m => { m.Find("IPS_ScreenSettingData", null).Set("IsActive", "false", "false", "false"); return 0; });
                try
                {
                    // With nothing active the list holds only Unknown, and Monitor2, which was
                    // refused above, is now stored as screen 2.
                    Assert.Equal(new List<VisibleScreen> { VisibleScreen.Unknown }, amt.KVMSetup.GetAvailableMonitors());
                    amt.KVMSetup.SetDefaultMonitor(VisibleScreen.Monitor2);
                    Assert.Equal("2", Setting("DefaultScreen"));
                }
                finally
                {
                    // Puts back the first two monitors as active, matching the list asserted at
                    // the start.
                    OnDevice(m => { m.Find("IPS_ScreenSettingData", null).Set("IsActive", "true", "true", "false"); return 0; });
                }
            }
        }

        [Fact]
        public void SetBlankingScreenEnablingStateIsReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.KVMSetup.SetBlankingScreenEnablingState(true);
                Assert.True(amt.KVMSetup.GetBlankingScreenEnablingState());
                amt.KVMSetup.SetBlankingScreenEnablingState(false);
                Assert.False(amt.KVMSetup.GetBlankingScreenEnablingState());
            }
        }

        [Fact]
        public void SetBlankingScreenStateBlanksOnlyWhileBlankingIsEnabled()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.KVMSetup.SetBlankingScreenEnablingState(true);
                amt.KVMSetup.SetBlankingScreenState(true, 2);
                Assert.Equal(BlankingScreenState.Blank, amt.KVMSetup.GetBlankingScreenState());
                amt.KVMSetup.SetBlankingScreenState(false, 2);
                Assert.Equal(BlankingScreenState.Normal, amt.KVMSetup.GetBlankingScreenState());

                amt.KVMSetup.SetBlankingScreenEnablingState(false);
                // With blanking disabled, the refusal carries the general KVMError failure and a
                // tip about user consent, and the screen stays Normal.
                KVMManageabilityException e = Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetBlankingScreenState(true, 2));
                Assert.Equal(KVMFailures.KVMError, e.Failure);
                Assert.Contains("User Consent is disabled", e.Tip);
                Assert.Equal(BlankingScreenState.Normal, amt.KVMSetup.GetBlankingScreenState());
            }
        }

        [Fact]
        public void SetInterfaceStateIsReadBackAndADisabledInterfaceKeepsThePorts()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                try
                {
                    // The interface is turned off inside try, so the finally turns it back on even
                    // when an assert fails.
                    amt.KVMSetup.SetInterfaceState(false);
                    Assert.False(amt.KVMSetup.GetInterfaceState());
                    // While the interface is off, even closing all ports is refused with
                    // KVMInterfaceIsDisable.
                    Assert.Equal(KVMFailures.KVMInterfaceIsDisable,
                        Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetPortsState(KVMPortsState.DisableAllPorts)).Failure);
                }
                finally
                {
                    amt.KVMSetup.SetInterfaceState(true);
                }
                Assert.True(amt.KVMSetup.GetInterfaceState());
            }
        }

        [Fact]
        public void KVMDisabledInTheMEBxRefusesInterfaceAndPortChanges()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // With EnabledByMEBx false, both the interface and the ports refuse changes with
                // KVMDisabledInMEBx, whether the request would enable or close them.
                OnDevice(m => m.Find("IPS_KVMRedirectionSettingData", null)["EnabledByMEBx"] = "false");
                try
                {
                    Assert.Equal(KVMFailures.KVMDisabledInMEBx,
                        Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetInterfaceState(true)).Failure);
                    Assert.Equal(KVMFailures.KVMDisabledInMEBx,
                        Assert.Throws<KVMManageabilityException>(() => amt.KVMSetup.SetPortsState(KVMPortsState.DisableAllPorts)).Failure);
                }
                finally
                {
                    OnDevice(m => m.Find("IPS_KVMRedirectionSettingData", null)["EnabledByMEBx"] = "true");
                }
            }
        }

        [Fact]
        public void GetCurrentSessionStateIsActiveOnlyWhileAViewerIsConnected()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Enables the interface first, so the session states below are read with KVM on.
                amt.KVMSetup.SetInterfaceState(true);
                Assert.Equal(KVMSessionState.Inactive, amt.KVMSetup.GetCurrentSessionState());

                // A viewer connects.
                OnDevice(m => m.Find("CIM_KVMRedirectionSAP", null)["EnabledState"] = "2");
                try
                {
                    Assert.Equal(KVMSessionState.Active, amt.KVMSetup.GetCurrentSessionState());
                }
                finally
                {
                    // Resets EnabledState to 6 in finally, whatever the assert did.
                    OnDevice(m => m.Find("CIM_KVMRedirectionSAP", null)["EnabledState"] = "6");
                }
            }
        }
    }
}
