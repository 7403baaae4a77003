/*
 * Applies KVM redirection settings on the device over WS-Management through three CIM objects. The
 * KVM setting data holds the ports, password, opt-in, timeouts and screen; the AMT redirection
 * service holds the listener flag and its state; and the KVM redirection access point holds the
 * interface state. Each object comes from a getter that caches the instance and its reference and
 * re-reads it from the device on every call, so each method changes one field on freshly read
 * values and writes it back with Put. State changes first require KVM to be enabled in MEBx, port
 * changes also need the interface enabled, and device faults are rethrown as
 * KVMManageabilityException with a KVMFailures code.
 */
using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.KVM;
using Intel.Manageability.Impl;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim;
using HLAPI.Implementation.InternalSPI.Realms;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    internal class CimKVMImpl : CimFrameworkBase, IKVMRealm
    {
        #region Cim Ref Objects
        /// <summary>
        /// Each cached instance is paired with the reference captured on its first fetch; the
        /// getters use that reference to refresh the same instance on later calls.
        /// </summary>
        IPS_KVMRedirectionSettingData _kvmSettingsData;
        CimReference _kvmSettingsDataRef;

        CIM_RedirectionService _cimRedirectionService;
        CimReference _cimRedirectionServiceRef;

        AMT_RedirectionService _amtRedirectionService;
        CimReference _amtRedirectionServiceRef;

        CIM_KVMRedirectionSAP _kvmRedirectionSAP;
        CimReference _kvmRedirectionSAPRef;
        #endregion

        #region enabled states
        /// <summary>
        /// CIM EnabledState values: 2 means enabled and 3 means disabled.
        /// </summary>
        private const ushort ENABLED_STATE_ENABLED = 2;
        private const ushort ENABLED_STATE_DISABLED = 3;
        #endregion

        #region error messages
        private const string ERROR_MSG_KVM_DISABLE_MEBX = "KVM is disable in MEBx";
        private const string ERROR_MSG_KVM_SERVICE_IS_DISABLE = "KVM interface is disable";
        private const string ERROR_MSG_KVM_RFB_PASS_IS_MISSING = "Cannot enable default port, please try setting an RFB password and try again.";
        /// <summary>
        /// Fault text matched in SetDefaultPortSate to recognise a rejected default-port change.
        /// </summary>
        private const string KVM_FAULT_DEFAULT_PORT = "An operation parameter is not valid.";
        #endregion

        internal CimKVMImpl(AMTInstanceManager context)
        {
            this.Client = context.WsManClient;
        }

        public bool GetInterfaceState()
        {
            CIM_KVMRedirectionSAP cKVMRedirectionSAP = GetKVMRedirectionSAPInstance();

            // Any state other than 3 counts as enabled, so a value such as 6 reports true here
            // while GetSessionState reports Close.
            return (cKVMRedirectionSAP.EnabledState != ENABLED_STATE_DISABLED) ? true : false;
        }

        public KVMSessionState GetSessionState()
        {
            CIM_KVMRedirectionSAP cKVMRedirectionSAP = GetKVMRedirectionSAPInstance();
            ushort EnabledState = cKVMRedirectionSAP.EnabledState;
            // Only a value of exactly 2 reports Open; every other value maps to Close.
            return (cKVMRedirectionSAP.EnabledState != ENABLED_STATE_ENABLED) ? KVMSessionState.Close : KVMSessionState.Open;
        }

        private bool GetMEBxState()
        {
            IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();

            return kVMRedirectionSettingData.EnabledByMEBx;
        }

        public void SetInterfaceState(bool enable)
        {
            // The MEBx flag comes from the setting data; when it is off, nothing is sent to the
            // device.
            if (!GetMEBxState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_DISABLE_MEBX, KVMFailures.KVMDisabledInMEBx);
            }

            AMT_RedirectionService aMT_RedirectionService = GetAmtRedirectionServiceInstance();
            ushort requestedState = enable ? ENABLED_STATE_ENABLED : ENABLED_STATE_DISABLED;

            // The request is skipped when the redirection service already reports the wanted
            // state, e.g. enable=true with a state of 2 sends nothing.
            if (aMT_RedirectionService.EnabledState != requestedState)
            {
                CimReference outputParam;
                CIM_KVMRedirectionSAP cKVMRedirectionSAP = GetKVMRedirectionSAPInstance();
                // The change is requested on the access point with a null timeout; the numeric
                // return is read as PT_STATUS, and anything but success throws with the status
                // text.
                PT_STATUS status = (PT_STATUS)cKVMRedirectionSAP.RequestStateChange(requestedState, null, out outputParam);

                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new KVMManageabilityException(string.Format("Fail to enable KVM interface. RequestPowerStateChange returned {0} ", StatusCodes.ToString(status)), KVMFailures.KVMRequestStateChangeFailed);
                }
            }
        }

        public void SetKVMPorts(KVMPortsState state)
        {
            if (!GetMEBxState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_DISABLE_MEBX, KVMFailures.KVMDisabledInMEBx);
            }

            if (!GetInterfaceState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_SERVICE_IS_DISABLE, KVMFailures.KVMInterfaceIsDisable);
            }

            // The default port is written before the listener, so if the device rejects the
            // default-port change the listener is left as it was.
            SetDefaultPortSate(state);

            // EnableAllPorts turns both on, EnableRedirectionPortOnly turns the listener on and
            // port 5900 off, EnableDefaultPortOnly does the reverse, and any other value turns
            // both off.
            bool newPortSate = (state == KVMPortsState.EnableAllPorts || state == KVMPortsState.EnableRedirectionPortOnly);
            
            AMT_RedirectionService amtRedirectionService = GetAmtRedirectionServiceInstance();
            // Put is issued only when the flag actually changes, so a matching state causes no
            // write.
            if (amtRedirectionService.ListenerEnabled != newPortSate)
            {
                amtRedirectionService.ListenerEnabled = newPortSate;
                amtRedirectionService.Put();
            }
        }

        private void SetDefaultPortSate(KVMPortsState state)
        {
            try
            {
                bool newDefaultPortSate = (state == KVMPortsState.EnableAllPorts || state == KVMPortsState.EnableDefaultPortOnly);

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                if (kVMRedirectionSettingData.Is5900PortEnabled != newDefaultPortSate)
                {
                    kVMRedirectionSettingData.Is5900PortEnabled = newDefaultPortSate;
                    kVMRedirectionSettingData.Put();
                }                    
            }
            catch (Exception ex)
            {
                // The device's invalid-parameter fault on this write is reported as a missing RFB
                // password; the match is on the full message text, so any other wording becomes a
                // plain KVMError.
                if (string.Compare(ex.Message, KVM_FAULT_DEFAULT_PORT) == 0)
                                throw new KVMManageabilityException(ERROR_MSG_KVM_RFB_PASS_IS_MISSING, KVMFailures.RFBPasswordWasNotSet);

                // Every other exception, including a failed fetch of the setting data, is rethrown
                // with its message and KVMError.
                throw new KVMManageabilityException(ex.Message, KVMFailures.KVMError);
            }       
            
        }

        public void ChangeDefaultScreen(VisibleScreen screen)
        {
            try{

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                // The enum is stored as its byte value; GetCapabilities casts it back to
                // VisibleScreen.
                kVMRedirectionSettingData.DefaultScreen = (byte)screen;
                kVMRedirectionSettingData.Put();
            
            }
            catch (WSManException e)
            {
                // Only WSManException is rewrapped, here and in the other Change methods; other
                // exceptions propagate as thrown.
                throw new KVMManageabilityException(e.Message, KVMFailures.KVMError);
            }

        }

        public void ChangeRFBPassword(string password)
        {
            try{

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                // No format check here; KVMImpl.SetRFBPassword validates the password before
                // calling.
                kVMRedirectionSettingData.RFBPassword = password;
                kVMRedirectionSettingData.Put();
            
            }
            catch (WSManException e)
            {
                throw new KVMManageabilityException(e.Message, KVMFailures.KVMError);
            }

        }

        public void ChangeOptInPolicy(bool enable)
        {
            try{

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                kVMRedirectionSettingData.OptInPolicy = enable;
                kVMRedirectionSettingData.Put();

            }
            catch (WSManException e)
            {
                throw new KVMManageabilityException(e.Message, KVMFailures.KVMError);
            }
        }

        public void ChangeOptInTimeout(ushort timeout)
        {
            try{

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                // No range check here; KVMImpl limits the value to 10 through 4095 before calling.
                kVMRedirectionSettingData.OptInPolicyTimeout = timeout;
                kVMRedirectionSettingData.Put();

            }
            catch (WSManException e)
            {
                throw new KVMManageabilityException(e.Message, KVMFailures.KVMError);
            }
        }

        public void ChangeSessionTimeout(ushort timeout)
        {
            try{

                IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
                kVMRedirectionSettingData.SessionTimeout = timeout;
                kVMRedirectionSettingData.Put();

            }
            catch (WSManException e)
            {
                throw new KVMManageabilityException(e.Message, KVMFailures.KVMError);
            }
        }

        public void GetCapabilities(out KVMCapabilities capabilitiesOUT)
        {
            IPS_KVMRedirectionSettingData kVMRedirectionSettingData = GetKVMSettingsDataInstance();
            // The redirection port flag comes from the redirection service and every other field
            // from the setting data, so each call makes two device reads.
            AMT_RedirectionService amtRedirectionService = GetAmtRedirectionServiceInstance();

            capabilitiesOUT = new KVMCapabilities();

            // Reported as 0 while opt-in is off, e.g. OptInPolicy false with a stored 300 gives 0.
            capabilitiesOUT.OptInPolicyTimeout = (uint)(kVMRedirectionSettingData.OptInPolicy ? kVMRedirectionSettingData.OptInPolicyTimeout : 0);
            capabilitiesOUT.TcpSessionTimeout = kVMRedirectionSettingData.SessionTimeout;
            capabilitiesOUT.IsDefaultPortEnable = kVMRedirectionSettingData.Is5900PortEnabled;
            capabilitiesOUT.OptInPolicyEnable = kVMRedirectionSettingData.OptInPolicy;
            capabilitiesOUT.VisibleScreen = (VisibleScreen)kVMRedirectionSettingData.DefaultScreen;
            capabilitiesOUT.IsRedirectionPortEnable = amtRedirectionService.ListenerEnabled;
        }

        #region Instance Getters
        public IPS_KVMRedirectionSettingData GetKVMSettingsDataInstance()
        {
            // The lock is on the type object, so it is shared by every instance in the process.
            // The first call fetches without a key and saves the reference; later calls re-read
            // the same object by that reference.
            lock (typeof(IPS_KVMRedirectionSettingData))
            {
                if (_kvmSettingsData == null)
                {
                    _kvmSettingsData = new IPS_KVMRedirectionSettingData(Client);
                    _kvmSettingsData.Get();
                    _kvmSettingsDataRef = _kvmSettingsData.Reference;
                }
                else
                {
                    _kvmSettingsData.Get(_kvmSettingsDataRef);
                }
            }
            // Every caller receives the same cached object, so a field set by one caller stays
            // visible to others until the next refresh.
            return _kvmSettingsData;
        }

        public CIM_RedirectionService GetCimRedirectionServiceInstance()
        {
            lock (typeof(CIM_RedirectionService))
            {
                if (_cimRedirectionService == null)
                {
                    _cimRedirectionService = new CIM_RedirectionService(Client);
                    _cimRedirectionService.Get();
                    _cimRedirectionServiceRef = _cimRedirectionService.Reference;
                }
                else
                {
                    _cimRedirectionService.Get(_cimRedirectionServiceRef);
                }
            }
            return _cimRedirectionService;
        }


        /// <summary>
        /// Same fetch-then-refresh pattern; this instance supplies the listener flag and the state
        /// compared in SetInterfaceState.
        /// </summary>
        public AMT_RedirectionService GetAmtRedirectionServiceInstance()
        {
            lock (typeof(AMT_RedirectionService))
            {
                if (_amtRedirectionService == null)
                {
                    _amtRedirectionService = new AMT_RedirectionService(Client);
                    _amtRedirectionService.Get();
                    _amtRedirectionServiceRef = _amtRedirectionService.Reference;
                }
                else
                {
                    _amtRedirectionService.Get(_amtRedirectionServiceRef);
                }
            }
            return _amtRedirectionService;
        }

        public CIM_KVMRedirectionSAP GetKVMRedirectionSAPInstance()
        {
            lock (typeof(CIM_KVMRedirectionSAP))
            {
                if (_kvmRedirectionSAP == null)
                {
                    _kvmRedirectionSAP = new CIM_KVMRedirectionSAP(Client);
                    _kvmRedirectionSAP.Get();
                    _kvmRedirectionSAPRef = _kvmRedirectionSAP.Reference;
                }
                else
                {
                    _kvmRedirectionSAP.Get(_kvmRedirectionSAPRef);
                }
            }
            return _kvmRedirectionSAP;
        }
        #endregion
    }
}
