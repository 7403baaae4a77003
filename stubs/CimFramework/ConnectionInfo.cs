// Stand-in for the CIM framework's connection description (Intel.Manageability.ConnectionInfo):
// the members the library reads and writes, holding the values a caller gives.
using System;
using System.Net;
using System.Security;

namespace Intel.Manageability
{
    public class ConnectionInfo : IDisposable
    {
        public enum AuthMethod
        {
            Digest,
            Kerberos,
        }

        public class SocksProxy : IDisposable
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public string UserName { get; set; }
            public SecureString Password { get; set; }

            public void Dispose()
            {
                Password?.Dispose();
                Password = null;
            }
        }

        public class TcpForwarder
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public int RedirectPort { get; set; }
            public int RFBPort { get; set; }
        }

        public ConnectionInfo(string host, string userName, SecureString password, bool secure, string certificate,
            AuthMethod auth, IWebProxy proxy, SocksProxy soxProxy, bool acceptSelfSignedCertificate)
        {
            Host = host;
            UserName = userName;
            Password = password;
            Secure = secure;
            Certificate = certificate;
            Auth = auth;
            Proxy = proxy;
            SoxProxy = soxProxy;
            AcceptSelfSignedCertificate = acceptSelfSignedCertificate;
        }

        public string Host { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
        public bool Secure { get; set; }
        public string Certificate { get; set; }
        public AuthMethod Auth { get; set; }
        public IWebProxy Proxy { get; set; }
        public SocksProxy SoxProxy { get; set; }
        public bool AcceptSelfSignedCertificate { get; set; }
        public TcpForwarder Forwarder { get; set; }

        public void Dispose()
        {
            Password?.Dispose();
            Password = null;
            SoxProxy?.Dispose();
        }
    }
}
