/*
 * Runs agent presence operations over WS-Management against the AMT_AgentPresenceWatchdog instance
 * chosen by device ID, and against the IPS_WatchDogAction instance. StartPresence registers an
 * agent and returns the encoded device ID, the session sequence number and the heartbeat interval;
 * callers then pass the device ID and sequence number to SendHeartbeat and ShutdownPresence.
 * StartPresence and SendHeartbeat each open a fresh connection that copies credentials,
 * certificate, authentication scheme and proxy settings from the stored Connection.
 * ShutdownPresence and CancelRebootAction use the stored Connection directly. Failures reach the
 * caller as AgentPresenceManageabilityException tagged with the machine address captured at
 * construction.
 */
using System;
using Intel.Management.Wsman;
using HLAPI.AgentPresence;
using Intel.Manageability.Exceptions;
using Intel.Manageability.ErrorCodes;
using System.Threading;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    class AgentPresenceLocalWSMAN : SharedFunctions, IAgentPresenceLocalInternal
    {
        /// <summary>
        /// Number of AssertPresence attempts SendHeartbeat makes when transport errors occur; with
        /// 3 attempts there are at most two one-second waits between them.
        /// </summary>
        private const int RetryTimes = 3;

        // StatusCodes
        private const uint PT_STATUS_NOT_SUPPORTED = 1;
        /// <summary>
        /// Together with the value above, matched against CancelRebootAction's ReturnValue to
        /// choose a NotSupported failure, a plain failure, or an unknown-reason failure.
        /// </summary>
        private const uint PT_STATUS_FAILED = 2;

        /// <summary>
        /// Selector template whose placeholder takes the encoded device ID, so each agent addresses
        /// its own watchdog instance.
        /// </summary>
        private const string AGENT_WATCHDOG_SQL = "SELECT * FROM AMT_AgentPresenceWatchdog WHERE DeviceID='{0}'";

        /// <summary>
        /// Fixed selector for the single watchdog action instance that CancelRebootAction invokes.
        /// </summary>
        private const string WatchDog_Action_SQL =
            "SELECT * FROM " + "IPS_WatchDogAction" + " WHERE " + "InstanceID" + "=" + "'Intel (r) AMT Watch Dog Action'";

        /// <summary>
        /// Fault text used to recognise an agent the device does not know: StartPresence tests it
        /// with Contains, SendHeartbeat with EndsWith.
        /// </summary>
        private const string NOT_EXIST_EXCEPTION = "No route can be determined to reach the destination role defined by the WSAddressing To.";

        /// <summary>
        /// Status put on the heartbeat exception when the agent is missing, so callers can tell it
        /// apart from the PT_STATUS_FAILED of exhausted retries.
        /// </summary>
        private const uint WSMAN_STATUS_INTERNAL_ERROR = 2053;

        /// <summary>
        /// Captured once from the connection address and attached to every exception as the origin
        /// machine.
        /// </summary>
        private string machineOrigin;
        /// <summary>
        /// Major and minor versions are joined as "major.minor" by CancelRebootAction for its
        /// version gate.
        /// </summary>
        private int majorVersion;
        private int minorVersion;

        /// <summary>
        /// Takes the client, connection and version numbers from the context; all later calls rely
        /// on these stored values.
        /// </summary>
        public AgentPresenceLocalWSMAN(Intel.Manageability.Impl.AMTInstanceManager context)
        {
            Client = context.WsManClient;
            Connection = context.WsManConnection;
            machineOrigin = context.WsManConnection.Address;
            majorVersion = context.MajorVersion;
            minorVersion = context.MinorVersion;
        }

        /// <summary>
        /// Starts the normal user agent presence flow.
        /// </summary>
        public RegistrationDetails StartPresence(string applicationName)
        {
            // Filled in two stages: the device ID before the call, then the sequence number and
            // heartbeat interval only after a successful return value.
            RegistrationDetails registration = new RegistrationDetails();
            uint result;
            // Declared outside the using block so the method's result can still be read after the
            // temporary connection is disposed.
            IManagedInstance output = null;

            // A separate connection is disposed when this block ends; the password and proxy
            // password are copied rather than shared with the stored connection.
            using (IWsmanConnection connection = new WsmanConnection())
            {
                connection.Username = this.Connection.Username;
                connection.Password = this.Connection.Password.Copy();
                connection.Address = this.Connection.Address;
                connection.Options.ClientCertificate = this.Connection.Options.ClientCertificate;
                connection.AuthenticationScheme = this.Connection.AuthenticationScheme;
                // Proxy user and password are copied only when a proxy address is set.
                if (this.Connection.Options.ProxyAddress != null)
                {
                    connection.Options.ProxyAddress = this.Connection.Options.ProxyAddress;
                    connection.Options.ProxyUser = this.Connection.Options.ProxyUser;
                    connection.Options.ProxyPassword = this.Connection.Options.ProxyPassword.Copy();
                }

                try
                {
                    // The encoded name, not the raw application name, becomes the DeviceID in the
                    // selector and is returned for later heartbeat and shutdown calls.
                    registration.deviceId = EncodeName(applicationName);
                    IManagedReference reference = connection.NewReference(string.Format(AGENT_WATCHDOG_SQL, registration.deviceId));
                    IManagedInstance input = reference.CreateMethodInput("RegisterAgent");
                    // The call is synchronous, so the returned instance already holds the return
                    // value and session data.
                    output = reference.InvokeMethod(input);

                    // Syncronous we are done
                    result = Convert.ToUInt32(output.GetProperty("ReturnValue").ToString());
                }
                catch (WsmanUnreachableException eUnreachable)
                {
                    // A fault carrying the not-exist text becomes AgentDoesNotExist; any other
                    // unreachable error becomes GeneralError.
                    if (eUnreachable.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new AgentPresenceManageabilityException(
                            "Cannot register an agent with name: " + applicationName,
                            "StartPresence",
                            machineOrigin,
                            AgentPresenceFailure.AgentDoesNotExist,
                            string.Empty,
                            eUnreachable);

                    }
                    else
                        throw new AgentPresenceManageabilityException(
                            "Cannot register an agent with name: " + applicationName,
                            "StartPresence",
                            machineOrigin,
                            AgentPresenceFailure.GeneralError,
                            string.Empty,
                            eUnreachable);
                }
                catch (Exception e)
                {
                    // Any other failure in the try block, including a conversion failure on
                    // ReturnValue, is reported as GeneralError.
                    throw new AgentPresenceManageabilityException(
                        "Cannot register an agent with name: " + applicationName,
                        "StartPresence",
                        machineOrigin,
                        AgentPresenceFailure.GeneralError,
                        string.Empty,
                        e);
                }
            }
            // A nonzero return value is thrown with its status code, and the message text comes
            // from StatusCodes.
            if (result != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new AgentPresenceManageabilityException(
                    "Cannot register this agent: " + StatusCodes.ToString((PT_STATUS)result),
                    "StartPresence",
                    machineOrigin,
                    AgentPresenceFailure.GeneralError,
                    string.Empty,
                    result);
            }

            // These conversions sit outside the try block, so a bad value here throws without
            // being wrapped; for example, a TimeoutInterval above 65535 makes ToUInt16 throw
            // OverflowException.
            registration.SessionNumber = Convert.ToUInt32(output.GetProperty("SessionSequenceNumber").ToString());
            registration.HeartbeatTime = Convert.ToUInt16(output.GetProperty("TimeoutInterval").ToString());

            return registration;
        }

        /// <summary>
        /// Client initiated shutdown request.
        /// </summary>
        public void ShutdownPresence(string applicationName, string deviceId, uint SequenceNumber)
        {
            try
            {
                // Uses the stored connection with no retry, unlike SendHeartbeat.
                IManagedReference reference = Connection.NewReference(string.Format(AGENT_WATCHDOG_SQL,deviceId));
                IManagedInstance input = reference.CreateMethodInput("AssertShutdown");
                // The sequence number from StartPresence is sent as a string property.
                input.SetProperty("SequenceNumber", SequenceNumber.ToString());

                uint result = Convert.ToUInt32(reference.InvokeMethod(input).GetProperty("ReturnValue").ToString());
                // A non-success status is thrown inside the try block, so the first catch below
                // wraps it again.
                if (result != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new AgentPresenceManageabilityException(
                        "PT_STATUS = " + ((PT_STATUS)result).ToString(),
                        "ShutdownPresence",
                        machineOrigin,
                        AgentPresenceFailure.GeneralError,
                        string.Empty,
                        result);
                }
            }
            catch (AgentPresenceManageabilityException e)
            {
                // The rewrap keeps Failure, Tip and PT_STATUS, so the caller still sees the
                // device's status code.
                throw new AgentPresenceManageabilityException(
                    "Failed to shut down agent.",
                    "ShutdownPresence",
                    machineOrigin,
                    e.Failure,
                    e.Tip,
                    e.PT_STATUS,
                    e);
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException(
                    "Failed to shut down agent.",
                    "ShutdownPresence",
                    machineOrigin,
                    AgentPresenceFailure.GeneralError,
                    string.Empty,
                    e);
            }
        }

        /// <summary>
        /// Send a heartbeat to keep the agent presense override.
        /// </summary>
        public bool SendHeartbeat(uint sessionNumber, string applicationName, string deviceId)
        {
            using (IWsmanConnection connection = new WsmanConnection())
            {
                connection.Username = this.Connection.Username;
                connection.Password = this.Connection.Password.Copy();
                connection.Address = this.Connection.Address;
                connection.Options.ClientCertificate = this.Connection.Options.ClientCertificate;
                connection.AuthenticationScheme = this.Connection.AuthenticationScheme;
                if (this.Connection.Options.ProxyAddress != null)
                {
                    connection.Options.ProxyAddress = this.Connection.Options.ProxyAddress;
                    connection.Options.ProxyUser = this.Connection.Options.ProxyUser;
                    connection.Options.ProxyPassword = this.Connection.Options.ProxyPassword.Copy();
                }

                // Only transport-level exceptions are retried. Success breaks out, and a
                // non-success status is rethrown at once. For example, three transport errors run:
                // attempt 1 fails, wait 1s, attempt 2 fails, wait 1s, attempt 3 fails and throws.
                for (int retry = 1; retry <= RetryTimes; retry++)
                {
                    try
                    {
                        // The reference is rebuilt on each attempt from the same device ID and
                        // sequence number.
                        IManagedReference reference = connection.NewReference(string.Format(AGENT_WATCHDOG_SQL,deviceId));
                        IManagedInstance input = reference.CreateMethodInput("AssertPresence");
                        input.SetProperty("SequenceNumber", sessionNumber.ToString());
                        uint result = Convert.ToUInt32(reference.InvokeMethod(input).GetProperty("ReturnValue").ToString());
                        if (result != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new AgentPresenceManageabilityException(
                                "PT_STATUS = " + ((PT_STATUS)result).ToString(),
                                "SendHeartbeat",
                                machineOrigin,
                                AgentPresenceFailure.GeneralError,
                                string.Empty,
                                result);
                        }
                        break;
                    }
                    catch (AgentPresenceManageabilityException e)
                    {
                        // Catches the status exception thrown just above, so a device-reported
                        // failure is not mistaken for a transport error and retried.
                        throw new AgentPresenceManageabilityException(
                            "Failed to send a heartbeat, " + e.Message,
                            "SendHeartbeat",
                            machineOrigin,
                            e.Failure,
                            e.Tip,
                            e.PT_STATUS,
                            e);
                    }
                    catch (Exception e)
                    {
                        // A missing agent stops the retries at once and is reported with
                        // WSMAN_STATUS_INTERNAL_ERROR and no inner exception.
                        if (e.Message.EndsWith(NOT_EXIST_EXCEPTION))
                        {
                            // the agent is not established and the agent not shutdown
                            // no need to retry
                            throw new AgentPresenceManageabilityException(
                                "Failed to send a heartbeat, " + e.Message,
                                "SendHeartbeat",
                                machineOrigin,
                                AgentPresenceFailure.GeneralError,
                                string.Empty,
                                WSMAN_STATUS_INTERNAL_ERROR);
                        }
                        // The last failed attempt carries PT_STATUS_FAILED, so the manager ends the
                        // heartbeat loop and drops the registration.
                        if (retry < RetryTimes)
                            Thread.Sleep(1000);
                        else
                            throw new AgentPresenceManageabilityException(
                                "Failed to send a heartbeat.",
                                "SendHeartbeat",
                                machineOrigin,
                                AgentPresenceFailure.GeneralError,
                                string.Empty,
                                (uint)PT_STATUS.PT_STATUS_FAILED,
                                e);
                    }
                }
            }
            // The only normal return value is true; every failure leaves by exception.
            return true;
        }

        /// <summary>
        /// Cancel the reboot action.
        /// </summary>
        public void CancelRebootAction()
        {
            // Version gate: for example, major 10 and minor 5 form "10.5", which compares below
            // "11.0" and throws NotSupported before any network call.
            if (Intel.Manageability.Utils.Utils.CompareVersions(majorVersion.ToString() + "." + minorVersion.ToString(), "11.0") < 0)
            {
                throw new AgentPresenceManageabilityException(
                    "WatchDog Expiration Action is supported only in Intel AMT version 11.0 and above.",
                    "CancelRebootAction",
                    machineOrigin,
                    AgentPresenceFailure.NotSupported,
                    "");
            }
            // The reference is created outside the try block, so an exception from NewReference
            // reaches the caller unwrapped.
            IManagedReference reference = Connection.NewReference(WatchDog_Action_SQL);
            uint result;
            try
            {
                IManagedInstance input = reference.CreateMethodInput("CancelRebootAction");
                result = Convert.ToUInt32(reference.InvokeMethod(input).GetProperty("ReturnValue").ToString());
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException(
                    "Failed to cancel reboot action",
                    "CancelRebootAction",
                    machineOrigin,
                    AgentPresenceFailure.GeneralError,
                    "",
                    e);
            }
            // Return value 1 maps to NotSupported, 2 to GeneralError, and any other nonzero value
            // to GeneralError with "Unknown reason"; none of these exceptions carry the status
            // code.
            if (result != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                if (result == PT_STATUS_NOT_SUPPORTED)
                {
                    throw new AgentPresenceManageabilityException(
                        "Failed to cancel reboot action: Not supported.",
                        "CancelRebootAction",
                        machineOrigin,
                        AgentPresenceFailure.NotSupported,
                        "");
                }
                else if (result == PT_STATUS_FAILED)
                {
                    throw new AgentPresenceManageabilityException(
                        "Failed to cancel reboot action.",
                        "CancelRebootAction",
                        machineOrigin,
                        AgentPresenceFailure.GeneralError,
                        "");
                }
                else
                {
                    throw new AgentPresenceManageabilityException(
                        "Failed to cancel reboot action: Unknown reason.",
                        "CancelRebootAction",
                        machineOrigin,
                        AgentPresenceFailure.GeneralError,
                        "");
                }
            }
        }
    }
}
