// Stand-in for the WS-Management client library, written for this project: SOAP envelopes, the
// HTTP exchange with Digest authentication (RFC 2617, qop=auth) and faults.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>Namespaces and XML helpers.</summary>
    internal static class Soap
    {
        internal const string S = "http://www.w3.org/2003/05/soap-envelope";
        internal const string A = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        internal const string W = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        internal const string N = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";
        internal const string T = "http://schemas.xmlsoap.org/ws/2004/09/transfer";
        internal const string E = "http://schemas.xmlsoap.org/ws/2004/08/eventing";
        internal const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        internal const string Cim = "http://schemas.dmtf.org/wbem/wscim/1/common";
        internal const string Anonymous = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";
        internal const string SelectorFilter = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";

        /// <summary>The resource URI of a class: AMT_, IPS_ and CIM_ classes have their own schemas.</summary>
        internal static string ClassUri(string className)
        {
            if (className.StartsWith("AMT_"))
            {
                return "http://intel.com/wbem/wscim/1/amt-schema/1/" + className;
            }
            if (className.StartsWith("IPS_"))
            {
                return "http://intel.com/wbem/wscim/1/ips-schema/1/" + className;
            }
            return "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/" + className;
        }

        /// <summary>The class name of a resource URI: its last path segment.</summary>
        internal static string ClassName(string resourceUri)
        {
            return resourceUri.Substring(resourceUri.LastIndexOf('/') + 1);
        }

        internal static XmlElement Add(XmlNode parent, string prefix, string name, string ns, string text = null)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement element = doc.CreateElement(prefix, name, ns);
            if (text != null)
            {
                element.InnerText = text;
            }
            parent.AppendChild(element);
            return element;
        }

        /// <summary>The first child element of a node (text and comments skipped), or null.</summary>
        internal static XmlElement FirstElement(XmlNode parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }
    }

    /// <summary>Sends the requests of one connection.</summary>
    internal class SoapClient
    {
        private readonly WsmanConnection connection;
        private string realm;
        private string nonce;
        private string opaque;
        private int nonceCount;

        internal SoapClient(WsmanConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Sends one request; returns the response's Body element (null when the response is empty).
        /// A fault raises WsmanUnreachableException or WsmanException with the fault's reason.
        /// An extra header element (e.g. WS-Eventing credentials) is added to the header.
        /// </summary>
        internal XmlElement Send(string action, string resourceUri, ManagedReference selectors, XmlNode content, XmlNode extraHeader = null)
        {
            XmlDocument envelope = new XmlDocument();
            XmlElement root = Soap.Add(envelope, "s", "Envelope", Soap.S);
            root.SetAttribute("xmlns:a", Soap.A);
            root.SetAttribute("xmlns:w", Soap.W);
            XmlElement header = Soap.Add(root, "s", "Header", Soap.S);
            Soap.Add(header, "a", "To", Soap.A, connection.Address);
            Soap.Add(header, "w", "ResourceURI", Soap.W, resourceUri).SetAttribute("mustUnderstand", Soap.S, "true");
            Soap.Add(Soap.Add(header, "a", "ReplyTo", Soap.A), "a", "Address", Soap.A, Soap.Anonymous);
            Soap.Add(header, "a", "Action", Soap.A, action).SetAttribute("mustUnderstand", Soap.S, "true");
            Soap.Add(header, "a", "MessageID", Soap.A, "uuid:" + Guid.NewGuid().ToString().ToUpperInvariant());
            Soap.Add(header, "w", "OperationTimeout", Soap.W, "PT60S");
            if (selectors != null && selectors.Selectors.Count > 0)
            {
                selectors.AppendSelectorSet(header);
            }
            if (extraHeader != null)
            {
                header.AppendChild(envelope.ImportNode(extraHeader, true));
            }
            XmlElement body = Soap.Add(root, "s", "Body", Soap.S);
            if (content != null)
            {
                body.AppendChild(envelope.ImportNode(content, true));
            }
            byte[] data = new UTF8Encoding(false).GetBytes(envelope.OuterXml);

            for (int attempt = 0; ; attempt++)
            {
                HttpWebResponse response;
                try
                {
                    HttpWebRequest request = CreateRequest();
                    request.ContentLength = data.Length;
                    // Without this, each request on a kept-alive connection waits about 40 ms under Mono.
                    request.ServicePoint.Expect100Continue = false;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e)
                {
                    response = e.Response as HttpWebResponse;
                    if (response == null)
                    {
                        connection.SetError(e.Status.ToString(), e.Message);
                        throw new WsmanException(e.Message, e);
                    }
                }
                using (response)
                {
                    // A first 401 is the Digest challenge (or a stale nonce): answer it once.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && Challenge(response))
                    {
                        continue;
                    }
                    XmlElement result = ReadBody(response);
                    XmlElement fault = result == null ? null : result["Fault", Soap.S];
                    if (fault != null)
                    {
                        throw Fault(fault);
                    }
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string status = (int)response.StatusCode + " " + response.StatusDescription;
                        connection.SetError(status, status);
                        throw new WsmanException("The WS-Management request failed: " + status);
                    }
                    return result;
                }
            }
        }

        private HttpWebRequest CreateRequest()
        {
            IWsmanConnectionOptions options = connection.Options;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(connection.Address);
            request.Method = "POST";
            request.ContentType = "application/soap+xml;charset=UTF-8";
            if (options.Timeout > 0)
            {
                request.Timeout = options.Timeout;
                request.ReadWriteTimeout = options.Timeout;
            }
            if (options.ClientCertificate != null)
            {
                request.ClientCertificates.Add(options.ClientCertificate);
            }
            if (options.AcceptSelfSignedCertificate)
            {
                // A self-signed certificate fails only the chain check.
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }
            request.Proxy = null;
            if (options.ProxyAddress != null)
            {
                WebProxy proxy = new WebProxy(options.ProxyAddress);
                if (options.ProxyUser != null)
                {
                    proxy.Credentials = new NetworkCredential(options.ProxyUser, options.ProxyPassword);
                }
                request.Proxy = proxy;
            }
            if (connection.AuthenticationScheme == "Negotiate")
            {
                request.Credentials = new NetworkCredential(connection.Username, connection.Password);
            }
            else if (nonce != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = Authorization(request.RequestUri.PathAndQuery);
            }
            return request;
        }

        /// <summary>Takes the Digest challenge of a 401; false when there is none.</summary>
        private bool Challenge(HttpWebResponse response)
        {
            string challenge = response.Headers[HttpResponseHeader.WwwAuthenticate];
            if (connection.AuthenticationScheme == "Negotiate" || challenge == null || !challenge.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            lock (this)
            {
                realm = nonce = opaque = null;
                foreach (Match match in Regex.Matches(challenge, "(\\w+)=\"([^\"]*)\""))
                {
                    switch (match.Groups[1].Value.ToLowerInvariant())
                    {
                        case "realm": realm = match.Groups[2].Value; break;
                        case "nonce": nonce = match.Groups[2].Value; break;
                        case "opaque": opaque = match.Groups[2].Value; break;
                    }
                }
                nonceCount = 0;
            }
            return nonce != null;
        }

        private string Authorization(string uri)
        {
            string nc;
            string currentNonce;
            lock (this)
            {
                nc = (++nonceCount).ToString("x8");
                currentNonce = nonce;
            }
            string password = connection.Password == null ? string.Empty : new NetworkCredential(string.Empty, connection.Password).Password;
            string cnonce = Guid.NewGuid().ToString("N");
            string ha1 = Md5(connection.Username + ":" + realm + ":" + password);
            string ha2 = Md5("POST:" + uri);
            string digest = Md5(ha1 + ":" + currentNonce + ":" + nc + ":" + cnonce + ":auth:" + ha2);
            return "Digest username=\"" + connection.Username + "\", realm=\"" + realm + "\", nonce=\"" + currentNonce +
                "\", uri=\"" + uri + "\", algorithm=MD5, response=\"" + digest + "\", qop=auth, nc=" + nc +
                ", cnonce=\"" + cnonce + "\"" + (opaque == null ? string.Empty : ", opaque=\"" + opaque + "\"");
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>The Body element of a SOAP response; null for an empty or non-SOAP one.</summary>
        private static XmlElement ReadBody(HttpWebResponse response)
        {
            string text;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            if (text.Trim().Length == 0)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(text);
            }
            catch (XmlException)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    throw;
                }
                return null;
            }
            return doc.DocumentElement["Body", Soap.S];
        }

        /// <summary>Records a fault in LastError and makes its exception.</summary>
        private WsmanException Fault(XmlElement fault)
        {
            XmlNode subcode = fault.SelectSingleNode("*[local-name()='Code']/*[local-name()='Subcode']/*[local-name()='Value']");
            XmlNode reason = fault.SelectSingleNode("*[local-name()='Reason']/*[local-name()='Text']");
            XmlNode detail = fault["Detail", Soap.S];
            string code = ((subcode == null ? string.Empty : subcode.InnerText.Trim()) + " " + (detail == null ? string.Empty : detail.InnerText.Trim())).Trim();
            string message = reason == null ? string.Empty : reason.InnerText.Trim();
            connection.SetError(code, message);
            message = detail == null ? message : (message + " " + detail.InnerText.Trim()).Trim();
            if (code.Split(' ')[0].EndsWith("DestinationUnreachable"))
            {
                return new WsmanUnreachableException(message);
            }
            return new WsmanException(message);
        }
    }
}
