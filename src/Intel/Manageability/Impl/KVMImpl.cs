/*
 * Public KVM setup and admin entry point: each setter checks its argument against fixed rules,
 * then forwards to a CIM-based realm created on first use. Invalid input throws
 * ManageabilityIllegalInputException before any device call, and the getters pass straight through
 * to the realm.
 */
using System;
using Intel.Manageability.KVM;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using HLAPI.Implementation.InternalSPI.Realms;
using System.Text.RegularExpressions;

namespace Intel.Manageability.Impl
{
    internal class KVMImpl : BaseImpl , IKVMSetup , IKVMAdmin
    {
        #region exceptions statements
        private const string INVALID_RFB_PASS_EXCEPTION = "RFB Password is invalid. \nPassword must be 8 characters long and contain at least one capital letter, regular letter, digit and special character.";
        private const string INVALID_TIMEOUT_EXCEPTION = "The valid range is {0} to {1} seconds.";
        private const string INVALID_SCREEN_EXCEPTION = "Visible Screen value is invalid.";
        #endregion

        private const string RFB_PASS_PATTERN = "^(?=.*\\d)(?=.*[a-z])(?=.*[A-Z])(?!.*\\s).*$"; //any string which has at least one capital letter char, one regular letter char, one digit and no white space characters. 
        private const uint RFB_PASSWORD_VALID_LENGTH = 8;

        /// <summary>
        /// Inclusive bounds in seconds, used in the checks and in the range shown by the error
        /// messages.
        /// </summary>
        private const uint OPT_IN_TIMEOUT_MIN_VALUE = 10;
        private const uint OPT_IN_TIMEOUT_MAX_VALUE = 4095;

        private const uint SESSION_TIMEOUT_MIN_VALUE = 0;
        private const uint SESSION_TIMEOUT_MAX_VALUE = 255;

        KVMCapabilities capabilities = null;
        private IKVMRealm _kvm;

        internal KVMImpl(AMTInstanceManager context)
            : base(context)
        {
        }

        protected IKVMRealm Kvm
        {
            get
            {
                // Created on first access and reused afterwards; no lock guards the creation.
                if (_kvm == null)
                {
                    _kvm = new CimFrameworkSPIImpl.CimKVMImpl(AMTInstance);
                }
                return _kvm;
            }
        }      

        public void SetPortsState(KVMPortsState state)
        {
            // Rejects integers cast to the enum that match no defined member, e.g.
            // (KVMPortsState)99.
            if (!Enum.IsDefined(typeof(KVMPortsState), state))
            {
                throw new ManageabilityIllegalInputException("KVMPortState");
            }
            Kvm.SetKVMPorts(state);
        }

        public void SetRFBPassword(String password)
        {         
             // Both the pattern and an exact length of 8 must hold: "Abcdef12" passes, "abcdef12"
             // fails for lack of a capital, and "Abcdef123" fails on length. A null password makes
             // Regex.IsMatch throw ArgumentNullException.
             if (!  Regex.IsMatch(password, RFB_PASS_PATTERN)  || password.Length != RFB_PASSWORD_VALID_LENGTH)
            {
                 throw new ManageabilityIllegalInputException("RFB Password");
            }      
            Kvm.ChangeRFBPassword(password);            
        }

        public void SetOptInTimeout(ushort timeout) 
        {            
            if (timeout < OPT_IN_TIMEOUT_MIN_VALUE || timeout > OPT_IN_TIMEOUT_MAX_VALUE)
            {
                 // A value of 5 is rejected with "OptIn timeout, The valid range is 10 to 4095
                 // seconds."; 10 and 4095 are both accepted.
                 throw new ManageabilityIllegalInputException("OptIn timeout, "+string.Format(INVALID_TIMEOUT_EXCEPTION,OPT_IN_TIMEOUT_MIN_VALUE,OPT_IN_TIMEOUT_MAX_VALUE));
            }
            Kvm.ChangeOptInTimeout(timeout);
        }

        public void SetSessionTimeout(ushort timeout) 
        {            
            // Bounds are 0 through 255: 255 is accepted and 256 is rejected.
            if (timeout < SESSION_TIMEOUT_MIN_VALUE || timeout > SESSION_TIMEOUT_MAX_VALUE)
            {
                throw new ManageabilityIllegalInputException("TCP Session timeout, "+string.Format(INVALID_TIMEOUT_EXCEPTION,SESSION_TIMEOUT_MIN_VALUE,SESSION_TIMEOUT_MAX_VALUE));
            }
            Kvm.ChangeSessionTimeout(timeout);
        }


        public void SetDefaultMonitor(VisibleScreen screen) {

            if (!Enum.IsDefined(typeof(VisibleScreen), screen)) { 
                 throw new ManageabilityIllegalInputException("Default Monitor");
            }
            Kvm.ChangeDefaultScreen(screen);
        }

        public void SetOptInPolicy(bool enable) 
        {
            Kvm.ChangeOptInPolicy(enable);
        }

        public KVMCapabilities GetCapabilities()
        {
            // Each call stores a newly built object in the field and returns it.
            Kvm.GetCapabilities(out capabilities);
            return capabilities;
        }


        public bool GetInterfaceState()
        {
            return Kvm.GetInterfaceState();
        }

        public void SetInterfaceState(bool enabled)
        {
            Kvm.SetInterfaceState(enabled);
        }

        public KVMSessionState GetCurrentSessionState()
        {
            return Kvm.GetSessionState();
        }
    }
}
