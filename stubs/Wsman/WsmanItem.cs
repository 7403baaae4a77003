// Stand-in for the WS-Management client library, written for this project: property values and
// enumeration items.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// The values of a property (its elements, nil ones left out), or one enumerated instance.
    /// </summary>
    internal class WsmanItem : IWsmanItem
    {
        private readonly WsmanConnection connection;
        private readonly List<XmlElement> values = new List<XmlElement>();
        // True when the values are instance elements (enumeration items), not property elements.
        private readonly bool instances;

        internal WsmanItem(WsmanConnection connection, IEnumerable<XmlElement> elements, bool instances)
        {
            this.connection = connection;
            this.instances = instances;
            foreach (XmlElement element in elements)
            {
                if (element.GetAttribute("nil", Soap.Xsi) != "true")
                {
                    values.Add(element);
                }
            }
        }

        public bool IsNull { get { return values.Count == 0; } }
        public bool IsArray { get { return values.Count > 1; } }
        public int Count { get { return values.Count; } }

        public IWsmanItem Item(int index)
        {
            return new WsmanItem(connection, new[] { values[index] }, instances);
        }

        /// <summary>The value as an instance: the enumerated instance, an embedded element, or the property element.</summary>
        public IManagedInstance Object
        {
            get
            {
                if (IsNull)
                {
                    return null;
                }
                return new ManagedInstance(connection, instances ? values[0] : Soap.FirstElement(values[0]) ?? values[0]);
            }
        }

        public IManagedReference Ref
        {
            get { return IsReference ? ManagedReference.FromEpr(connection, values[0]) : null; }
        }

        /// <summary>For a reference: the class of its resource URI; for an instance: its class.</summary>
        public bool IsA(string className)
        {
            if (IsNull)
            {
                return false;
            }
            if (IsReference)
            {
                return Soap.ClassName(Ref.ResourceUri) == className;
            }
            return Object.SimpleName == className;
        }

        /// <summary>The text of the (first) value; "" when null.</summary>
        public override string ToString()
        {
            return IsNull ? string.Empty : values[0].InnerText;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (XmlElement value in values)
            {
                yield return new WsmanItem(connection, new[] { value }, instances);
            }
        }

        internal bool IsReference
        {
            get { return !IsNull && !instances && values[0]["ReferenceParameters", Soap.A] != null; }
        }
    }
}
