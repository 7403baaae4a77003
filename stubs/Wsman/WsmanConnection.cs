// Stand-in for the WS-Management client library, written for this project: the connection.
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>A connection to one WS-Management service; each call is one SOAP request over HTTP.</summary>
    public class WsmanConnection : IWsmanConnection
    {
        private readonly WsmanConnectionOptions options = new WsmanConnectionOptions();
        private IWsmanFault lastError = new WsmanFault(string.Empty, string.Empty);
        private readonly SoapClient client;

        public WsmanConnection()
        {
            client = new SoapClient(this);
            AuthenticationScheme = "Digest";
        }

        public string Address { get; set; }
        public string Username { get; set; }
        public SecureString Password { get; set; }
        public string AuthenticationScheme { get; set; }
        public IWsmanConnectionOptions Options { get { return options; } }
        public IWsmanFault LastError { get { return lastError; } }

        /// <summary>
        /// A reference from "SELECT * FROM Class [WHERE Key='value']" or a bare class name.
        /// </summary>
        public IManagedReference NewReference(string query)
        {
            string text = query.Trim();
            if (!text.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagedReference(this, Soap.ClassUri(text));
            }
            string rest = text.Substring(text.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
            int space = rest.IndexOf(' ');
            ManagedReference reference = new ManagedReference(this, Soap.ClassUri(space < 0 ? rest : rest.Substring(0, space)));
            if (space >= 0)
            {
                // "WHERE Key='value'": the value is everything between the first and the last quote.
                string condition = rest.Substring(space).Trim();
                condition = condition.Substring(condition.IndexOf(' ') + 1);
                int equals = condition.IndexOf('=');
                string value = condition.Substring(equals + 1).Trim();
                if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
                {
                    value = value.Substring(1, value.Length - 2);
                }
                reference.AddSelector(condition.Substring(0, equals).Trim(), value);
            }
            return reference;
        }

        /// <summary>A new instance from a class name, "Datetime", "Interval" or element XML.</summary>
        public IManagedInstance NewInstance(string classNameOrXml)
        {
            XmlDocument doc = new XmlDocument();
            if (classNameOrXml.TrimStart().StartsWith("<"))
            {
                doc.LoadXml(classNameOrXml);
            }
            else if (classNameOrXml == "Datetime" || classNameOrXml == "Interval")
            {
                doc.AppendChild(doc.CreateElement("cim", classNameOrXml, Soap.Cim));
            }
            else
            {
                doc.AppendChild(doc.CreateElement("p", classNameOrXml, Soap.ClassUri(classNameOrXml)));
            }
            return new ManagedInstance(this, doc.DocumentElement);
        }

        public void Dispose()
        {
            Password?.Dispose();
            options.ProxyPassword?.Dispose();
        }

        internal SoapClient Client { get { return client; } }

        internal void SetError(string code, string reason)
        {
            lastError = new WsmanFault(code, reason);
        }
    }

    internal class WsmanConnectionOptions : IWsmanConnectionOptions
    {
        public X509Certificate ClientCertificate { get; set; }
        public int Timeout { get; set; }
        public bool AcceptSelfSignedCertificate { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyUser { get; set; }
        public SecureString ProxyPassword { get; set; }
        public bool UseDigestMasterPassword { get; set; }
    }

    internal class WsmanFault : IWsmanFault
    {
        internal WsmanFault(string code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public string Code { get; private set; }
        public string Reason { get; private set; }
    }
}
