using System;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Manageability
{
    /// <summary>
    /// Connection details for AMTInstanceFactory.CreateEX. The instance created from it takes
    /// ownership and disposes it; Dispose may be called more than once.
    /// </summary>
    public class ConnectionInfoEX : IDisposable
    {
        /// <summary>
        /// The HTTP authentication scheme used with the device.
        /// </summary>
        public enum AuthMethod
        {
            Digest,
            Kerberos
        }

        /// <summary>
        /// A proxy host with optional credentials: the HTTP proxy of the WS-Management calls, or
        /// the SOCKS proxy of the redirection sessions.
        /// </summary>
        public class SocksProxy : IDisposable
        {
            public SocksProxy(string host, int port, string userName, SecureString password)
            {
                Host = host;
                Port = port;
                UserName = userName;
                Password = password;
            }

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

        /// <summary>
        /// A TCP forwarder that stands between the library and the device: its host and the ports
        /// it forwards to the device's WS-Management, redirection and RFB ports. A port of 0 keeps
        /// the default one.
        /// </summary>
        public struct TcpForwarder
        {
            public string Host { get; set; }
            public int MainPort { get; set; }
            public int RedirectPort { get; set; }
            public int RFBPort { get; set; }
        }

        /// <summary>
        /// Decides whether a TLS server certificate with the given errors is accepted.
        /// </summary>
        public delegate bool CertificateValidationHandler(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

        /// <summary>
        /// The default timeout of a WS-Management call, in milliseconds.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 60000;

        private bool _disposed;

        public ConnectionInfoEX()
        {
            Timeout = DEFAULT_TIMEOUT;
        }

        public ConnectionInfoEX(string host, string userName, SecureString password, bool secure, string certificate,
            AuthMethod auth, SocksProxy proxy, SocksProxy redirectionProxy, TcpForwarder? forwarder, bool acceptSelfSignedCertificate)
            : this()
        {
            Host = host;
            UserName = userName;
            Password = password;
            Secure = secure;
            Certificate = certificate;
            Auth = auth;
            Proxy = proxy;
            RedirectionProxy = redirectionProxy;
            Forwarder = forwarder;
            AcceptSelfSignedCertificate = acceptSelfSignedCertificate;
        }

        public string Host { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
        /// <summary>TLS (port 16993) instead of plain HTTP (port 16992).</summary>
        public bool Secure { get; set; }
        /// <summary>Subject name of a client certificate in the "My" store, or null.</summary>
        public string Certificate { get; set; }
        public AuthMethod Auth { get; set; }
        /// <summary>HTTP proxy of the WS-Management calls, or null.</summary>
        public SocksProxy Proxy { get; set; }
        /// <summary>SOCKS proxy of the redirection sessions, or null.</summary>
        public SocksProxy RedirectionProxy { get; set; }
        public TcpForwarder? Forwarder { get; set; }
        public bool AcceptSelfSignedCertificate { get; set; }
        /// <summary>Timeout of a WS-Management call, in milliseconds.</summary>
        public int Timeout { get; set; }
        /// <summary>Password is the digest master password; the admin password is derived from it.</summary>
        public bool UseDigestMasterPassword { get; set; }
        /// <summary>Asked once about TLS server certificate errors, or null.</summary>
        public CertificateValidationHandler CertificateValidationCallback { get; set; }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Password?.Dispose();
            Password = null;
            Proxy?.Dispose();
            RedirectionProxy?.Dispose();
        }
    }
}
