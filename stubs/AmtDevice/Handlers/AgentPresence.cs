// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file holds the Agent Presence handlers (data: Data/sysdef.xml). A watchdog
// (AMT_AgentPresenceWatchdog) gets its class names and CurrentState 0 (not started) on Create, up to
// MaxTotalAgents; AddAction adds an AMT_StateTransitionCondition and its
// AMT_AgentPresenceWatchdogAction, linked watchdog -> condition -> action by CIM_ConcreteDependency,
// within the action and EAC limits of AMT_AgentPresenceCapabilities (else ReturnValue 23); deleting
// the watchdog drops them. RegisterAgent starts a session (CurrentState 2, running), AssertPresence
// takes a higher sequence number, AssertShutdown stops it (CurrentState 1); the watchdog keeps the
// last number in LastSequenceNumber. IPS_WatchDogAction: ApplyActionOnWatchDog records ActionEnable
// on the watchdog as ExpirationActionEnabled; CancelRebootAction succeeds when an expiration action
// is reboot (1) and fails (2) when there is no reboot to cancel. Both last names are the stand-in's.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AmtDevice
{
    [Handlers]
    public static class AgentPresenceHandlers
    {
        public const string WatchdogClass = "AMT_AgentPresenceWatchdog";
        private const string ConditionClass = "AMT_StateTransitionCondition";
        private const string ActionClass = "AMT_AgentPresenceWatchdogAction";
        private const string DependencyClass = "CIM_ConcreteDependency";
        private const string Running = "2";
        private const string MaxLimitReached = "23";
        private const string InvalidParameter = "36";

        public static void Register(Registry r)
        {
            r.OnCreate(WatchdogClass, CreateWatchdog);
            r.OnDelete(WatchdogClass, ctx => Actions(ctx.Model, ctx.Target).ForEach(ctx.Model.Remove));
            r.Method(WatchdogClass, "AddAction", AddAction);
            r.Method(WatchdogClass, "RegisterAgent", ctx =>
            {
                uint session = uint.Parse(ctx.Target["LastSequenceNumber"] ?? "0", CultureInfo.InvariantCulture) + 1;
                ctx.Target["LastSequenceNumber"] = session.ToString(CultureInfo.InvariantCulture);
                ctx.Target["CurrentState"] = Running;
                ctx.Output["ReturnValue"] = "0";
                ctx.Output["SessionSequenceNumber"] = ctx.Target["LastSequenceNumber"];
                ctx.Output["TimeoutInterval"] = ctx.Target["TimeoutInterval"];
            });
            // CurrentState changes only through these calls, and no timer runs here, so a running
            // session never expires when heartbeats stop, unlike a real AMT agent presence
            // watchdog, which leaves the running state once TimeoutInterval passes without an
            // AssertPresence.
            r.Method(WatchdogClass, "AssertPresence", ctx => Assert(ctx, Running));
            r.Method(WatchdogClass, "AssertShutdown", ctx => Assert(ctx, "1"));
            r.Method(ActionClass, "GetActionEac", ctx =>
            {
                ctx.Output["ReturnValue"] = "0";
                ctx.Output["ActionEac"] = ctx.Target["ActionEac"];
            });
            r.OnPut("IPS_WatchDogAction", ctx =>
            {
                foreach (string name in new[] { "HeciWatchDogExpirationAction", "AgentPresenceWatchDogExpirationAction" })
                    if (ctx.Input[name] != "0" && ctx.Input[name] != "1")
                        throw Fault.InvalidParameter(name + " must be 0 or 1");
            });
            r.Method("IPS_WatchDogAction", "ApplyActionOnWatchDog", ctx =>
            {
                Ref watchdogRef = ctx.Input.RefOf("AgentPresenceWatchDog");
                Instance watchdog = watchdogRef != null && watchdogRef.Class == WatchdogClass ? ctx.Model.Find(watchdogRef) : null;
                if (watchdog != null)
                    watchdog["ExpirationActionEnabled"] = ctx.Input["ActionEnable"];
                ctx.Output["ReturnValue"] = watchdog != null ? "0" : "2";
            });
            r.Method("IPS_WatchDogAction", "CancelRebootAction", ctx =>
            {
                bool reboot = ctx.Target["HeciWatchDogExpirationAction"] == "1" || ctx.Target["AgentPresenceWatchDogExpirationAction"] == "1";
                ctx.Output["ReturnValue"] = reboot ? "0" : "2";
            });
        }

        private static void CreateWatchdog(Context ctx)
        {
            foreach (string name in new[] { "DeviceID", "StartupInterval", "TimeoutInterval" })
                if (string.IsNullOrEmpty(ctx.Input[name]))
                    throw Fault.InvalidParameter(name + " is required");
            if (ctx.Model.OfClass(WatchdogClass).Count() >= Capability(ctx.Model, "MaxTotalAgents"))
                throw new Fault("w:QuotaLimit", "The service is busy servicing other requests.", "The maximum number of agents is reached.");
            ctx.Input["CreationClassName"] = WatchdogClass;
            ctx.Input["SystemCreationClassName"] = "CIM_ComputerSystem";
            ctx.Input["SystemName"] = "Intel(r) AMT";
            ctx.Input["CurrentState"] = "0";
        }

        /// <summary>
        /// Beyond MinGuaranteedActionListSize an agent's actions come from a pool shared by all
        /// agents (MaxTotalActions less the guaranteed lists); at most MaxEacAgents agents have an
        /// EAC action.
        /// </summary>
        private static void AddAction(Context ctx)
        {
            foreach (string name in new[] { "OldState", "NewState", "EventOnTransition" })
                if (string.IsNullOrEmpty(ctx.Input[name]))
                    throw Fault.InvalidParameter(name + " is required");
            Model model = ctx.Model;
            int min = Capability(model, "MinGuaranteedActionListSize");
            List<Instance> watchdogs = model.OfClass(WatchdogClass).ToList();
            int pool = Capability(model, "MaxTotalActions") - min * Capability(model, "MaxTotalAgents");
            int poolUsed = watchdogs.Sum(w => System.Math.Max(0, Actions(model, w).Count(i => i.Class == ActionClass) - min));
            bool ownOverMin = Actions(model, ctx.Target).Count(i => i.Class == ActionClass) >= min;
            bool eac = ctx.Input["ActionEac"] == "true";
            int eacAgents = watchdogs.Count(w => w != ctx.Target && Actions(model, w).Any(i => i.Class == ActionClass && i["ActionEac"] == "true"));
            if ((ownOverMin && poolUsed >= pool) || (eac && eacAgents >= Capability(model, "MaxEacAgents")))
            {
                ctx.Output["ReturnValue"] = MaxLimitReached;
                return;
            }

            int next = model.OfClass(ConditionClass).Select(c => int.Parse(c["InstanceID"].Substring(c["InstanceID"].LastIndexOf(' ') + 1))).DefaultIfEmpty(0).Max() + 1;
            Instance condition = new Instance(ConditionClass) { Keys = model.KeysOf(ConditionClass) };
            condition["InstanceID"] = "Intel(r) AMT State Transition Condition " + next;
            condition["OldState"] = ctx.Input["OldState"];
            condition["NewState"] = ctx.Input["NewState"];
            Instance action = new Instance(ActionClass) { Keys = model.KeysOf(ActionClass) };
            action["InstanceID"] = "Intel(r) AMT Agent Presence Watchdog Action " + next;
            action["EventOnTransition"] = ctx.Input["EventOnTransition"];
            if (ctx.Input["ActionSd"] != null)
                action["ActionSd"] = ctx.Input["ActionSd"];
            if (ctx.Input["ActionEac"] != null)
                action["ActionEac"] = ctx.Input["ActionEac"];
            model.Add(condition);
            model.Add(action);
            model.Add(Dependency(model, ctx.Target, condition));
            model.Add(Dependency(model, condition, action));
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>A heartbeat or the shutdown: the session must run and the number must grow.</summary>
        private static void Assert(Context ctx, string newState)
        {
            uint sequence;
            if (ctx.Target["CurrentState"] != Running)
                ctx.Output["ReturnValue"] = "1";
            else if (!uint.TryParse(ctx.Input["SequenceNumber"], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
                || sequence <= uint.Parse(ctx.Target["LastSequenceNumber"], CultureInfo.InvariantCulture))
                ctx.Output["ReturnValue"] = InvalidParameter;
            else
            {
                ctx.Target["LastSequenceNumber"] = ctx.Input["SequenceNumber"];
                ctx.Target["CurrentState"] = newState;
                ctx.Output["ReturnValue"] = "0";
            }
        }

        /// <summary>The conditions and actions of a watchdog and the dependencies that link them.</summary>
        private static List<Instance> Actions(Model model, Instance watchdog)
        {
            List<Instance> found = new List<Instance>();
            foreach (Instance link in Links(model, watchdog))
            {
                Instance condition = model.Find(link.RefOf("Dependent"));
                found.Add(link);
                if (condition == null || condition.Class != ConditionClass)
                    continue;
                found.Add(condition);
                foreach (Instance next in Links(model, condition))
                {
                    found.Add(next);
                    Instance action = model.Find(next.RefOf("Dependent"));
                    if (action != null)
                        found.Add(action);
                }
            }
            return found;
        }

        private static IEnumerable<Instance> Links(Model model, Instance antecedent)
        {
            return model.OfClass(DependencyClass).Where(d => d.RefOf("Antecedent") != null && model.Find(d.RefOf("Antecedent")) == antecedent).ToList();
        }

        private static Instance Dependency(Model model, Instance antecedent, Instance dependent)
        {
            Instance dependency = new Instance(DependencyClass) { Keys = model.KeysOf(DependencyClass) };
            dependency.Set("Antecedent", antecedent.ToRef());
            dependency.Set("Dependent", dependent.ToRef());
            return dependency;
        }

        private static int Capability(Model model, string name)
        {
            return int.Parse(model.Find("AMT_AgentPresenceCapabilities", null)[name], CultureInfo.InvariantCulture);
        }
    }
}
