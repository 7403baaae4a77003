/*
 * Exercises the client certificate of a mutual-TLS management server as remote access handles it:
 * each test builds a fresh CA-signed certificate, creates an alert trigger with a server using it,
 * and then inspects the device's AMT_PublicKeyCertificate instances directly under a lock on the
 * device model. One test expects the certificate stored with its key and removed with the trigger.
 * One turns on manual certificate management and expects the certificate to outlive the server.
 * The last passes a certificate without its key and expects an InvalidCertificate failure with
 * neither server nor certificate left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.RemoteAccess;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace HLAPI.Tests
{
    /// <summary>
    /// The certificate store as remote access uses it: a mutual-TLS server's client certificate
    /// is stored with its key and removed with the server unless certificates are managed by hand.
    /// </summary>
    public class CertificateManagementTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// Serves as the server's address and as the name GetMPSDetails looks it up by.
        /// </summary>
        private const string Address = "mps.example.test";
        private readonly DeviceFixture fixture;

        public CertificateManagementTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A client certificate issued by a throwaway CA (the MPS refuses a self-signed one), with
        /// its exportable RSA private key when asked.
        /// </summary>
        internal static X509Certificate2 ClientCertificate(bool withPrivateKey)
        {
            // One SecureRandom feeds key generation, signing and the PKCS#12 encryption alike.
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // Two 1024-bit pairs come from the same generator: the issuer's, which only signs, and
            // the subject's, whose public half goes into the certificate.
            generator.Init(new KeyGenerationParameters(random, 1024));
            AsymmetricCipherKeyPair issuerKey = generator.GenerateKeyPair();
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            X509V3CertificateGenerator builder = new X509V3CertificateGenerator();
            // The current tick count is the serial number, so certificates made on different ticks
            // get different serials.
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(new X509Name("CN=Test MPS CA"));
            builder.SetSubjectDN(new X509Name("CN=amt-device.example.test"));
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(key.Public);
            Org.BouncyCastle.X509.X509Certificate issued = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private, random));
            // Without the key, only the DER encoding is wrapped, so the resulting X509Certificate2
            // carries no private key; the refusal test depends on that.
            if (!withPrivateKey)
            {
                return new X509Certificate2(issued.GetEncoded());
            }
            // With the key, certificate and private key go through an in-memory PKCS#12 store so
            // that X509Certificate2 can load both together.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("client", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(issued) });
            using (MemoryStream pfx = new MemoryStream())
            {
                // The password used to save the PFX must match the one given to the
                // X509Certificate2 constructor just below; Exportable lets the private key be
                // exported from the loaded object.
                store.Save(pfx, "test".ToCharArray(), random);
                return new X509Certificate2(pfx.ToArray(), "test", X509KeyStorageFlags.Exportable);
            }
        }

        [Fact]
        public void AMutualTlsServerStoresItsCertificateWithTheKeyAndRemovesItWithTheServer()
        {
            X509Certificate2 certificate = ClientCertificate(true);
            // The store keeps each certificate as base64 of its DER bytes, so this string
            // identifies the stored instance.
            string blob = Convert.ToBase64String(certificate.RawData);
            using (IAMTInstance amt = fixture.Connect())
            {
                // Automatic management must be the default here, since this test expects the
                // certificate to go away with the server.
                Assert.False(amt.Config.CertificateManagement.ManageCertificateManually);
                amt.RemoteAccess.CreateTrigger(new AlertTrigger(5), new MPS(Address, 4433, certificate, Address), null);
                lock (fixture.Device.Model)
                {
                    // Single fails if the certificate was stored twice or not at all; the
                    // InstanceID must then have the handle form.
                    AmtDevice.Instance stored = fixture.Device.Model.OfClass("AMT_PublicKeyCertificate").Single(c => c["X509Certificate"] == blob);
                    Assert.StartsWith("Intel(r) AMT Certificate: Handle: ", stored["InstanceID"]);
                    // Confirms that the private key reached the device together with the
                    // certificate.
                    Assert.True(AmtDevice.Handlers.Certificates.HasPrivateKey(fixture.Device.Model, stored));
                }
                // The server's details return the same certificate, compared by thumbprint.
                Assert.Equal(certificate.Thumbprint, amt.RemoteAccess.GetMPSDetails(Address).Certificate.Thumbprint);

                // Removing the alert trigger removes its server, and with automatic management the
                // certificate along with it.
                amt.RemoteAccess.RemoveTrigger(TriggerType.Alert);
                lock (fixture.Device.Model)
                    Assert.DoesNotContain(fixture.Device.Model.OfClass("AMT_PublicKeyCertificate"), c => c["X509Certificate"] == blob);
            }
        }

        [Fact]
        public void ACertificateManagedByHandStaysWhenItsServerIsRemoved()
        {
            X509Certificate2 certificate = ClientCertificate(true);
            using (IAMTInstance amt = fixture.Connect())
            {
                // Set before the trigger is created, so the server is set up under manual
                // management from the start.
                amt.Config.CertificateManagement.ManageCertificateManually = true;
                amt.RemoteAccess.CreateTrigger(new AlertTrigger(5), new MPS(Address, 4433, certificate, Address), null);
                amt.RemoteAccess.RemoveTrigger(TriggerType.Alert);
                // The server is gone, yet the certificate is still found in the store after the
                // connection is disposed.
                Assert.Empty(amt.RemoteAccess.GetAllMPSsDetails());
            }
            lock (fixture.Device.Model)
                Assert.Contains(fixture.Device.Model.OfClass("AMT_PublicKeyCertificate"), c => c["X509Certificate"] == Convert.ToBase64String(certificate.RawData));
        }

        [Fact]
        public void ACertificateWithoutItsPrivateKeyIsRefusedAndNotLeftInTheStore()
        {
            X509Certificate2 certificate = ClientCertificate(false);
            using (IAMTInstance amt = fixture.Connect())
            {
                // A certificate with no private key is refused outright with the
                // InvalidCertificate failure code.
                RemoteAccessManageabiltyException e = Assert.Throws<RemoteAccessManageabiltyException>(
                    () => amt.RemoteAccess.CreateTrigger(new AlertTrigger(5), new MPS(Address, 4433, certificate, Address), null));
                Assert.Equal(RemoteAccessFailures.InvalidCertificate, e.Failure);
                // The refusal leaves no server behind, and the check after disposal shows no
                // certificate remains in the store either.
                Assert.Empty(amt.RemoteAccess.GetAllMPSsDetails());
            }
            lock (fixture.Device.Model)
                Assert.DoesNotContain(fixture.Device.Model.OfClass("AMT_PublicKeyCertificate"), c => c["X509Certificate"] == Convert.ToBase64String(certificate.RawData));
        }
    }
}
