// Stand-in for the WS-Management client library, written for this project: endpoint references
// and the operations on them (WS-Transfer, WS-Enumeration, methods, WS-Eventing).
using System.Collections.Generic;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>An endpoint reference: a resource URI and selectors whose values are text or references.</summary>
    internal class ManagedReference : IManagedReference
    {
        private const string Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly WsmanConnection connection;

        internal ManagedReference(WsmanConnection connection, string resourceUri)
        {
            this.connection = connection;
            ResourceUri = resourceUri;
            Selectors = new List<KeyValuePair<string, object>>();
        }

        public string ResourceUri { get; private set; }

        /// <summary>Name and value (a string or a ManagedReference) of each selector.</summary>
        internal List<KeyValuePair<string, object>> Selectors { get; private set; }

        public string Xml
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                AppendEpr(Soap.Add(doc, "a", "EndpointReference", Soap.A));
                return doc.OuterXml;
            }
        }

        public void AddSelector(string name, object value)
        {
            Selectors.Add(new KeyValuePair<string, object>(name, value is ManagedReference ? value : ManagedInstance.TextOf(value)));
        }

        public IManagedInstance Get()
        {
            return Instance(connection.Client.Send(Soap.T + "/Get", ResourceUri, this, null));
        }

        public IManagedInstance Put(IManagedInstance instance)
        {
            return Instance(connection.Client.Send(Soap.T + "/Put", ResourceUri, this, ((ManagedInstance)instance).Element));
        }

        public void Delete()
        {
            connection.Client.Send(Soap.T + "/Delete", ResourceUri, this, null);
        }

        public IManagedInstance CreateMethodInput(string methodName)
        {
            XmlDocument doc = new XmlDocument();
            return new ManagedInstance(connection, Soap.Add(doc, "p", methodName + "_INPUT", ResourceUri));
        }

        public IManagedInstance InvokeMethod(IManagedInstance input)
        {
            string method = input.SimpleName.Substring(0, input.SimpleName.Length - "_INPUT".Length);
            return Instance(connection.Client.Send(ResourceUri + "/" + method, ResourceUri, this, ((ManagedInstance)input).Element));
        }

        /// <summary>
        /// Enumerates the class; with the SelectorFilter dialect only the instances that match this
        /// reference's selectors.
        /// </summary>
        public IWsmanEnumeration Enumerate(string dialect = null, string filter = null)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement enumerate = Soap.Add(doc, "n", "Enumerate", Soap.N);
            if (dialect == Soap.SelectorFilter && Selectors.Count > 0)
            {
                XmlElement filterElement = Soap.Add(enumerate, "w", "Filter", Soap.W);
                filterElement.SetAttribute("Dialect", dialect);
                AppendSelectorSet(filterElement);
            }
            else if (dialect != null && filter != null)
            {
                Soap.Add(enumerate, "w", "Filter", Soap.W, filter).SetAttribute("Dialect", dialect);
            }
            return new WsmanEnumeration(connection, ResourceUri, connection.Client.Send(Soap.N + "/Enumerate", ResourceUri, null, enumerate));
        }

        /// <summary>
        /// WS-Eventing Subscribe; Digest credentials go in a wst:IssuedTokens header with a
        /// UsernameToken, as WS-Management specifies.
        /// </summary>
        public IManagedReference Subscribe(string deliveryMode, string notifyTo, IEnumerable<XmlElement> referenceParameters, string heartbeats, string username, string password)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement subscribe = Soap.Add(doc, "e", "Subscribe", Soap.E);
            XmlElement delivery = Soap.Add(subscribe, "e", "Delivery", Soap.E);
            delivery.SetAttribute("Mode", deliveryMode);
            XmlElement notify = Soap.Add(delivery, "e", "NotifyTo", Soap.E);
            Soap.Add(notify, "a", "Address", Soap.A, notifyTo);
            if (referenceParameters != null)
            {
                XmlElement parameters = Soap.Add(notify, "a", "ReferenceParameters", Soap.A);
                foreach (XmlElement parameter in referenceParameters)
                {
                    parameters.AppendChild(doc.ImportNode(parameter, true));
                }
            }
            if (heartbeats != null)
            {
                Soap.Add(delivery, "w", "Heartbeats", Soap.W, heartbeats);
            }
            XmlElement tokens = null;
            if (username != null)
            {
                Soap.Add(delivery, "w", "Auth", Soap.W).SetAttribute("Profile", "http://schemas.dmtf.org/wbem/wsman/1/wsman/secprofile/http/digest");
                tokens = Soap.Add(doc.CreateDocumentFragment(), "wst", "IssuedTokens", Trust);
                XmlElement response = Soap.Add(tokens, "wst", "RequestSecurityTokenResponse", Trust);
                Soap.Add(response, "wst", "TokenType", Trust, "http://schemas.dmtf.org/wbem/wsman/1/wsman/token/userNamePassword");
                XmlElement token = Soap.Add(Soap.Add(response, "wst", "RequestedSecurityToken", Trust), "wsse", "UsernameToken", Wsse);
                Soap.Add(token, "wsse", "Username", Wsse, username);
                Soap.Add(token, "wsse", "Password", Wsse, password ?? string.Empty);
            }
            XmlElement body = connection.Client.Send(Soap.E + "/Subscribe", ResourceUri, this, subscribe, tokens);
            return FromEpr(connection, body["SubscribeResponse", Soap.E]["SubscriptionManager", Soap.E]);
        }

        public void Unsubscribe()
        {
            XmlDocument doc = new XmlDocument();
            connection.Client.Send(Soap.E + "/Unsubscribe", ResourceUri, this, Soap.Add(doc, "e", "Unsubscribe", Soap.E));
        }

        /// <summary>Appends the EPR content (a:Address, a:ReferenceParameters) to an element.</summary>
        internal void AppendEpr(XmlElement parent)
        {
            Soap.Add(parent, "a", "Address", Soap.A, Soap.Anonymous);
            XmlElement parameters = Soap.Add(parent, "a", "ReferenceParameters", Soap.A);
            Soap.Add(parameters, "w", "ResourceURI", Soap.W, ResourceUri);
            if (Selectors.Count > 0)
            {
                AppendSelectorSet(parameters);
            }
        }

        internal void AppendSelectorSet(XmlElement parent)
        {
            XmlElement set = Soap.Add(parent, "w", "SelectorSet", Soap.W);
            foreach (KeyValuePair<string, object> selector in Selectors)
            {
                XmlElement element = Soap.Add(set, "w", "Selector", Soap.W);
                element.SetAttribute("Name", selector.Key);
                if (selector.Value is ManagedReference)
                {
                    ((ManagedReference)selector.Value).AppendEpr(Soap.Add(element, "a", "EndpointReference", Soap.A));
                }
                else
                {
                    element.InnerText = (string)selector.Value;
                }
            }
        }

        /// <summary>The reference held by an element with EPR content (a:ReferenceParameters).</summary>
        internal static ManagedReference FromEpr(WsmanConnection connection, XmlElement parent)
        {
            XmlElement parameters = parent["ReferenceParameters", Soap.A];
            ManagedReference reference = new ManagedReference(connection, parameters["ResourceURI", Soap.W].InnerText.Trim());
            XmlElement set = parameters["SelectorSet", Soap.W];
            if (set != null)
            {
                foreach (XmlNode node in set.ChildNodes)
                {
                    XmlElement selector = node as XmlElement;
                    if (selector != null)
                    {
                        XmlElement epr = selector["EndpointReference", Soap.A];
                        reference.AddSelector(selector.GetAttribute("Name"), epr != null ? (object)FromEpr(connection, epr) : selector.InnerText);
                    }
                }
            }
            return reference;
        }

        /// <summary>The instance in a response body, or null when there is none.</summary>
        private IManagedInstance Instance(XmlElement body)
        {
            XmlElement element = body == null ? null : Soap.FirstElement(body);
            return element == null ? null : new ManagedInstance(connection, element);
        }
    }
}
