// Stand-in for the WS-Management client library, written for this project: WS-Enumeration results.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>The instances of an enumeration, pulled until EndOfSequence when it is made.</summary>
    internal class WsmanEnumeration : IWsmanEnumeration
    {
        private readonly WsmanConnection connection;
        private readonly List<XmlElement> items = new List<XmlElement>();
        private int position;

        internal WsmanEnumeration(WsmanConnection connection, string resourceUri, XmlElement enumerateBody)
        {
            this.connection = connection;
            XmlElement response = enumerateBody == null ? null : enumerateBody["EnumerateResponse", Soap.N];
            string context = response == null ? null : response["EnumerationContext", Soap.N]?.InnerText;
            bool end = response == null || Take(response);
            while (!end)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement pull = Soap.Add(doc, "n", "Pull", Soap.N);
                Soap.Add(pull, "n", "EnumerationContext", Soap.N, context);
                Soap.Add(pull, "n", "MaxElements", Soap.N, "20");
                XmlElement body = connection.Client.Send(Soap.N + "/Pull", resourceUri, null, pull);
                response = body == null ? null : body["PullResponse", Soap.N];
                if (response == null)
                {
                    break;
                }
                context = response["EnumerationContext", Soap.N]?.InnerText ?? context;
                end = Take(response);
            }
        }

        public bool HasNext { get { return position < items.Count; } }

        public IWsmanItem Next()
        {
            return new WsmanItem(connection, new[] { items[position++] }, true);
        }

        public IEnumerator GetEnumerator()
        {
            while (HasNext)
            {
                yield return Next();
            }
        }

        /// <summary>Takes the items of a response (n:Items or w:Items); true at EndOfSequence.</summary>
        private bool Take(XmlElement response)
        {
            XmlElement list = response["Items", Soap.N] ?? response["Items", Soap.W];
            if (list != null)
            {
                foreach (XmlNode node in list.ChildNodes)
                {
                    if (node is XmlElement)
                    {
                        items.Add((XmlElement)node);
                    }
                }
            }
            return response["EndOfSequence", Soap.N] != null || response["EndOfSequence", Soap.W] != null;
        }
    }
}
