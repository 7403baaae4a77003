using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.KVM;
using Intel.Manageability.Utils;
using Intel.Management.Wsman;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using HLAPI.Implementation.InternalSPI.Realms;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// WSMan implementation of the appropriate interface
    /// </summary>
    internal class KVMSetupWSMan : CimFrameworkBase, IKVMSetupInternal
    {
        /// <summary>
        /// String representing the SQL query of KVMRedirectionSettingData class.
        /// </summary>
        private const string KVMRedirectionSettingData_SQL = "SELECT * FROM IPS_KVMRedirectionSettingData WHERE InstanceID='Intel(r) KVM Redirection Settings'";

        /// <summary>
        /// String representing the SQL query of KVMRedirectionSAP class.
        /// </summary>
        private const string KVMRedirectionSAP_SQL = "SELECT * FROM CIM_KVMRedirectionSAP WHERE Name='KVM Redirection Service Access Point'";

        /// <summary>
        /// String representing the SQL query of AMT Redirection service class.
        /// </summary>
        private const string RedirectionService_SQL = "SELECT * FROM AMT_RedirectionService";
        // Fail Reason: MEBx blocking
        /// <summary>
        /// Error Message = KVM is disable in MEBx
        /// </summary>
        private const string ERROR_MSG_KVM_DISABLE_MEBX = "KVM is disable in MEBx";        

        /// KVM Status = KVMDisabledInMEBx
        // Fail Reason: KVM is Disabled
        /// <summary>
        /// Error Message = KVM service is disable (Redirection Port OFF, RFB Port OFF)
        /// </summary>
        private const string ERROR_MSG_KVM_SERVICE_IS_DISABLE = "KVM interface is disable";

        /// KVM Status = KVMInterfaceIsDisable
        // Fail Reason: RFB Password is missing        
        /// <summary>
        /// Error message = Cannot enable default port, please try setting an RFB password and try again.
        /// </summary>
        private const string ERROR_MSG_KVM_RFB_PASS_IS_MISSING = "Cannot enable default port, please try setting an RFB password and try again.";

        /// KVM Status = RFBPasswordWasNotSet
        /// <summary>
        /// WSMAN fault message.
        /// </summary>
        private const string KVM_FAULT_DEFAULT_PORT = "An operation parameter is not valid.";

        /// <summary>
        /// Get the suitable status from WSMAN message.
        /// </summary>
        private const string WSMAN_ERROR_MSG_DEFAULT_PORT_NOT_SUPPORTED = "The specified feature is not supported";

        /// <summary>
        /// This Capability indicates if FW supports three monitors.
        /// </summary>
        private const string SUPPORTED_THREE_SCREENS = "8.0";

        // PT WSMan Constructor
        private string address;
        private string version;

        internal KVMSetupWSMan(AMTInstanceManager amtInstance)
        {
            Connection = amtInstance.WsManConnection;
            address = amtInstance.WsManConnection.Address;
            // Builds a "major.minor" string, for example 11.8, that ChangeDefaultMonitor compares
            // against SUPPORTED_THREE_SCREENS.
            version = amtInstance.MajorVersion + "." + amtInstance.MinorVersion;
        }

        /// <summary>
        /// Sets the AMT KVM start/ stop.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> interface enable(start), otherwise disabled (stop).</param>
        /// <exception cref="KVMManageabilityException">
        /// Thrown if KVM is disabled in the MEBx.
        /// Failed to change the KVM interface state.  {reason}
        /// </exception>
        public void SetInterfaceState(bool enable)
        {
            // Changing the service state is refused early when the MEBx has disabled KVM.
            if (!GetMEBxState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_DISABLE_MEBX, "SetInterfaceState", address,
                    KVMFailures.KVMDisabledInMEBx);
            }
            // The enum is sent as its numeric value, in string form.
            ushort requestedState = enable ? (ushort)RequestedState.Enabled : (ushort)RequestedState.Disabled;
            var redirectionService = Connection.NewReference(KVMRedirectionSAP_SQL);
            IManagedInstance managedInstance = redirectionService.CreateMethodInput("RequestStateChange");
            managedInstance.SetProperty("RequestedState", "" + requestedState);
            // ReturnValue is parsed as a signed int and then reinterpreted as uint. A negative
            // value wraps to a large status code instead of failing to parse.
            PT_STATUS status = (PT_STATUS)(uint)int.Parse(redirectionService.InvokeMethod(managedInstance).GetProperty("ReturnValue").ToString());
            if (status != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new KVMManageabilityException(
                    string.Format("Fail to enable KVM interface. RequestPowerStateChange returned {0} ", StatusCodes.ToString(status)),
                    "SetInterfaceState", address,
                    KVMFailures.KVMRequestStateChangeFailed, "", (uint)status);
            }
        }

        /// <summary>
        /// Gets the KVM Service start/ stop state.
        /// </summary>
        /// <returns>True if KVM service is enabled, false otherwise.</returns>
        /// <exception cref="KVMManageabilityException">Failed to get the interface state.</exception>
        public bool GetInterfaceState()
        {
            try
            {
                uint state = uint.Parse(Connection.NewReference(KVMRedirectionSAP_SQL).Get().GetProperty("EnabledState").ToString());
                // Any EnabledState other than Disabled counts as enabled, including values this
                // code does not name.
                return state != (uint)EnabledState.Disabled;
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to get the interface state", "GetInterfaceState", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Gets the KVM session state on the client.
        /// </summary>
        /// <returns>KVMSessionState.
        /// True = the device has an active KVM session.
        /// False = the device has no KVM session.</returns>
        /// <exception cref="KVMManageabilityException">Failed to get the session state.</exception>
        public KVMSessionState GetSessionState()
        {
            try
            {
                uint state = uint.Parse(Connection.NewReference(KVMRedirectionSAP_SQL).Get().GetProperty("EnabledState").ToString());
                // Only the exact Enable value counts as an active session. Every other state is
                // reported as Inactive.
                return state == (uint)EnabledState.Enable ? KVMSessionState.Active : KVMSessionState.Inactive;
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to get the session state", "GetSessionState", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Set ports state (default/redirection)
        /// </summary>
        /// <param name="state">defult/redirection ports state</param>
        /// <exception cref="KVMManageabilityException">
        /// Cannot enable default port, please try setting an RFB password and try again.
        /// Fail to update the redirection listener.
        /// Set default port thrown {default port WSMan message}
        /// </exception>
        public void SetKVMPorts(KVMPortsState state)
        {
            // Both MEBx enablement and a running interface are required before either port is
            // touched.
            if (!GetMEBxState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_DISABLE_MEBX, "SetKVMPorts", address,
                    KVMFailures.KVMDisabledInMEBx);
            }
            // GetInterfaceState wraps its own failures, so a read error here surfaces as a
            // KVMError and not as KVMInterfaceIsDisable.
            if (!GetInterfaceState())
            {
                throw new KVMManageabilityException(ERROR_MSG_KVM_SERVICE_IS_DISABLE, "SetKVMPorts", address,
                    KVMFailures.KVMInterfaceIsDisable);
            }
            // The default port is written before the redirection listener. If SetDefaultPortSate
            // throws, for instance because no RFB password is set, the listener is left as it was.
            SetDefaultPortSate(state);
            // The redirection listener is on for EnableAllPorts and EnableRedirectionPortOnly.
            // Every other state turns it off.
            bool isRedirectionPortEnable = (state == KVMPortsState.EnableAllPorts || state == KVMPortsState.EnableRedirectionPortOnly);
            try
            {
                IManagedReference kvmService = Connection.NewReference(RedirectionService_SQL);
                IManagedInstance instance = kvmService.Get();
                // The Put is sent only when the listener state actually differs, so a call that
                // asks for the current state causes no write.
                if (bool.Parse(instance.GetProperty("ListenerEnabled").ToString()) != isRedirectionPortEnable)
                {
                    // bool.ToString() yields "True" or "False", so the value is lowercased to the
                    // form the device writes back, which bool.Parse above also accepts.
                    instance.SetProperty("ListenerEnabled", isRedirectionPortEnable.ToString().ToLower());
                    kvmService.Put(instance);
                }
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException(
                    "Failed to update the redirection listener", "", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Changes the default monitor.(Relevant only to remote partial control)
        /// </summary>
        /// <param name="screen">The screen.</param>
        /// <exception cref="KVMManageabilityException">
        /// The selected monitor is unavailable in the AMT device.
        /// Failed to change the default monitor.
        /// </exception>
        public void ChangeDefaultMonitor(VisibleScreen screen)
        {
            // Monitor availability is checked only when the firmware version is 8.0 or later.
            // Older firmware gets the DefaultScreen write without any check.
            if (Utils.Utils.CompareVersions(version, SUPPORTED_THREE_SCREENS) >= 0)
            {
                var availableMonitors = GetAvailableMonitors();
                // If the list contains Unknown, no screen was reported active, and any requested
                // screen is accepted.
                if (!availableMonitors.Contains(VisibleScreen.Unknown) && !availableMonitors.Contains(screen))
                {
                    throw new KVMManageabilityException(
                        "The selected monitor is unavailable in the AMT device",
                        "ChangeDefaultMonitor", address,
                        KVMFailures.ScreenNotAvailable);
                }
            }
            try
            {
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();
                // The enum is written as its byte value. GetCapabilities reads it back by parsing
                // the same number.
                instance.SetProperty("DefaultScreen", ((byte)screen).ToString());
                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to change the default monitor",
                    "ChangeDefaultMonitor", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Changes the RFB password.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <exception cref="KVMManageabilityException">
        /// The specified feature is not supported
        /// Failed to change the RFB password
        /// </exception>
        public void ChangeRFBPassword(SecureString password)
        {
            try
            {
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();

                // The password is wrapped in CDATA so that characters such as < or & reach the
                // device as text and not as XML markup.
                instance.SetProperty("RFBPassword", string.Format("<![CDATA[{0}]]>", ToPlainText(password)));

                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                // A "not supported" fault is reported as DefaultPortNotSupported. Any other
                // failure becomes a generic KVMError.
                if (e.Message.Contains(WSMAN_ERROR_MSG_DEFAULT_PORT_NOT_SUPPORTED))
                {
                    throw new KVMManageabilityException(WSMAN_ERROR_MSG_DEFAULT_PORT_NOT_SUPPORTED, 
                        "SetDefaultPortState", address, KVMFailures.DefaultPortNotSupported ,"", e);
                }
                throw new KVMManageabilityException("Failed to change the RFB password",
                    "ChangeRFBPassword", address,
                    KVMFailures.KVMError, "", e);
            }
            finally
            {
                // The caller's SecureString is always disposed, whether the update succeeds or
                // fails, so the caller cannot reuse it after this call.
                password?.Dispose();
            }
        }

        /// <summary>
        /// Gets the available monitors in case of multi monitor.
        /// </summary>
        /// <returns>vector of available monitors</returns>
        /// <exception cref="KVMManageabilityException">Failed to retrieve the available monitors</exception>
        public List<VisibleScreen> GetAvailableMonitors()
        {
            // Comparisons use these lowercase literals, so the device's text must match them
            // exactly.
            const string TRUE = "true";
            const string FALSE = "false";

            List<VisibleScreen> ret = new List<VisibleScreen>();
            try
            {
                IWsmanItem screen = Connection.NewReference("SELECT * FROM IPS_ScreenSettingData").Get().GetProperty("IsActive");
                // The IsActive array is read as exactly three entries, one per monitor. Indexes 0
                // to 2 must exist, otherwise the call fails and is wrapped below. Only when all
                // three equal "false" is Unknown returned.
                if (screen.Item(0).ToString().CompareTo(FALSE) == 0 && screen.Item(1).ToString().CompareTo(FALSE) == 0 && screen.Item(2).ToString().CompareTo(FALSE) == 0)
                {
                    ret.Add(VisibleScreen.Unknown);
                }
                else
                {
                    // Each entry must match "true" exactly in lowercase to count as active.
                    // Entries with any other text are ignored.
                    if (screen.Item(0).ToString().CompareTo(TRUE) == 0)
                    {
                        ret.Add(VisibleScreen.Monitor0);
                    }
                    if (screen.Item(1).ToString().CompareTo(TRUE) == 0)
                    {
                        ret.Add(VisibleScreen.Monitor1);
                    }
                    if (screen.Item(2).ToString().CompareTo(TRUE) == 0)
                    {
                        ret.Add(VisibleScreen.Monitor2);
                    }
                }
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to retrieve the available monitors", "GetAvailableMonitors",
                                    address, KVMFailures.KVMError, "", e);
            }
            return ret;
        }

        /// <summary>
        /// Sets the Blanking Screen state.
        /// </summary>
        /// <param name="state">Blanking Screen Screen State.</param>
        /// <param name="consecutiveRebootsNum">The max number of consecutive reboots while Blanking Screen interface is enable </param>
        /// <exception cref="KVMManageabilityException">
        /// Failed to set the Blanking Screen state
        /// </exception>
        public void SetBlankingScreenState(bool state, int consecutiveRebootsNum)
        {
            // true requests Blank and false requests Normal. The reboot count is passed through
            // unchecked, so a negative int is sent as is.
            ushort stateAsShort = (state) ? (ushort)BlankingScreenState.Blank : (ushort)BlankingScreenState.Normal;
            try
            {
                IManagedReference kvmService = Connection.NewReference("SELECT * FROM IPS_ScreenConfigurationService");
                IManagedInstance managedInstance = kvmService.CreateMethodInput("SetSessionState");
                managedInstance.SetProperty("SessionState", stateAsShort.ToString());
                managedInstance.SetProperty("ConsecutiveRebootsNum", consecutiveRebootsNum.ToString());
                PT_STATUS status = (PT_STATUS)(uint)int.Parse(kvmService.InvokeMethod(managedInstance).GetProperty("ReturnValue").ToString());
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new KVMManageabilityException(string.Format("Failed to set the Blanking Screen state. SetSessionState returned {0} ", StatusCodes.ToString(status)),
                        "SetBlankingScreenState", address,
                        KVMFailures.KVMError, "", (uint)status);
                }
            }
            catch (Exception e)
            {
                string additionalInfo = "";
                // This fault text is matched to add a hint about user consent and firmware
                // support. The hint goes into additionalInfo, and the main message stays the same.
                if (e.Message.Contains("The service cannot comply with the request due to internal processing errors"))
                {
                    additionalInfo = "Please make sure that User Consent is disabled on the client system and that the installed firmware allows Screen Blanking.";
                }
                throw new KVMManageabilityException("Failed to set the Blanking Screen state", "SetBlankingScreenState", address,
                    KVMFailures.KVMError, additionalInfo, e);
            }
        }

        /// <summary>
        /// Gets the Blanking Screen State.
        /// </summary>
        /// <returns>The current Blanking Screen state.</returns>
        /// <exception cref="KVMManageabilityException">Failed to get the Blanking Screen state</exception>
        public BlankingScreenState GetBlankingScreenState()
        {
            try
            {
                // CurrentState is cast straight to the enum, so a value with no matching member is
                // returned as a bare number.
                return (BlankingScreenState)(int)uint.Parse(Connection.NewReference("SELECT * FROM IPS_ScreenConfigurationService").Get().GetProperty("CurrentState").ToString());
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to get the Blanking Screen state", "GetBlankingScreenState", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Sets the Blanking Screen enabling state.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> Blanking Screen interface enabled, otherwise Blanking Screen disabled.</param>
        /// <exception cref="KVMManageabilityException">Failed to enable Blanking Screen interface.</exception>
        public void SetBlankingScreenEnablingState(bool enable)
        {
            ushort stateAsShort = enable ? (ushort)BlankingScreenEnablingState.Enabled
                : (ushort)BlankingScreenEnablingState.Disabled;
            try
            {
                IManagedReference kvmService = Connection.NewReference("SELECT * FROM IPS_ScreenConfigurationService");
                IManagedInstance instance = kvmService.Get();
                instance.SetProperty("EnabledState", stateAsShort.ToString());
                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                string additionalInfo = "";
                // Same fault mapping as SetBlankingScreenState, so both calls give the same hint.
                if (e.Message.Contains("The service cannot comply with the request due to internal processing errors"))
                {
                    additionalInfo = "Please make sure that User Consent is disabled on the client system and that the installed firmware allows Screen Blanking.";
                }
                throw new KVMManageabilityException("Failed to enable Blanking Screen interface.", "SetBlankingScreenEnablingState",
                    address, KVMFailures.KVMError, additionalInfo, e);
            }
        }

        /// <summary>
        /// Gets the Blanking Screen enabling state.
        /// </summary>
        /// <returns>True if Blanking Screen is enabled, false otherwise.</returns>
        /// <exception cref="KVMManageabilityException">Failed to get the Blanking Screen enabling state.</exception>
        public bool GetBlankingScreenEnablingState()
        {
            try
            {
                uint state = uint.Parse(Connection.NewReference("SELECT * FROM IPS_ScreenConfigurationService").Get().GetProperty("EnabledState").ToString());
                // Any value other than Disabled is reported as enabled.
                return state != (uint)BlankingScreenEnablingState.Disabled;
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to get the Blanking Screen enabling state", "GetBlankingScreenEnablingState",
                    address, KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Gets the KVM Capabilities.
        /// </summary>
        /// <param name="capabilitiesOUT">The capabilities.</param>
        /// <exception cref="KVMManageabilityException">Failed to get the KVM capabilities</exception>
        public void GetCapabilities(out KVMCapabilities capabilitiesOUT)
        {
            try
            {
                capabilitiesOUT = new KVMCapabilities();
                IManagedInstance kvmInstance = Connection.NewReference(KVMRedirectionSettingData_SQL).Get();
                IManagedInstance redirectionService = Connection.NewReference(RedirectionService_SQL).Get();
                // DefaultScreen is cast to VisibleScreen without range checking. A value outside
                // the enum is passed through unchanged.
                capabilitiesOUT.VisibleScreen = (VisibleScreen)int.Parse(kvmInstance.GetProperty("DefaultScreen").ToString());
                capabilitiesOUT.TcpSessionTimeout = uint.Parse(kvmInstance.GetProperty("SessionTimeout").ToString());

                // OptInPolicyTimeout may be null on the device. In that case the field keeps the
                // default from the new KVMCapabilities.
                if (!kvmInstance.GetProperty("OptInPolicyTimeout").IsNull)
                {
                    capabilitiesOUT.OptInPolicyTimeout = uint.Parse(kvmInstance.GetProperty("OptInPolicyTimeout").ToString());
                }
                capabilitiesOUT.OptInPolicyEnable = bool.Parse(kvmInstance.GetProperty("OptInPolicy").ToString());
                capabilitiesOUT.IsDefaultPortEnable = bool.Parse(kvmInstance.GetProperty("Is5900PortEnabled").ToString());
                capabilitiesOUT.IsRedirectionPortEnable = bool.Parse(redirectionService.GetProperty("ListenerEnabled").ToString());
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to get the KVM capabilities",
                    "GetCapabilities", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Changes the opt in policy.
        /// If OptInPolicy's value is true, every client that connect the device will be disconnect automatically if the
        /// user will not accept the connection in time.
        /// If OptInPolicy's value is false, no disconnect engage. (Relevant only to remote partial control)
        /// </summary>
        /// <param name="enable">if set to <c>true</c> opt in policy  enabled, otherwise  disabled.</param>
        /// <exception cref="KVMManageabilityException">Failed to change the Opt-In policy</exception>
        public void ChangeOptInPolicy(bool enable)
        {
            try
            {
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();
                // Lowercased so the device gets "true" or "false" rather than "True" or "False".
                instance.SetProperty("OptInPolicy", enable.ToString().ToLower());
                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to change the Opt-In policy",
                    "ChangeOptInPolicy", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Changes the opt in timeout.(Relevant only to remote partial control)
        /// </summary>
        /// <param name="timeout">opt in policy timeout.</param>
        /// <exception cref="KVMManageabilityException">Failed to change the Opt-In timeout</exception>
        public void ChangeOptInTimeout(ushort timeout)
        {
            try
            {
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();
                // The ushort range limits the timeout to 0 through 65535. No further bound is
                // applied here.
                instance.SetProperty("OptInPolicyTimeout", timeout.ToString());
                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to change the Opt-In timeout",
                    "ChangeOptInTimeout", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Changes the session timeout.(Relevant only to remote partial control)
        /// </summary>
        /// <param name="timeout">tcp session timeout.</param>
        /// <exception cref="KVMManageabilityException">Failed to change the session timeout</exception>
        public void ChangeSessionTimeout(ushort timeout)
        {
            try
            {
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();
                // The ushort range limits the timeout to 0 through 65535, while GetCapabilities
                // reads it back as a uint.
                instance.SetProperty("SessionTimeout", timeout.ToString());
                kvmService.Put(instance);
            }
            catch (Exception e)
            {
                throw new KVMManageabilityException("Failed to change the session timeout",
                    "ChangeSessionTimeout", address,
                    KVMFailures.KVMError, "", e);
            }
        }

        /// <summary>
        /// Gets the KVM redirection state in the MEBx.
        /// return false if it disable in the mebx.
        /// </summary>
        /// <returns>True if it able in the mebx, false otherwise.</returns>
        private bool GetMEBxState()
        {
            // This read is not wrapped. A connection or parse failure here reaches the caller as
            // the raw exception, not as KVMManageabilityException.
            return bool.Parse(Connection.NewReference(KVMRedirectionSettingData_SQL).Get().GetProperty("EnabledByMEBx").ToString());
        }

        /// <summary>
        /// Sets the default port state and update the redirection port accordingly.
        /// </summary>
        /// <param name="state">default port state.</param>
        /// <exception cref="KVMManageabilityException">
        /// Cannot enable default port, please try setting an RFB password and try again.
        /// Fail to set the default port state
        /// </exception>
        private void SetDefaultPortSate(KVMPortsState state)
        {
            try
            {
                // The 5900 port is on for EnableAllPorts and EnableDefaultPortOnly. Every other
                // state turns it off.
                bool isDefaultPortEnable = (state == KVMPortsState.EnableAllPorts || state == KVMPortsState.EnableDefaultPortOnly);
                IManagedReference kvmService = Connection.NewReference(KVMRedirectionSettingData_SQL);
                IManagedInstance instance = kvmService.Get();
                // As with the listener, the 5900 port flag is written only when it changes. Asking
                // for the current state is therefore a no-op and cannot raise the missing-password
                // fault.
                if (bool.Parse(instance.GetProperty("Is5900PortEnabled").ToString()) != isDefaultPortEnable)
                {
                    instance.SetProperty("Is5900PortEnabled", isDefaultPortEnable.ToString().ToLower());
                    kvmService.Put(instance);
                }
            }
            catch (Exception e)
            {
                // The missing-password case is recognised only by an exact, case-sensitive match
                // of the whole fault message. The not-supported case is recognised by a substring
                // match.
                if (string.Compare(e.Message, KVM_FAULT_DEFAULT_PORT) == 0)
                {
                    throw new KVMManageabilityException(ERROR_MSG_KVM_RFB_PASS_IS_MISSING, 
                        "SetDefaultPortState", address, KVMFailures.RFBPasswordWasNotSet, "", e);
                }

                else if (e.Message.Contains(WSMAN_ERROR_MSG_DEFAULT_PORT_NOT_SUPPORTED))
                {
                    throw new KVMManageabilityException(WSMAN_ERROR_MSG_DEFAULT_PORT_NOT_SUPPORTED, 
                        "SetDefaultPortState", address, KVMFailures.DefaultPortNotSupported, "", e);
                }
                else
                {
                    // Any other fault keeps the original message text, so the caller still sees
                    // the device's reason.
                    throw new KVMManageabilityException(
                        e.Message, "SetDefaultPortState", address, KVMFailures.KVMError, "", e);
                }
            }
        }

        /// <summary>
        /// Reads the characters of a secure string.
        /// </summary>
        /// <param name="secure">The secure string.</param>
        /// <returns>The characters, or an empty string for null.</returns>
        private static string ToPlainText(SecureString secure)
        {
            // A null SecureString becomes an empty string, so ChangeRFBPassword sends an empty
            // CDATA value and does not throw.
            if (secure == null)
            {
                return string.Empty;
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The unmanaged copy is filled with the characters, which are then copied into a
                // managed string that stays in memory until it is collected.
                buffer = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                // The buffer is freed only if the allocation succeeded. ZeroFree clears it before
                // release so the characters do not remain in unmanaged memory.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(buffer);
                }
            }
        }
    }
}
