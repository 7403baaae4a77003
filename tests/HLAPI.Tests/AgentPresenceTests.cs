/*
 * Tests agent presence on the simulated device. Agents and their actions are created, read back,
 * updated and deleted through the Remote interface, and the device's agent and EAC limits and the
 * System Defense policy links are checked. The Local interface's heartbeat loop runs on a
 * background task while the test watches the device model. Watchdog reads a watchdog property
 * straight from fixture.Device.Model under a lock, and WaitFor polls until a condition holds. The
 * tests share the fixture's device, so each one deletes its agents and policies at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.Exceptions;
using Xunit;
using SD = Intel.Manageability.SystemDefense;

namespace HLAPI.Tests
{
    public class AgentPresenceTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public AgentPresenceTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds an agent with two actions: one deactivates a System Defense policy when the agent
        /// moves from not started to running, and one activates it when the agent expires. timeout
        /// becomes the agent's TimeoutInterval. eac marks only the first action as an EAC action,
        /// which the device allows for one agent.
        /// </summary>
        private static Agent NewAgent(string name, ushort timeout = 6, bool eac = false)
        {
            List<AgentAction> actions = new List<AgentAction>
            {
                new AgentAction(AgentState.NotStarted, AgentState.Running, true, ActionSystemDefense.DeactivatePolicy, eac),
                new AgentAction(AgentState.Running, AgentState.Expired, false, ActionSystemDefense.ActivatePolicy),
            };
            return new Agent(name, actions, 30, timeout);
        }

        /// <summary>A property of the device's watchdog of the agent (DeviceID as the library encodes it).</summary>
        private string Watchdog(string name, string property)
        {
            // The device ID is the agent name padded with zero characters to 16 and then Base64
            // encoded; "Backup", for example, gets ten zero characters before encoding. PadRight
            // does not cut names longer than 16.
            string deviceID = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(name.PadRight(16, '\0')));
            // The model is read under its lock because heartbeats sent from a background task may
            // update it at the same moment.
            lock (fixture.Device.Model)
            {
                // Single throws when no watchdog, or more than one, has the ID, so a missing agent
                // fails the test here.
                return fixture.Device.Model.OfClass(AgentPresenceHandlers.WatchdogClass).Single(w => w["DeviceID"] == deviceID)[property];
            }
        }

        private void WaitFor(Func<bool> condition)
        {
            // Polls at most 200 times, 50 ms apart, which is about ten seconds. The condition is
            // then asserted once more, so a timeout fails the test instead of passing silently.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void AnAgentWithActionsIsCreatedReadBackUpdatedAndDeleted()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAgentPresenceRemote remote = amt.AgentPresence.Remote;
                remote.CreateOrUpdateAgent(NewAgent("Backup"));
                // The read-back agent is compared with a freshly built one, so the == operator
                // must compare agents by value, actions included.
                Assert.True(remote.GetAgent("Backup") == NewAgent("Backup"));
                Assert.Equal(AgentState.NotStarted, remote.GetAgent("Backup").CurrentState);

                // Sending an unchanged existing agent is refused as DuplicateAgent, while the call
                // below, which changes the timeout, updates the agent in place.
                var e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.CreateOrUpdateAgent(NewAgent("Backup")));
                Assert.Equal(AgentPresenceFailure.DuplicateAgent, e.Failure);
                remote.CreateOrUpdateAgent(NewAgent("Backup", 20));
                Assert.Equal((ushort)20, Assert.Single(remote.GetAllAgents()).TimeoutInterval);
                // The device reports room for four agents, which the limit test fills.
                Assert.Equal(4, remote.GetGeneralCapabilities().MaxTotalAgents);

                remote.DeleteAgent("Backup");
                // After deletion, both reading and deleting the agent fail with AgentDoesNotExist.
                e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.GetAgent("Backup"));
                Assert.Equal(AgentPresenceFailure.AgentDoesNotExist, e.Failure);
                e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.DeleteAgent("Backup"));
                Assert.Equal(AgentPresenceFailure.AgentDoesNotExist, e.Failure);
            }
        }

        [Fact]
        public void TheAgentAndEacLimitsOfTheDeviceAreReported()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAgentPresenceRemote remote = amt.AgentPresence.Remote;
                // Agents left by other tests are removed first, since the limits below count every
                // agent on the device.
                remote.DeleteAllAgents();
                remote.CreateOrUpdateAgent(NewAgent("Eac1", eac: true));

                // One agent with an EAC action is the device's limit; the refused agent is rolled back.
                var e = Assert.ThrowsAny<ManageabilityException>(() => remote.CreateOrUpdateAgent(NewAgent("Eac2", eac: true)));
                // Only the device's message text is checked here; no particular
                // AgentPresenceFailure is required.
                Assert.Contains("Limit of 1 agents with action \"eac\"", e.Message);
                // Assert.Single shows that Eac2 was not kept.
                Assert.Single(remote.GetAllAgents());

                remote.CreateOrUpdateAgent(NewAgent("Other2"));
                // An update with more actions than the device's pool holds is refused and restores
                // the old agent, its actions included.
                List<AgentAction> many = Enumerable.Range(0, 25).Select(i => new AgentAction((AgentState)(i / 5), (AgentState)(i % 5), true, ActionSystemDefense.DeactivatePolicy))
                    .Where(a => a.OldState != a.NewState).Take(11).ToList();
                // The 25 pairs of state values 0 to 4 lose the five pairs where old and new are
                // equal, leaving 20 transitions; for example i = 7 gives the pair (1, 2). The
                // first 11 of these are taken, which is more than the device's action pool holds.
                Assert.Throws<AgentPresenceManageabilityException>(() => remote.CreateOrUpdateAgent(new Agent("Other2", many, 30, 6)));
                // The refused update leaves Other2 exactly as NewAgent built it.
                Assert.True(remote.GetAgent("Other2") == NewAgent("Other2"));
                remote.CreateOrUpdateAgent(NewAgent("Other3"));
                remote.CreateOrUpdateAgent(NewAgent("Other4"));
                // Eac1, Other2, Other3 and Other4 fill the four agent places, so a fifth agent is
                // refused as MaxLimitReached.
                var limit = Assert.Throws<AgentPresenceManageabilityException>(() => remote.CreateOrUpdateAgent(NewAgent("Other5")));
                Assert.Equal(AgentPresenceFailure.MaxLimitReached, limit.Failure);
                remote.DeleteAllAgents();
                Assert.Empty(remote.GetAllAgents());
            }
        }

        [Fact]
        public void TheAgentsSystemDefensePolicyIsSetReadAndRemoved()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAgentPresenceRemote remote = amt.AgentPresence.Remote;
                // Only a policy that exists in the System Defense store can be linked, so one is
                // created first.
                amt.SystemDefense.PolicyStore.CreateOrUpdatePolicies(new Collection<SD.Policy> { SystemDefenseTests.NewPolicy("quarantine", 3) });
                // The policy is stored as "quarantine"; linking it as "Quarantine" still succeeds,
                // so the name is matched without regard to case.
                remote.SetSystemDefensePolicy("Quarantine", NetworkInterface.Wireless);

                Assert.Equal("quarantine", remote.GetSystemDefensePolicy(NetworkInterface.Wireless).Name);
                // On the System Defense side, the link shows as the policy enabled for wireless by
                // the AgentPresence source.
                Assert.Equal("quarantine", amt.SystemDefense.PolicyStore.GetEnabledPolicy(SD.NetworkInterface.Wireless, SD.EnablingSource.AgentPresence).Name);
                // An interface with no linked policy still returns an object, but its Name is
                // null.
                Assert.Null(remote.GetSystemDefensePolicy(NetworkInterface.Wired).Name);

                remote.RemoveSystemDefensePolicy(NetworkInterface.Wireless);
                Assert.Null(remote.GetSystemDefensePolicy(NetworkInterface.Wireless).Name);
                // Removing a link that is already gone fails as PolicyDoesNotExist, the same
                // failure as linking an unknown policy.
                var e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.RemoveSystemDefensePolicy(NetworkInterface.Wireless));
                Assert.Equal(AgentPresenceFailure.PolicyDoesNotExist, e.Failure);
                e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.SetSystemDefensePolicy("missing", NetworkInterface.Wired));
                Assert.Equal(AgentPresenceFailure.PolicyDoesNotExist, e.Failure);
                // Deletes the policy so that other tests start from an empty store.
                amt.SystemDefense.PolicyStore.DeleteAllPolicies();
            }
        }

        [Fact]
        public void TheExpirationActionIsSetAppliedAndItsRebootCancelled()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAgentPresenceRemote remote = amt.AgentPresence.Remote;
                // Before any expiration action is set, cancelling a reboot fails with
                // GeneralError.
                var e = Assert.Throws<AgentPresenceManageabilityException>(() => amt.AgentPresence.Local.CancelRebootAction());
                Assert.Equal(AgentPresenceFailure.GeneralError, e.Failure);

                // The second action, 60 and true come back as
                // AgentPresenceWatchDogExpirationAction, TimeoutInterval and ReArmReset.
                remote.SetExpirationAction(new WatchDogExpirationAction(ExpirationAction.None, ExpirationAction.Reboot, 60, true));
                WatchDogExpirationAction read = remote.GetExpirationAction();
                Assert.Equal(ExpirationAction.Reboot, read.AgentPresenceWatchDogExpirationAction);
                Assert.Equal(60u, read.TimeoutInterval);
                Assert.True(read.ReArmReset);
                // With a reboot action now set, cancelling succeeds.
                amt.AgentPresence.Local.CancelRebootAction();

                remote.CreateOrUpdateAgent(NewAgent("Watched"));
                remote.ApplyActionOnWatchDog("Watched", true);
                // The device model stores the enabled flag as the text "true".
                Assert.Equal("true", Watchdog("Watched", "ExpirationActionEnabled"));
                // An unknown agent gives GeneralError here, not AgentDoesNotExist.
                e = Assert.Throws<AgentPresenceManageabilityException>(() => remote.ApplyActionOnWatchDog("Unknown", true));
                Assert.Equal(AgentPresenceFailure.GeneralError, e.Failure);
                remote.DeleteAllAgents();
            }
        }

        [Fact]
        public void AStartedAgentSendsHeartbeatsUntilItShutsDown()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.AgentPresence.Remote.CreateOrUpdateAgent(NewAgent("Beating"));
                // StartPresence blocks while it sends heartbeats, so it runs on a task and the
                // test watches the device model meanwhile.
                Task presence = Task.Run(() => amt.AgentPresence.Local.StartPresence("Beating"));
                // Waits until the third heartbeat has arrived; CurrentState then reads 2, and
                // after shutdown it reads 1.
                WaitFor(() => Watchdog("Beating", "LastSequenceNumber") == "3");
                Assert.Equal("2", Watchdog("Beating", "CurrentState"));

                amt.AgentPresence.Local.ShutdownPresence("Beating");
                // ShutdownPresence must end the blocked StartPresence within three seconds.
                Assert.True(presence.Wait(3000));
                Assert.Equal("1", Watchdog("Beating", "CurrentState"));
                amt.AgentPresence.Remote.DeleteAllAgents();
            }
        }

        [Fact]
        public void AnExpiredPresenceStopsItsHeartbeatsAndIsNoLongerRegistered()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Starting a presence for an agent the device does not have fails before any task
                // is started.
                var e = Assert.Throws<AgentPresenceManageabilityException>(() => amt.AgentPresence.Local.StartPresence("Unknown"));
                Assert.Equal(AgentPresenceFailure.AgentDoesNotExist, e.Failure);

                amt.AgentPresence.Remote.CreateOrUpdateAgent(NewAgent("Expiring"));
                Task presence = Task.Run(() => amt.AgentPresence.Local.StartPresence("Expiring"));
                WaitFor(() => Watchdog("Expiring", "LastSequenceNumber") == "2");

                // Expiring ends the heartbeat loop as shutdown does, but CurrentState stays at 2
                // and the agent is no longer registered locally, so ShutdownPresence then fails.
                amt.AgentPresence.Local.ExpirePresence("Expiring");
                Assert.True(presence.Wait(3000));
                Assert.Equal("2", Watchdog("Expiring", "CurrentState"));
                e = Assert.Throws<AgentPresenceManageabilityException>(() => amt.AgentPresence.Local.ShutdownPresence("Expiring"));
                Assert.Equal(AgentPresenceFailure.AgentDoesNotExist, e.Failure);
                amt.AgentPresence.Remote.DeleteAllAgents();
            }
        }

        [Fact]
        public void FailedHeartbeatsEndThePresenceAndItsRegistration()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.AgentPresence.Remote.CreateOrUpdateAgent(NewAgent("Unheard"));
                Task presence = Task.Run(() => amt.AgentPresence.Local.StartPresence("Unheard"));
                WaitFor(() => Watchdog("Unheard", "LastSequenceNumber") == "2");
                lock (fixture.Device.Model)
                {
                    // Changing the fixture user's stored password in the model makes the next
                    // heartbeat requests fail their login, which ends the loop with an exception.
                    fixture.Device.Model.Users[DeviceFixture.User] = "changed";
                }
                try
                {
                    // Task.Wait wraps the loop's exception in an AggregateException; the inner
                    // exception carries GeneralError.
                    var e = Assert.Throws<AggregateException>(() => presence.Wait(10000));
                    Assert.Equal(AgentPresenceFailure.GeneralError, Assert.IsType<AgentPresenceManageabilityException>(e.InnerException).Failure);
                }
                finally
                {
                    // The password is restored even when an assert fails, since every later
                    // connection to the shared device uses it.
                    lock (fixture.Device.Model)
                    {
                        fixture.Device.Model.Users[DeviceFixture.User] = DeviceFixture.Password;
                    }
                }
                // The failed presence is unregistered as well, so shutting it down fails as
                // AgentDoesNotExist.
                var notRegistered = Assert.Throws<AgentPresenceManageabilityException>(() => amt.AgentPresence.Local.ShutdownPresence("Unheard"));
                Assert.Equal(AgentPresenceFailure.AgentDoesNotExist, notRegistered.Failure);
                amt.AgentPresence.Remote.DeleteAllAgents();
            }
        }
    }
}
