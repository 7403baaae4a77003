// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles remote access (data: Data/access.xml): AMT_RemoteAccessService adds
// management presence servers (AMT_ManagementPresenceRemoteSAP with a credential context to an
// AMT_MPSUsernamePassword or an AMT_PublicKeyCertificate) and policy rules (one per trigger,
// AMT_RemoteAccessPolicyRule with an AMT_RemoteAccessPolicyAppliesToMPS per server);
// AMT_UserInitiatedConnectionService keeps the user's permission in EnabledState.
using System.Collections.Generic;
using System.Linq;

namespace AmtDevice.Handlers
{
    /// <summary>Remote access: AddMpServer, AddRemoteAccessPolicyRule, CloseRemoteAccessConnection, RequestStateChange and the hooks.</summary>
    [Handlers]
    public static class RemoteAccess
    {
        private const int MaxServers = 6;
        private const string MaxLimitReached = "23"; // 0x17
        private const string InvalidParameter = "36"; // 0x24
        private const string Duplicate = "2058"; // 0x80A
        private const string TlsMutual = "1";
        private const string UsernamePassword = "2";
        private static readonly string[] RuleNames = { "User Initiated", "Alert", "Periodic" };

        public static void Register(Registry r)
        {
            r.Method("AMT_RemoteAccessService", "AddMpServer", AddMpServer);
            r.Method("AMT_RemoteAccessService", "AddRemoteAccessPolicyRule", AddRemoteAccessPolicyRule);
            r.Method("AMT_RemoteAccessService", "CloseRemoteAccessConnection", CloseRemoteAccessConnection);
            r.Method("AMT_UserInitiatedConnectionService", "RequestStateChange", RequestStateChange);
            r.OnDelete("AMT_ManagementPresenceRemoteSAP", DeleteServer);
            r.OnDelete("AMT_RemoteAccessPolicyRule", DeleteRule);
            r.OnPut("AMT_RemoteAccessPolicyAppliesToMPS", PutAppliesToMps);
        }

        /// <summary>
        /// Adds a server authenticated by user name and password (AuthMethod 2) or by a stored
        /// certificate whose private key is stored too (AuthMethod 1); output MpServer.
        /// </summary>
        private static void AddMpServer(Context ctx)
        {
            Model model = ctx.Model;
            Instance input = ctx.Input;
            Instance certificate = input.RefOf("Certificate") != null ? model.Find(input.RefOf("Certificate")) : null;
            bool valid = new[] { "3", "4", "201" }.Contains(input["InfoFormat"]) && !string.IsNullOrEmpty(input["AccessInfo"])
                && ushort.TryParse(input["Port"], out ushort _)
                && (input["InfoFormat"] == "201" || !string.IsNullOrEmpty(input["CN"]))
                && (input["AuthMethod"] == UsernamePassword
                    ? !string.IsNullOrEmpty(input["Username"]) && !string.IsNullOrEmpty(input["Password"])
                    : input["AuthMethod"] == TlsMutual && certificate != null && Certificates.HasPrivateKey(model, certificate));
            if (!valid)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            List<Instance> servers = model.OfClass("AMT_ManagementPresenceRemoteSAP").ToList();
            if (servers.Count >= MaxServers)
            {
                ctx.Output["ReturnValue"] = MaxLimitReached;
                return;
            }
            int number = Enumerable.Range(0, MaxServers).First(n => servers.All(s => s["Name"] != ServerName(n)));
            Instance server = New(model, "AMT_ManagementPresenceRemoteSAP");
            server["CreationClassName"] = "AMT_ManagementPresenceRemoteSAP";
            server["ElementName"] = "Intel(r) AMT:Management Presence Server";
            server["Name"] = ServerName(number);
            server["SystemCreationClassName"] = "CIM_ComputerSystem";
            server["SystemName"] = "Intel(r) AMT";
            server["AccessInfo"] = input["AccessInfo"];
            server["InfoFormat"] = input["InfoFormat"];
            server["Port"] = input["Port"];
            if (input["CN"] != null)
                server["CN"] = input["CN"];
            model.Add(server);

            if (certificate == null)
            {
                certificate = New(model, "AMT_MPSUsernamePassword");
                certificate["InstanceID"] = "Intel(r) AMT:MPS Username Password " + number;
                certificate["RemoteID"] = input["Username"];
                model.Add(certificate);
            }
            Instance context = New(model, "AMT_RemoteAccessCredentialContext");
            context.Set("ElementInContext", certificate.ToRef());
            context.Set("ElementProvidingContext", server.ToRef());
            model.Add(context);

            ctx.Output.Set("MpServer", server.ToRef());
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Adds the rule of a trigger (one per trigger) that uses the given servers: MpServer and
        /// InternalMpServer, one or two each, primary first; output PolicyRule.
        /// </summary>
        private static void AddRemoteAccessPolicyRule(Context ctx)
        {
            Model model = ctx.Model;
            Instance input = ctx.Input;
            List<Instance> external = input.Values("MpServer").Where(v => v.Ref != null).Select(v => model.Find(v.Ref)).ToList();
            List<Instance> internals = input.Values("InternalMpServer").Where(v => v.Ref != null).Select(v => model.Find(v.Ref)).ToList();
            bool valid = int.TryParse(input["Trigger"], out int trigger) && trigger >= 0 && trigger < RuleNames.Length
                && uint.TryParse(input["TunnelLifeTime"], out uint _)
                && (trigger != 2 || !string.IsNullOrEmpty(input["ExtendedData"]))
                && external.Count + internals.Count > 0 && external.Count <= 2 && internals.Count <= 2
                && !external.Concat(internals).Contains(null);
            if (!valid)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            if (model.OfClass("AMT_RemoteAccessPolicyRule").Any(p => p["Trigger"] == input["Trigger"]))
            {
                ctx.Output["ReturnValue"] = Duplicate;
                return;
            }
            Instance rule = New(model, "AMT_RemoteAccessPolicyRule");
            rule["CreationClassName"] = "AMT_RemoteAccessPolicyRule";
            rule["ElementName"] = "Intel(r) AMT:Remote Access Policy";
            rule["PolicyRuleName"] = RuleNames[trigger];
            rule["SystemCreationClassName"] = "CIM_ComputerSystem";
            rule["SystemName"] = "Intel(r) AMT";
            rule["Trigger"] = input["Trigger"];
            rule["TunnelLifeTime"] = input["TunnelLifeTime"];
            if (input["ExtendedData"] != null)
                rule["ExtendedData"] = input["ExtendedData"];
            model.Add(rule);

            // MpsType 0 external, 1 internal, 2 both; OrderOfAccess 0 primary, 1 secondary.
            foreach (Instance server in external.Concat(internals).Distinct())
            {
                int order = external.Contains(server) ? external.IndexOf(server) : internals.IndexOf(server);
                Instance applies = New(model, "AMT_RemoteAccessPolicyAppliesToMPS");
                applies.Set("ManagedElement", server.ToRef());
                applies.Set("PolicySet", rule.ToRef());
                applies["MpsType"] = external.Contains(server) ? (internals.Contains(server) ? "2" : "0") : "1";
                applies["OrderOfAccess"] = order.ToString();
                model.Add(applies);
            }
            ctx.Output.Set("PolicyRule", rule.ToRef());
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>Closes the connection to a server; there is none to close without a policy rule.</summary>
        private static void CloseRemoteAccessConnection(Context ctx)
        {
            ctx.Output["ReturnValue"] = ctx.Model.OfClass("AMT_RemoteAccessPolicyRule").Any() ? "0" : InvalidParameter;
        }

        /// <summary>The user's permission (32768-32771) becomes the service's EnabledState.</summary>
        private static void RequestStateChange(Context ctx)
        {
            string state = ctx.Input["RequestedState"];
            if (!new[] { "32768", "32769", "32770", "32771" }.Contains(state))
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            ctx.Target["RequestedState"] = state;
            ctx.Target["EnabledState"] = state;
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>A server a rule uses is not deleted; otherwise its credential contexts and user name go with it.</summary>
        private static void DeleteServer(Context ctx)
        {
            Model model = ctx.Model;
            if (model.OfClass("AMT_RemoteAccessPolicyAppliesToMPS").Any(a => model.Find(a.RefOf("ManagedElement")) == ctx.Target))
                throw Fault.InternalError("The server is in use by a remote access policy and cannot be deleted due to locking problems");
            foreach (Instance context in model.OfClass("AMT_RemoteAccessCredentialContext").Where(c => model.Find(c.RefOf("ElementProvidingContext")) == ctx.Target).ToList())
            {
                Instance credential = model.Find(context.RefOf("ElementInContext"));
                model.Remove(context);
                if (credential != null && credential.Class == "AMT_MPSUsernamePassword")
                    model.Remove(credential);
            }
        }

        /// <summary>The rule's server associations go with it.</summary>
        private static void DeleteRule(Context ctx)
        {
            Model model = ctx.Model;
            foreach (Instance applies in model.OfClass("AMT_RemoteAccessPolicyAppliesToMPS").Where(a => model.Find(a.RefOf("PolicySet")) == ctx.Target).ToList())
                model.Remove(applies);
        }

        /// <summary>A Put addressed by the old keys may move the association to another server (its ManagedElement).</summary>
        private static void PutAppliesToMps(Context ctx)
        {
            Ref server = ctx.Input.RefOf("ManagedElement");
            if (server == null || ctx.Model.Find(server) == null)
                throw Fault.InvalidParameter("ManagedElement");
            ctx.Target.Set("ManagedElement", ctx.Model.Find(server).ToRef());
        }

        /// <summary>A new instance of the class, with the class's keys.</summary>
        private static Instance New(Model model, string cls)
        {
            return new Instance(cls) { Keys = new List<string>(model.KeysOf(cls)) };
        }

        private static string ServerName(int number)
        {
            return "Intel(r) AMT:Management Presence Server " + number;
        }
    }
}
