/*
 * Exposes KVM setup and administration for one AMT device: it checks arguments and firmware
 * version locally, then hands each operation to a WS-Management backed implementation created in
 * the constructor. Every backend call sits in a try block that catches KVMManageabilityException
 * and rethrows a new one naming the public method and the device host from the base class, keeping
 * the failure kind, tip and inner exception. Version gates compare the base class's "major.minor"
 * string with fixed thresholds, so unsupported features fail before any request is sent.
 */
using Intel.Manageability.Exceptions;
using Intel.Manageability.Interfaces;
using System;
using System.Security;
using System.Management;
using Intel.Manageability.Impl;
using System.Collections.Generic;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.KVM;
using HLAPI.Implementation.InternalSPI.Realms;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Implements both IKVMSetup and IKVMAdmin on one object, so both interfaces share the same
    /// backend instance and the same version checks.
    /// </summary>
    class KVMSetupManager : BaseImpl, IKVMSetup, IKVMAdmin
    {
        //constants
        const string INVALID_RFB_PASS_EXCEPTION = "RFB Password is invalid. \nPassword must be 8 characters long and contain at least one capital letter, regular letter, digit and special character.";
        /// <summary>
        /// Format string filled with a range's bounds; in SetOptInTimeout it yields "OptIn timeout,
        /// The valid range is 10 to 4095 seconds.".
        /// </summary>
        const string INVALID_TIMEOUT_EXCEPTION = "The valid range is {0} to {1} seconds.";
        const string INVALID_SCREEN_EXCEPTION = "Visible Screen value is invalid.";
        const string RFB_PASS_PATTERN = @"^(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?!.*\s).*$";
        const uint RFB_PASSWORD_VALID_LENGTH = 8;
        /// <summary>
        /// Inclusive bounds for SetOptInTimeout: 10 and 4095 pass, while 9 and 4096 are rejected
        /// before any request is made.
        /// </summary>
        const uint OPT_IN_TIMEOUT_MIN_VALUE = 10;
        const uint OPT_IN_TIMEOUT_MAX_VALUE = 4095;
        /// <summary>
        /// Inclusive bounds for SetSessionTimeout; because the argument is unsigned, the lower
        /// bound of 0 never rejects anything.
        /// </summary>
        const uint SESSION_TIMEOUT_MIN_VALUE = 0;
        const uint SESSION_TIMEOUT_MAX_VALUE = 255;
        /// <summary>
        /// Written by the backend through an out parameter in GetCapabilities and returned from
        /// there; each call replaces the previous value.
        /// </summary>
        private KVMCapabilities capabilities;
        /// <summary>
        /// Threshold used both for choosing Monitor2 as the default screen and for
        /// GetAvailableMonitors, compared as a version string with the device's "major.minor".
        /// </summary>
        private const string SUPPORTED_THREE_SCREENS = "8.0"; //Third screen is supported from AMT 8.0 and later releases
        /// <summary>
        /// Threshold checked by all four blanking screen methods before they contact the device.
        /// </summary>
        private const string SUPPORTED_BLANKING_SCREEN = "10.0"; //Blanking Screen is supported from AMT 10.0 and later releases

        /// <summary>
        /// Backend that performs every KVM operation; the public methods only validate, delegate
        /// and rewrap its exceptions.
        /// </summary>
        IKVMSetupInternal kvmSetupInternal;     

        //constructors
        internal KVMSetupManager(AMTInstanceManager amtInstanceMng)
            : base(amtInstanceMng)
        {            
            if (kvmSetupInternal == null)
            {
                // The field has no initializer, so this check always passes in the constructor,
                // and every instance gets its own WS-Management backend bound to the base class's
                // AMT instance.
                kvmSetupInternal = new KVMSetupWSMan(AMTInstance);              
            }
          
        }


        //methods definition

        public void SetPortsState(KVMPortsState state)
        {
            // Enum.IsDefined rejects a value cast to KVMPortsState that matches no named member,
            // throwing an illegal-input exception instead of sending the value on.
            if (!Enum.IsDefined(typeof(KVMPortsState), state))
            {
                throw new ManageabilityIllegalInputException("KVMPortState");
            }
            try
            {               
                kvmSetupInternal.SetKVMPorts(state);
            }
            catch (KVMManageabilityException ex)
            {
                // Only KVMManageabilityException is rewrapped, with this method's name and the
                // host added; any other exception type from the backend propagates unchanged.
                throw new KVMManageabilityException(ex.Message, "SetPortsState",MachineAddress , ex.Failure,  ex.Tip, ex.PT_STATUS,ex.InnerException);
            }
        }

        public void SetRFBPassword(SecureString password)
        {
            // Only null is rejected here; no length or character check is applied in this method
            // before the password goes to the backend.
            if (password != null)
            {
                try
                {
                    kvmSetupInternal.ChangeRFBPassword(password);
                }
                catch (KVMManageabilityException ex)
                {
                    throw new KVMManageabilityException(ex.Message, "SetRFBPassword",MachineAddress, ex.Failure, ex.Tip, ex.PT_STATUS,ex.InnerException);
                }
            }
            else
            {
                throw new ManageabilityIllegalInputException("RFB Password cannot be null");
            }  
            
        }

        public void SetOptInTimeout(ushort timeout)
        {    
            // Example: a timeout of 5 fails the first test and throws with the formatted 10 to
            // 4095 message, and nothing is sent to the device.
            if ((timeout < OPT_IN_TIMEOUT_MIN_VALUE) || (timeout > OPT_IN_TIMEOUT_MAX_VALUE))
            {
                throw new ManageabilityIllegalInputException("OptIn timeout, " + string.Format(INVALID_TIMEOUT_EXCEPTION,OPT_IN_TIMEOUT_MIN_VALUE,OPT_IN_TIMEOUT_MAX_VALUE));
            }          
            try
            {
                kvmSetupInternal.ChangeOptInTimeout(timeout);               
            }
            catch (KVMManageabilityException ex)
            {
                throw new KVMManageabilityException(ex.Message, "SetOptInTimeout",MachineAddress, ex.Failure, ex.Tip, ex.PT_STATUS,ex.InnerException);
            }
        }

        public void SetSessionTimeout(ushort timeout)
        {                
            // timeout is a ushort, so the first test is always false; values 0 to 255 pass and 256
            // throws.
            if ((timeout < SESSION_TIMEOUT_MIN_VALUE) || (timeout > SESSION_TIMEOUT_MAX_VALUE))
            {
                throw new ManageabilityIllegalInputException("TCP Session timeout, " + string.Format(INVALID_TIMEOUT_EXCEPTION, SESSION_TIMEOUT_MIN_VALUE, SESSION_TIMEOUT_MAX_VALUE));
            }
            try
            {
                            
                kvmSetupInternal.ChangeSessionTimeout(timeout);               
            }
            catch (KVMManageabilityException ex)
            {
                throw new KVMManageabilityException(ex.Message,"SetSessionTimeout",MachineAddress, ex.Failure, ex.Tip, ex.PT_STATUS,ex.InnerException);
            }
        }       

        public void SetDefaultMonitor(VisibleScreen screen)
        {
            // Rejects values outside the enum first; the two branches below then handle the named
            // values that still need special treatment.
            if (!Enum.IsDefined(typeof(VisibleScreen), screen))
            {
                throw new ManageabilityIllegalInputException("Default Monitor");
            }
            // Monitor2 is gated on firmware version: for example, major 7 and minor 1 build "7.1",
            // which compares below "8.0" and throws with failure Notsupported before the backend
            // is called.
            if (screen == VisibleScreen.Monitor2)
            {
                if (Utils.Utils.CompareVersions(AMTInstance.MajorVersion.ToString() + "." + AMTInstance.MinorVersion.ToString(), SUPPORTED_THREE_SCREENS) < 0)
                {
                    throw new KVMManageabilityException("The third monitor supported from AMT 8.0 and later releases",
                       "SetDefaultMonitor", MachineAddress, KVMFailures.Notsupported, String.Empty, null, null);
                }
            }
            else if (screen == VisibleScreen.Unknown)
            {
                // Unknown is a named enum member, so IsDefined lets it through, and this branch
                // rejects it explicitly with IllegalInput.
                throw new KVMManageabilityException("Attempt to set an invalid value for default screen ",
                                         "SetDefaultMonitor", MachineAddress, KVMFailures.IllegalInput, String.Empty, null, null);
            }
                       
            try
            {
                // Reached for any other named screen, and for Monitor2 only on firmware 8.0 or
                // later.
                kvmSetupInternal.ChangeDefaultMonitor(screen);
              

            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message,"SetDefaultMonitor",MachineAddress, e.Failure, e.Tip, e.PT_STATUS,e.InnerException);
            }
            
        }       

        public void SetOptInPolicy(Boolean enable)
        {
            try
            {
                // No local check applies to a bool, so any failure here comes from the backend and
                // is rewrapped.
                kvmSetupInternal.ChangeOptInPolicy(enable);               
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message,"SetOptInPolicy", MachineAddress, e.Failure,e.Tip,e.PT_STATUS,e.InnerException);
            }
        }

     

        public KVMCapabilities GetCapabilities()
        {
            try
            {
                // The backend fills the shared field through the out parameter, and the method
                // returns that field's current value.
                kvmSetupInternal.GetCapabilities(out capabilities);                
                return capabilities;
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message,"GetCapabilities",MachineAddress, e.Failure, e.Tip, e.PT_STATUS,e.InnerException);
            }
        }
        public List<VisibleScreen> GetAvailableMonitors()
        {
            // Uses the Version property cached at construction, the same "major.minor" string that
            // SetDefaultMonitor builds inline, so both gates agree.
            if (Manageability.Utils.Utils.CompareVersions(Version,SUPPORTED_THREE_SCREENS) < 0)
            {
                throw new KVMManageabilityException("Retrieving the available monitors is not supported in Intel AMT FW versions earlier than " + SUPPORTED_THREE_SCREENS + ".",
                    "GetAvailableMonitors", MachineAddress,KVMFailures.Notsupported,string.Empty);
            }

            try
            {
                return kvmSetupInternal.GetAvailableMonitors();
            }
            catch (KVMManageabilityException ex)
            {
                throw new KVMManageabilityException(ex.Message, "GetAvailableMonitors", MachineAddress, ex.Failure,ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
        }

        public void SetBlankingScreenEnablingState(bool enable)
        {
            // Firmware below 10.0, for example "9.5", throws Notsupported here without contacting
            // the device.
            if (Manageability.Utils.Utils.CompareVersions(Version, SUPPORTED_BLANKING_SCREEN) < 0)
            {
                throw new KVMManageabilityException("Setting the Blanking Screen enabling state is not supported in Intel AMT FW versions earlier than " + SUPPORTED_BLANKING_SCREEN,
                    "SetBlankingScreenEnablingState", MachineAddress, KVMFailures.Notsupported, string.Empty);
            }

            try
            {
                kvmSetupInternal.SetBlankingScreenEnablingState(enable);
            }
            catch (KVMManageabilityException e)
            {
                // This rewrap passes no PT_STATUS argument, unlike the methods outside the
                // blanking screen group.
                throw new KVMManageabilityException(e.Message, "SetBlankingScreenEnablingState", MachineAddress, e.Failure, e.Tip, e.InnerException);
            }
        }

        public bool GetBlankingScreenEnablingState()
        {
            if (Manageability.Utils.Utils.CompareVersions(Version, SUPPORTED_BLANKING_SCREEN) < 0)
            {
                throw new KVMManageabilityException("Retrieving the Blanking Screen capabilities is not supported in Intel AMT FW versions earlier than " + SUPPORTED_BLANKING_SCREEN,
                    "GetBlankingScreenEnablingState", MachineAddress, KVMFailures.Notsupported, string.Empty);
            }

            try
            {
                return kvmSetupInternal.GetBlankingScreenEnablingState();
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "GetBlankingScreenEnablingState", MachineAddress, e.Failure, e.Tip, e.InnerException);
            }

        }

        public Boolean GetInterfaceState()
        {
            try
            {
                // No version gate here; the interface state is read on any firmware, and only
                // backend errors are rewrapped.
                return kvmSetupInternal.GetInterfaceState();
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "GetInterfaceState", MachineAddress, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public void SetInterfaceState(Boolean enabled)
        {
            try
            {
                // Like GetInterfaceState, this carries no local validation or version gate.
                kvmSetupInternal.SetInterfaceState(enabled);
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "SetInterfaceState", MachineAddress, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public KVMSessionState GetCurrentSessionState()
        {
            try
            {
                // Returns the backend's session state unchanged; the wrapping adds this method's
                // public name, not the backend method's.
                return kvmSetupInternal.GetSessionState();
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "GetCurrentSessionState", MachineAddress, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public void SetBlankingScreenState(bool state, int consecutiveRebootsNum)
        {
            // Same 10.0 gate as the other blanking screen methods.
            if (Manageability.Utils.Utils.CompareVersions(Version, SUPPORTED_BLANKING_SCREEN) < 0)
            {
                throw new KVMManageabilityException("Setting the Blanking Screen state is not supported in Intel AMT FW versions earlier than " + SUPPORTED_BLANKING_SCREEN,
                    "SetBlankingScreenState", MachineAddress, KVMFailures.Notsupported, string.Empty);
            }

            try
            {
                // consecutiveRebootsNum is passed on unchecked, so zero or negative values reach
                // the backend as given.
                kvmSetupInternal.SetBlankingScreenState(state, consecutiveRebootsNum);
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "SetBlankingScreenState", MachineAddress, e.Failure, e.Tip, e.InnerException);
            }
        }

        public BlankingScreenState GetBlankingScreenState()
        {
            if (Manageability.Utils.Utils.CompareVersions(Version, SUPPORTED_BLANKING_SCREEN) < 0)
            {
                throw new KVMManageabilityException("Retrieving the Blanking Screen state is not supported in Intel AMT FW versions earlier than " + SUPPORTED_BLANKING_SCREEN,
                    "GetBlankingScreenState", MachineAddress, KVMFailures.Notsupported, string.Empty);
            }

            try
            {
                // Returns the backend's BlankingScreenState after the 10.0 gate; failures are
                // rewrapped without PT_STATUS, as in the setter.
                return kvmSetupInternal.GetBlankingScreenState();
            }
            catch (KVMManageabilityException e)
            {
                throw new KVMManageabilityException(e.Message, "GetBlankingScreenState", MachineAddress, e.Failure, e.Tip, e.InnerException);
            }
        }
    }
}
