/*
 * Holds a full description of a storage application: its names, partner flag, application and
 * FPACL handles with their validity flags, and its allocated and available byte counts. The
 * constructor checks the names against MTU_MAX_CHARS_MINUS_NULL before it stores anything. An
 * empty enterprise name is allowed, but empty vendor or application names are not.
 */
using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Impl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.CimFrameworkSPIImpl;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Manageability.Storage.Admin
{
    internal class FullApplicationInfoImpl : ApplicationInfoImpl, IFullApplicationInfo
    {
        /// <summary>
        /// Stored together with _fpaclHandleValid and internal rather than public, so other classes
        /// in the assembly can read or change them directly.
        /// </summary>
        internal uint _fpaclHandle;
        internal bool _fpaclHandleValid;

        /// <summary>
        /// The three setters are internal, so code in the same assembly can change these values
        /// after construction.
        /// </summary>
        public bool IsPartner { get; internal set; }
        public uint AllocatedBytes { get; internal set; }
        public uint BytesAvailable { get; internal set; }

        public FullApplicationInfoImpl(
            string enterpriseName,
            string vendorName,
            string appName,
            bool isPartner,
            Guid uuid,
            uint handle,
            bool handleIsValid,
            uint fpaclHandle,
            bool fpaclHandleValid,
            uint allocatedBytes,
            uint bytesAvailable)
            : base(enterpriseName, vendorName, appName, uuid, handle, handleIsValid)
        {
            StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyAllowed, CimFrameworkSPIImpl.StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, CimFrameworkSPIImpl.StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, CimFrameworkSPIImpl.StorageHelper.MTU_MAX_CHARS_MINUS_NULL);

            _fpaclHandle = fpaclHandle;
            _fpaclHandleValid = fpaclHandleValid;

            AllocatedBytes = allocatedBytes;
            BytesAvailable = bytesAvailable;
            IsPartner = isPartner;
        }
    }
}
