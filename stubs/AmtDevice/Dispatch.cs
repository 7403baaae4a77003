// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file carries out the operations on the model (Get, Put, Create, Delete, Enumerate/Pull/
// Release, Invoke, WS-Eventing Subscribe/Unsubscribe) and holds the registry of method handlers
// and class hooks. Handlers live in classes marked [Handlers] with a static Register(Registry r)
// method (e.g. Handlers/Power.cs); they are found by reflection at start, so adding one needs no
// change here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AmtDevice
{
    /// <summary>Marks a class whose static Register(Registry r) method adds method handlers and class hooks.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HandlersAttribute : Attribute
    {
    }

    /// <summary>What a handler or hook sees and writes.</summary>
    public class Context
    {
        /// <summary>The live model (instances and accounts).</summary>
        public Model Model;
        /// <summary>The authenticated user name.</summary>
        public string User;
        public string Class;
        /// <summary>The method name for Invoke, else null.</summary>
        public string Method;
        /// <summary>The addressed instance (Invoke, Put, Delete); null for Create or a class without an instance.</summary>
        public Instance Target;
        /// <summary>The method's inputs, or the instance given to Put/Create (a hook may change it).</summary>
        public Instance Input;
        /// <summary>The method's outputs (e.g. Output["ReturnValue"] = "0"); for Subscribe, the subscription to store.</summary>
        public Instance Output;
        /// <summary>The request itself (header and body).</summary>
        public Request Request;
    }

    /// <summary>The method handlers and class hooks, by class name.</summary>
    public class Registry
    {
        internal readonly Dictionary<string, Action<Context>> Methods = new Dictionary<string, Action<Context>>();
        internal readonly Dictionary<string, Action<Context>> Hooks = new Dictionary<string, Action<Context>>();

        /// <summary>The handler of a method of a class.</summary>
        public void Method(string cls, string name, Action<Context> handler)
        {
            Methods[cls + "/" + name] = handler;
        }

        /// <summary>Runs before a Put is stored: may refuse (throw a Fault) or adjust ctx.Input.</summary>
        public void OnPut(string cls, Action<Context> hook)
        {
            Hooks["Put/" + cls] = hook;
        }

        /// <summary>Runs before a Create is stored: may refuse or assign keys in ctx.Input.</summary>
        public void OnCreate(string cls, Action<Context> hook)
        {
            Hooks["Create/" + cls] = hook;
        }

        /// <summary>Runs before a Delete: may refuse or act on the model.</summary>
        public void OnDelete(string cls, Action<Context> hook)
        {
            Hooks["Delete/" + cls] = hook;
        }

        /// <summary>
        /// Handles a WS-Eventing Subscribe to an instance of the class (ctx.Target, the event source;
        /// the body in ctx.Request): sets ctx.Output to the subscription to store. Unsubscribe,
        /// addressed to the subscription, removes it as Delete does.
        /// </summary>
        public void OnSubscribe(string cls, Action<Context> hook)
        {
            Hooks["Subscribe/" + cls] = hook;
        }

        internal bool Knows(string cls)
        {
            return Methods.Keys.Any(k => k.StartsWith(cls + "/")) || Hooks.Keys.Any(k => k.EndsWith("/" + cls));
        }

        /// <summary>A registry filled by every [Handlers] class of the assembly.</summary>
        internal static Registry Discover()
        {
            Registry registry = new Registry();
            foreach (Type type in typeof(Registry).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HandlersAttribute), false)))
                type.GetMethod("Register", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { registry });
            return registry;
        }
    }

    /// <summary>Carries out one request on the model and returns the response envelope.</summary>
    internal class Dispatcher
    {
        private const string Transfer = "http://schemas.xmlsoap.org/ws/2004/09/transfer/";
        private const string Enumeration = "http://schemas.xmlsoap.org/ws/2004/09/enumeration/";
        private const string SelectorFilter = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";
        private const string Eventing = "http://schemas.xmlsoap.org/ws/2004/08/eventing/";

        private readonly Model model;
        private readonly Registry registry;
        private readonly Dictionary<string, Queue<XElement>> enumerations = new Dictionary<string, Queue<XElement>>();

        public Dispatcher(Model model, Registry registry)
        {
            this.model = model;
            this.registry = registry;
        }

        /// <summary>The response envelope; a Fault is thrown for a fault answer.</summary>
        public string Handle(Request request, string user)
        {
            Context ctx = new Context { Model = model, User = user, Class = request.Class, Request = request };
            switch (request.Action)
            {
                case Transfer + "Get":
                    return Reply(request, Transfer + "GetResponse", Soap.WriteInstance(Target(request)));
                case Transfer + "Put":
                    return Put(request, ctx);
                case Transfer + "Create":
                    return Create(request, ctx);
                case Transfer + "Delete":
                    ctx.Target = Target(request);
                    Hook("Delete", ctx);
                    model.Remove(ctx.Target);
                    return Reply(request, Transfer + "DeleteResponse", null);
                case Enumeration + "Enumerate":
                    return Enumerate(request);
                case Enumeration + "Pull":
                    return Pull(request);
                case Enumeration + "Release":
                    enumerations.Remove(((string)request.Body?.Element(Soap.N + "EnumerationContext"))?.Trim() ?? "");
                    return Reply(request, Enumeration + "ReleaseResponse", null);
                case Eventing + "Subscribe":
                    return Subscribe(request, ctx);
                case Eventing + "Unsubscribe":
                    model.Remove(Target(request));
                    return Reply(request, Eventing + "UnsubscribeResponse", null);
            }
            if (request.Action != null && request.Action.StartsWith(request.ResourceUri + "/"))
                return Invoke(request, ctx, request.Action.Substring(request.ResourceUri.Length + 1));
            throw Fault.ActionNotSupported();
        }

        private string Reply(Request request, string action, object body)
        {
            return Soap.Envelope(request, action, body);
        }

        private bool Known(string cls)
        {
            return model.Classes.ContainsKey(cls) || registry.Knows(cls);
        }

        /// <summary>The addressed instance: the one matching the header selectors (none: the first of the class).</summary>
        private Instance Target(Request request)
        {
            Instance target = model.Find(request.Class, request.Selectors);
            if (target == null)
                throw Fault.DestinationUnreachable();
            return target;
        }

        private void Hook(string operation, Context ctx)
        {
            Action<Context> hook;
            if (registry.Hooks.TryGetValue(operation + "/" + ctx.Class, out hook))
                hook(ctx);
        }

        /// <summary>The stored instance takes the given properties (one left out is dropped); its keys are kept.</summary>
        private string Put(Request request, Context ctx)
        {
            ctx.Target = Target(request);
            ctx.Input = Soap.ReadInstance(request.Body, request.Class);
            Hook("Put", ctx);
            List<string> keys = ctx.Target.Keys;
            ctx.Target.Properties = ctx.Target.Properties.Where(p => keys.Contains(p.Name))
                .Concat(ctx.Input.Properties.Where(p => !keys.Contains(p.Name))).ToList();
            return Reply(request, Transfer + "PutResponse", Soap.WriteInstance(ctx.Target));
        }

        private string Create(Request request, Context ctx)
        {
            if (!Known(request.Class))
                throw Fault.DestinationUnreachable();
            ctx.Input = Soap.ReadInstance(request.Body, request.Class);
            ctx.Input.Keys = new List<string>(model.KeysOf(request.Class));
            Hook("Create", ctx);
            Ref created = ctx.Input.ToRef();
            if (created.Selectors.Count > 0 && model.Find(created) != null)
                throw Fault.AlreadyExists();
            model.Add(ctx.Input);
            return Reply(request, Transfer + "CreateResponse", new XElement(Soap.T + "ResourceCreated", Soap.WriteEpr(created)));
        }

        private string Enumerate(Request request)
        {
            if (!Known(request.Class))
                throw Fault.DestinationUnreachable();
            XElement filter = request.Body?.Element(Soap.W + "Filter");
            List<Property> selectors = null;
            if (filter != null && (string)filter.Attribute("Dialect") == SelectorFilter)
                selectors = Soap.ReadSelectorSet(filter.Element(Soap.W + "SelectorSet"));
            string id = "uuid:" + Guid.NewGuid();
            enumerations[id] = new Queue<XElement>(model.OfClass(request.Class)
                .Where(i => model.Matches(i, selectors)).Select(i => Soap.WriteInstance(i)));
            return Reply(request, Enumeration + "EnumerateResponse",
                new XElement(Soap.N + "EnumerateResponse", new XElement(Soap.N + "EnumerationContext", id)));
        }

        private string Pull(Request request)
        {
            string id = ((string)request.Body?.Element(Soap.N + "EnumerationContext"))?.Trim() ?? "";
            Queue<XElement> items;
            if (!enumerations.TryGetValue(id, out items))
                throw new Fault("n:InvalidEnumerationContext", "The supplied enumeration context is invalid.");
            int max = (int?)request.Body.Element(Soap.N + "MaxElements") ?? 1;
            List<XElement> page = new List<XElement>();
            while (page.Count < max && items.Count > 0)
                page.Add(items.Dequeue());
            if (items.Count == 0)
                enumerations.Remove(id);
            return Reply(request, Enumeration + "PullResponse",
                new XElement(Soap.N + "PullResponse",
                    items.Count > 0 ? new XElement(Soap.N + "EnumerationContext", id) : null,
                    new XElement(Soap.N + "Items", page),
                    items.Count == 0 ? new XElement(Soap.N + "EndOfSequence") : null));
        }

        /// <summary>Stores the subscription that the event source's hook makes; answers with its reference.</summary>
        private string Subscribe(Request request, Context ctx)
        {
            Action<Context> hook;
            if (!registry.Hooks.TryGetValue("Subscribe/" + request.Class, out hook))
                throw Fault.ActionNotSupported();
            ctx.Target = Target(request);
            hook(ctx);
            model.Add(ctx.Output);
            return Reply(request, Eventing + "SubscribeResponse",
                new XElement(Soap.E + "SubscribeResponse", new XElement(Soap.E + "SubscriptionManager", Soap.WriteEpr(ctx.Output.ToRef()))));
        }

        private string Invoke(Request request, Context ctx, string method)
        {
            ctx.Method = method;
            ctx.Target = model.Find(request.Class, request.Selectors);
            if (ctx.Target == null && (request.Selectors.Count > 0 || !Known(request.Class)))
                throw Fault.DestinationUnreachable();
            Action<Context> handler;
            if (!registry.Methods.TryGetValue(request.Class + "/" + method, out handler))
                throw Fault.ActionNotSupported();
            ctx.Input = Soap.ReadInstance(request.Body, request.Class);
            ctx.Output = new Instance(request.Class);
            handler(ctx);
            return Reply(request, request.ResourceUri + "/" + method + "Response", Soap.WriteInstance(ctx.Output, method + "_OUTPUT"));
        }
    }
}
