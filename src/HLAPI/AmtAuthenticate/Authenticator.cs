/*
 * Runs the AMTAuthenticate exchange against a management engine over WS-Management and checks the
 * answer. Authenticate creates a fresh nonce, sends it, and prints the returned identity fields
 * for the user to confirm. It then verifies the returned certificate chain and the signature. The
 * signature is checked over a message rebuilt locally from the TLS certificate hash, both nonces,
 * the returned fields and the WS-Man digest realm, so every piece must be laid out exactly as the
 * device signed it.
 */
using Intel.Management.Wsman;
using System;
using Intel.Manageability;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Intel.Manageability.Exceptions;
using Common.Utils;
using Intel.Management.Mei;
using Intel.Manageability.ErrorCodes;

namespace HLAPI.AmtAuthenticate
{
    public class Authenticator : IAuthenticator
    {
        private readonly Intel.Manageability.Impl.AMTInstanceManager _amtInstance;

        /// <summary>
        /// The instance must be the concrete AMTInstanceManager; any other IAMTInstance leaves
        /// _amtInstance null, and later calls then fail.
        /// </summary>
        public Authenticator(IAMTInstance amtInstance)
        {
            _amtInstance = amtInstance as Intel.Manageability.Impl.AMTInstanceManager;
        }

        /// <summary>
        /// A failed chain check does not skip the signature check; each logs its own failure, and
        /// the result is true only if both pass. Errors while calling the device or parsing
        /// certificates are thrown, not returned as false.
        /// </summary>
        public bool Authenticate(bool debug = false)
        {
            bool authenticateResult = true;
            byte[] mcNonce = ODCAUtils.GenerateRandomNonce();

            AmtAuthenticate(_amtInstance.WsManConnection, mcNonce, out byte[] retNonce, out byte[] retUuid, out string retFqdn, out MeVersionInfo fwVersion, out uint amtSvn, out uint signatureMechanism, out byte[] signature, out ushort[] certificateLengths, out byte[] certificates);

            Console.WriteLine("Please validate the following information returned from AMT:");
            Console.WriteLine("UUID: " + BitConverter.ToString(retUuid));
            Console.WriteLine("FQDN: " + retFqdn);
            Console.WriteLine($"FW version: {fwVersion}");
            Console.WriteLine($"AMT SVN: {amtSvn}");

            // The leaf subject must contain one of the two names; debug lets debug roots pass the
            // pinned-root check.
            if (!ODCAUtils.VerifyCertificateChain(new List<string>() { "CN=AMT WS-MAN", "iAMT CSME IDevID WS-MAN" }, certificateLengths, certificates, debug))
            {
                Console.WriteLine("ODCA certificate chain verification failed.");
                authenticateResult = false;
            }
            if (!ODCAUtils.VerifySignature(BuildAmtAuthenticateMessage(retFqdn, amtSvn, fwVersion, mcNonce, retNonce, retUuid, signatureMechanism), signature, certificateLengths, certificates))
            {
                Console.WriteLine("AmtAuthenticate signature verification failed.");
                authenticateResult = false;
            }
            return authenticateResult;
        }

        /// <summary>
        /// Invokes AMTAuthenticate on AMT_GeneralSettings with the nonce in Base64 and unpacks the
        /// reply. Nonce, Signature and Certificates are Base64, UUID is hex, and the numeric fields
        /// are decimal text. A non-success ReturnValue throws AuthenticatorException with
        /// GeneralError.
        /// </summary>
        private void AmtAuthenticate(IWsmanConnection connection, byte[] mcNonce, out byte[] nonce, out byte[] uuid, out string fqdn, out MeVersionInfo fwVersion, out uint amtSvn, out uint signatureMechanism, out byte[] signature, out ushort[] certificateLengths, out byte[] certificates)
        {
            var generalSettings = connection.NewReference("SELECT * FROM AMT_GeneralSettings");
            var methodInput = generalSettings.CreateMethodInput("AMTAuthenticate");
            methodInput.SetProperty("MC_Nonce", Convert.ToBase64String(mcNonce));

            var responseData = generalSettings.InvokeMethod(methodInput);
            var authenticateStatus = (PT_STATUS)uint.Parse(responseData.GetProperty("ReturnValue").ToString());
            if (authenticateStatus != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new AuthenticatorException($"call to AMTAuthenticate method failed with error code {authenticateStatus}", "AmtAuthenticate", _amtInstance.WsManConnection.Address, AuthenticatorFailureStatus.GeneralError, "");
            }
            nonce = Convert.FromBase64String(responseData.GetProperty("Nonce").ToString());
            uuid = HexToByteArray(responseData.GetProperty("UUID").ToString());
            fqdn = responseData.GetProperty("FQDN").ToString();
            fwVersion = new MeVersionInfo(responseData.GetProperty("FWVersion").ToString());
            amtSvn = uint.Parse(responseData.GetProperty("AMTSVN").ToString());
            signatureMechanism = uint.Parse(responseData.GetProperty("SignatureMechanism").ToString());
            signature = Convert.FromBase64String(responseData.GetProperty("Signature").ToString());
            // At most four certificate lengths are accepted: GetArr throws on a fifth, leaves
            // unused slots at zero, and sets the array to null when the property is not an array.
            certificateLengths = new ushort[4];
            GetArr(responseData.GetProperty("LengthOfCertificates"), ref certificateLengths, ushort.Parse);
            certificates = Convert.FromBase64String(responseData.GetProperty("Certificates").ToString());
        }

        /// <summary>
        /// Concatenates, in order: the SHA-384 of the AMT TLS certificate (48 bytes), the first 20
        /// bytes of each nonce, the ASCII FQDN, the UUID bytes, the ASCII firmware version, the
        /// 4-byte SVN, the ASCII digest realm, and the 4-byte signature mechanism. With a
        /// 12-character FQDN and a 16-byte UUID, the fixed part is 48+20+20+12+16+4+4 = 124 bytes,
        /// plus the version and realm strings. Reordering or re-encoding any piece breaks
        /// verification.
        /// </summary>
        private byte[] BuildAmtAuthenticateMessage(string retFqdn, uint amtSvn, MeVersionInfo fwVersion, byte[] mcNonce, byte[] nonce, byte[] encodedUuid, uint signatureMechanism)
        {
            byte[] certHash;
            byte[] fqdn;
            byte[] svn;
            byte[] digestRealm;
            byte[] fwVer;

            using (SHA384 sha384 = SHA384.Create())
            {
                certHash = sha384.ComputeHash(GetAmtTlsCertificate().RawData);
            }

            fqdn = Encoding.ASCII.GetBytes(retFqdn);
            // BitConverter uses machine byte order, which is little-endian on common hardware, so
            // an SVN of 1 becomes 01 00 00 00.
            svn = BitConverter.GetBytes(amtSvn);
            digestRealm = Encoding.ASCII.GetBytes(_amtInstance.GetDigestRealmFromWsman());
            fwVer = Encoding.ASCII.GetBytes(fwVersion.ToString());
            return new byte[][] { certHash, mcNonce.Take(ODCAUtils.NONCE_LEN).ToArray(), nonce.Take(ODCAUtils.NONCE_LEN).ToArray(), fqdn, encodedUuid, fwVer, svn, digestRealm, BitConverter.GetBytes(signatureMechanism) }.SelectMany(b => b).ToArray();
        }
        /// <summary>
        /// Follows AMT_TLSCredentialContext's ElementInContext reference to the credential and
        /// decodes its Base64 X509Certificate property.
        /// </summary>
        private X509Certificate2 GetAmtTlsCertificate()
        {
            var configurationSettingReference = _amtInstance.WsManConnection.NewReference("SELECT * FROM AMT_TLSCredentialContext").Get().GetProperty("ElementInContext").Ref;
            if (configurationSettingReference == null)
            {
                throw new ManageabilityException("Failed to retrieve certificate reference from AMT_TLSCredentialContext");
            }
            return new X509Certificate2(Convert.FromBase64String(configurationSettingReference.Get().GetProperty("X509Certificate").ToString()));
        }
        /// <summary>
        /// Reads two hex digits per byte, so "0A1B" becomes {0x0A, 0x1B}; an odd trailing digit is
        /// dropped, and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] HexToByteArray(string hexString)
        {
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hexString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }

        private static void Swap<T>(T[] arr, int a, int b) { (arr[a], arr[b]) = (arr[b], arr[a]); }

        /// <summary>
        /// Converts each element of a WS-Man array property into arr, which must already be sized
        /// to the maximum allowed count. Extra elements throw AuthenticatorException with
        /// InvalidAmtAuthenticateResponse; a non-array property sets arr to null.
        /// </summary>
        private void GetArr<T>(IWsmanItem items, ref T[] arr, Func<string, T> convertor)
        {
            if (!items.IsArray)
            {
                arr = null;
                return;
            }
            int i = 0;
            foreach (var item in items)
            {
                if (i >= arr.Length)
                {
                    throw new AuthenticatorException("AMTAuthenticate response is invalid", "AmtAuthenticate", _amtInstance.WsManConnection.Address, AuthenticatorFailureStatus.InvalidAmtAuthenticateResponse, "");
                }
                arr[i++] = convertor.Invoke(item.ToString());
            }
        }

        /// <summary>
        /// Holds no unmanaged resources; it only suppresses finalization to satisfy IDisposable.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
