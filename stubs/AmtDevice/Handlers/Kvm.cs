// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles KVM setup (data: Data/kvm.xml): the interface state, the RFB password and the
// 5900 port, and screen blanking.

namespace AmtDevice.Handlers
{
    /// <summary>KVM setup: CIM_KVMRedirectionSAP, IPS_KVMRedirectionSettingData, IPS_ScreenConfigurationService.</summary>
    [Handlers]
    public static class Kvm
    {
        public static void Register(Registry r)
        {
            r.Method("CIM_KVMRedirectionSAP", "RequestStateChange", RequestStateChange);
            r.OnPut("IPS_KVMRedirectionSettingData", PutSettings);
            r.OnPut("IPS_ScreenConfigurationService", PutScreenConfiguration);
            r.Method("IPS_ScreenConfigurationService", "SetSessionState", SetSessionState);
        }

        /// <summary>
        /// 2 enables the interface: the SAP is enabled and idle (6; 2 stays while a viewer is
        /// connected); 3 disables it.
        /// </summary>
        private static void RequestStateChange(Context ctx)
        {
            string requested = ctx.Input["RequestedState"];
            if (requested != "2" && requested != "3")
            {
                ctx.Output["ReturnValue"] = "36"; // PT_STATUS_INVALID_PARAMETER
                return;
            }
            if (requested == "2")
            {
                if (ctx.Target["EnabledState"] != "2")
                    ctx.Target["EnabledState"] = "6";
            }
            else
            {
                ctx.Target["EnabledState"] = "3";
            }
            ctx.Target["RequestedState"] = requested;
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Moves a given RFBPassword (its text, as an XML parser reads a CDATA section) to the
        /// StandIn_RFBPassword instance; refuses to leave the 5900 port enabled while no
        /// password is set. EnabledByMEBx is set in the MEBx only.
        /// </summary>
        private static void PutSettings(Context ctx)
        {
            Instance password = ctx.Model.Find("StandIn_RFBPassword", null);
            string given = ctx.Input["RFBPassword"];
            if (given != null && given.StartsWith("<![CDATA[") && given.EndsWith("]]>"))
                given = given.Substring(9, given.Length - 12);
            if (ctx.Input["Is5900PortEnabled"] == "true" && string.IsNullOrEmpty(given) && password["Password"] == null)
                throw Fault.InvalidParameter();
            if (!string.IsNullOrEmpty(given))
                password["Password"] = given;
            ctx.Input.Remove("RFBPassword");
            ctx.Input["EnabledByMEBx"] = ctx.Target["EnabledByMEBx"];
        }

        /// <summary>EnabledState 0 or 1 turns blanking off or on; turning it off shows the screen again.</summary>
        private static void PutScreenConfiguration(Context ctx)
        {
            string enabled = ctx.Input["EnabledState"];
            if (enabled != "0" && enabled != "1")
                throw Fault.InvalidParameter();
            ctx.Input["CurrentState"] = enabled == "0" ? "0" : ctx.Target["CurrentState"];
        }

        /// <summary>SessionState 1 blanks the screen, 0 shows it; refused while blanking is disabled.</summary>
        private static void SetSessionState(Context ctx)
        {
            if (ctx.Target["EnabledState"] != "1")
                throw Fault.InternalError();
            string state = ctx.Input["SessionState"];
            if (state != "0" && state != "1")
            {
                ctx.Output["ReturnValue"] = "36"; // PT_STATUS_INVALID_PARAMETER
                return;
            }
            ctx.Target["CurrentState"] = state;
            ctx.Target["ConsecutiveRebootsNum"] = ctx.Input["ConsecutiveRebootsNum"];
            ctx.Output["ReturnValue"] = "0";
        }
    }
}
