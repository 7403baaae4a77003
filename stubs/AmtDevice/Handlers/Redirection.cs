// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the SOL and IDE-R interface state (data: Data/redirection.xml); the sessions
// run on the redirection port (RedirectionPort.cs).

namespace AmtDevice.Handlers
{
    /// <summary>SOL and IDE-R redirection: AMT_RedirectionService.</summary>
    [Handlers]
    public static class Redirection
    {
        public static void Register(Registry r)
        {
            r.Method("AMT_RedirectionService", "RequestStateChange", RequestStateChange);
            r.OnPut("AMT_RedirectionService", Put);
        }

        /// <summary>32768 none, 32769 IDE-R, 32770 SOL, 32771 both become the EnabledState.</summary>
        private static void RequestStateChange(Context ctx)
        {
            int requested;
            if (!int.TryParse(ctx.Input["RequestedState"], out requested) || requested < 32768 || requested > 32771)
            {
                ctx.Output["ReturnValue"] = "36"; // PT_STATUS_INVALID_PARAMETER
                return;
            }
            ctx.Target["EnabledState"] = requested.ToString();
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>A Put sets ListenerEnabled ("true" or "false"); EnabledState changes through RequestStateChange only.</summary>
        private static void Put(Context ctx)
        {
            string listener = ctx.Input["ListenerEnabled"];
            if (listener != "true" && listener != "false")
                throw Fault.InvalidParameter();
            ctx.Input["EnabledState"] = ctx.Target["EnabledState"];
        }
    }
}
