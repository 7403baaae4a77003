using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.CertificateManagement;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Certificate store operations over CertificateManagementWSMAN. Every failure is rethrown
    /// with the method name as its source.
    /// </summary>
    internal class CertificateManagementManager : BaseImpl, ICertificateManagement, IDisposable
    {
        private ICertificateManagementInternal certificateManagementInternal;

        /// <summary>
        /// Whether the certificate given for each handle came with a private key. Entries are
        /// kept after the certificate is removed, because callers ask after a failed use.
        /// </summary>
        private Dictionary<string, bool> hasPrivateKey = new Dictionary<string, bool>();
        private bool _disposed;

        internal CertificateManagementManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            certificateManagementInternal = new CertificateManagementWSMAN(AMTInstance);
        }

        public bool ManageCertificateManually { get; set; }

        /// <summary>
        /// Returns the handle of the certificate in the store, adding it (and its private key, if
        /// it has one) when it is not there yet; isTemporaryCertificate tells whether this call
        /// added it.
        /// </summary>
        internal string AddCertificateWithRetHandle(X509Certificate2 certificate, out bool isTemporaryCertificate)
        {
            isTemporaryCertificate = false;
            try
            {
                string handle = certificateManagementInternal.GetCertificateHandle(certificate);
                if (handle == null)
                {
                    handle = certificateManagementInternal.AddCertificate(certificate);
                    isTemporaryCertificate = true;
                    if (certificate.HasPrivateKey)
                    {
                        try
                        {
                            certificateManagementInternal.AddKey(certificate);
                        }
                        catch (CertificateManagementManageabilityException ex) when (ex.PT_STATUS == (uint)PT_STATUS.PT_STATUS_DUPLICATE)
                        {
                            // Removing a certificate leaves its key in the store, so the key of a
                            // certificate added again is there already.
                        }
                    }
                }
                hasPrivateKey[handle] = certificate.HasPrivateKey;
                return handle;
            }
            catch (CertificateManagementManageabilityException ex)
            {
                throw new CertificateManagementManageabilityException(ex.Message, "AddCertificateWithRetHandle", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex);
            }
        }

        internal void RemoveCertificate(string handle)
        {
            try
            {
                certificateManagementInternal.RemoveCertificate(handle);
            }
            catch (CertificateManagementManageabilityException ex)
            {
                throw new CertificateManagementManageabilityException(ex.Message, "RemoveCertificate", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex);
            }
        }

        /// <summary>
        /// Whether the certificate given for this handle came with a private key; false for a
        /// handle this manager did not return.
        /// </summary>
        internal bool HasPrivateKey(string handle)
        {
            bool result;
            return hasPrivateKey.TryGetValue(handle, out result) && result;
        }

        /// <summary>
        /// Holds no resources; a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
