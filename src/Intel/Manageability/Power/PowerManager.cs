/*
 * Adapts PowerWSMAN to the public IPower interface. Each member makes a single call to the
 * matching IPowerInternal method and returns its result. Only PowerManagabilityException is caught
 * and replaced; any other exception type reaches the caller unchanged. The replacement is given no
 * status code.
 */
using System;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Power
{
    /// <summary>
    /// Public entry point for the host's power state and power transitions. Every failure is
    /// rethrown with the public member name as its source.
    /// </summary>
    internal class PowerManager : BaseImpl, IPower, IDisposable
    {
        /// <summary>
        /// Set once in the constructor and used by every member; no device state is cached here.
        /// </summary>
        private IPowerInternal powerInternal;

        internal PowerManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            // The client, connection and host address come from AMTInstance now, when PowerWSMAN
            // is built.
            powerInternal = new PowerWSMAN(this.AMTInstance);
        }

        public PowerState CurrentPowerState
        {
            get
            {
                try
                {
                    PowerState state;
                    // Each read of the property makes a new request to the device.
                    powerInternal.GetSystemPowerState(out state);
                    return state;
                }
                catch (PowerManagabilityException ex)
                {
                    // The new exception holds ex's inner exception, not ex itself, so ex's stack
                    // trace is not kept in the chain.
                    throw new PowerManagabilityException(ex.Message, "CurrentPowerState", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
                }
            }
        }

        public OSPowerState CurrentOSPowerState
        {
            get
            {
                try
                {
                    OSPowerState state;
                    powerInternal.GetOSPowerState(out state);
                    return state;
                }
                catch (PowerManagabilityException ex)
                {
                    throw new PowerManagabilityException(ex.Message, "CurrentOSPowerState", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
                }
            }
        }

        public void ApplyPowerTransition(PowerTransition transition)
        {
            try
            {
                powerInternal.ApplyPowerTransition(transition);
            }
            catch (PowerManagabilityException ex)
            {
                throw new PowerManagabilityException(ex.Message, "ApplyPowerTransition", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
            }
        }

        /// <summary>
        /// Holds no resources; nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
