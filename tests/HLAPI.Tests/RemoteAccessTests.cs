/*
 * Exercises the remote-access API on the fixture device: creating alert, periodic and
 * user-initiated triggers with their servers, reading them back, updating and removing them, and
 * the failures for duplicates and for items that do not exist. Each test opens its own instance
 * through the fixture and checks results only through the library's getters. The device model is
 * shared by every test in the class, so the constructor clears the remote-access classes first and
 * each test starts with no servers and no triggers.
 */
using System;
using System.IO;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.RemoteAccess;
using Xunit;

namespace HLAPI.Tests
{
    public class RemoteAccessTests : IClassFixture<DeviceFixture>
    {
        private const string Address = "mps.example.test";
        private const string OtherAddress = "mps2.example.test";
        private readonly DeviceFixture fixture;

        /// <summary>Each test starts with no servers and no triggers on the device.</summary>
        public RemoteAccessTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            // Every instance whose class is in this list is removed, so a server or trigger left
            // by an earlier test cannot turn this test's CreateTrigger into a DuplicateTrigger
            // failure or add to a Single or Empty check.
            string[] classes = { "AMT_ManagementPresenceRemoteSAP", "AMT_MPSUsernamePassword", "AMT_RemoteAccessCredentialContext", "AMT_RemoteAccessPolicyRule", "AMT_RemoteAccessPolicyAppliesToMPS" };
            // The removal runs under the model's lock so it cannot interleave with other code that
            // locks the model while reading or changing its instances.
            lock (fixture.Device.Model)
                fixture.Device.Model.Instances.RemoveAll(i => Array.IndexOf(classes, i.Class) >= 0);
        }

        /// <summary>
        /// Builds a server that logs in with a fixed user name and password; the tests pass
        /// different ports so that an update can be told apart from the original.
        /// </summary>
        private static MPS PasswordServer(string address, ushort port)
        {
            return new MPS(address, port, "mpsuser", "P@ssw0rd1", null);
        }

        [Fact]
        public void AnAlertTriggerWithAUserPasswordServerIsReadBackUpdatedAndRemoved()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.RemoteAccess.CreateTrigger(new AlertTrigger(10), PasswordServer(Address, 4433), null);

                Trigger trigger = amt.RemoteAccess.GetTriggerDetails(TriggerType.Alert);
                Assert.IsType<AlertTrigger>(trigger);
                // TunnelLifeTime comes back as an unsigned value, so the expected value is written
                // as 10u.
                Assert.Equal(10u, trigger.TunnelLifeTime);
                Assert.Equal(Address, trigger.MPServersAddress[0]);
                // The server is looked up by its address, the same key the trigger keeps in
                // MPServersAddress.
                MPS server = amt.RemoteAccess.GetMPSDetails(Address);
                Assert.Equal(4433, server.Port);
                Assert.Equal("mpsuser", server.Username);

                // UpdateMPS matches on the address, so a server with the same address and port
                // 4434 replaces the stored one instead of adding a second; the Single check proves
                // this, and the trigger still points to it by address.
                amt.RemoteAccess.UpdateMPS(PasswordServer(Address, 4434));
                Assert.Equal(4434, Assert.Single(amt.RemoteAccess.GetAllMPSsDetails()).Port);
                Assert.Equal(Address, amt.RemoteAccess.GetTriggerDetails(TriggerType.Alert).MPServersAddress[0]);

                // Removing the only trigger that uses the server deletes the server too, so both
                // lists end up empty.
                amt.RemoteAccess.RemoveTrigger(TriggerType.Alert);
                Assert.Empty(amt.RemoteAccess.GetAllTriggersDetails());
                Assert.Empty(amt.RemoteAccess.GetAllMPSsDetails());
            }
        }

        [Fact]
        public void APeriodicTriggerWithAMutualTlsServerInsideAndOutsideIsReadBack()
        {
            MPS server = new MPS(Address, 4433, CertificateManagementTests.ClientCertificate(true), Address);
            using (IAMTInstance amt = fixture.Connect())
            {
                // The one server object is given as both members of each pair, so the trigger
                // reads back with it in both MPServersAddress and InternalMPServersAddress.
                amt.RemoteAccess.CreateTrigger(new PeriodicTrigger(30, new DailyInterval(13, 30)), new MPSList(new MPSPair(server), new MPSPair(server)));

                PeriodicTrigger daily = Assert.IsType<PeriodicTrigger>(Assert.Single(amt.RemoteAccess.GetAllTriggersDetails()));
                Assert.Equal(new DailyInterval(13, 30), daily.DailyInterval);
                Assert.Equal(30u, daily.TunnelLifeTime);
                Assert.Equal(Address, daily.MPServersAddress[0]);
                Assert.Equal(Address, daily.InternalMPServersAddress[0]);
                // The read-back certificate is a different object, so the two are compared by
                // thumbprint.
                Assert.Equal(server.Certificate.Thumbprint, amt.RemoteAccess.GetMPSDetails(Address).Certificate.Thumbprint);

                // The first periodic trigger is removed before another is created, because a
                // second trigger of the same type fails as a duplicate; the new one uses a
                // TimeSpan interval, which reads back as PeriodicInterval.
                amt.RemoteAccess.RemoveTrigger(TriggerType.Periodic);
                amt.RemoteAccess.CreateTrigger(new PeriodicTrigger(30, TimeSpan.FromHours(2)), server, null);
                Assert.Equal(TimeSpan.FromHours(2), ((PeriodicTrigger)amt.RemoteAccess.GetTriggerDetails(TriggerType.Periodic)).PeriodicInterval);
            }
        }

        [Fact]
        public void AUserInitiatedTriggerSetsItsPermissionAndTheConnectionCanBeClosed()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.RemoteAccess.CreateTrigger(new UserInitiatedTrigger(5, UserInitiatedPermission.EnableFromBiosOnly), PasswordServer(Address, 4433), null);
                UserInitiatedTrigger trigger = (UserInitiatedTrigger)amt.RemoteAccess.GetTriggerDetails(TriggerType.UserInitiated);
                Assert.Equal(UserInitiatedPermission.EnableFromBiosOnly, trigger.Permission);

                // SetUserPermissions changes the permission stored with the existing
                // user-initiated trigger, which the trigger reread from the device then shows.
                amt.RemoteAccess.SetUserPermissions(UserInitiatedPermission.DisableAll);
                trigger = (UserInitiatedTrigger)amt.RemoteAccess.GetTriggerDetails(TriggerType.UserInitiated);
                Assert.Equal(UserInitiatedPermission.DisableAll, trigger.Permission);

                // With a trigger present this call must not throw; the last test shows it failing
                // with GeneralError when there is none.
                amt.RemoteAccess.CloseRemoteAccessConnection();
            }
        }

        [Fact]
        public void ASecondTriggerOfATypeIsADuplicateAndItsNewServerIsRemovedAgain()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.RemoteAccess.CreateTrigger(new AlertTrigger(10), PasswordServer(Address, 4433), null);
                // The rejected trigger names a different server, and afterwards only the first
                // server remains, so the server added for the duplicate is removed again.
                RemoteAccessManageabiltyException e = Assert.Throws<RemoteAccessManageabiltyException>(
                    () => amt.RemoteAccess.CreateTrigger(new AlertTrigger(20), PasswordServer(OtherAddress, 4433), null));
                Assert.Equal(RemoteAccessFailures.DuplicateTrigger, e.Failure);
                Assert.Equal(Address, Assert.Single(amt.RemoteAccess.GetAllMPSsDetails()).Address);
            }
        }

        [Fact]
        public void RemovingOneOfTwoTriggersKeepsTheServerTheOtherUses()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.RemoteAccess.CreateTrigger(new AlertTrigger(10), PasswordServer(Address, 4433), null);
                Trigger periodic = new PeriodicTrigger(10, TimeSpan.FromHours(1));
                // Setting the address directly and passing no server objects makes the periodic
                // trigger share the alert trigger's server.
                periodic.MPServersAddress[0] = Address;
                amt.RemoteAccess.CreateTrigger(periodic, null, null);

                // RemoveTrigger reports that it will not delete a server still in use only by
                // writing to the console, so Console.Out is redirected to capture that text.
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    amt.RemoteAccess.RemoveTrigger(TriggerType.Alert);
                }
                finally
                {
                    // The console is restored in finally, so later output goes to the real console
                    // even if RemoveTrigger throws.
                    Console.SetOut(console);
                }
                Assert.Contains("Cannot delete the requested MPS - there are triggers that use it", output.ToString());
                // The alert trigger is gone, while the periodic trigger and the server it shares
                // both remain.
                Assert.IsType<PeriodicTrigger>(Assert.Single(amt.RemoteAccess.GetAllTriggersDetails()));
                Assert.Single(amt.RemoteAccess.GetAllMPSsDetails());
            }
        }

        [Fact]
        public void MissingTriggersAndServersAreReportedAsNotExisting()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // A missing trigger reads back as null rather than throwing, whereas removing it
                // or reading a missing server throws DoesNotExist.
                Assert.Null(amt.RemoteAccess.GetTriggerDetails(TriggerType.Alert));
                Assert.Equal(RemoteAccessFailures.DoesNotExist,
                    Assert.Throws<RemoteAccessManageabiltyException>(() => amt.RemoteAccess.RemoveTrigger(TriggerType.Alert)).Failure);
                Assert.Equal(RemoteAccessFailures.DoesNotExist,
                    Assert.Throws<RemoteAccessManageabiltyException>(() => amt.RemoteAccess.GetMPSDetails(Address)).Failure);
                // Closing with no trigger configured fails with GeneralError, not DoesNotExist.
                Assert.Equal(RemoteAccessFailures.GeneralError,
                    Assert.Throws<RemoteAccessManageabiltyException>(() => amt.RemoteAccess.CloseRemoteAccessConnection()).Failure);
            }
        }
    }
}
