/*
 * Manages the device's certificate store over WS-Management: it looks up, adds and deletes
 * AMT_PublicKeyCertificate instances and uploads RSA private keys. Both upload calls go through
 * InvokeKeyManagement, which base64-encodes a blob, invokes the service method and checks
 * ReturnValue. Lookups and adds reduce an InstanceID to a short handle with GetHandle, and
 * RemoveCertificate rebuilds the InstanceID from that handle with the same prefix. The connection
 * and the machine address are taken once in the constructor and used by every call.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Intel.Manageability.CertificateManagement
{
    /// <summary>
    /// The certificate store over WS-Management: AMT_PublicKeyCertificate instances, added through
    /// AMT_PublicKeyManagementService. Each error is rethrown as
    /// CertificateManagementManageabilityException.
    /// </summary>
    internal class CertificateManagementWSMAN : CimFrameworkBase, ICertificateManagementInternal
    {
        /// <summary>
        /// RemoveCertificate prepends this prefix to a handle, and GetHandle cuts everything up to
        /// the last colon and its space, so both depend on this format.
        /// </summary>
        private const string CERTIFICATE_INSTANCE_ID_PREFIX = "Intel(r) AMT Certificate: Handle: ";
        private const string SELECTOR_FILTER_DIALECT = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";

        /// <summary>
        /// The device address, reported as the machine origin of every exception.
        /// </summary>
        private string machineAddress;

        public CertificateManagementWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
            this.machineAddress = amtInstanceManager.WsManConnection.Address;
        }

        public string GetCertificateHandle(X509Certificate2 certificate)
        {
            try
            {
                // Stored certificates are matched by exact base64 text of their DER bytes, so only
                // a byte-for-byte identical certificate is found.
                string blob = Convert.ToBase64String(certificate.RawData);
                // The first matching instance wins, so if the same content is stored twice, the
                // handle of the one enumerated first is returned.
                foreach (IWsmanItem item in this.Connection.NewReference("AMT_PublicKeyCertificate").Enumerate(SELECTOR_FILTER_DIALECT, null))
                {
                    if (item.Object.GetProperty("X509Certificate").ToString() == blob)
                    {
                        return GetHandle(item.Object.GetProperty("InstanceID").ToString());
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new CertificateManagementManageabilityException("Failed to look up the certificate, " + ex.Message, "GetCertificateHandle", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, ex);
            }
        }

        public string AddCertificate(X509Certificate2 certificate)
        {
            // InvokeKeyManagement raises its own exceptions for call failures and non-zero status,
            // so it stays outside the try; only reading back the new instance is wrapped here.
            IManagedInstance outParams = InvokeKeyManagement("AddCertificate", "CertificateBlob", certificate.RawData);
            try
            {
                // CreatedCertificate is a reference to the new instance, fetched with a second Get
                // to read its InstanceID.
                return GetHandle(outParams.GetProperty("CreatedCertificate").Ref.Get().GetProperty("InstanceID").ToString());
            }
            catch (Exception ex)
            {
                throw new CertificateManagementManageabilityException("Failed to read the added certificate, " + ex.Message, "AddCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// The key is sent as its PKCS#1 RSAPrivateKey DER form; the certificate's key must be
        /// exportable.
        /// </summary>
        public void AddKey(X509Certificate2 certificate)
        {
            byte[] keyBlob;
            try
            {
                // Passing true includes the private parameters; the cast fails for a non-RSA key
                // and the export fails for a non-exportable one, and both end in the catch below.
                RSAParameters parameters = ((RSA)certificate.PrivateKey).ExportParameters(true);
                // BouncyCastle builds a key pair from the .NET parameters, wraps the private key
                // as PrivateKeyInfo, and ParsePrivateKey takes out the inner RSA key structure
                // whose DER bytes are sent.
                keyBlob = PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(parameters).Private).ParsePrivateKey().GetDerEncoded();
            }
            catch (Exception ex)
            {
                throw new CertificateManagementManageabilityException("Failed to export the private key of the certificate, " + ex.Message, "AddKey", machineAddress, CertificateManagementFailures.GeneralError, "The private key must be an exportable RSA key", ex);
            }
            // Outside the try, so a status failure keeps its own message and status code.
            InvokeKeyManagement("AddKey", "KeyBlob", keyBlob);
        }

        public void RemoveCertificate(string handle)
        {
            try
            {
                // The reference is a query built from the handle: handle 5 selects InstanceID
                // 'Intel(r) AMT Certificate: Handle: 5'.
                this.Connection.NewReference("SELECT * FROM AMT_PublicKeyCertificate WHERE InstanceID='" + CERTIFICATE_INSTANCE_ID_PREFIX + handle + "'").Delete();
            }
            catch (Exception ex)
            {
                throw new CertificateManagementManageabilityException("Failed to remove the certificate, " + ex.Message, "RemoveCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Calls a method of AMT_PublicKeyManagementService with one base64 input and returns its
        /// output; a non-zero ReturnValue is an error carrying that status.
        /// </summary>
        private IManagedInstance InvokeKeyManagement(string methodName, string inputName, byte[] blob)
        {
            IManagedInstance outParams;
            try
            {
                IManagedReference serviceReference = this.Connection.NewReference("AMT_PublicKeyManagementService");
                IManagedInstance input = serviceReference.CreateMethodInput(methodName);
                input.SetProperty(inputName, Convert.ToBase64String(blob));
                outParams = serviceReference.InvokeMethod(input);
            }
            catch (Exception ex)
            {
                throw new CertificateManagementManageabilityException("Failed to call " + methodName + ", " + ex.Message, methodName, machineAddress, CertificateManagementFailures.GeneralError, string.Empty, ex);
            }
            string returnValue = outParams.GetProperty("ReturnValue").ToString();
            if (returnValue != "0")
            {
                uint ptStatus;
                // If ReturnValue is not numeric, TryParse leaves ptStatus at 0, so the exception
                // then carries status 0.
                uint.TryParse(returnValue, out ptStatus);
                throw new CertificateManagementManageabilityException(methodName + " failed with status " + returnValue, methodName, machineAddress, CertificateManagementFailures.GeneralError, string.Empty, ptStatus);
            }
            return outParams;
        }

        /// <summary>
        /// The handle is the text after the last ": " of the InstanceID.
        /// </summary>
        private static string GetHandle(string instanceID)
        {
            // Example: "Intel(r) AMT Certificate: Handle: 12" gives "12", because +2 skips the
            // colon and the space. With no colon, LastIndexOf gives -1 and only the first
            // character is dropped.
            return instanceID.Substring(instanceID.LastIndexOf(":") + 2);
        }
    }
}
