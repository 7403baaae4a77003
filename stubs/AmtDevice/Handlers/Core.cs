// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the core jobs (data: Data/core.xml): the network clock, host-based setup and
// unprovisioning, and device authentication (AMTAuthenticate), which signs with a key and a
// certificate chain that the stand-in makes itself.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace AmtDevice.Handlers
{
    /// <summary>
    /// AMT_TimeSynchronizationService, IPS_HostBasedSetupService, AMT_SetupAndConfigurationService
    /// and AMT_GeneralSettings.AMTAuthenticate.
    /// </summary>
    [Handlers]
    public static class Core
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Each device's clock: seconds it runs ahead of the host's UTC clock.</summary>
        private static readonly ConditionalWeakTable<Model, StrongBox<long>> clocks = new ConditionalWeakTable<Model, StrongBox<long>>();

        /// <summary>The authentication identity the stand-in makes on first use: leaf key and chain (leaf first).</summary>
        private static readonly Lazy<Identity> identity = new Lazy<Identity>(Identity.Make);

        public static void Register(Registry r)
        {
            r.Method("AMT_TimeSynchronizationService", "GetLowAccuracyTimeSynch", GetLowAccuracyTimeSynch);
            r.Method("AMT_TimeSynchronizationService", "SetHighAccuracyTimeSynch", SetHighAccuracyTimeSynch);
            r.Method("AMT_TimeSynchronizationService", "EnableLocalTimeSync", EnableLocalTimeSync);
            r.Method("IPS_HostBasedSetupService", "Setup", Setup);
            r.Method("AMT_SetupAndConfigurationService", "Unprovision", Unprovision);
            r.Method("AMT_SetupAndConfigurationService", "PartialUnprovision", Unprovision);
            r.Method("AMT_GeneralSettings", "AMTAuthenticate", AmtAuthenticate);
        }

        /// <summary>The device's time (UTC).</summary>
        public static DateTime Now(Model model)
        {
            return DateTime.UtcNow.AddSeconds(clocks.GetOrCreateValue(model).Value);
        }

        /// <summary>Sets the device's time (UTC).</summary>
        public static void SetNow(Model model, DateTime utc)
        {
            clocks.GetOrCreateValue(model).Value = (long)Math.Round((utc - DateTime.UtcNow).TotalSeconds);
        }

        private static uint Seconds(DateTime utc)
        {
            return (uint)Math.Floor((utc - Epoch).TotalSeconds);
        }

        /// <summary>Ta0: the device's time in seconds since 1970 (UTC).</summary>
        private static void GetLowAccuracyTimeSynch(Context ctx)
        {
            ctx.Output["Ta0"] = Seconds(Now(ctx.Model)).ToString();
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Sets the clock to Tm2, the console's time when it sent the request; Ta0 later than the
        /// device's time now (Ta3) is refused with 0x24. The time is then configured (TimeSource 1).
        /// </summary>
        private static void SetHighAccuracyTimeSynch(Context ctx)
        {
            uint ta0, tm1, tm2;
            if (!uint.TryParse(ctx.Input["Ta0"], out ta0) || !uint.TryParse(ctx.Input["Tm1"], out tm1) || !uint.TryParse(ctx.Input["Tm2"], out tm2)
                || ta0 > Seconds(Now(ctx.Model)))
            {
                ctx.Output["ReturnValue"] = "36"; // 0x24 PT_STATUS_INVALID_PARAMETER
                return;
            }
            SetNow(ctx.Model, Epoch.AddSeconds(tm2));
            ctx.Target["TimeSource"] = "1";
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>LocalTimeSyncEnabled becomes 2 (configured true) or 1 (false).</summary>
        private static void EnableLocalTimeSync(Context ctx)
        {
            string enable = ctx.Input["Enable"];
            if (enable != "true" && enable != "false")
            {
                ctx.Output["ReturnValue"] = "36";
                return;
            }
            ctx.Target["LocalTimeSyncEnabled"] = enable == "true" ? "2" : "1";
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Client control mode from pre-provisioning only (16 otherwise): the admin account takes
        /// the given digest (NetAdminPassEncryptionType 2: the hex HA1 of admin:realm:password), so
        /// the Digest check accepts the new password.
        /// </summary>
        private static void Setup(Context ctx)
        {
            Instance config = ctx.Model.Find("AMT_SetupAndConfigurationService", null);
            string digest = ctx.Input["NetworkAdminPassword"];
            if (ctx.Input["NetAdminPassEncryptionType"] != "2" || digest == null || !Regex.IsMatch(digest, "^[0-9a-fA-F]{32}$"))
            {
                ctx.Output["ReturnValue"] = "36"; // PT_STATUS_INVALID_PARAMETER
                return;
            }
            if (ctx.Target["CurrentControlMode"] != "0" || !ctx.Target.Values("AllowedControlModes").Any(v => v.Text == "1") || config["ProvisioningState"] != "0")
            {
                ctx.Output["ReturnValue"] = "16"; // PT_STATUS_NOT_PERMITTED
                return;
            }
            ctx.Model.Users["admin"] = Model.HA1Prefix + digest.ToLowerInvariant();
            ctx.Target["CurrentControlMode"] = "1";
            config["ProvisioningMode"] = "4";
            config["ProvisioningState"] = "2";
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Unprovision (ProvisioningMode 0: the current one) and PartialUnprovision: back to
        /// pre-provisioning (ProvisioningState 0, no control mode); refused (16) when already there.
        /// </summary>
        private static void Unprovision(Context ctx)
        {
            Instance setup = ctx.Model.Find("IPS_HostBasedSetupService", null);
            if (ctx.Target["ProvisioningState"] == "0")
            {
                ctx.Output["ReturnValue"] = "16"; // PT_STATUS_NOT_PERMITTED
                return;
            }
            string mode = ctx.Input["ProvisioningMode"];
            if (mode != null && mode != "0")
                ctx.Target["ProvisioningMode"] = mode;
            ctx.Target["ProvisioningState"] = "0";
            if (setup != null)
                setup["CurrentControlMode"] = "0";
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Answers the console's nonce with a fresh nonce, the platform's UUID, FQDN, firmware
        /// version and SVN, and an ECDSA P-384/SHA-384 signature (r‖s) made with the leaf key over
        /// SHA384(TLS certificate) ‖ MC_Nonce ‖ Nonce ‖ FQDN ‖ UUID ‖ FWVersion ‖ AMTSVN ‖ DigestRealm ‖
        /// SignatureMechanism; the four certificates (leaf first) go back as one base64 block.
        /// </summary>
        private static void AmtAuthenticate(Context ctx)
        {
            byte[] mcNonce;
            try
            {
                mcNonce = Convert.FromBase64String(ctx.Input["MC_Nonce"] ?? "");
            }
            catch (FormatException)
            {
                mcNonce = new byte[0];
            }
            if (mcNonce.Length != 20)
            {
                ctx.Output["ReturnValue"] = "36";
                return;
            }
            Model model = ctx.Model;
            Identity id = identity.Value;
            byte[] nonce = new byte[20];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonce);
            Instance settings = ctx.Target;
            string fqdn = string.IsNullOrEmpty(settings["DomainName"]) ? settings["HostName"] ?? "" : settings["HostName"] + "." + settings["DomainName"];
            string uuid = (model.Find("CIM_ComputerSystemPackage", null)?["PlatformGUID"] ?? id.Uuid.ToString("N")).Replace("-", "").ToUpperInvariant();
            string fwVersion = Version(model, "AMT FW Core Version") + "." + Version(model, "Build Number");
            uint svn = uint.Parse(Version(model, "AMT SVN") ?? "0");
            const uint mechanism = 0; // ECDSA P-384 with SHA-384
            Instance context = model.Find("AMT_TLSCredentialContext", null);
            Instance tls = context == null ? null : model.Find(context.RefOf("ElementInContext"));
            if (tls == null)
            {
                ctx.Output["ReturnValue"] = "1"; // PT_STATUS_INTERNAL_ERROR
                return;
            }
            byte[] tlsHash;
            using (SHA384 sha = SHA384.Create())
                tlsHash = sha.ComputeHash(Convert.FromBase64String(tls["X509Certificate"]));
            byte[] message = new[]
            {
                tlsHash, mcNonce, nonce, Encoding.ASCII.GetBytes(fqdn), Hex(uuid), Encoding.ASCII.GetBytes(fwVersion),
                BitConverter.GetBytes(svn), Encoding.ASCII.GetBytes(model.Realm), BitConverter.GetBytes(mechanism),
            }.SelectMany(b => b).ToArray();

            ctx.Output["Nonce"] = Convert.ToBase64String(nonce);
            ctx.Output["UUID"] = uuid;
            ctx.Output["FQDN"] = fqdn;
            ctx.Output["FWVersion"] = fwVersion;
            ctx.Output["AMTSVN"] = svn.ToString();
            ctx.Output["SignatureMechanism"] = mechanism.ToString();
            ctx.Output["Signature"] = Convert.ToBase64String(id.Sign(message));
            ctx.Output.Set("LengthOfCertificates", id.Chain.Select(c => (Value)c.Length.ToString()).ToArray());
            ctx.Output["Certificates"] = Convert.ToBase64String(id.Chain.SelectMany(c => c).ToArray());
            ctx.Output["ReturnValue"] = "0";
        }

        private static string Version(Model model, string instanceId)
        {
            return model.OfClass("CIM_SoftwareIdentity").FirstOrDefault(i => i["InstanceID"] == instanceId)?["VersionString"];
        }

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// The stand-in's own signing identity: an EC P-384 leaf key and a chain of four
        /// certificates it issues itself (RSA root and two intermediates, leaf "CN=AMT WS-MAN"),
        /// none with an authority information access extension. No maker's root is among them.
        /// </summary>
        private class Identity
        {
            public AsymmetricKeyParameter Key;
            /// <summary>DER certificates, leaf first.</summary>
            public byte[][] Chain;
            public Guid Uuid = Guid.NewGuid();

            public static Identity Make()
            {
                SecureRandom random = new SecureRandom();
                ECKeyPairGenerator leafKeys = new ECKeyPairGenerator();
                leafKeys.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP384r1, random));
                // The issuers' keys are RSA: Mono's X509Chain cannot read EC keys of issuers.
                RsaKeyPairGenerator issuerKeys = new RsaKeyPairGenerator();
                issuerKeys.Init(new KeyGenerationParameters(random, 2048));
                string[] names = { "CN=AmtDevice Stand-in Root CA", "CN=AmtDevice Stand-in Intermediate CA 1", "CN=AmtDevice Stand-in Intermediate CA 2", "CN=AMT WS-MAN,O=AmtDevice Stand-in" };
                byte[][] chain = new byte[4][];
                AsymmetricCipherKeyPair issuer = null;
                AsymmetricCipherKeyPair pair = null;
                for (int i = 0; i < names.Length; i++)
                {
                    pair = i < names.Length - 1 ? issuerKeys.GenerateKeyPair() : leafKeys.GenerateKeyPair();
                    X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
                    certificate.SetSerialNumber(BigInteger.ValueOf(i + 1));
                    certificate.SetIssuerDN(new X509Name(names[Math.Max(i - 1, 0)]));
                    certificate.SetSubjectDN(new X509Name(names[i]));
                    certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                    certificate.SetNotAfter(DateTime.UtcNow.AddYears(10));
                    certificate.SetPublicKey(pair.Public);
                    certificate.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(i < names.Length - 1));
                    ISignatureFactory signer = new Asn1SignatureFactory("SHA384WITHRSA", (issuer ?? pair).Private, random);
                    chain[names.Length - 1 - i] = certificate.Generate(signer).GetEncoded();
                    issuer = pair;
                }
                return new Identity { Key = pair.Private, Chain = chain };
            }

            /// <summary>ECDSA over SHA384(message): r and s, 48 bytes each.</summary>
            public byte[] Sign(byte[] message)
            {
                byte[] hash;
                using (SHA384 sha = SHA384.Create())
                    hash = sha.ComputeHash(message);
                ECDsaSigner signer = new ECDsaSigner();
                signer.Init(true, Key);
                BigInteger[] rs = signer.GenerateSignature(hash);
                return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(48, rs[0]), BigIntegers.AsUnsignedByteArray(48, rs[1]));
            }
        }
    }
}
