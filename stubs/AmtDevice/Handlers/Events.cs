// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles PET alerts and WS-Eventing subscriptions (data: Data/events.xml): the device
// names the PET subscribers and filters it creates, keeps at most 14 subscribers and 17 filters,
// refuses a second subscriber for the same listener and policy ID, protects the filter of policy
// ID 134, and keeps each WS-Eventing subscription as a CIM_ListenerDestinationWSManagement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AmtDevice.Handlers
{
    [Handlers]
    public static class Events
    {
        private const string Subscriber = "AMT_SNMPEventSubscriber";
        private const string FilterSetting = "AMT_PETFilterSetting";
        private const string Listener = "CIM_ListenerDestinationWSManagement";
        private const int MaxSubscribers = 14;
        private const int MaxFilters = 17;
        private const string ProtectedPolicy = "134";

        private static readonly XNamespace Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public static void Register(Registry r)
        {
            r.OnCreate(Subscriber, CreateSubscriber);
            r.OnCreate(FilterSetting, CreateFilter);
            r.OnPut(FilterSetting, ctx => Protect(ctx.Target));
            r.OnDelete(FilterSetting, ctx => Protect(ctx.Target));
            r.OnSubscribe("CIM_IndicationFilter", Subscribe);
        }

        /// <summary>The device names the subscriber; the policy ID must be a filter's.</summary>
        private static void CreateSubscriber(Context ctx)
        {
            if (ctx.Model.OfClass(Subscriber).Count() >= MaxSubscribers)
                throw Fault.InternalError("Too many subscribers");
            string access = ctx.Input["AccessInfo"];
            string policy = ctx.Input["PolicyID"];
            if (string.IsNullOrEmpty(access) || ctx.Model.OfClass(FilterSetting).All(f => f["PolicyID"] != policy))
                throw Fault.InvalidParameter();
            if (ctx.Model.OfClass(Subscriber).Any(s => s["PolicyID"] == policy && string.Equals(s["AccessInfo"], access, StringComparison.OrdinalIgnoreCase)))
                throw Fault.AlreadyExists();
            ctx.Input["CreationClassName"] = Subscriber;
            ctx.Input["Name"] = NewName(ctx.Model, Subscriber, "Name", "Intel(r) AMT:PET Subscriber ");
            ctx.Input["SystemCreationClassName"] = "CIM_ComputerSystem";
            ctx.Input["SystemName"] = "Intel(r) AMT";
        }

        /// <summary>The device names the filter; one filter per policy ID.</summary>
        private static void CreateFilter(Context ctx)
        {
            if (ctx.Model.OfClass(FilterSetting).Count() >= MaxFilters)
                throw Fault.InternalError("Too many filters");
            if (ctx.Model.OfClass(FilterSetting).Any(f => f["PolicyID"] == ctx.Input["PolicyID"]))
                throw Fault.AlreadyExists();
            ctx.Input["InstanceID"] = NewName(ctx.Model, FilterSetting, "InstanceID", "Intel(r) AMT:PET Filter ");
        }

        private static void Protect(Instance filter)
        {
            if (filter["PolicyID"] == ProtectedPolicy)
                throw Fault.AccessDenied();
        }

        /// <summary>The prefix with the first number no instance of the class uses.</summary>
        private static string NewName(Model model, string cls, string key, string prefix)
        {
            int n = 1;
            while (model.OfClass(cls).Any(i => i[key] == prefix + n))
                n++;
            return prefix + n;
        }

        /// <summary>
        /// A subscription to the filter: its listener (NotifyTo), delivery mode, heartbeats, the
        /// reference parameters sent with each event (one value each) and the listener's Digest
        /// user name (from the wst:IssuedTokens header; the password is not served back).
        /// </summary>
        private static void Subscribe(Context ctx)
        {
            XElement delivery = ctx.Request.Body?.Element(Soap.E + "Delivery");
            XElement notifyTo = delivery?.Element(Soap.E + "NotifyTo");
            string address = ((string)notifyTo?.Element(Soap.A + "Address"))?.Trim();
            if (string.IsNullOrEmpty(address))
                throw Fault.InvalidParameter();
            Instance s = new Instance(Listener) { Keys = ctx.Model.KeysOf(Listener) };
            s["CreationClassName"] = Listener;
            s["Name"] = NewName(ctx.Model, Listener, "Name", "Intel(r) AMT:Subscription ");
            s["SystemCreationClassName"] = "CIM_ComputerSystem";
            s["SystemName"] = "Intel(r) AMT";
            s["Destination"] = address;
            s["DeliveryMode"] = (string)delivery.Attribute("Mode") ?? "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";
            s["Filter"] = ctx.Target["Name"];
            string heartbeats = (string)delivery.Element(Soap.W + "Heartbeats");
            if (heartbeats != null)
                s["Heartbeats"] = heartbeats.Trim();
            XElement parameters = notifyTo.Element(Soap.A + "ReferenceParameters");
            if (parameters != null)
                foreach (XElement p in parameters.Elements())
                    s.Add("ReferenceParameters", new Value { Embedded = new List<XElement> { new XElement(p) } });
            XElement user = ctx.Request.Header?.Descendants(Trust + "RequestedSecurityToken").Descendants(Wsse + "Username").FirstOrDefault();
            if (user != null)
                s["Username"] = user.Value;
            ctx.Output = s;
        }
    }
}
