/*
 * Validates a device attestation by splitting a concatenated blob of DER certificates using a
 * lengths array. It checks that the leaf subject contains an expected name, then builds the chain
 * with the platform X509Chain, first fetching missing issuers by following each certificate's
 * Authority Information Access URL. When the only chain error is an untrusted root, trust is
 * decided by pinning: the SHA-384 of the root downloaded from one of the fixed URLs must match a
 * stored hash, and the built chain must end at that exact certificate. Signatures are checked
 * separately with BouncyCastle ECDSA on P-384, using the leaf's public key and a SHA-384 digest of
 * the message. Debug roots are accepted only when the caller passes debugMode.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Signers;
using System.Collections.Generic;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;


namespace Common.Utils
{
    internal static class ODCAUtils
    {
        /// <summary>
        /// NIST curve name passed to NistNamedCurves when verifying; it must agree with the 48-byte
        /// r and s halves that VerifySignature reads.
        /// </summary>
        public const string CURVE_TYPE = "P-384";
        /// <summary>
        /// Nonce length in bytes, used both by GenerateRandomNonce and to trim each nonce when the
        /// signed message is built.
        /// </summary>
        public const int NONCE_LEN = 20;
        public const int UUID_LEN = 16;
        public const int FWVERSION_LEN = 8;
        public const int HASH_3K_LEN = 48;
        public const int HASH_4K_LEN = 64;
        /// <summary>
        /// Byte length of each of r and s; VerifySignature reads r from offset 0 and s from offset
        /// 48, so a signature needs at least 96 bytes.
        /// </summary>
        public const int SIGNATURE_3K_LENGTH = 48;

        /// <summary>
        /// Root CA locations accepted without debugMode; the URL returned by the AIA walk must
        /// equal one of these two strings exactly.
        /// </summary>
        public const string TRUSTED_ROOT_CA_URI_RELEASE = "https://tsci.intel.com/content/OnDieCA/certs/OnDie_CA_RootCA_Certificate.cer";
        /// <summary>
        /// Debug root locations, honoured only when debugMode is true.
        /// </summary>
        public const string TRUSTED_ROOT_CA_URI_DEBUG = "https://tsDE.intel.com/content/OnDieCA/certs/OnDie_CA_DEBUG_RootCA_Certificate.cer";
        public const string TRUSTED_ROOT_CA_URI_RELEASE_2 = "https://tsci.intel.com/content/DICE/certs/DCP_DICE_Global_RootCA.cer";
        public const string TRUSTED_ROOT_CA_URI_DEBUG_2 = "https://tsDE.intel.com/content/DICE/certs/DCP_DICE_Global_RootCA.cer";
        /// <summary>
        /// Pinned SHA-384 digests of the accepted root certificates; a downloaded root passes if
        /// its digest equals either entry of the matching release or debug pair.
        /// </summary>
        private static byte[] RootCaCertHashSha384_Release = new byte[] {
            0x9a,  0x9c,  0xfc,  0x92,  0x70,  0x62,  0x07,  0xee,
            0xfd,  0x0d,  0x80,  0x4b,  0x78,  0xe8,  0x72,  0x59,
            0xf4,  0x89,  0x24,  0x2b,  0x0b,  0x7b,  0x60,  0x29,
            0xf4,  0x96,  0x5e,  0x7c,  0x60,  0x2d,  0xc2,  0x46,
            0x2b,  0x92,  0x5d,  0xeb,  0x71,  0xe6,  0x39,  0x62,
            0xc2,  0x0c,  0x69,  0x80,  0x10,  0xda,  0x74,  0x8c
        };

        private static byte[] RootCaCertHashSha384_Release_2 = new byte[48]{
            0xAF, 0x00, 0xEF, 0x16, 0xD2, 0x16, 0xCF, 0xD0,
            0x3C, 0xA2, 0xBC, 0x6F, 0x9C, 0x59, 0x38, 0x9F,
            0x48, 0x81, 0x04, 0xDB, 0x2A, 0xEA, 0xE5, 0xBA,
            0x2A, 0x31, 0x65, 0xC2, 0x69, 0x49, 0x98, 0xBB,
            0x73, 0xCE, 0xCA, 0x18, 0xB9, 0x70, 0x42, 0xE4,
            0x10, 0x45, 0xFD, 0x97, 0x63, 0x43, 0xA3, 0x03
        };

        /// <summary>
        /// Debug counterparts of the pinned digests, consulted only on the debugMode path.
        /// </summary>
        private static byte[] RootCaCertHashSha384_Debug = new byte[] {
            0x9f, 0x18, 0xc1, 0xb0, 0x38, 0xbd, 0xf6, 0x47, 0x4b,
            0x7c, 0xd0, 0x5d, 0xd5, 0xec, 0xce, 0xde, 0x46, 0x7e,
            0x56, 0xc2, 0x66, 0x56, 0x41, 0xb4, 0xed, 0x99, 0x06,
            0xee, 0x07, 0x19, 0x3f, 0xd7, 0x39, 0x61, 0xe1, 0x53,
            0xeb, 0x90, 0x03, 0x40, 0x70, 0xb4, 0x3a, 0xe8, 0x7e,
            0x14, 0x7e, 0xd4
        };

        private static byte[] RootCaCertHashSha384_Debug_2 = new byte[48]{
            0xCD, 0x42, 0x19, 0x01, 0xE4, 0x6F, 0x7F, 0xA4,
            0x4A, 0x87, 0x59, 0xEB, 0xBD, 0x4E, 0x07, 0xEE,
            0x59, 0x08, 0x4D, 0xB7, 0xB8, 0x34, 0x63, 0xC3,
            0xFA, 0x7A, 0x09, 0x7D, 0x03, 0x7D, 0x02, 0x05,
            0xFD, 0x29, 0xF8, 0xE5, 0x06, 0x9A, 0x61, 0x9F,
            0xB9, 0x84, 0x5C, 0xAE, 0xEA, 0xD3, 0x53, 0xB4
        };

        /// <summary>
        /// Parses the blob into framework certificates and rejects the chain unless certificate 0's
        /// subject contains one of expectedLeafNames, then defers to the private chain builder.
        /// Parsing failures throw rather than returning false, and an empty lengths array makes the
        /// index 0 access throw.
        /// </summary>
        public static bool VerifyCertificateChain(List<string> expectedLeafNames, ushort[] certificateLengths, byte[] certificates, bool debugMode = false)
        {
            List<X509Certificate2> x509Certificates = GetCertificates2(certificateLengths, certificates);
            if (!VerifyLeafCert(expectedLeafNames, x509Certificates[0].Subject))
            {
                Console.WriteLine("Certificate chain leaf isn't the expected certificate");
                return false;
            }

            return VerifyCertificateChain(x509Certificates, debugMode);
        }

        /// <summary>
        /// Returns true only when the SHA-384 of buffer equals hash byte for byte; a hash of any
        /// length other than 48 never matches.
        /// </summary>
        public static bool VerifyHash(byte[] buffer, byte[] hash)
        {
            using (SHA384 sha384 = SHA384.Create())
            {
                byte[] computedHash = sha384.ComputeHash(buffer);
                if (!computedHash.SequenceEqual(hash))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Treats the first certificate in the chain as the signer and takes its public key. The
        /// message is hashed inside VerifyECDSASignature, so callers pass the raw bytes. A
        /// signature shorter than 96 bytes makes Array.Copy throw.
        /// </summary>
        public static bool VerifySignature(byte[] messageToHash, byte[] signature, ushort[] certLength, byte[] certChain)
        {
            byte[] rSignature = new byte[SIGNATURE_3K_LENGTH];
            byte[] sSignature = new byte[SIGNATURE_3K_LENGTH];
            Array.Copy(signature, 0, rSignature, 0, SIGNATURE_3K_LENGTH);
            Array.Copy(signature, SIGNATURE_3K_LENGTH, sSignature, 0, SIGNATURE_3K_LENGTH);
            byte[] pubKey;
            List<X509Certificate> x509Certificates = GetCertificates(certLength, certChain);
            pubKey = GetPublicKeyFromCert(x509Certificates[0]);
            bool verificationResult = VerifyECDSASignature(CURVE_TYPE, pubKey, messageToHash, rSignature, sSignature);
            return verificationResult;
        }

        /// <summary>
        /// Splits certChain into consecutive DER certificates: entry i of certLength is the size of
        /// certificate i, and the read offset advances by that size. For lengths {500, 600}, the
        /// first certificate is bytes 0..499 and the second is bytes 500..1099; bytes past the
        /// total are ignored. Any copy or parse error is rethrown as a plain Exception carrying
        /// only the inner message.
        /// </summary>
        public static List<X509Certificate> GetCertificates(ushort[] certLength, byte[] certChain)
        {
            List<X509Certificate> x509Certificates = new List<X509Certificate>();
            int index = 0;
            for (var i = 0; i < certLength.Length; i++)
            {
                try
                {
                    ushort curCertLength = certLength[i];
                    byte[] cert = new byte[curCertLength];
                    Array.Copy(certChain, index, cert, 0, curCertLength);
                    index += curCertLength;
                    X509Certificate x509Certificate = new X509CertificateParser().ReadCertificate(cert);
                    x509Certificates.Add(x509Certificate);
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to parse certificate chain. " + e.Message);
                }
            }

            return x509Certificates;
        }
        /// <summary>
        /// Builds the chain from certificate 0, offering certificates 1..n and the AIA-downloaded
        /// issuers as extra candidates, and skips revocation. If Build reports no status or more
        /// than one, its own result is returned; with exactly one status equal to UntrustedRoot,
        /// the result is replaced by the pinned-root check. Needs at least four certificates,
        /// because index 3 seeds the AIA walk.
        /// </summary>
        private static bool VerifyCertificateChain(List<X509Certificate2> x509Certs, bool debugMode = false)
        {
            try
            {
                using (X509Chain x509Chain = new X509Chain())
                {
                    x509Chain.ChainPolicy.ExtraStore.AddRange(x509Certs.Skip(1).ToArray());
                    x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // The walk starts at the fourth certificate and returns the AIA URL of the
                    // last certificate it fetched, normally the self-signed root.
                    string rootCaUrl = AddOnlineCertsToChainExtraStore(x509Chain, x509Certs[3]);
                    bool result = x509Chain.Build(x509Certs[0]);

                    // A single UntrustedRoot status means the chain is otherwise valid but ends at
                    // a root the local store does not trust, which the pin check below resolves.
                    if (x509Chain.ChainStatus.Length.Equals(1))
                    {
                        if (x509Chain.ChainStatus[0].Status.Equals(X509ChainStatusFlags.UntrustedRoot))
                        {
                            if (string.IsNullOrEmpty(rootCaUrl))
                            {
                                Console.WriteLine("Failed to retrieve root CA URL from certificate chain");
                                return false;
                            }
                            // The root is fetched again from the URL rather than taken from the
                            // chain, so its bytes can be hashed and then matched against the
                            // chain's last element.
                            if (rootCaUrl.Equals(TRUSTED_ROOT_CA_URI_RELEASE) || rootCaUrl.Equals(TRUSTED_ROOT_CA_URI_RELEASE_2))
                            {
                                byte[] rootCa = DownloadFile(rootCaUrl);
                                using (SHA384 sha384 = SHA384.Create())
                                {
                                    byte[] rootCaHash = sha384.ComputeHash(rootCa);
                                    // BitConverter.ToString turns each array into dash-separated
                                    // hex, so these string comparisons amount to byte equality;
                                    // the root passes if it matches either pinned release digest.
                                    if ((BitConverter.ToString(RootCaCertHashSha384_Release) != BitConverter.ToString(rootCaHash)) && (BitConverter.ToString(RootCaCertHashSha384_Release_2) != BitConverter.ToString(rootCaHash)))
                                    {
                                        Console.WriteLine("Root CA certificate hash isn't as expected!");
                                        result = false;
                                    }
                                    else if (!ChainEndsAtRoot(x509Chain, rootCa))
                                    {
                                        Console.WriteLine("Certificate chain doesn't end at the expected root CA certificate!");
                                        result = false;
                                    }
                                    else
                                    {
                                        result = true;
                                    }
                                }
                            }
                            else if (debugMode)
                            {
                                // Debug roots are considered only here; an unrecognised URL leaves
                                // result false regardless of what Build returned.
                                if (rootCaUrl.Equals(TRUSTED_ROOT_CA_URI_DEBUG) || rootCaUrl.Equals(TRUSTED_ROOT_CA_URI_DEBUG_2))
                                {
                                    byte[] debugRootCa = DownloadFile(rootCaUrl);
                                    using (SHA384 sha384 = SHA384.Create())
                                    {
                                        byte[] rootCaHash = sha384.ComputeHash(debugRootCa);
                                        if (BitConverter.ToString(RootCaCertHashSha384_Debug) != BitConverter.ToString(rootCaHash) && (BitConverter.ToString(RootCaCertHashSha384_Debug_2) != BitConverter.ToString(rootCaHash)))
                                        {
                                            Console.WriteLine("Root CA certificate hash isn't as expected!");
                                            result = false;
                                        }
                                        else if (!ChainEndsAtRoot(x509Chain, debugRootCa))
                                        {
                                            Console.WriteLine("Certificate chain doesn't end at the expected root CA certificate!");
                                            result = false;
                                        }
                                        else
                                        {
                                            result = true;
                                        }
                                    }
                                }
                                else
                                {
                                    result = false;
                                }
                            }
                            else
                            {
                                // A root URL that is neither a release URL nor allowed under
                                // debugMode fails the check.
                                result = false;
                            }
                        }
                    }
                    return result;
                }
            }
            catch (WebException e)
            {
                // Only a WebException from DownloadFile is turned into false here; other
                // exceptions propagate to the caller.
                Console.WriteLine("Certificate verification cannot be completed");
                return false;
            }
        }

        /// <summary>
        /// Compares the DER bytes of the chain's last element, its root, with the downloaded root;
        /// an empty chain fails.
        /// </summary>
        private static bool ChainEndsAtRoot(X509Chain chain, byte[] rootCa)
        {
            if (chain.ChainElements.Count == 0)
            {
                return false;
            }
            X509Certificate2 chainRoot = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            using (X509Certificate2 expectedRoot = new X509Certificate2(rootCa))
            {
                return chainRoot.RawData.SequenceEqual(expectedRoot.RawData);
            }
        }

        /// <summary>
        /// Returns the EC point encoding without its first byte, the point-format prefix. For an
        /// uncompressed P-384 point, the 97-byte encoding becomes 96 bytes, which
        /// DeserializePublicKey splits into 48-byte X and Y. A non-EC key throws
        /// InvalidOperationException.
        /// </summary>
        private static byte[] GetPublicKeyFromCert(X509Certificate x509cert)
        {
            const int headerSize = 1;
            var publicKeyWithHeader = (x509cert.GetPublicKey() as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)?.Q.GetEncoded();
            if (publicKeyWithHeader == null)
            {
                throw new InvalidOperationException("publicKeyWithHeader is null. Failed to get public key from cert.");
            }
            byte[] publicKey = new byte[publicKeyWithHeader.Length - headerSize];
            Buffer.BlockCopy(publicKeyWithHeader, headerSize, publicKey, 0, publicKey.Length);
            return publicKey;
        }

        /// <summary>
        /// Rebuilds the public key on the named curve, hashes dataToSign with SHA-384, and checks r
        /// and s against that digest.
        /// </summary>
        private static bool VerifyECDSASignature(string curve_type, byte[] publicKey, byte[] dataToSign, byte[] signatureR, byte[] signatureS)
        {
            const Int32 sign = 1;
#pragma warning disable CA1416 // Validate platform compatibility
            var ecParams = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByOid(Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid(curve_type));
#pragma warning restore CA1416 // Validate platform compatibility
            if (ecParams == null)
            {
                throw new InvalidOperationException("ecParams is null. Cannot verify the signature.");
            }
            var pub = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(DeserializePublicKey(publicKey, ecParams.Curve), new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(ecParams.Curve, ecParams.G, ecParams.N, ecParams.H, ecParams.GetSeed()));
            ECDsaSigner ecDsaSigner = new ECDsaSigner();
            ecDsaSigner.Init(false, pub);
            using (SHA384 sha384 = SHA384.Create())
            {
                var messageToHash = sha384.ComputeHash(dataToSign);
                // Sign 1 reads the big-endian bytes as a non-negative magnitude, so a leading byte
                // of 0x80 or higher is not taken as negative.
                var r = new Org.BouncyCastle.Math.BigInteger(sign, signatureR, 0, signatureR.Length);
                var s = new Org.BouncyCastle.Math.BigInteger(sign, signatureS, 0, signatureS.Length);
                var ret = ecDsaSigner.VerifySignature(messageToHash, r, s);
                return ret;
            }
        }
        /// <summary>
        /// Treats the first half of pubKey as X and the second half as Y, both unsigned big-endian;
        /// with 96 bytes, size is 48. Although curve defaults to null, CreatePoint is called on it,
        /// so callers must pass a curve.
        /// </summary>
        private static Org.BouncyCastle.Math.EC.ECPoint DeserializePublicKey(byte[] pubKey, Org.BouncyCastle.Math.EC.ECCurve curve = null)
        {
            const Int32 sign = 1;
            int size = pubKey.Length / 2;
            return curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(sign, pubKey, 0, size), new Org.BouncyCastle.Math.BigInteger(sign, pubKey, size, size));
        }
        /// <summary>
        /// Same splitting as GetCertificates, but produces framework X509Certificate2 objects for
        /// X509Chain; the wrapped exception includes the full inner exception text.
        /// </summary>
        private static List<X509Certificate2> GetCertificates2(ushort[] certLength, byte[] certChain)
        {
            List<X509Certificate2> x509Certificates = new List<X509Certificate2>();
            int index = 0;
            for (var i = 0; i < certLength.Length; i++)
            {
                try
                {
                    ushort curCertLength = certLength[i];
                    byte[] cert = new byte[curCertLength];
                    Array.Copy(certChain, index, cert, 0, curCertLength);
                    index += curCertLength;
                    x509Certificates.Add(new X509Certificate2(cert));
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Failed to parse certificate chain. {0}", e));
                }
            }
            return x509Certificates;
        }

        /// <summary>
        /// Follows AIA links upward from romCA for at most ten downloads, adding each downloaded
        /// issuer to the chain's extra store. It stops at a self-signed certificate, where subject
        /// equals issuer, or at the first failure of any kind, which is swallowed. The URL returned
        /// is the one the last successful download came from, or null if none succeeded.
        /// </summary>
        private static string AddOnlineCertsToChainExtraStore(X509Chain certChain, X509Certificate2 romCA)
        {
            const int maxRetries = 10;
            X509Certificate2 currentCert = romCA;
            string rootCaUrl = null;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    (X509Certificate2 Item1, string Item2) downloadCertificateAndGetUrlResult = DownloadCertificateByCertAiaExtension(currentCert);
                    if (downloadCertificateAndGetUrlResult.Item1 == null)
                    {
                        throw new Exception("Downloaded certificate is null");
                    }
                    certChain?.ChainPolicy.ExtraStore.Add(downloadCertificateAndGetUrlResult.Item1);
                    rootCaUrl = downloadCertificateAndGetUrlResult.Item2;

                    if (downloadCertificateAndGetUrlResult.Item1.Subject == downloadCertificateAndGetUrlResult.Item1.Issuer)
                    {
                        break;
                    }
                    // The downloaded issuer becomes the next certificate whose AIA is followed.
                    currentCert = downloadCertificateAndGetUrlResult.Item1;
                }
                catch
                {
                    break;
                }
            }
            return rootCaUrl;
        }

        /// <summary>
        /// Substring match: passes when the subject string contains any expected name, so either a
        /// full CN= fragment or a bare name can be listed; an empty list always fails.
        /// </summary>
        private static bool VerifyLeafCert(List<string> expectedLeafNames, string commonName)
        {
            foreach (var expectedLeafName in expectedLeafNames)
            {
                if (commonName.Contains(expectedLeafName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills 20 bytes from the cryptographic random generator; Authenticator sends them as
        /// MC_Nonce, so the device's signed reply is bound to this request.
        /// </summary>
        public static byte[] GenerateRandomNonce()
        {
            byte[] nonce = new byte[NONCE_LEN];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }
            return nonce;
        }

        /// <summary>
        /// Downloads to temp.bin in the current working directory, reads it back and deletes it. A
        /// WebException is logged and rethrown for the caller to handle.
        /// </summary>
        private static byte[] DownloadFile(string url)
        {
            string localFilePath = "temp.bin";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, localFilePath);
                }
            }
            catch (WebException e)
            {
                Console.WriteLine("Failed to download file from " + url + ": " + e.Message);
                throw;
            }
            byte[] fileContent = System.IO.File.ReadAllBytes(localFilePath);
            System.IO.File.Delete(localFilePath);
            return fileContent;
        }

        /// <summary>
        /// Finds the AIA extension by its friendly name, formats it as text, and takes what follows
        /// the first URL= marker as the issuer location. If the marker is absent, the [1] index
        /// throws, which AddOnlineCertsToChainExtraStore treats as the end of the walk. Returns the
        /// parsed issuer and the URL it came from.
        /// </summary>
        private static (X509Certificate2, string) DownloadCertificateByCertAiaExtension(X509Certificate2 cert)
        {
            X509Extension aiaExtension = cert?.Extensions["Authority Information Access"];
            if (aiaExtension == null)
            {
                throw new Exception("Failed to get aiaExtension from the given certificate");
            }
            var aiaExtensionData = new AsnEncodedData(aiaExtension.Oid, aiaExtension.RawData).Format(true);
            if (string.IsNullOrEmpty(aiaExtensionData))
            {
                throw new Exception("Failed to format AIA extension data");
            }
            aiaExtensionData = aiaExtensionData.Split(new string[] { "URL=" }, StringSplitOptions.None)[1].Trim();
            byte[] responseData = DownloadFile(aiaExtensionData);
            if (responseData == null || responseData.Length == 0)
            {
                throw new Exception("Failed to download certificate from " + aiaExtensionData);
            }
            X509Certificate2 certificateResponse = new X509Certificate2(responseData);
            if (certificateResponse == null)
            {
                throw new Exception("Failed to create X509Certificate2 from downloaded data");
            }
            return (certificateResponse, aiaExtensionData);
        }
    }
}
