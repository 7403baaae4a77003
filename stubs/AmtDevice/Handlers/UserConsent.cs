// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles user consent (data: Data/userconsent.xml): IPS_OptInService keeps the consent
// state machine in OptInState and shows a code on the platform's screen: the Code of the
// stand-in's own StandIn_OptInScreen instance, which a test reads as a user reads the screen.
using System;

namespace AmtDevice.Handlers
{
    /// <summary>User consent: IPS_OptInService StartOptIn, SendOptInCode, CancelOptIn and its Put.</summary>
    [Handlers]
    public static class UserConsent
    {
        private const string NotStarted = "0";
        private const string Displayed = "2";
        private const string ReadyForSessionStart = "3";
        private const string InvalidState = "2";
        private const string InvalidCode = "2057"; // 0x809
        private const string WrongCode = "2066"; // 0x812

        private static readonly Random Codes = new Random();

        public static void Register(Registry r)
        {
            r.Method("IPS_OptInService", "StartOptIn", StartOptIn);
            r.Method("IPS_OptInService", "SendOptInCode", SendOptInCode);
            r.Method("IPS_OptInService", "CancelOptIn", CancelOptIn);
            r.OnPut("IPS_OptInService", PutOptInService);
        }

        /// <summary>Shows a new six-digit code; refused when no feature needs consent or a flow is under way.</summary>
        private static void StartOptIn(Context ctx)
        {
            if (ctx.Target["OptInRequired"] == "0" || ctx.Target["OptInState"] != NotStarted)
            {
                ctx.Output["ReturnValue"] = InvalidState;
                return;
            }
            lock (Codes)
                Screen(ctx)["Code"] = Codes.Next(1000000).ToString("D6");
            ctx.Target["OptInState"] = Displayed;
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>The code shown on the screen makes the device ready for a session and clears the screen.</summary>
        private static void SendOptInCode(Context ctx)
        {
            Instance screen = Screen(ctx);
            string code = ctx.Input["OptInCode"] ?? "";
            if (ctx.Target["OptInState"] != Displayed)
                ctx.Output["ReturnValue"] = InvalidState;
            else if (code.Length != 6 || !uint.TryParse(code, out uint _))
                ctx.Output["ReturnValue"] = InvalidCode;
            else if (code != screen["Code"])
                ctx.Output["ReturnValue"] = WrongCode;
            else
            {
                screen.Remove("Code");
                ctx.Target["OptInState"] = ReadyForSessionStart;
                ctx.Output["ReturnValue"] = "0";
            }
        }

        /// <summary>Ends the flow under way and clears the screen.</summary>
        private static void CancelOptIn(Context ctx)
        {
            if (ctx.Target["OptInState"] == NotStarted)
            {
                ctx.Output["ReturnValue"] = InvalidState;
                return;
            }
            Screen(ctx).Remove("Code");
            ctx.Target["OptInState"] = NotStarted;
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>The platform's screen: Code is the consent code it shows.</summary>
        private static Instance Screen(Context ctx)
        {
            return ctx.Model.Find("StandIn_OptInScreen", null);
        }

        /// <summary>OptInState and CanModifyOptInPolicy are the device's own; OptInRequired changes only when allowed.</summary>
        private static void PutOptInService(Context ctx)
        {
            if (ctx.Target["CanModifyOptInPolicy"] != "true" && ctx.Input["OptInRequired"] != ctx.Target["OptInRequired"])
                throw Fault.AccessDenied();
            ctx.Input["OptInState"] = ctx.Target["OptInState"];
            ctx.Input["CanModifyOptInPolicy"] = ctx.Target["CanModifyOptInPolicy"];
        }
    }
}
