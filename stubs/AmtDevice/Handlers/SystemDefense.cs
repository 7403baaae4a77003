// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file holds the System Defense handlers (data: Data/sysdef.xml): policies and their user
// filters get their InstanceIDs here, each policy gets its system filters, bindings must name a
// port and a policy, and GetActiveStatistics reports the active policy of a port with one count
// per filter. The active policy of a port is the bound user, environment-detection or heuristic
// policy of the highest PolicyPrecedence, else its default policy. The agent-presence binding is
// held but never activates its policy here (the stand-in runs no agent state transitions).
// Traffic counts start at 0; a test may set ReadCount/FilterMatched in the statistics instance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AmtDevice
{
    [Handlers]
    public static class SystemDefenseHandlers
    {
        public const string PolicyClass = "AMT_SystemDefensePolicy";
        public const string StatisticsClass = "StandIn_SystemDefenseStatistics";
        private const string HandlePrefix = "Intel(r) AMT:Handle:";
        private const string SystemFilterClass = "AMT_NetworkFilter";
        private const string DefaultBinding = "AMT_NetworkPortDefaultSystemDefensePolicy";
        private static readonly string[] UserFilterClasses = { "AMT_IPHeadersFilter", "AMT_Hdr8021Filter" };

        /// <summary>The bindings that make their policy active, by PolicyPrecedence.</summary>
        private static readonly string[] ActivatingBindings =
        {
            "AMT_NetworkPortSystemDefensePolicy", "AMT_EnvironmentDetectionInterfacePolicy", "AMT_HeuristicInterfacePolicy"
        };

        private static readonly string[] Bindings = ActivatingBindings.Concat(new[] { DefaultBinding, "AMT_AgentPresenceInterfacePolicy" }).ToArray();

        public static void Register(Registry r)
        {
            r.OnCreate(PolicyClass, CreatePolicy);
            r.OnDelete(PolicyClass, DeletePolicy);
            r.Method(PolicyClass, "SetTimeout", ctx =>
            {
                ctx.Target["Timeout"] = Required(ctx.Input, "Timeout");
                ctx.Output["ReturnValue"] = "0";
            });
            r.Method(PolicyClass, "GetTimeout", ctx =>
            {
                ctx.Output["ReturnValue"] = "0";
                ctx.Output["Timeout"] = ctx.Target["Timeout"] ?? "0";
            });
            foreach (string cls in UserFilterClasses)
                r.OnCreate(cls, CreateFilter);
            foreach (string cls in Bindings)
                r.OnCreate(cls, ctx =>
                {
                    if (FindPort(ctx.Model, ctx.Input.RefOf("Antecedent")) == null || Referenced(ctx.Model, ctx.Input, "Dependent", PolicyClass) == null)
                        throw Fault.InvalidParameter("Antecedent must be a network port and Dependent a policy");
                });
            r.Method("AMT_SystemDefenseService", "GetActiveStatistics", GetActiveStatistics);
        }

        /// <summary>Assigns the handle, checks the filter handles and adds the policy's system filters.</summary>
        private static void CreatePolicy(Context ctx)
        {
            foreach (string name in new[] { "PolicyPrecedence", "TxDefaultCount", "TxDefaultDrop", "TxDefaultMatchEvent", "RxDefaultCount", "RxDefaultDrop", "RxDefaultMatchEvent" })
                Required(ctx.Input, name);
            foreach (Value handle in ctx.Input.Values("FilterCreationHandles"))
                if (UserFilter(ctx.Model, handle.Text) == null)
                    throw Fault.InvalidParameter("No filter has the handle " + handle.Text);
            int next = ctx.Model.OfClass(PolicyClass).Select(p => int.Parse(p["InstanceID"].Substring(HandlePrefix.Length))).DefaultIfEmpty(0).Max() + 1;
            string id = HandlePrefix + next;
            ctx.Input["InstanceID"] = id;
            List<string> names = new List<string>();
            if ((ctx.Input["AntiSpoofingSupport"] ?? "0") != "0")
                names.Add("Anti Spoofing Filter");
            names.Add("TX Else Filter");
            names.Add("RX Else Filter");
            foreach (string name in names)
            {
                Instance filter = new Instance(SystemFilterClass) { Keys = ctx.Model.KeysOf(SystemFilterClass) };
                filter["InstanceID"] = id + " " + name;
                filter["Name"] = name;
                filter["ElementName"] = name;
                ctx.Model.Add(filter);
            }
        }

        /// <summary>Drops the policy's system filters, its bindings and its statistics.</summary>
        private static void DeletePolicy(Context ctx)
        {
            string id = ctx.Target["InstanceID"];
            List<Instance> dropped = ctx.Model.Instances.Where(i =>
                (i.Class == SystemFilterClass && i["InstanceID"].StartsWith(id + " "))
                || (Bindings.Contains(i.Class) && Referenced(ctx.Model, i, "Dependent", PolicyClass) == ctx.Target)
                || (i.Class == StatisticsClass && i["ActivePolicy"] == id)).ToList();
            dropped.ForEach(ctx.Model.Remove);
        }

        /// <summary>The device's own InstanceID (numeric, unique across the user filter classes) and class names.</summary>
        private static void CreateFilter(Context ctx)
        {
            foreach (string name in new[] { "Name", "FilterDirection", "ActionEventOnMatch", "FilterProfile" })
                Required(ctx.Input, name);
            int next = UserFilterClasses.SelectMany(c => ctx.Model.OfClass(c)).Select(f => int.Parse(f["InstanceID"])).DefaultIfEmpty(0).Max() + 1;
            ctx.Input["InstanceID"] = next.ToString(CultureInfo.InvariantCulture);
            ctx.Input["CreationClassName"] = ctx.Class;
            ctx.Input["SystemCreationClassName"] = "CIM_ComputerSystem";
            ctx.Input["SystemName"] = "Intel(r) AMT";
            ctx.Input["ElementName"] = ctx.Input["Name"];
        }

        /// <summary>
        /// The statistics of the active policy of NetworkPort (no ActivePolicy when none is active);
        /// ResetOnRead clears the counts after they are read.
        /// </summary>
        private static void GetActiveStatistics(Context ctx)
        {
            Instance port = FindPort(ctx.Model, ctx.Input.RefOf("NetworkPort"));
            if (port == null)
                throw Fault.InvalidParameter("NetworkPort must be a network port");
            Instance statistics = Statistics(ctx.Model, port);
            ctx.Output["ReturnValue"] = "0";
            if (statistics == null)
                return;
            ctx.Output.Set("ActivePolicy", ctx.Model.Find(PolicyClass, new List<Property> { new Property("InstanceID", statistics["ActivePolicy"]) }).ToRef());
            foreach (string name in new[] { "ActivationTime", "LastResetTime" })
                ctx.Output.Set(name, statistics.Values(name).ToArray());
            ctx.Output.Set("Filters", statistics.Values("Filter").ToArray());
            ctx.Output.Set("ReadCount", statistics.Values("ReadCount").ToArray());
            ctx.Output.Set("FilterMatched", statistics.Values("FilterMatched").ToArray());
            if (ctx.Input["ResetOnRead"] == "true")
            {
                int count = statistics.Values("Filter").Count;
                statistics.Set("ReadCount", Enumerable.Repeat<Value>("0", count).ToArray());
                statistics.Set("FilterMatched", Enumerable.Repeat<Value>("false", count).ToArray());
                statistics.Set("LastResetTime", Now());
            }
        }

        /// <summary>
        /// The statistics instance of the port's active policy, made anew (counts 0) when the active
        /// policy changed; null, and none kept, when no policy is active.
        /// </summary>
        private static Instance Statistics(Model model, Instance port)
        {
            Instance active = ActivePolicy(model, port);
            Instance statistics = model.OfClass(StatisticsClass).FirstOrDefault(s => s["NetworkPort"] == port["DeviceID"]);
            if (statistics != null && (active == null || statistics["ActivePolicy"] != active["InstanceID"]))
            {
                model.Remove(statistics);
                statistics = null;
            }
            if (active == null || statistics != null)
                return statistics;

            statistics = new Instance(StatisticsClass) { Keys = model.KeysOf(StatisticsClass) };
            statistics["NetworkPort"] = port["DeviceID"];
            statistics["ActivePolicy"] = active["InstanceID"];
            statistics.Set("ActivationTime", Now());
            statistics.Set("LastResetTime", Now());
            IEnumerable<Instance> filters = active.Values("FilterCreationHandles").Select(h => UserFilter(model, h.Text))
                .Concat(model.OfClass(SystemFilterClass).Where(f => f["InstanceID"].StartsWith(active["InstanceID"] + " ")));
            foreach (Instance filter in filters.Where(f => f != null))
            {
                statistics.Add("Filter", filter.ToRef());
                statistics.Add("ReadCount", "0");
                statistics.Add("FilterMatched", "false");
            }
            model.Add(statistics);
            return statistics;
        }

        /// <summary>The activating binding of the highest PolicyPrecedence, else the default binding.</summary>
        private static Instance ActivePolicy(Model model, Instance port)
        {
            Func<string, IEnumerable<Instance>> policiesOf = cls => model.OfClass(cls)
                .Where(b => FindPort(model, b.RefOf("Antecedent")) == port)
                .Select(b => Referenced(model, b, "Dependent", PolicyClass)).Where(p => p != null);
            return ActivatingBindings.SelectMany(policiesOf).OrderByDescending(p => long.Parse(p["PolicyPrecedence"])).FirstOrDefault()
                ?? policiesOf(DefaultBinding).FirstOrDefault();
        }

        private static Instance FindPort(Model model, Ref port)
        {
            return port != null && port.Class == "CIM_EthernetPort" ? model.Find(port) : null;
        }

        private static Instance Referenced(Model model, Instance instance, string property, string cls)
        {
            Ref r = instance.RefOf(property);
            return r != null && r.Class == cls ? model.Find(r) : null;
        }

        private static Instance UserFilter(Model model, string instanceID)
        {
            return UserFilterClasses.SelectMany(c => model.OfClass(c)).FirstOrDefault(f => f["InstanceID"] == instanceID);
        }

        private static string Required(Instance input, string name)
        {
            string value = input[name];
            if (string.IsNullOrEmpty(value))
                throw Fault.InvalidParameter(name + " is required");
            return value;
        }

        private static Value Now()
        {
            return new Value { Embedded = new List<XElement> { new XElement(Soap.Cim + "Datetime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)) } };
        }
    }
}
