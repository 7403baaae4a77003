/*
 * Reads the system power state and issues power transitions for a remote management engine through
 * a SOAP remote-control service created on first use. Raw power-state numbers are mapped through a
 * fixed lookup table. Power-up, reset and power-cycle requests forward the boot settings held by
 * the BootControlManager, then clear them. A nonzero result code becomes a
 * PowerManagabilityException whose failure kind depends on whether the PowerManager reports the
 * transition as allowed.
 */
using System;
using Intel.Manageability;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Power
{
    internal class PowerEOI : IPowerInternal, IDisposable
    {
        private string version;
        private Intel.Manageability.Impl.AMTInstanceManager amt;
        private string machineAddress;

        // Remote Control Interface.
        RemoteControlInterface.RemoteControlService _remoteControlService;

        public PowerEOI(Intel.Manageability.Impl.AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
            machineAddress = amt.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// Creates and configures the service on the first get, so constructing PowerEOI opens no
        /// connection. The setter can swap in another service, which is then the one Dispose
        /// releases.
        /// </summary>
        public RemoteControlInterface.RemoteControlService remoteControlService
        {
            get
            {
                if (this._remoteControlService == null)
                {
                    this._remoteControlService = new RemoteControlInterface.RemoteControlService();
                    HLAPI.General.SOAPConnection.SOAPServiceInit(this._remoteControlService, amt.ConnectionInfoEX);
                }
                return this._remoteControlService;
            }
            set { this._remoteControlService = value; }
        }

        #region IPowerInternal Members

       // the table is used to convert the eoi power state to the general BIOS's define
        private static PowerState[] PowerStatetable = 
        { 
            PowerState.On,             //  0
	        PowerState.Unexpected,     //  1
	        PowerState.Unexpected,		    //  2
	        PowerState.S3,	        //  3
	        PowerState.Hibernate,			//  4
	        PowerState.Off,	     	//  5
	        PowerState.Unexpected,     //  6
	        PowerState.Unexpected,      //  7
	        PowerState.Unexpected,	        //  8
	        PowerState.Unexpected, 		    //  9
	        PowerState.Unexpected,	        // 10
	        PowerState.Unexpected,	        // 11
	        PowerState.Unexpected,   	    // 12
	        PowerState.Unexpected,  	    // 13
	        PowerState.Unexpected 	        // 14 
        };

        #endregion IPowerInternal Members

        #region IDisposable Members

        private bool _disposed = false;

        /// <summary>
        /// Runs once; later calls return at the flag check. A service that was never created is
        /// skipped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;

            if (disposing && this._remoteControlService != null)
            {
                this._remoteControlService.Dispose();
            }
            this._disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members

        #region IPowerInternal Members


        /// <summary>
        /// Indexes PowerStatetable with the raw state: 0 gives On, 3 S3, 4 Hibernate, 5 Off, and
        /// the other indexes up to 14 give Unexpected. A value of 15 or more throws
        /// IndexOutOfRangeException, which this method does not catch, unlike GetOSPowerState.
        /// </summary>
        public void GetSystemPowerState(out PowerState state)
        {
            uint StateReurned;
            remoteControlService.GetSystemPowerState(out StateReurned);
            state = PowerStatetable[StateReurned];
        }

        /// <summary>
        /// Uses the same lookup as GetSystemPowerState, so both report the same state. Any failure,
        /// including a state outside the table, becomes a PowerManagabilityException with the
        /// original as inner exception.
        /// </summary>
        public void GetOSPowerState(out OSPowerState state)
        {
            try
            {
                uint StateReurned;
                remoteControlService.GetSystemPowerState(out StateReurned);

                state.PowerState = PowerStatetable[StateReurned];
                state.PowerSavingState = PowerSavingState.Unsupported;

            }
            catch (Exception e)
            {
                throw new PowerManagabilityException("Could not obtain power state for " + machineAddress, "GetOSPowerState", machineAddress, PowerFailure.GeneralError, "", e);
            }
        }

        public void GetPowerSavingState(out PowerSavingState state)
        {
            state = PowerSavingState.Unsupported;
        }

        /// <summary>
        /// Sends one RemoteControl call per transition, each with its own command code first. A
        /// transition without a case leaves rc at 0 and returns without error. The
        /// BootControlManager cast runs first for every transition, even PowerDown, which does not
        /// use it.
        /// </summary>
        public void ApplyPowerTransition(PowerTransition transition)
        {
            try
            {
                uint rc = 0;
                Intel.Manageability.BootControl.BootControlManager bootControlManager =
                    (Intel.Manageability.BootControl.BootControlManager)amt.BootControl;
                switch (transition)
                {
                    case PowerTransition.PowerUp: //power up - take the Parameters of the BootControl Manager and zero them afterwards
                        rc = remoteControlService.RemoteControl
                                (17,
                                343, //OS RemoteControlInterface.RCTL_ENABLED, 
                                bootControlManager.specialCommand, true,
                                bootControlManager.specialCommandParameters, true,
                                bootControlManager.bootOptions, true,
                                bootControlManager.oemParam, true);
                        // Clearing after the call makes the stored boot settings apply to one
                        // transition only. The clear runs whenever the call returns, even with a
                        // nonzero rc.
                        bootControlManager.specialCommand = 0;
                        bootControlManager.specialCommandParameters = bootControlManager.bootOptions =
                            bootControlManager.oemParam = 0;
                        break;

                    case PowerTransition.PowerDown:
                        // PowerDown sends zero values with every flag false and leaves the
                        // BootControlManager settings as they are.
                        rc = remoteControlService.RemoteControl
                            (18,
                          343, //RemoteControlInterface.RCTL_ENABLED, 
                            0, false,
                            0, false,
                            0, false,
                            0, false);
                        break;

                    case PowerTransition.Reset:
                        rc = remoteControlService.RemoteControl
                            (16,
                            343, //RemoteControlInterface.RCTL_ENABLED,
                            bootControlManager.specialCommand, true,
                            bootControlManager.specialCommandParameters, true,
                            bootControlManager.bootOptions, true,
                            bootControlManager.oemParam, true);
                        bootControlManager.specialCommand = 0;
                        bootControlManager.specialCommandParameters = bootControlManager.bootOptions =
                            bootControlManager.oemParam = 0;               
                        break;

                    case PowerTransition.PowerCycle:
                        rc = remoteControlService.RemoteControl
                            (19,
                            343, //RemoteControlInterface.RCTL_ENABLED,
                            bootControlManager.specialCommand, true,
                            bootControlManager.specialCommandParameters, true,
                            bootControlManager.bootOptions, true,
                            bootControlManager.oemParam, true);
                        bootControlManager.specialCommand = 0;
                        bootControlManager.specialCommandParameters = bootControlManager.bootOptions =
                            bootControlManager.oemParam = 0;
                        break;
                }

                // On failure, IsCommandAllowed decides the kind: a disallowed transition gives
                // NotAllowedInCurrentState, otherwise GeneralError with the transition name in the
                // message.
                if (rc != (uint)0)
                {
                    if (!((PowerManager)(amt.Power)).IsCommandAllowed(transition))
                    {
                        throw new PowerManagabilityException("Requested operation is not allowed in AMT system's current state.", "ApplyPowerTransition", machineAddress, PowerFailure.NotAllowedInCurrentState, "");
                    }
                    else
                    {
                        throw new PowerManagabilityException(string.Format("Fail to perform power transition: {0}.",
                                                                           transition), "ApplyPowerTransition",
                                                             machineAddress, PowerFailure.GeneralError, "");
                    }
                }
            }
            catch (PowerManagabilityException e)
            {
                // Rebuilds exceptions raised above, keeping their message, origin, failure kind,
                // tip and inner exception, so the specific failure kind is not lost to the general
                // catch below.
                throw new PowerManagabilityException(e.Message, "ApplyPowerTransition", e.MachineOrigin, e.Failure, e.Tip, e.InnerException);
            }
            catch (Exception e)
            {
                // Any other error, such as a failed service call, becomes GeneralError with only
                // its message kept.
                throw new PowerManagabilityException(e.Message, "ApplyPowerTransition", machineAddress, PowerFailure.GeneralError, "");
            }
        }

        #endregion
    }
}
