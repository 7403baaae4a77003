// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the certificate store (data: Data/access.xml): AMT_PublicKeyManagementService
// AddCertificate and AddKey make AMT_PublicKeyCertificate and AMT_PublicPrivateKeyPair instances
// ("... Handle: N"); a key pair's DERKey is its public key (PKCS#1 RSAPublicKey), the form a
// certificate's public key has, so a certificate has its private key when a pair has that DERKey.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace AmtDevice.Handlers
{
    /// <summary>The certificate store: AddCertificate, AddKey, and the Delete of a certificate.</summary>
    [Handlers]
    public static class Certificates
    {
        public const string CertificatePrefix = "Intel(r) AMT Certificate: Handle: ";
        private const string KeyPrefix = "Intel(r) AMT Key: Handle: ";
        private const string InvalidParameter = "36"; // 0x24
        private const string Duplicate = "2058"; // 0x80A

        public static void Register(Registry r)
        {
            r.Method("AMT_PublicKeyManagementService", "AddCertificate", AddCertificate);
            r.Method("AMT_PublicKeyManagementService", "AddKey", AddKey);
            r.OnDelete("AMT_PublicKeyCertificate", DeleteCertificate);
        }

        /// <summary>Stores a DER certificate once; the output CreatedCertificate references it.</summary>
        private static void AddCertificate(Context ctx)
        {
            string blob = ctx.Input["CertificateBlob"];
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(Convert.FromBase64String(blob));
            }
            catch (Exception)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            if (ctx.Model.OfClass("AMT_PublicKeyCertificate").Any(c => c["X509Certificate"] == blob))
            {
                ctx.Output["ReturnValue"] = Duplicate;
                return;
            }
            Instance stored = new Instance("AMT_PublicKeyCertificate") { Keys = { "InstanceID" } };
            stored["ElementName"] = "Intel(r) AMT Certificate";
            stored["InstanceID"] = CertificatePrefix + NextHandle(ctx.Model, "AMT_PublicKeyCertificate", CertificatePrefix);
            stored["X509Certificate"] = blob;
            stored["TrustedRootCertficate"] = "false";
            stored["Issuer"] = certificate.Issuer;
            stored["Subject"] = certificate.Subject;
            ctx.Model.Add(stored);
            ctx.Output.Set("CreatedCertificate", stored.ToRef());
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>Stores an RSA private key (PKCS#1 RSAPrivateKey DER); the output CreatedKey references it.</summary>
        private static void AddKey(Context ctx)
        {
            string derKey;
            try
            {
                derKey = Convert.ToBase64String(PublicKeyOf(Convert.FromBase64String(ctx.Input["KeyBlob"])));
            }
            catch (Exception)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            if (ctx.Model.OfClass("AMT_PublicPrivateKeyPair").Any(k => k["DERKey"] == derKey))
            {
                ctx.Output["ReturnValue"] = Duplicate;
                return;
            }
            Instance key = new Instance("AMT_PublicPrivateKeyPair") { Keys = { "InstanceID" } };
            key["ElementName"] = "Intel(r) AMT Key";
            key["InstanceID"] = KeyPrefix + NextHandle(ctx.Model, "AMT_PublicPrivateKeyPair", KeyPrefix);
            key["DERKey"] = derKey;
            ctx.Model.Add(key);
            ctx.Output.Set("CreatedKey", key.ToRef());
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>A certificate that a remote access credential context still uses is not deleted.</summary>
        private static void DeleteCertificate(Context ctx)
        {
            if (ctx.Model.OfClass("AMT_RemoteAccessCredentialContext").Any(c => ctx.Model.Find(c.RefOf("ElementInContext")) == ctx.Target))
                throw Fault.AccessDenied("The certificate is in use by a management presence server");
        }

        /// <summary>True when the key store holds the private key of the stored certificate.</summary>
        public static bool HasPrivateKey(Model model, Instance certificate)
        {
            string publicKey = Convert.ToBase64String(new X509Certificate2(Convert.FromBase64String(certificate["X509Certificate"])).GetPublicKey());
            return model.OfClass("AMT_PublicPrivateKeyPair").Any(k => k["DERKey"] == publicKey);
        }

        /// <summary>One more than the highest handle in the InstanceIDs of the class (0 for none).</summary>
        private static string NextHandle(Model model, string cls, string prefix)
        {
            return model.OfClass(cls).Select(i => i["InstanceID"] ?? "")
                .Where(id => id.StartsWith(prefix))
                .Select(id => int.TryParse(id.Substring(prefix.Length), out int n) ? n + 1 : 0)
                .DefaultIfEmpty(0).Max().ToString();
        }

        /// <summary>
        /// The RSAPublicKey DER (SEQUENCE of modulus and public exponent) of an RSAPrivateKey DER
        /// (SEQUENCE of version, modulus, public exponent, ...).
        /// </summary>
        private static byte[] PublicKeyOf(byte[] rsaPrivateKey)
        {
            int at = 0;
            ReadHeader(rsaPrivateKey, ref at, 0x30);
            SkipElement(rsaPrivateKey, ref at, 0x02);
            int start = at;
            SkipElement(rsaPrivateKey, ref at, 0x02);
            SkipElement(rsaPrivateKey, ref at, 0x02);
            byte[] content = new byte[at - start];
            Array.Copy(rsaPrivateKey, start, content, 0, content.Length);
            List<byte> sequence = new List<byte> { 0x30 };
            sequence.AddRange(Length(content.Length));
            sequence.AddRange(content);
            return sequence.ToArray();
        }

        /// <summary>Reads a tag (which must be the expected one) and a length; returns the length.</summary>
        private static int ReadHeader(byte[] der, ref int at, byte tag)
        {
            if (der[at++] != tag)
                throw new FormatException("Unexpected DER tag");
            int length = der[at++];
            if (length > 0x80)
            {
                int count = length - 0x80;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | der[at++];
            }
            return length;
        }

        private static void SkipElement(byte[] der, ref int at, byte tag)
        {
            int length = ReadHeader(der, ref at, tag);
            at += length;
            if (at > der.Length)
                throw new FormatException("Truncated DER");
        }

        private static byte[] Length(int length)
        {
            if (length < 0x80)
                return new[] { (byte)length };
            List<byte> bytes = new List<byte>();
            for (int rest = length; rest > 0; rest >>= 8)
                bytes.Insert(0, (byte)rest);
            bytes.Insert(0, (byte)(0x80 + bytes.Count));
            return bytes.ToArray();
        }
    }
}
