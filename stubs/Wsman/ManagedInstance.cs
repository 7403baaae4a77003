// Stand-in for the WS-Management client library, written for this project: instances and method
// inputs/outputs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>An instance element whose child elements are its properties.</summary>
    internal class ManagedInstance : IManagedInstance
    {
        private readonly WsmanConnection connection;

        internal ManagedInstance(WsmanConnection connection, XmlElement element)
        {
            this.connection = connection;
            Element = element;
        }

        internal XmlElement Element { get; private set; }

        public string ResourceUri { get { return Element.NamespaceURI; } }
        public string SimpleName { get { return Element.LocalName; } }
        public string Text { get { return Element.InnerText; } set { Element.InnerText = value; } }
        public string Xml { get { return Element.OuterXml; } }

        public IWsmanItem GetProperty(string name)
        {
            return new WsmanItem(connection, Properties(name), false);
        }

        public void SetProperty(string name, object value)
        {
            if (name == null)
            {
                Element.AppendChild(Element.OwnerDocument.ImportNode(((ManagedInstance)value).Element, true));
                return;
            }
            List<XmlElement> old = Properties(name);
            if (value != null)
            {
                XmlElement property = NewProperty(name, value);
                if (old.Count > 0)
                {
                    Element.InsertBefore(property, old[0]);
                }
                else
                {
                    Element.AppendChild(property);
                }
            }
            foreach (XmlElement element in old)
            {
                Element.RemoveChild(element);
            }
        }

        public void AddProperty(string name, object value)
        {
            List<XmlElement> old = Properties(name);
            XmlElement property = NewProperty(name, value);
            if (old.Count > 0)
            {
                Element.InsertAfter(property, old[old.Count - 1]);
            }
            else
            {
                Element.AppendChild(property);
            }
        }

        public void RemoveProperty(string name)
        {
            foreach (XmlElement element in Properties(name))
            {
                Element.RemoveChild(element);
            }
        }

        public IManagedReference ToReference(string keyNames)
        {
            ManagedReference reference = new ManagedReference(connection, ResourceUri);
            foreach (string key in keyNames.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                WsmanItem value = (WsmanItem)GetProperty(key);
                reference.AddSelector(key, value.IsReference ? (object)value.Ref : value.ToString());
            }
            return reference;
        }

        public IManagedReference Create()
        {
            XmlElement body = connection.Client.Send(Soap.T + "/Create", ResourceUri, null, Element);
            XmlElement created = body == null ? null : Soap.FirstElement(body);
            return created == null ? null : ManagedReference.FromEpr(connection, created);
        }

        /// <summary>The text sent for a value; a SecureString sends its text.</summary>
        internal static string TextOf(object value)
        {
            if (value is SecureString)
            {
                return new NetworkCredential(string.Empty, (SecureString)value).Password;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private List<XmlElement> Properties(string name)
        {
            List<XmlElement> properties = new List<XmlElement>();
            foreach (XmlNode node in Element.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == name)
                {
                    properties.Add((XmlElement)node);
                }
            }
            return properties;
        }

        /// <summary>A property element holding text, an embedded instance or EPR content.</summary>
        private XmlElement NewProperty(string name, object value)
        {
            XmlElement property = Element.OwnerDocument.CreateElement(Element.Prefix, name, Element.NamespaceURI);
            if (value is ManagedInstance)
            {
                property.AppendChild(Element.OwnerDocument.ImportNode(((ManagedInstance)value).Element, true));
            }
            else if (value is ManagedReference)
            {
                ((ManagedReference)value).AppendEpr(property);
            }
            else
            {
                property.InnerText = TextOf(value);
            }
            return property;
        }
    }
}
