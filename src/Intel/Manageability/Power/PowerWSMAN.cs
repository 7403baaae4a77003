/*
 * Reads and changes the host's power over WS-Management. GetSystemPowerState and IsCommandAllowed
 * both look up the same power association through GetPowerAssociation. ApplyPowerTransition and
 * IsCommandAllowed share RequestedPowerState, so the allowed-state check compares the value that
 * was actually sent. GetOSPowerState combines the system state with a fixed saving state. Every
 * exception names machineAddress as its origin.
 */
using System;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Power
{
    /// <summary>
    /// WS-Management calls for the host's power. The state is read from the
    /// CIM_AssociatedPowerManagementService association whose UserOfService is the host system;
    /// transitions go through CIM_PowerManagementService.RequestPowerStateChange. Each error is
    /// rethrown as PowerManagabilityException with the source set to the operation name.
    /// </summary>
    internal class PowerWSMAN : CimFrameworkBase, IPowerInternal
    {
        /// <summary>
        /// Used both as the ManagedElement argument of the state change and as the UserOfService
        /// selector, so both calls address the same host system.
        /// </summary>
        private const string HOST_SYSTEM = "SELECT * FROM CIM_ComputerSystem WHERE Name='ManagedSystem'";
        /// <summary>
        /// The host name goes into error messages and into MachineOrigin.
        /// </summary>
        private string machineAddress;

        public PowerWSMAN(AMTInstanceManager amtInstanceManager)
        {
            // Taken from the instance manager once; later calls reuse this client and connection.
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
        }

        public void GetSystemPowerState(out PowerState state)
        {
            try
            {
                // The PowerState property is read as text and parsed, so "7" becomes Hibernate;
                // text that is not a number makes int.Parse throw, and the catch below handles it.
                state = PowerStateFromInt(int.Parse(GetPowerAssociation().GetProperty("PowerState").ToString()));
            }
            catch (Exception e)
            {
                // Any failure lands here, including the lookup error from GetPowerAssociation, and
                // is reported as GeneralError with an empty tip and the cause as inner exception.
                throw new PowerManagabilityException("Could not obtain power state for " + machineAddress, "GetSystemPowerState", machineAddress, PowerFailure.GeneralError, "", e);
            }
        }

        public void GetOSPowerState(out OSPowerState state)
        {
            PowerState powerState;
            PowerSavingState powerSavingState;
            // If this read throws, the exception propagates and the saving state is not read.
            GetSystemPowerState(out powerState);
            GetPowerSavingState(out powerSavingState);
            state.PowerState = powerState;
            state.PowerSavingState = powerSavingState;
        }

        public void GetPowerSavingState(out PowerSavingState state)
        {
            // Set without a device call; no other value exists.
            state = PowerSavingState.Unsupported;
        }

        /// <summary>
        /// A nonzero ReturnValue is reported as NotAllowedInCurrentState when the requested state
        /// is not among the association's AvailableRequestedPowerStates, and as GeneralError
        /// otherwise.
        /// </summary>
        public void ApplyPowerTransition(PowerTransition transition)
        {
            // These defaults stay in effect unless a nonzero result is judged not allowed.
            PowerFailure failure = PowerFailure.GeneralError;
            string message = string.Format("Fail to perform power transition: {0}.", transition);
            try
            {
                IManagedReference serviceReference = Connection.NewReference("CIM_PowerManagementService");
                IManagedInstance input = serviceReference.CreateMethodInput("RequestPowerStateChange");
                // The state is sent as decimal text, for example "8" for PowerDown.
                input.SetProperty("PowerState", RequestedPowerState(transition).ToString());
                input.SetProperty("ManagedElement", Connection.NewReference(HOST_SYSTEM));
                string returnValue = serviceReference.InvokeMethod(input).GetProperty("ReturnValue").ToString();
                // Success is recognised only by the exact text "0".
                if (returnValue != "0")
                {
                    // This second round trip happens only on failure; if it throws, the exception
                    // reaches the general catch below and is reported as GeneralError.
                    if (!IsCommandAllowed(transition))
                    {
                        failure = PowerFailure.NotAllowedInCurrentState;
                        message = "Requested operation is not allowed in AMT system's current state.";
                    }
                    throw new PowerManagabilityException(message, "ApplyPowerTransition", machineAddress, failure, "");
                }
            }
            catch (PowerManagabilityException)
            {
                // Rethrows the exception built above unchanged, so the general catch does not wrap
                // it a second time.
                throw;
            }
            catch (Exception e)
            {
                // Covers connection, invocation and lookup errors, keeping the original exception
                // as the inner one.
                throw new PowerManagabilityException(message, "ApplyPowerTransition", machineAddress, failure, "", e);
            }
        }

        /// <summary>
        /// True when the state that the transition requests is listed in the association's
        /// AvailableRequestedPowerStates.
        /// </summary>
        private bool IsCommandAllowed(PowerTransition transition)
        {
            string requested = RequestedPowerState(transition).ToString();
            IWsmanItem available = GetPowerAssociation().GetProperty("AvailableRequestedPowerStates");
            // Values are compared as strings; a Reset requests "10", so it is allowed only if some
            // listed item reads "10".
            for (int i = 0; i < available.Count; i++)
            {
                if (available.Item(i).ToString() == requested)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first CIM_AssociatedPowerManagementService whose UserOfService is the host system.
        /// </summary>
        private IManagedInstance GetPowerAssociation()
        {
            IManagedReference associationReference = Connection.NewReference("SELECT * FROM CIM_AssociatedPowerManagementService");
            associationReference.AddSelector("UserOfService", Connection.NewReference(HOST_SYSTEM));
            // Returns the first enumerated association and ignores any others.
            foreach (IWsmanItem association in associationReference.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
            {
                return association.Object;
            }
            // Reached when the enumeration yields nothing; the callers wrap this error in
            // PowerManagabilityException.
            throw new ManageabilityException("No power management service is associated with the host system.");
        }

        /// <summary>
        /// CIM power states: 2 is on, 3 and 4 are sleep, 7 is hibernate, 6 and 8 are off.
        /// </summary>
        private static PowerState PowerStateFromInt(int value)
        {
            switch (value)
            {
                case 2: return PowerState.On;
                case 3:
                case 4: return PowerState.S3;
                case 7: return PowerState.Hibernate;
                case 6:
                case 8: return PowerState.Off;
                // Any unlisted value, such as 5, maps to Unexpected instead of throwing.
                default: return PowerState.Unexpected;
            }
        }

        /// <summary>
        /// The CIM power state that each transition requests.
        /// </summary>
        private static int RequestedPowerState(PowerTransition transition)
        {
            switch (transition)
            {
                case PowerTransition.PowerUp: return 2;
                case PowerTransition.PowerCycle: return 5;
                case PowerTransition.PowerDown: return 8;
                // Reset, and any value outside the three named cases, requests 10.
                default: return 10;
            }
        }
    }
}
