/*
 * Keeps a process-wide registry of agent registrations, keyed by application name, and runs the
 * heartbeat loop that keeps each registration alive on the managed device through the local
 * WS-Management layer. StartPresence registers the agent and records the returned details. On a
 * first registration it then runs SendHeartbeats on the calling thread, which blocks until the
 * entry leaves the registry. ShutdownPresence and ExpirePresence remove the entry, and the loop
 * notices within about a second and returns. The registry and its lock are static, so every
 * instance in the process shares them.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.AgentPresence;
using HLAPI.AgentPresence;
using System.Threading;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using HLAPI.Implementation.CimFrameworkSPIImpl;


namespace HLAPI.Implementation.InternalSPI
{
    class AgentPresenceLocalManager     : BaseImpl, IAgentPresenceLocal, IDisposable
    {


        /// <summary>
        /// Device-facing calls for registration, heartbeats, shutdown and reboot cancellation; this
        /// class adds the registry and the timing around them.
        /// </summary>
        private IAgentPresenceLocalInternal local;


        /// <summary>
        /// Guards every read and write of dic, including those made from a heartbeat loop running
        /// on another thread.
        /// </summary>
        static readonly Object syncRoot = new object();
        /// <summary>
        /// Maps application name to the details returned by the last registration; the heartbeat
        /// loop runs only while its name is present here.
        /// </summary>
        static Dictionary<string, RegistrationDetails> dic = new Dictionary<string, RegistrationDetails>();

        private const string AMT_VERSION_3_2 = "3.2";
        private const int RetryTimes = 2;
        private const string AGENT_WATCHDOG_SQL = "SELECT * FROM AMT_AgentPresenceWatchdog WHERE DeviceID='{0}'";

        private string machineOrigin;
        private bool _disposed;

        public AgentPresenceLocalManager(AMTInstanceManager context)
                : base(context)
        {
            local = new HLAPI.Implementation.CimFrameworkSPIImpl.AgentPresenceLocalWSMAN(context);
            // Recorded once so exceptions raised here can report which device they came from.
            machineOrigin = context.WsManConnection.Address;
        }

        #region Client
        /// <summary>
        /// Registration happens inside the lock, so a concurrent heartbeat loop cannot read
        /// half-replaced details; exceptions from the registration call itself pass through
        /// unwrapped.
        /// </summary>
        public void StartPresence(String applicationName)
        {
            bool exists = false;
            lock (syncRoot)
            {
                exists = (dic.ContainsKey(applicationName));
                RegistrationDetails localDetails = this.local.StartPresence(applicationName);
                if (exists)
                {
                    dic[applicationName] = localDetails;
                }
                else
                {
                    dic.Add(applicationName, localDetails);
                }
            }
            // Re-registering a name that is already present only replaces its details, which the
            // running loop picks up at its next poll, so the caller is not blocked in a second
            // loop.
            if (!exists)
            {
                try
                {
                    SendHeartbeats(applicationName);
                }
                catch (AgentPresenceManageabilityException ex)
                {
                    // Rethrown with "StartPresence" as the operation name so the caller sees the
                    // public call that failed.
                    throw new AgentPresenceManageabilityException(ex.Message, "StartPresence", machineOrigin, ex.Failure, "", ex.PT_STATUS, ex);
                }
            }
        }

        /// <summary>
        /// Blocks the caller: each round bumps the session number, sends one heartbeat, then waits
        /// about half of HeartbeatTime while polling the registry each second.
        /// </summary>
        public void SendHeartbeats(String applicationName)
        {
            RegistrationDetails localDetails;
            bool isExists = false;
            var hasBeenRetried = false;
            lock (syncRoot)
            {
                // A name that was never registered makes the method return at once without sending
                // anything.
                isExists = (dic.TryGetValue(applicationName, out localDetails));
            }

            while (isExists)
            {
                lock (syncRoot)
                {
                    if (isExists)
                    {

                        // Wrap  to 0 (zero) after reaching MAX_ULONG
                        if (localDetails.SessionNumber < UInt32.MaxValue)
                        {
                            // The session number wraps, e.g. 4294967295 (UInt32.MaxValue) becomes
                            // 0 rather than overflowing.
                            localDetails.SessionNumber++;
                        }
                        else
                        {
                            localDetails.SessionNumber = 0;
                        }

                        try
                        {

                            // A false result ends the loop, and the check below drops the entry.
                            isExists = this.local.SendHeartbeat(localDetails.SessionNumber, applicationName, localDetails.deviceId);
                            // A successful heartbeat re-arms the single retry, so only
                            // back-to-back failures count as repeated.
                            hasBeenRetried = false;
                        }
                        catch (AgentPresenceManageabilityException ex)
                        {
                            // On the first failure with status 1 or 2053, the loop waits 3 s and
                            // re-registers. While the entry still exists, StartPresence only swaps
                            // in fresh details and returns; continue then retries at once,
                            // skipping the wait. If re-registration fails with AgentDoesNotExist,
                            // the loop ends quietly; any other failure removes the entry and
                            // rethrows.
                            if (!hasBeenRetried && (ex.PT_STATUS == 1 || ex.PT_STATUS == 2053))
                            {
                                try
                                {

                                    Thread.Sleep(3000);
                                    StartPresence(applicationName);
                                    hasBeenRetried = true;
                                    isExists = true;
                                    continue;
                                }
                                catch (AgentPresenceManageabilityException e)
                                {
                                    if (e.Failure == AgentPresenceFailure.AgentDoesNotExist)
                                    {
                                        isExists = false;
                                    }
                                    else
                                    {
                                        dic.Remove(applicationName);
                                        throw;
                                    }
                                }
                            }
                            else if (hasBeenRetried && (ex.PT_STATUS == 1 || ex.PT_STATUS == 2053))
                            {
                                // A second consecutive failure with status 1 removes the entry and
                                // rethrows, and one with 2053 ends the loop without an error.
                                if (ex.PT_STATUS.Value == 1)
                                {
                                    dic.Remove(applicationName);
                                    throw;
                                }
                                else if (ex.PT_STATUS.Value == 2053)
                                {
                                    isExists = false;
                                }
                            }
                            else
                            {
                                // Any other status removes the entry before rethrowing, so a later
                                // StartPresence for this name begins a new loop.
                                dic.Remove(applicationName);
                                throw;
                            }
                        }

                        if (!isExists && dic.ContainsKey(applicationName))
                        {
                            dic.Remove(applicationName);
                        }
                    }
                }

                // With HeartbeatTime 30, this waits up to 15 one-second sleeps. Re-reading the
                // entry each second lets a shutdown, an expiry or a re-registration on another
                // thread take effect within about a second.
                for (int i = 0; isExists && i < localDetails.HeartbeatTime / 2; i++)
                {
                    Thread.Sleep(1000);
                    lock (syncRoot)
                    {
                        isExists = dic.TryGetValue(applicationName, out localDetails);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the session-number sequence, with the same wrap at UInt32.MaxValue, so the
        /// shutdown carries the number after the last heartbeat.
        /// </summary>
        public void ShutdownPresence(String applicationName)
        {
            lock (syncRoot)
            {
                RegistrationDetails details;
                if (dic.TryGetValue(applicationName, out details) == false)
                {
                    // A name that is absent or already removed fails here without contacting the
                    // device.
                    throw new AgentPresenceManageabilityException("Failed to shut down agent named: " + applicationName + ". This agent either is not defined on the Intel AMT instance or is not currently registered.", "ShutdownPresence", machineOrigin, AgentPresenceFailure.AgentDoesNotExist, String.Empty);
                }
                // The entry goes before the device call, so a concurrent heartbeat loop stops at
                // its next poll; if the shutdown call throws, the entry stays removed.
                dic.Remove(applicationName);

                if (details.SessionNumber < UInt32.MaxValue)
                {
                    details.SessionNumber++;
                }
                else
                {
                    details.SessionNumber = 0;
                }

                this.local.ShutdownPresence(applicationName, details.deviceId, details.SessionNumber);
            }
        }

        /// <summary>
        /// Only drops the local entry and makes no device call, so heartbeats for this name stop
        /// within about a second.
        /// </summary>
        public void ExpirePresence(String applicationName)
        {
            lock (syncRoot)
            {
                if (!dic.ContainsKey(applicationName))
                {
                    throw new AgentPresenceManageabilityException("Agent named: " + applicationName + " did not time out. This agent either is not defined on the Intel AMT instance or is not currently registered.", "ExpirePresence", machineOrigin, AgentPresenceFailure.AgentDoesNotExist, String.Empty);
                }
                dic.Remove(applicationName);
            }
        }

        public void CancelRebootAction()
        {
            try
            {
                local.CancelRebootAction();
            }
            catch (AgentPresenceManageabilityException ex)
            {
                // Only the operation name changes; the rewrapped exception keeps the original's
                // inner exception rather than the original itself.
                throw new AgentPresenceManageabilityException(ex.Message, "CancelRebootAction", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
        }

        #endregion

        #region IDisposeable members

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
