/*
 * Manages the certificate store of a remote management device through its SOAP security
 * administration service. It adds private keys, certificates, trusted roots and TLS key chains,
 * reads stored blobs, finds handles by content, and removes single entries or all of them. The
 * constructor builds a version string and initializes both SOAP proxies from the instance
 * manager's connection data, and most store operations compare that version with 2.5 before
 * calling the service. Bulk methods list handles and call the single-item methods for each one,
 * recording failures and throwing one summary exception at the end. Numeric status codes become
 * CertificateManagementManageabilityException values that carry a failure category and a tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Common.Utils;

using Intel.Manageability.CertificateManagement;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;

using Intel.Manageability;
using Intel.Manageability.Events;

namespace Intel.Manageability.EOI
{
    /// <summary>
    /// Holds one security administration proxy and one event manager proxy per instance, both bound
    /// to the same connection, and releases both through IDisposable. Handles leave this class as
    /// decimal strings of the device's unsigned handles, and the methods that take a handle parse
    /// it back with Convert.ToUInt32. A non-numeric or negative handle string therefore raises a
    /// conversion error, which is wrapped wherever the method has a catch around the parse.
    /// </summary>
    internal class CertificateManagementEOI : ICertificateManagementInternal, IDisposable
    {
        /// <summary>
        /// Initialized with the same connection data as the security service and released in
        /// Dispose.
        /// </summary>
        private EventManagerInterface.EventManagerService eventManagerService;
        /// <summary>
        /// Proxy for the certificate store calls in this class. Methods either cast its numeric
        /// return to PT_STATUS or compare it with 0 to detect success.
        /// </summary>
        private SecurityAdministrationInterface.SecurityAdministrationService securityAdministrationService;
        
        /// <summary>
        /// Connection address, recorded in each exception as the machine the failure came from.
        /// </summary>
        private string machineAddress;
        /// <summary>
        /// Major and minor version joined with a dot, so 3 and 2 give "3.2". Utils.CompareVersions
        /// compares it with "2.5" to decide whether store operations go ahead.
        /// </summary>
        private string version;

        /// <summary>
        /// Implementation of Certificate Management Internal class
        /// </summary>
        /// <param name="amtInstanceManager">The amt instance manager</param>
        public CertificateManagementEOI(Impl.AMTInstanceManager amtInstanceManager)
        {
            // Built once here; the version gates in the other methods read this string and never
            // rebuild it.
            version = amtInstanceManager.MajorVersion + "." + amtInstanceManager.MinorVersion;
            // Kept only for error reporting; the proxies get their target from ConnectionInfoEX,
            // not from this field.
            machineAddress = amtInstanceManager.WsManConnection.Address;

            // Must be initialized before any store method runs, because every method calls this
            // proxy directly without further setup.
            securityAdministrationService = new SecurityAdministrationInterface.SecurityAdministrationService();
            // SOAPServiceInit binds the proxy to the device using the instance manager's extended
            // connection info.
            HLAPI.General.SOAPConnection.SOAPServiceInit(securityAdministrationService, amtInstanceManager.ConnectionInfoEX);

            // Set up the same way as the security proxy, so both share one connection
            // configuration.
            eventManagerService = new EventManagerInterface.EventManagerService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(eventManagerService, amtInstanceManager.ConnectionInfoEX);
        }

         /// <summary>
         /// Add a private key to Certificate store
         /// </summary>
         /// <param name="privateKey">The private key blob</param>
        public void AddPrivateKey(System.Security.SecureString privateKey)
        {
            // Decoding, the service call and the status checks all sit inside this try, so bad
            // Base64 text or a transport failure reaches the general catch below.
            try
            {
                SecurityAdministrationInterface.KeyPairType keypair = new SecurityAdministrationInterface.KeyPairType();
                // Only the DER bytes of the RSA key pair item are filled in; no other key fields
                // are set.
                keypair.Item = new SecurityAdministrationInterface.RSAKeyPairType();

               
                // The secure string must hold Base64 text. It is turned into plain text and
                // decoded into DER bytes, and invalid Base64 throws FormatException, which the
                // catch below reports as GeneralError.
                keypair.Item.DERKey = Convert.FromBase64String(privateKey.ConvertToString());

                // The handle returned by the store is neither kept nor returned, so callers get no
                // handle for the new key.
                uint keypairHandle;
                PT_STATUS status = (PT_STATUS)securityAdministrationService.CertStoreAddKey(keypair, out keypairHandle);
                // A duplicate key counts as success and the method returns quietly. A full store
                // maps to MaxLimitReached, and any other status maps to GeneralError.
                if (status != Intel.Manageability.ErrorCodes.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    if (status == Intel.Manageability.ErrorCodes.PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                        throw new CertificateManagementManageabilityException("There are already 7 private keys. Cannot create a new one.", "AddPrivateKey", machineAddress, CertificateManagementFailures.MaxLimitReached, string.Empty);
                    else if (status == PT_STATUS.PT_STATUS_DUPLICATE)
                        return;
                    else
                        throw new CertificateManagementManageabilityException("Failed to create the requested private key", "AddPrivateKey", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
                }

            }
            catch (CertificateManagementManageabilityException)
            {
                // Rethrowing unchanged keeps the specific failure category chosen above instead of
                // rewrapping it as GeneralError below.
                throw;
            }
            catch (Exception e)
            {
                // All other exceptions, including conversion and SOAP errors, are wrapped with the
                // original kept as the inner exception.
                throw new CertificateManagementManageabilityException("Failed to create the requested private key", "AddPrivateKey", machineAddress, CertificateManagementFailures.GeneralError,
                    "Check the connection with the AMT machine", e);
            }
        }
        /// <summary>
        /// Add a public key certificate to Certificate store
        /// </summary>
        /// <param name="publicKey">The public key blob</param>
        /// <param name="exist">bool value, true if the certificate exists</param>
        /// <returns>The public key handle</returns>

        public string AddPublicKeyCertificate(byte[] publicKey, out bool exist)
        {
            // Assigned first so the out parameter has a value on every path, including the paths
            // that throw.
            exist = false;
            try
            {
                // The certificate bytes are sent as given in X509cert; nothing here parses or
                // checks them.
                SecurityAdministrationInterface.CertificateType certificate = new SecurityAdministrationInterface.CertificateType();
                certificate.X509cert = publicKey;
                
                uint keyPairHandle;
                // On success the returned handle becomes the method's result as a decimal string,
                // so handle 12 becomes "12".
                PT_STATUS status = (PT_STATUS)securityAdministrationService.CertStoreAddCertificate(certificate, out keyPairHandle);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    // When the store reports its limit, the blob may already be stored. IsExist
                    // scans all stored certificates for an exact byte match, and a hit is reported
                    // as existing, with its handle, instead of as a failure.
                    if (status == PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                    {
                        if (IsExist(publicKey))
                        {
                            exist = true;
                            // Finding the handle repeats the scan, which costs another enumerate
                            // call plus one fetch per stored certificate.
                            return GetCertificateHandle(publicKey);
                        }
                        else
                            throw new CertificateManagementManageabilityException("There are already 7 certificates. Cannot create a new one.", "AddPublicKeyCertificate", machineAddress, CertificateManagementFailures.MaxLimitReached, string.Empty);
                    }
                    else if (status == PT_STATUS.PT_STATUS_DUPLICATE)
                    {
                        // A duplicate status does not carry the existing handle, so the handle is
                        // recovered by scanning the store for identical bytes.
                        exist = true;
                        return GetCertificateHandle(publicKey);
                    }
                    else
                        throw new CertificateManagementManageabilityException("Failed to create the requested certificate", "AddPublicKeyCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
                }
                // Reached only on PT_STATUS_SUCCESS; every other status has already returned or
                // thrown above.
                return keyPairHandle.ToString();
            }
            catch (CertificateManagementManageabilityException)
            {
                // Keeps the MaxLimitReached, DoesNotExist or GeneralError category from the
                // branches and lookups above intact.
                throw;
            }
            catch (Exception e)
            {
                // Transport errors and other untyped failures become GeneralError, with the
                // original exception attached as inner.
                throw new CertificateManagementManageabilityException("Failed to create the requested certificate", "AddPublicKeyCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }
        /// <summary>
        /// Add a trusted root certificate to Certificate store
        /// </summary>
        /// <param name="trustedRoot">The public key blob</param>
        /// <param name="exist">bool value, true if the certificate exists</param>
        /// <returns>The trusted root certificate handle</returns>
        public string AddTrustedRootCertificate(byte[] trustedRoot, out bool exist)
        {
            // Set before the try so every exit, normal or thrown, leaves the out parameter
            // defined.
            exist = false;
            try
            {
                SecurityAdministrationInterface.CertificateType certificate = new SecurityAdministrationInterface.CertificateType();
                // The root's raw bytes are passed through unchanged, just as for ordinary
                // certificates.
                certificate.X509cert = trustedRoot;

                uint keyPairHandle;
                // Trusted roots use their own add call and are found again through
                // EnumerateTrustedRootCertificates, not through the certificate store enumeration.
                PT_STATUS status = (PT_STATUS)securityAdministrationService.AddTrustedRootCertificate(certificate, out keyPairHandle);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    // Duplicate is checked before the limit here, the reverse of
                    // AddPublicKeyCertificate. The branches exclude each other, so the outcome is
                    // the same.
                    if (status == PT_STATUS.PT_STATUS_DUPLICATE)
                    {
                        exist = true;
                        return GetTrustedRootCertificateHandle(trustedRoot);
                    }
                    else if (status == PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                    {
                        // A full trusted-root list is scanned for these exact bytes, and the call
                        // fails with MaxLimitReached only when they are absent.
                        if (IsExistTrustedRoot(trustedRoot))
                        {
                            exist = true;
                            return GetTrustedRootCertificateHandle(trustedRoot);
                        }
                        else
                            throw new CertificateManagementManageabilityException("There are already 4 trusted root certificates. Cannot create a new one.", "AddTrustedRoot", machineAddress, CertificateManagementFailures.MaxLimitReached, string.Empty);
                    }
                    else
                        throw new CertificateManagementManageabilityException("Failed to create the requested trusted root", "AddTrustedRoot", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
                }
                // Reached only on success; the new root's handle is returned as a decimal string.
                return keyPairHandle.ToString();
            }
            catch (CertificateManagementManageabilityException)
            {
                // Keeps the category chosen in the branches above instead of flattening it to
                // GeneralError.
                throw;
            }
            catch (Exception e)
            {
                // Conversion and transport failures are wrapped with a connection tip and the
                // original as the inner exception.
                throw new CertificateManagementManageabilityException("Failed to create the requested trusted root certificate", "AddTrustedRoot", machineAddress, CertificateManagementFailures.GeneralError, 
                    "Check the connection with the AMT machine", e);
            }
        }

        /// <summary>
        /// Add a certificate chain to the certificate store
        /// </summary>
        /// <param name="chain">The certificates chain</param>
        /// <returns></returns>
        public string AddCertificatesChain(X509Certificate2[] chain)
        {
            //adding the private key entry if there is any
            SecurityAdministrationInterface.RsaKeyType rsaKey;
            // The first element is read without a length check, so an empty array throws
            // IndexOutOfRangeException. Apart from the status check at the end, this method does
            // not wrap exceptions in the manageability type.
            if (chain[0].HasPrivateKey)
            {
                //the private key always places first in the chain
                System.Security.Cryptography.RSAParameters parameters = ((System.Security.Cryptography.RSACryptoServiceProvider)chain[0].PrivateKey).ExportParameters(true);
                // Each RSA component is turned into Base64 so it can be held in a SecureString and
                // decoded again by GetHexaParameter.
                string p = Convert.ToBase64String(parameters.P);
                string q = Convert.ToBase64String(parameters.Q);
                string modulus = Convert.ToBase64String(parameters.Modulus);
                string exponent = Convert.ToBase64String(parameters.Exponent);

                // The four secure strings, and the tag string below, are disposed at the end of
                // their using blocks whether or not encoding throws.
                using (SecureString secureP = new SecureString())
                using (SecureString secureQ = new SecureString())
                using (SecureString secureModulus = new SecureString())
                using (SecureString secureExponent = new SecureString())
                {
                    // Characters are appended one at a time because SecureString has no
                    // constructor that takes a string.
                    foreach (char character in p)
                        secureP.AppendChar(character);
                    foreach (char character in q)
                        secureQ.AppendChar(character);
                    foreach (char character in modulus)
                        secureModulus.AppendChar(character);
                    foreach (char character in exponent)
                        secureExponent.AppendChar(character);


                    // Each call returns an 8-hex-digit byte count followed by the value's hex
                    // digits. An exponent with bytes 01 00 01 gives "00000003010001".
                    string pHexa = GetHexaParameter(secureP);
                    string qHexa = GetHexaParameter(secureQ);
                    string modulusHexa = GetHexaParameter(secureModulus);
                    string exponentHexa = GetHexaParameter(secureExponent);

                    // The tag holds P, Q, modulus and exponent in that order, each with its own
                    // length prefix. Changing the order changes the bytes sent to
                    // SetTLSKeyAndCertificate.
                    string privateKeyTag = pHexa + qHexa + modulusHexa + exponentHexa;

                    using (SecureString securePrivatekeyTag = new SecureString())
                    {
                        foreach (char character in privateKeyTag)
                            securePrivatekeyTag.AppendChar(character);
            
                        // The hex text is turned back into raw bytes, two digits per byte.
                        // Odd-length text would give null, which the next line records as length
                        // 0.
                        byte[] hexaPrivateKeyTag = HexStringToByteArray(securePrivatekeyTag);
                        uint length = (hexaPrivateKeyTag == null ? 0 : (uint)hexaPrivateKeyTag.Length);

                        // Length equals the byte count of Value, so a tag of 600 hex digits gives
                        // 300.
                        rsaKey = new SecurityAdministrationInterface.RsaKeyType();
                        rsaKey.Encoding = 31;
                        rsaKey.Length = length;
                        rsaKey.Value = hexaPrivateKeyTag;
                    }
                }
            }
            else
                rsaKey = null;

            //adding the rest of the chain
            SecurityAdministrationInterface.CertificateChainType chainBlob = new SecurityAdministrationInterface.CertificateChainType();
            // The chain blob carries its own encoding code, and Value holds the certificates
            // joined end to end.
            chainBlob.Encoding = 11;
            // Starts as null so the first certificate sizes the array and each later certificate
            // grows it.
            byte[] chainValue=null;
            
            // Each certificate is wrapped from Base64 text of its raw DER data; SingleCertificate
            // decides the byte form that GetBytes returns.
            SingleCertificate[]certificates = new SingleCertificate[chain.Length];

            for (int i = 0; i < chain.Length; i++)
                certificates[i] = new SingleCertificate(Convert.ToBase64String(chain[i].RawData));

            // Certificates are appended in array order, so chain[0], whose private key was read
            // above, comes first in the blob.
            for (int i=0;i<certificates.Length;i++)
            {
                byte[]singleCert = certificates[i].GetBytes();

                // Array.Resize on a null reference allocates a new array of the requested size, so
                // both branches leave chainValue exactly as long as the bytes appended so far.
                if (chainValue == null)
                    Array.Resize(ref chainValue, singleCert.Length);
                else
                    Array.Resize(ref chainValue, chainValue.Length + singleCert.Length);

                // Copies into the tail that was just added. With a first certificate of 800 bytes
                // and a second of 900, the array grows to 1700 and the second copy starts at
                // offset 800.
                Array.Copy(singleCert, 0, chainValue, chainValue.Length - singleCert.Length, singleCert.Length);
            }

            // chainValue is non-null here because the chain had at least one element; an empty
            // chain has already failed at chain[0].
            chainBlob.Length = (uint)chainValue.Length;
            chainBlob.Value = chainValue;

            // The key and the chain are set in one call. Any nonzero status is reported as
            // GeneralError, with no detail about which status came back.
            if (securityAdministrationService.SetTLSKeyAndCertificate(rsaKey, chainBlob) != 0)
                throw new CertificateManagementManageabilityException("Failed to add the certificate to the Certificate store",
                       "AddCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
            // This operation produces no handle, so a successful call returns an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Remove certificate from certificate store
        /// </summary>
        /// <param name="certificateHandle">The certificate  handle</param>
        public void RemoveCertificate(string certificateHandle)
        {        
            // The steps run in this order because matching keys are found by enumerating keys
            // against this certificate handle, which needs the certificate still stored.
            try
            {
                // If a key removal fails partway, the certificate stays in place and the keys
                // already removed stay removed.
                DeleteMatchKeys(certificateHandle);
                RemovePublicKeyCertificate(certificateHandle);
            }
            catch (CertificateManagementManageabilityException mex)
            {
                // The outer exception keeps the inner failure category and tip, so callers still
                // see NotPermitted or NotSupported from the step that failed.
                throw new CertificateManagementManageabilityException("Failed to remove the requested certificate", "RemoveCertificate", machineAddress, mex.Failure, mex.Tip, mex);
            }
        }

        /// <summary>
        /// Remove a private key from Certificate store
        /// </summary>
        /// <param name="privateKeyHandle">The handle of the private key</param>
        public void RemovePrivateKey(string privateKeyHandle)
        {
            // Removal is attempted only when the version string compares at or above "2.5", as
            // "2.6" or "3.0" do. A version of "2.1" gets NotSupported without contacting the
            // device.
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                PT_STATUS res;
                try
                {
                    // The handle is parsed inside the try, so a non-numeric handle is reported as
                    // NotPermitted with the FormatException inside, the same way as a transport
                    // failure.
                    res = (PT_STATUS)securityAdministrationService.CertStoreRemoveKey(Convert.ToUInt32(privateKeyHandle));
                }
                catch (Exception ex)
                {
                    throw new CertificateManagementManageabilityException("Failed to remove the requested private key", "RemovePrivateKey", machineAddress, CertificateManagementFailures.NotPermitted, string.Empty, ex);
                }
                // Any status other than success maps to NotPermitted, whatever its cause.
                if (res != Intel.Manageability.ErrorCodes.PT_STATUS.PT_STATUS_SUCCESS)
                    throw new CertificateManagementManageabilityException("Failed to remove the requested private key", "RemovePrivateKey", machineAddress, CertificateManagementFailures.NotPermitted, string.Empty);
            }
            else
            {
                // Below 2.5 nothing is sent to the device; the message includes the version string
                // for the caller.
                throw new CertificateManagementManageabilityException("Remove a private key is not supported in Intel AMT version " + version, "RemovePrivateKey", machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
            }
        }    
        /// <summary>
        /// Remove a public key certificate from certificate store
        /// </summary>
        /// <param name="publicKeyHandle">The handle of the public key </param>
        public void RemovePublicKeyCertificate(string publicKeyHandle)
        {
            // The flags delay throwing until after the try, so the status-based exceptions are not
            // caught and rewrapped as GeneralError by the catch below.
            bool succeed = true;
            bool permitted = true;

            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                try
                {
                    // The handle string is parsed back to the unsigned form the store uses; a bad
                    // string ends up in the catch below.
                    PT_STATUS res = (PT_STATUS)securityAdministrationService.CertStoreRemoveCertificate(Convert.ToUInt32(publicKeyHandle));
                    if (res != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        succeed = false;
                        // NOT_PERMITTED is singled out so the caller gets a tip about other
                        // services using the certificate; every other failure stays GeneralError.
                        if (res == PT_STATUS.PT_STATUS_NOT_PERMITTED)
                            permitted = false;
                    }
                }
                catch (Exception e)
                {
                    throw new CertificateManagementManageabilityException("Failed to remove the requested public key certificate", "RemovePublicKeyCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
                }

                // Checked before succeed, because a not-permitted result clears both flags and has
                // to be reported as NotPermitted rather than GeneralError.
                if (!permitted)
                    throw new CertificateManagementManageabilityException("Failed to remove the requested public key certificate", "RemovePublicKeyCertificate", machineAddress,
                        CertificateManagementFailures.NotPermitted, "Check if the requested public key is referenced by another service such as TLS or EAC.");

                // Covers every remaining non-success status, such as an unknown handle.
                if (!succeed)
                    throw new CertificateManagementManageabilityException("Failed to remove the requested public key certificate", "RemovePublicKeyCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
            }
            else
            {
                throw new CertificateManagementManageabilityException("Remove a public key certificate is not supported in Intel AMT version " + version, "RemovePublicKeyCertificate", machineAddress, 
                    CertificateManagementFailures.NotSupported, string.Empty);
            }
        }
        /// <summary>
        /// Remove a trusted root certificate from certificate store
        /// </summary>
        /// <param name="trustedRootHandle">The handle of the trusted root certificate</param>
        public void RemoveTrustedRootCertificate(string trustedRootHandle)
        {
            // Follows the same deferred-flag pattern as RemovePublicKeyCertificate but has no
            // version gate, so this path runs on any version.
            bool succeed = true;
            bool permitted = true;

            try
            {
                // Parsing and the service call share one try, so a malformed handle surfaces as
                // GeneralError with the parse error inside.
                PT_STATUS res = (PT_STATUS)securityAdministrationService.DeleteTrustedRootCertificate(Convert.ToUInt32(trustedRootHandle));
                if (res != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    succeed = false;
                    if (res == PT_STATUS.PT_STATUS_NOT_PERMITTED)
                        permitted = false;
                }
            }
            catch (Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to remove the requested trusted root certificate", "RemoveTrustedRootCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }

            // NotPermitted here carries a tip about mutual authentication modes instead of the
            // service-reference tip used for ordinary certificates.
            if (!permitted)
                throw new CertificateManagementManageabilityException("Failed to remove the requested trusted root certificate", "RemoveTrustedRootCertificate", machineAddress,
                    CertificateManagementFailures.NotPermitted, "Check if Network or Local Authentication Modes is set to Mutual Authentication.");

            if (!succeed)
                throw new CertificateManagementManageabilityException("Failed to remove the requested trusted root certificate", "RemoveTrustedRootCertificate", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
        }
        /// <summary>
        /// Remove all certificates from from certificate store
        /// </summary>
        public void RemoveAllCertificates(bool deleteMatchKeys)
        {
            // One flag covers both phases. A failure in the first phase does not stop the second,
            // so trusted roots are still attempted.
            bool succeed = true;
    
                // The gate applies to both phases, even though trusted-root removal on its own has
                // no version check.
                if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
                {
                    try
                    {
                        // deleteMatchKeys is passed through unchanged; when it is true, each
                        // certificate's private keys are removed before the certificate.
                        RemoveNonTrustedRootCertificates(deleteMatchKeys);
                    }
                    catch (CertificateManagementManageabilityException)
                    {
                        succeed = false;
                    }
                    try
                    {
                        // Trusted roots are removed after the other certificates, and both phases
                        // run to the end before any error is reported.
                        RemoveTrustedRootCertificates();
                    }
                    catch (CertificateManagementManageabilityException)
                    {
                        succeed = false;
                    }

                    // The specific failure categories from both phases are discarded and replaced
                    // by one NotPermitted, with a combined tip and a generic inner exception.
                    if (!succeed)
                        throw new CertificateManagementManageabilityException("Failed to delete all existing certificates", "RemoveAllCertificates", machineAddress, 
                            CertificateManagementFailures.NotPermitted, "Check if some certificates referenced by another service such as TLS or EAC, or if Network or Local Authentication Modes is set to Mutual Authentication.",
                            new Exceptions.ManageabilityException("The sender was not authorized to access the resource."));
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to delete all existing certificates. Remove all certificates is not supported in Intel AMT version " + version,
                        "RemoveAllCertificates", machineAddress, CertificateManagementFailures.NotSupported, "Try to use RemoveTrustedRootCertificates method.");
                }
        }
        /// <summary>
        /// Remove all none trusted root certificates from certificate store
        /// </summary>
        public void RemoveNonTrustedRootCertificates(bool deleteMatchKeys)
        {
            // Checked here and again inside GetCertificatesHandles; with a version below 2.5 this
            // outer branch throws first.
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                bool succeed = true;

                uint[] certificatesHandles;
                try
                {
                    // Handles are read once up front, so certificates added while the loop runs
                    // are not removed.
                    certificatesHandles = GetCertificatesHandles();
                    uint[] pkHandles;
                    for (int i = 0; i < certificatesHandles.Length; i++)
                    {
                        // Each handle gets its own try, so a certificate that cannot be removed
                        // does not stop the rest; the failure is only noted in succeed.
                        try
                        {
                            if (deleteMatchKeys)
                            {
                                // Keys are enumerated against this certificate handle. A nonzero
                                // status or a null list means there are no keys to delete, and the
                                // certificate is still removed.
                                if (securityAdministrationService.CertStoreEnumerateKeys(certificatesHandles[i], true, out pkHandles) == 0 && pkHandles != null)
                                {
                                    foreach (uint pk in pkHandles)
                                        RemovePrivateKey(pk.ToString());
                                }
                            }
                            // Runs after the key removals, and only if none of them threw, because
                            // a thrown key removal skips to the catch.
                            RemovePublicKeyCertificate(certificatesHandles[i].ToString());
                        }
                        catch (CertificateManagementManageabilityException)
                        {
                            succeed = false;
                        }
                        // Reset after each certificate; the next enumeration assigns it again
                        // through its out parameter.
                        pkHandles = null;
                    }
                }
                catch (CertificateManagementManageabilityException mex)
                {
                    // Only a failure to list the handles reaches here, because the loop body
                    // catches its own manageability exceptions.
                    throw new CertificateManagementManageabilityException("Failed to remove all nontrusted root certificates", "RemoveNonTrustedRootCertificates", machineAddress, mex.Failure, mex.Tip, mex);
                }

                // Thrown after all handles have been tried, and reports NotPermitted whichever
                // removal failed and for whatever reason.
                if (!succeed)
                        throw new CertificateManagementManageabilityException("Failed to delete all nontrusted root certificates", "RemoveNonTrustedRootCertificates", machineAddress,
                            CertificateManagementFailures.NotPermitted, "Check if some certificates referenced by another service such as TLS or EAC, or if Network or Local Authentication Modes is set to Mutual Authentication.", 
                            new Exceptions.ManageabilityException("The sender was not authorized to access the resource."));
            }
            else
            {
                throw new CertificateManagementManageabilityException("Failed to remove all nontrusted root certificates. Remove a public key certificate is not supported in Intel AMT version " 
                    + version, "RemoveNonTrustedRootCertificates", machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
            }
        }
        /// <summary>
        /// Remove all trusted root certificates from certificate store
        /// </summary>
        public void RemoveTrustedRootCertificates()
        {
            // Records whether any single removal failed, so the loop can finish before reporting.
            bool succeed = true;
            try
            {
                // Handles come from EnumerateTrustedRootCertificates. This method has no version
                // gate, matching RemoveTrustedRootCertificate.
                uint[] trustedRootsHandles = GetTrustedRootsCertificatesHandles();
                for (int i = 0; i < trustedRootsHandles.Length; i++)
                {
                    try
                    {
                        // Each removal parses the handle back from its decimal string and raises
                        // its own failure, which is only recorded here.
                        RemoveTrustedRootCertificate(trustedRootsHandles[i].ToString());
                    }
                    catch (CertificateManagementManageabilityException)
                    {
                        succeed = false;
                    }
                }
            }
            catch (CertificateManagementManageabilityException mex)
            {
                // Reached only when listing the handles fails; the category and tip from that
                // failure carry over.
                throw new CertificateManagementManageabilityException("Failed to remove all trusted root certificates", "RemoveTrustedRootCertificates", machineAddress, mex.Failure, mex.Tip, mex);
            }

            // Any failed removal turns into one NotPermitted after the whole list has been
            // processed.
            if (!succeed)
                throw new CertificateManagementManageabilityException("Failed to delete all trusted root certificates",
                    "RemoveTrustedRootCertificates", machineAddress, CertificateManagementFailures.NotPermitted, string.Empty);
        }

        /// <summary>
        /// Get the blobs of all the certificates (trusted root and none-trused root inside the machine)
        /// </summary>
        /// <returns>List of certificates blobs</returns>
        public List<string> GetAllCertificatesBlobs()
        {
            // The results are Base64 strings of raw certificate bytes, with ordinary certificates
            // first and trusted roots after them.
            List<string> certificates = new List<string>();
            try
            {
                // With a version below 2.5 neither list is read, and the tip points to the
                // trusted-root method instead.
                if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
                {
                    certificates.AddRange(GetAllNonTrustedRootBlobs());
                    certificates.AddRange(GetAllTrustedRootsBlobs());
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Get all certificates is not supported in Intel AMT version " + version, "GetAllCertificates", machineAddress, CertificateManagementFailures.NotSupported, "Try to use GetTrustedRootCertificates method.");
                }
            }
            catch (CertificateManagementManageabilityException mex)
            {
                // The rethrow keeps the message, origin, category and tip but names this method as
                // the operation; the caught exception is not attached as inner.
                throw new CertificateManagementManageabilityException(mex.Message, "GetAllCertificatesBlobs", mex.MachineOrigin, mex.Failure, mex.Tip);
            }

            return certificates;
        }

        /// <summary>
        /// Get the blobs of all the trusted root certificates inside the machine
        /// </summary>
        /// <returns>List of certificates blobs</returns>
        public List<string> GetAllTrustedRootsBlobs()
        {
            List<string> trustedRoots = new List<string>();
            uint[] trustedRootsHandles;
            // Replaced by each GetTrustedRootCertificate call through its out parameter.
            SecurityAdministrationInterface.CertificateType trustedRootPublicKey = new SecurityAdministrationInterface.CertificateType();
            string trustedRoot;
            bool succeed = true;
            try
            {
                // There is no version gate here; trusted roots are listed on any version.
                trustedRootsHandles = GetTrustedRootsCertificatesHandles();
                for (int i = 0; i < trustedRootsHandles.Length; i++)
                {
                    // A failed fetch does not stop the loop, so the remaining roots are still
                    // read, but the list is discarded at the end because succeed is false.
                    if (securityAdministrationService.GetTrustedRootCertificate(trustedRootsHandles[i], out trustedRootPublicKey) == 0)
                    {
                        // A 900-byte certificate becomes 1200 Base64 characters.
                        trustedRoot = Convert.ToBase64String(trustedRootPublicKey.X509cert);
                        trustedRoots.Add(trustedRoot);
                    }
                    else
                    {
                        succeed = false;
                    }
                }
            }
            catch (CertificateManagementManageabilityException mex)
            {
                throw new CertificateManagementManageabilityException(mex.Message, "GetAllTrustedRootsBlobs", machineAddress, mex.Failure, mex.Tip, mex);
            }
            catch (Exception e)
            {
                // Transport errors use the exception's own message as the outer message and add a
                // connection tip.
                throw new CertificateManagementManageabilityException(e.Message, "GetAllTrustedRootsBlobs", machineAddress, CertificateManagementFailures.GeneralError, 
                    "Check the connection with the AMT machine", e);
            }

            // The list is returned only when every fetch succeeded; a partial list is never handed
            // back.
            if (succeed)
                return trustedRoots;
            else
                throw new CertificateManagementManageabilityException("Failed to get all trusted root certificates", "GetAllTrustedRootsBlobs", machineAddress, CertificateManagementFailures.GeneralError, 
                    "Check the connection with the AMT machine");
        }
        /// <summary>
        /// Get the blobs of all the none trinsed roots inside the machine
        /// </summary>
        /// <returns>List of certificates blobs</returns>
        public List<string> GetAllNonTrustedRootBlobs()
        {
            bool succeed = true;
            // Below 2.5 no call is made and NotSupported is thrown from the else branch.
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                List<string> nonTrustedRoots = new List<string>();
                uint[] certificatesHandles;
                SecurityAdministrationInterface.CertificateType certificate = new SecurityAdministrationInterface.CertificateType();
                try
                {

                    // GetCertificatesHandles checks the version again and wraps its own failures
                    // as GeneralError.
                    certificatesHandles = GetCertificatesHandles();
                    for (int i = 0; i < certificatesHandles.Length; i++)
                    {
                        // Unlike the trusted-root reader, this loop ends at the first failed
                        // fetch.
                        if (securityAdministrationService.CertStoreGetCertificate(certificatesHandles[i], out certificate) == 0)
                        {
                            nonTrustedRoots.Add(Convert.ToBase64String(certificate.X509cert));
                        }
                        else
                        {
                            succeed = false;
                            break;
                        }
                    }
                }
                catch (CertificateManagementManageabilityException mex)
                {
                    // Manageability exceptions keep their machine origin. Other exceptions are
                    // reduced to GeneralError without the original attached.
                    throw new CertificateManagementManageabilityException(mex.Message, "GetAllNoneTrustedRootBlobs", mex.MachineOrigin, mex.Failure, mex.Tip, mex);
                }
                catch (Exception e)
                {
                    throw new CertificateManagementManageabilityException(e.Message, "GetAllNoneTrustedRootBlobs", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
                }
                // A single unreadable certificate fails the whole call, even though earlier blobs
                // were read.
                if(!succeed)
                    throw new CertificateManagementManageabilityException("Failed to get all certificates", "GetAllNoneTrustedRootBlobs",
                        machineAddress, CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
            
                return nonTrustedRoots;
            }
            else
                throw new CertificateManagementManageabilityException("Get none trusted root certificates is not supported in Intel AMT version " + version,
                        "GetAllNonTrustedRootBlobs", machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
        }
        /// <summary>
        /// Get the blob of a certain certificate
        /// </summary>
        /// <param name="handle">The certificate handle</param>
        /// <returns></returns>
        public byte[] GetCertificateBlob(string handle)
        {
            // Assigned only on the success path inside the gate; every other path throws.
            byte[] certificate;
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                try
                {
                    SecurityAdministrationInterface.CertificateType certificateItem = new SecurityAdministrationInterface.CertificateType();
                    // The result is compared as a raw uint, not cast to PT_STATUS, so the codes
                    // below are matched numerically.
                    uint result = securityAdministrationService.CertStoreGetCertificate(Convert.ToUInt32(handle), out certificateItem);
                  
                    // Both specific throws are inside the try, so the catch below wraps them
                    // again. Callers see the generic message with the specific one as the inner
                    // exception.
                    if (result == (uint)PT_STATUS.PT_STATUS_INVALID_PARAMETER)
                        throw new CertificateManagementManageabilityException("Failed to get the required certificate for an invalid inserted handle", "GetPublicKeyBlob", machineAddress, CertificateManagementFailures.GeneralError, "Check the inserted handle.");
                    else if (result == 4096)
                        throw new CertificateManagementManageabilityException("Failed to get the required certificate. An internal error occurred in the Intel AMT device during this operation.", "GetPublicKeyBlob", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);

                    certificate = certificateItem.X509cert;
                }
                catch (Exception e)
                {
                    // Also wraps parse errors from a non-numeric handle string.
                    throw new CertificateManagementManageabilityException("Failed to get the required certificate", "GetCertificateBlob", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
                }
            }
            else
            {
                throw new CertificateManagementManageabilityException("Get a certificate is not supported in Intel AMT version " + version, "GetCertificateBlob", machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
            }

            return certificate;
        }

        /// <summary>
        /// Get the blob of a certain trusted root certificate
        /// </summary>
        /// <param name="handle">The certificate handle</param>
        /// <returns></returns>
        public byte[] GetTrustedRootBlob(string handle)
        {
            byte[] certificate;
            // Guarded by the same "2.5" comparison as the ordinary certificate reader.
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                try
                {
                    SecurityAdministrationInterface.CertificateType certificateItem = new SecurityAdministrationInterface.CertificateType();
                    // Follows the same steps as GetCertificateBlob but reads through
                    // GetTrustedRootCertificate.
                    uint result = securityAdministrationService.GetTrustedRootCertificate(Convert.ToUInt32(handle), out certificateItem);
                    // These throws are caught and rewrapped by the catch below, the same as in
                    // GetCertificateBlob.
                    if (result == (uint)PT_STATUS.PT_STATUS_INVALID_PARAMETER)
                        throw new CertificateManagementManageabilityException("Failed to get the required trusted root certificate for an invalid inserted handle", "GetPublicKeyBlob", machineAddress, CertificateManagementFailures.GeneralError, "Check the inserted handle.");
                    else if (result == 4096)
                        throw new CertificateManagementManageabilityException("Failed to get the required trusted root certificate. An internal error occurred in the Intel AMT device during this operation.", "GetPublicKeyBlob", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);

                    certificate = certificateItem.X509cert;
                }
                catch (Exception e)
                {
                    throw new CertificateManagementManageabilityException("Failed to get the required trusted root certificate", "GetTrustedRootBlob", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
                }
            }
            else
            {
                throw new CertificateManagementManageabilityException("Get a certificate is not supported in Intel AMT version " + version, "RemovePublicKeyCertificate", machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
            }

            return certificate;
        }

        /// <summary>
        /// Get the handle of a certain certificate
        /// </summary>
        /// <param name="certificateBlob">The certificate blob</param>
        /// <returns></returns>
        public string GetCertificateHandle(byte[] certificateBlob)
        {
            uint[] handles;
            SecurityAdministrationInterface.CertificateType certificate = new SecurityAdministrationInterface.CertificateType();

            try
            {
                // Null filters list every stored certificate. Each one is then fetched and
                // compared byte for byte, so every step is a device round trip and the cost grows
                // with the size of the store.
                if (securityAdministrationService.CertStoreEnumerateCertificates(null, null, null, out handles) == 0)
                {
                    for (int i = 0; i < handles.Length; i++)
                    {
                        if (securityAdministrationService.CertStoreGetCertificate(handles[i], out certificate) == 0)
                        {
                            // Comparing lengths first skips the byte comparison for blobs of a
                            // different size.
                            if (certificate.X509cert.Length == certificateBlob.Length &&
                                Utils.Utils.ByteArrayCompare(certificate.X509cert, certificateBlob))
                            {
                                // The first match wins; if identical blobs were stored twice, the
                                // one earlier in the enumeration order is returned.
                                return handles[i].ToString();
                            }
                        }
                        else
                        {
                            // A single failed fetch ends the whole search instead of skipping that
                            // handle.
                            throw new CertificateManagementManageabilityException("Failed to get the certificate", "GetCertificateHandle", machineAddress,
                                CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                        }
                    }

                    // Reached when every stored certificate was compared without a match.
                    // DoesNotExist lets callers tell absence apart from an error.
                    throw new CertificateManagementManageabilityException("The requested certificate key was not found", "GetCertificateHandle", machineAddress, CertificateManagementFailures.DoesNotExist, string.Empty);
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to get all existing certificates", "GetCertificateHandle", machineAddress,
                        CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                // Keeps DoesNotExist separate from the GeneralError wrapping below.
                throw;
            }
            catch (Exception e)
            {
                // A null certificateBlob fails at the length check and is reported here as
                // GeneralError.
                throw new CertificateManagementManageabilityException("Failed to get the requested public key certificate handle", "GetCertificateHandle", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Get the handle of a certain trusted root certificate
        /// </summary>
        /// <param name="certificateBlob">The trusted root certificate blob</param>
        /// <returns></returns>
        public string GetTrustedRootCertificateHandle(byte[] certificateBlob)
        {
            try
            {
                uint[] handles;
                SecurityAdministrationInterface.CertificateType certificate = new SecurityAdministrationInterface.CertificateType();

                // Walks the trusted-root list instead of the certificate store; otherwise the
                // search follows GetCertificateHandle.
                if (securityAdministrationService.EnumerateTrustedRootCertificates(out handles) == 0)
                {
                    for (int i = 0; i < handles.Length; i++)
                    {
                        if (securityAdministrationService.GetTrustedRootCertificate(handles[i], out certificate) == 0)
                        {
                            // There is no length pre-check here; the whole comparison is left to
                            // ByteArrayCompare.
                            if (Utils.Utils.ByteArrayCompare(certificateBlob, certificate.X509cert))
                            {
                                return handles[i].ToString();
                            }
                        }
                        else
                        {
                            throw new CertificateManagementManageabilityException("Failed to get the trusted root certificate", "GetTrustedRootCertificateHandle", machineAddress,
                                CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                        }
                    }
                    // Every root was read and none matched, so the caller can tell absence apart
                    // from a read error.
                    throw new CertificateManagementManageabilityException("The requested trusted root certificate was not found", "GetTrustedRootCertificateHandle", machineAddress,
                        CertificateManagementFailures.DoesNotExist, string.Empty);
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to get all existing trusted root certificates", "GetTrustedRootCertificateHandle", machineAddress,
                        CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Transport and null-input errors end up here, with the original exception as
                // inner.
                throw new CertificateManagementManageabilityException("Failed to get the requested trusted root certificate handle", "GetTrustedRootCertificateHandle",
                    machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }
        /// <summary>
        /// Checks if the specified certificate contains private key
        /// </summary>
        /// <param name="certificateHandle">The certificate handle</param>
        /// <returns>true if the certificate contains the matching private key</returns>
        public bool HasPrivateKey(string certificateHandle)
        {
            uint[] handles;
            PT_STATUS res;
            try
            {
                // The certificate handle and true are passed the same way as in DeleteMatchKeys
                // and RemoveNonTrustedRootCertificates, where they are used to list the keys that
                // match a certificate.
                res = (PT_STATUS)securityAdministrationService.CertStoreEnumerateKeys(Convert.ToUInt32(certificateHandle), true, out handles);
            }
            catch(Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to check if the certificate has matching private key.", "HasPrivateKey", machineAddress, CertificateManagementFailures.GeneralError, "Check the connection with the  AMT machine",e);
            }

            // Only a success status gives an answer; any other status throws instead of returning
            // false.
            if (res == Intel.Manageability.ErrorCodes.PT_STATUS.PT_STATUS_SUCCESS)
            {
                // The answer depends on handles being non-null, not on how many entries it holds.
                if (handles != null)
                    return true;
                else
                    return false;
            }
            else
                throw new CertificateManagementManageabilityException("Failed to check if the certificate has matching private key.", "HasPrivateKey", machineAddress,
                    CertificateManagementFailures.GeneralError, "Check the connection with the  AMT machine");
        }


        /// <summary>
        /// Returns all the certificate in the non-volatile memory (none trusted roots)
        /// </summary>
        /// <returns></returns>
        private uint[] GetCertificatesHandles()
        {
            // Every bulk reader and bulk remover of ordinary certificates depends on this gate.
            if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
            {
                try
                {
                    uint[] handles;
                    // Null filters request the whole list without narrowing it.
                    PT_STATUS status = (PT_STATUS)securityAdministrationService.CertStoreEnumerateCertificates(null, null, null, out handles);
                    if (status == PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        return handles;
                    }
                    else
                        throw new CertificateManagementManageabilityException("Failed to get all existing certificates handles", "GetCertificatesHandles", machineAddress,
                            CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                }
                catch (Exception e)
                {
                    throw new CertificateManagementManageabilityException("Failed to get all existing certificates handles", "GetCertificatesHandles",
                        machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
                }
            }
            else
            {
                throw new CertificateManagementManageabilityException("Return the handles of all certificates is not supported in Intel AMT version " + version, "GetCertificatesHandles",
                         machineAddress, CertificateManagementFailures.NotSupported, string.Empty);
            }
        }
        /// <summary>
        /// Returns all the trusted roots certificate handles
        /// </summary>
        /// <returns></returns>
        private uint[] GetTrustedRootsCertificatesHandles()
        {
            try
            {
                uint[] certificatesHandles;
                // Zero means success, and the returned array is handed over as received.
                if (securityAdministrationService.EnumerateTrustedRootCertificates(out certificatesHandles) == 0)
                {
                    return certificatesHandles;
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to get all existing trusted roots certificates handles ", "GetTrustedRootsCertificatesHandles", machineAddress,
                        CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                // Keeps the connection tip of the status failure above instead of wrapping it
                // again.
                throw;
            }
            catch (Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to get all existing trusted roots certificates handles", "GetTrustedRootsCertificatesHandles", machineAddress,
                   CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }
        #region PrivateKeys
        /// <summary>
        /// Builds one length-prefixed hex field of the private key tag assembled in
        /// AddCertificatesChain.
        /// </summary>
        private string GetHexaParameter(SecureString data)
        {
            // ConvertToString zeroes and frees the unmanaged copy it reads the text from.
            byte[] parameter = Convert.FromBase64String(data.ConvertToString());
            // An empty component cannot be encoded and raises GeneralError.
            if (parameter.Length > 0)
            {
                string neg = "00";
                // BitConverter.ToString gives pairs such as "01-00-01"; removing the dashes leaves
                // two hex digits per byte.
                string hexaValue = BitConverter.ToString(parameter);
                hexaValue = hexaValue.Replace("-", "");
                if (hexaValue.Length % 2 == 0)
                {
                    // Converts the first hex digit to binary text and prepends one zero byte,
                    // "00", when that text starts with 1.
                    if (Convert.ToString(Convert.ToInt64((hexaValue[0] + ""), 16), 2).StartsWith("1"))
                    {
                        hexaValue = neg + hexaValue;
                    }
                }
                else
                    hexaValue = "0" + hexaValue;
                // The prefix counts bytes after any padding. A 128-byte value starting with C3
                // gains "00", becomes 129 bytes, and gets the prefix 00000081.
                byte[] length = BitConverter.GetBytes(hexaValue.Length / 2);
                // BitConverter follows the host's byte order, so reversing gives the most
                // significant byte first on little-endian hosts.
                Array.Reverse(length);
                return BitConverter.ToString(length).Replace("-", "") + hexaValue;
            }
            else
                throw new CertificateManagementManageabilityException("Cannot convert an empty parameter", "GetHexaParameter", machineAddress, CertificateManagementFailures.GeneralError, string.Empty);
        }
        /// <summary>
        /// Convert  hexadecimal SecureString  to byte array
        /// </summary>
        /// <param name="data">The string to convert</param>
        /// <returns>byte array</returns>
        private static byte[] HexStringToByteArray(SecureString data)
        {
            // Stays null for odd-length input, so callers have to handle null;
            // AddCertificatesChain turns it into a length of 0.
            byte[] bytes = null;
            string hexText = data.ConvertToString();

            if (hexText.Length % 2 == 0)
            {
                bytes = new byte[hexText.Length / 2];
                for (int i = 0; i < hexText.Length / 2; i++)
                    bytes[i] = Convert.ToByte(hexText.Substring(i * 2, 2), 16);
            }

            return bytes;
        }
        #endregion

        /// <summary>
        /// Delete the private keys that match to the given certificate handle
        /// </summary>
        /// <param name="certificateHandle">The handle of the public key</param>
        private void DeleteMatchKeys(string certificateHandle)
        {
            uint[] handlesPk = null;
            try
            {
                // A zero status with a non-null list means keys match this certificate. Any other
                // outcome is treated as nothing to delete, not as an error.
                if (securityAdministrationService.CertStoreEnumerateKeys(Convert.ToUInt32(certificateHandle), true, out handlesPk) == 0 && handlesPk != null)
                {
                    foreach (uint pk in handlesPk)
                        RemovePrivateKey(pk.ToString());
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                // Keeps NotPermitted or NotSupported from RemovePrivateKey for RemoveCertificate
                // to pass on.
                throw;
            }
            catch (Exception e)
            {
                // Handle parsing and transport errors are reported as GeneralError with a
                // connection tip.
                throw new CertificateManagementManageabilityException("Failed to get the matching keys", "DeleteMatchKeys", machineAddress,
                    CertificateManagementFailures.GeneralError, "Check the connection with the  AMT machine",e);
            }
        }
        /// <summary>
        /// Checks if the given private key exists in Certificate Store
        /// </summary>
        /// <param name="privateKey">The private key blob</param>
        /// <returns>true if the private key exist</returns>
        private bool IsExist(SecureString privateKey)
        {
            uint[] keyHandles=null;
            uint[] certificateHandles = GetCertificatesHandles();
            SecurityAdministrationInterface.CertificateType privateKeyBlob = new SecurityAdministrationInterface.CertificateType();
            bool succeed=true;

            try
            {
                for (int i = 0; i < certificateHandles.Length && succeed; i++)
                {
                    if (securityAdministrationService.CertStoreEnumerateKeys(certificateHandles[i], true, out keyHandles) == 0)
                    {
                        if (keyHandles != null)
                        {
                            foreach (uint key in keyHandles)
                            {
                                if (securityAdministrationService.CertStoreGetCertificate(key, out privateKeyBlob) == 0)
                                {
                                    if (privateKeyBlob.X509cert.Length == privateKey.Length &&
                                        Utils.Utils.ByteArrayCompare(privateKeyBlob.X509cert, Utils.Utils.ConvertStringToByteArray(privateKey.ConvertToString())))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    succeed = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        succeed = false;
                        break;
                    }
                    keyHandles = null;
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to check if the certificate exist.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, string.Empty,e);
            }

            if(succeed )
                return false ;
            else
                throw new CertificateManagementManageabilityException("Failed to check if the certificate exist.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, "Check the connection with the AMT machine");
        }
        /// <summary>
        /// Checks if the given certificate exists in Certificate Store
        /// </summary>
        /// <param name="certificate">The certificate blob</param>
        /// <returns>true if the certificate exist</returns>
        private bool IsExist(byte[] certificate)
        {
            uint[] certificateHandles;
            SecurityAdministrationInterface.CertificateType certificateBlob = new SecurityAdministrationInterface.CertificateType();
            try
            {
                // Enumerates every stored certificate with no filter and compares each blob's
                // bytes with the input.
                if (securityAdministrationService.CertStoreEnumerateCertificates(null, null, null, out certificateHandles) == 0)
                {
                    for (int i = 0; i < certificateHandles.Length; i ++)
                    {
                        if (securityAdministrationService.CertStoreGetCertificate(certificateHandles[i], out certificateBlob) == 0)
                        {
                            if (certificateBlob.X509cert.Length == certificate.Length 
                                && Utils.Utils.ByteArrayCompare(certificateBlob.X509cert,certificate))
                            {
                                // Returns on the first exact match without reading the remaining
                                // certificates.
                                return true;
                            }
                        }
                        else
                        {
                            // A failed fetch throws instead of returning false, so an unreadable
                            // entry is not mistaken for absence.
                            throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, 
                                "Check the connection with the Intel AMT machine");
                        }
                    }
                    // Every handle was read and none matched; an empty store also ends here.
                    return false;
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, 
                        "Check the connection with the Intel AMT machine");
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }
        /// <summary>
        /// Checks if the given trusted root certificate exists in Certificate Store
        /// </summary>
        /// <param name="certificate">The certificate blob</param>
        /// <returns>true if the certificate exist</returns>
        private bool IsExistTrustedRoot(byte[] certificate)
        {
            uint[] certificateHandles;
            SecurityAdministrationInterface.CertificateType certificateBlob = new SecurityAdministrationInterface.CertificateType();
            try
            {
                // Mirrors IsExist for ordinary certificates but walks the trusted-root list;
                // AddTrustedRootCertificate calls it when that list is full.
                if (securityAdministrationService.EnumerateTrustedRootCertificates(out certificateHandles) == 0)
                {
                    for (int i = 0; i < certificateHandles.Length; i++)
                    {
                        if (securityAdministrationService.GetTrustedRootCertificate(certificateHandles[i], out certificateBlob) == 0)
                        {
                            if (certificateBlob.X509cert.Length == certificate.Length
                                && Utils.Utils.ByteArrayCompare(certificateBlob.X509cert, certificate))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // These errors use the operation name "IsExist", the same name as the
                            // ordinary certificate check.
                            throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError,
                                "Check the connection with the Intel AMT machine");
                        }
                    }
                    return false;
                }
                else
                {
                    throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError,
                        "Check the connection with the Intel AMT machine");
                }
            }
            catch (CertificateManagementManageabilityException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CertificateManagementManageabilityException("Failed to check if the certificate exists.", "IsExist", machineAddress, CertificateManagementFailures.GeneralError, string.Empty, e);
            }
        }


        #region Dispose
        /// <summary>
        /// Stops the disposal steps from running more than once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Implementation of the dispose 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                // The proxies are managed objects, so they are disposed only on the explicit path
                // and not during finalization.
                if (disposing)
                {
                    if (eventManagerService != null)
                    {
                        eventManagerService.Dispose();
                    }
                    if (securityAdministrationService != null)
                    {
                        securityAdministrationService.Dispose();
                    }
                }
            }
            // Set on every call, whether or not disposing is true.
            _disposed = true;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup that releases both SOAP proxies.
            Dispose(true);
            // Tells the runtime that finalization is no longer needed, because cleanup has already
            // run.
            System.GC.SuppressFinalize(this);
        }
        #endregion

    }
}
