// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file reads WS-Management requests and writes responses and faults (SOAP 1.2).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AmtDevice
{
    /// <summary>A SOAP fault; handlers throw it to answer with a fault.</summary>
    public class Fault : Exception
    {
        /// <summary>The subcode with its prefix, e.g. "a:DestinationUnreachable" or "w:InvalidParameter".</summary>
        public string Subcode;
        /// <summary>Optional detail text, e.g. "AMT_STATUS_UNSUPPORTED_CONFIGURATION".</summary>
        public string Detail;
        /// <summary>True for an s:Receiver fault (HTTP 500), false for s:Sender (HTTP 400).</summary>
        public bool Receiver;

        public Fault(string subcode, string reason, string detail = null, bool receiver = false)
            : base(reason)
        {
            Subcode = subcode;
            Detail = detail;
            Receiver = receiver;
        }

        public static Fault DestinationUnreachable(string detail = null)
        {
            return new Fault("a:DestinationUnreachable", "No route can be determined to reach the destination role defined by the WSAddressing To.", detail);
        }

        public static Fault ActionNotSupported(string detail = null)
        {
            return new Fault("a:ActionNotSupported", "The action is not supported by the service.", detail);
        }

        public static Fault InternalError(string detail = null)
        {
            return new Fault("w:InternalError", "The service cannot comply with the request due to internal processing errors.", detail, true);
        }

        public static Fault AccessDenied(string detail = null)
        {
            return new Fault("w:AccessDenied", "The sender was not authorized to access the resource.", detail);
        }

        public static Fault InvalidParameter(string detail = null)
        {
            return new Fault("w:InvalidParameter", "An operation parameter is not valid.", detail);
        }

        public static Fault AlreadyExists(string detail = null)
        {
            return new Fault("w:AlreadyExists", "The sender attempted to create a resource which already exists.", detail);
        }
    }

    /// <summary>A parsed request: its header fields and the first element of its body.</summary>
    public class Request
    {
        public string Action;
        public string ResourceUri;
        public string Class;
        public string MessageId;
        public List<Property> Selectors;
        /// <summary>The s:Header element (e.g. for the credentials of a WS-Eventing Subscribe).</summary>
        public XElement Header;
        public XElement Body;

        public static Request Parse(string xml)
        {
            XElement envelope = XElement.Parse(xml);
            XElement header = envelope.Element(Soap.S + "Header");
            XElement body = envelope.Element(Soap.S + "Body");
            Request r = new Request();
            r.Action = ((string)header?.Element(Soap.A + "Action"))?.Trim();
            r.ResourceUri = ((string)header?.Element(Soap.W + "ResourceURI"))?.Trim() ?? "";
            r.Class = Soap.ClassOf(r.ResourceUri);
            r.MessageId = ((string)header?.Element(Soap.A + "MessageID"))?.Trim();
            r.Selectors = Soap.ReadSelectorSet(header?.Element(Soap.W + "SelectorSet"));
            r.Header = header;
            r.Body = body?.Elements().FirstOrDefault();
            return r;
        }
    }

    /// <summary>Namespaces, resource URIs and the conversions between XML and the model.</summary>
    public static class Soap
    {
        public static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
        public static readonly XNamespace A = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        public static readonly XNamespace W = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        public static readonly XNamespace N = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";
        public static readonly XNamespace T = "http://schemas.xmlsoap.org/ws/2004/09/transfer";
        public static readonly XNamespace E = "http://schemas.xmlsoap.org/ws/2004/08/eventing";
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        public static readonly XNamespace Cim = "http://schemas.dmtf.org/wbem/wscim/1/common";

        public const string Anonymous = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";

        /// <summary>The resource URI of a class: AMT_ and IPS_ classes have their own schemas, the rest are CIM.</summary>
        public static string UriOf(string cls)
        {
            if (cls.StartsWith("AMT_"))
                return "http://intel.com/wbem/wscim/1/amt-schema/1/" + cls;
            if (cls.StartsWith("IPS_"))
                return "http://intel.com/wbem/wscim/1/ips-schema/1/" + cls;
            return "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/" + cls;
        }

        /// <summary>The class name is the last path segment of the resource URI.</summary>
        public static string ClassOf(string uri)
        {
            return uri.Substring(uri.LastIndexOf('/') + 1);
        }

        /// <summary>Selectors of a w:SelectorSet (empty when there is none).</summary>
        public static List<Property> ReadSelectorSet(XElement set)
        {
            List<Property> selectors = new List<Property>();
            if (set == null)
                return selectors;
            foreach (XElement s in set.Elements(W + "Selector"))
            {
                XElement epr = s.Element(A + "EndpointReference");
                selectors.Add(new Property((string)s.Attribute("Name"), epr != null ? ReadEpr(epr) : s.Value));
            }
            return selectors;
        }

        /// <summary>The reference of EPR content (the children a:Address and a:ReferenceParameters of e).</summary>
        public static Ref ReadEpr(XElement e)
        {
            XElement parameters = e.Element(A + "ReferenceParameters");
            Ref r = new Ref(ClassOf(((string)parameters.Element(W + "ResourceURI")).Trim()));
            r.Selectors = ReadSelectorSet(parameters.Element(W + "SelectorSet"));
            return r;
        }

        /// <summary>An instance of the class from an element whose children are its properties.</summary>
        public static Instance ReadInstance(XElement e, string cls)
        {
            Instance instance = new Instance(cls);
            if (e != null)
                foreach (XElement p in e.Elements())
                    instance.Add(p.Name.LocalName, ReadValue(p));
            return instance;
        }

        /// <summary>A property value: nil, EPR content, embedded elements, or text.</summary>
        public static Value ReadValue(XElement p)
        {
            if ((string)p.Attribute(Xsi + "nil") == "true")
                return new Value();
            XElement epr = p.Element(A + "EndpointReference") ?? p;
            if (epr.Element(A + "ReferenceParameters") != null)
                return ReadEpr(epr);
            if (p.HasElements)
                return new Value { Embedded = p.Elements().Select(c => new XElement(c)).ToList() };
            return p.Value;
        }

        /// <summary>EPR content: a:Address and a:ReferenceParameters (resource URI and selectors).</summary>
        public static object[] WriteEpr(Ref r)
        {
            return new object[]
            {
                new XElement(A + "Address", Anonymous),
                new XElement(A + "ReferenceParameters",
                    new XElement(W + "ResourceURI", UriOf(r.Class)),
                    new XElement(W + "SelectorSet", r.Selectors.Select(s =>
                        new XElement(W + "Selector", new XAttribute("Name", s.Name),
                            s.Value.Ref != null ? (object)new XElement(A + "EndpointReference", WriteEpr(s.Value.Ref)) : s.Value.Text))))
            };
        }

        /// <summary>An element of the class's namespace (prefix p) with one child per property entry.</summary>
        public static XElement WriteInstance(Instance instance, string elementName = null)
        {
            XNamespace ns = UriOf(instance.Class);
            return new XElement(ns + (elementName ?? instance.Class),
                new XAttribute(XNamespace.Xmlns + "p", ns.NamespaceName),
                instance.Properties.Select(p => WriteValue(ns + p.Name, p.Value)));
        }

        private static XElement WriteValue(XName name, Value v)
        {
            if (v.IsNull)
                return new XElement(name, new XAttribute(Xsi + "nil", "true"));
            if (v.Ref != null)
                return new XElement(name, WriteEpr(v.Ref));
            if (v.Embedded != null)
                return new XElement(name, v.Embedded.Select(e => new XElement(e)));
            return new XElement(name, v.Text);
        }

        /// <summary>A response envelope for the request, with the given action and body content.</summary>
        public static string Envelope(Request request, string action, object body)
        {
            XElement envelope = new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "n", N.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "cim", Cim.NamespaceName),
                new XElement(S + "Header",
                    new XElement(A + "To", Anonymous),
                    request?.MessageId != null ? new XElement(A + "RelatesTo", request.MessageId) : null,
                    new XElement(A + "Action", new XAttribute(S + "mustUnderstand", "true"), action),
                    new XElement(A + "MessageID", "uuid:" + Guid.NewGuid()),
                    string.IsNullOrEmpty(request?.ResourceUri) ? null : new XElement(W + "ResourceURI", request.ResourceUri)),
                new XElement(S + "Body", body));
            return envelope.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>A fault envelope.</summary>
        public static string FaultEnvelope(Request request, Fault fault)
        {
            string action = fault.Subcode.StartsWith("a:")
                ? "http://schemas.xmlsoap.org/ws/2004/08/addressing/fault"
                : "http://schemas.dmtf.org/wbem/wsman/1/wsman/fault";
            XElement body = new XElement(S + "Fault",
                new XElement(S + "Code",
                    new XElement(S + "Value", fault.Receiver ? "s:Receiver" : "s:Sender"),
                    new XElement(S + "Subcode", new XElement(S + "Value", fault.Subcode))),
                new XElement(S + "Reason", new XElement(S + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), fault.Message)),
                fault.Detail != null ? new XElement(S + "Detail", fault.Detail) : null);
            return Envelope(request, action, body);
        }
    }
}
