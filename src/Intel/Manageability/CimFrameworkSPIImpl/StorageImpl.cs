/** \ingroup Storage
 *  @{
 */

using System;
using System.Linq;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Storage;
using Intel.Manageability.ErrorCodes;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /** \class StorageImpl
     * \brief A <I>provisional<\I> implementation class for IStorage.
     * 
     */
     internal class StorageImpl : CimFrameworkBase, IStorage
    {
        private AMT_ThirdPartyDataStorageService _dataStorageService;
        private uint _mtu;

        /// <summary>
        /// Read once from the service in the constructor and cached; it is passed to every
        /// StorageApplicationImpl this class creates.
        /// </summary>
        public uint MTU
        {
            get 
            {
                return _mtu;
            }
        }

        /// <summary>
        /// Registers with the service and then makes two more calls that use the new session: one
        /// for the application handle and one for the free bytes. If either later call fails, an
        /// exception is thrown although the registration has already been made.
        /// </summary>
        public IStorageApplication RegisterApplication( 
            string enterpriseName,
            string vendorName,
            string appName,
            Guid uuid)
        {
            // Argument checking
            StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);

            string sessionHandle;

            // The Guid goes to the service as a hex string built by ConvertUUID, not in the usual
            // dashed Guid format.
            PT_STATUS ret = (PT_STATUS)_dataStorageService.RegisterApplication(
                    ConvertUUID(uuid.ToByteArray()),
                    vendorName,
                    appName,
                    enterpriseName,
                    out sessionHandle);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("RegisterApplication failed: " + StatusCodes.ToString(ret));
            }

            uint handle;
            ret = (PT_STATUS)_dataStorageService.GetCurrentApplicationHandle(sessionHandle, out handle);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetCurrentApplicationHandle failed: " + StatusCodes.ToString(ret));
            }

            uint bytesAvailable;
            ret = (PT_STATUS)_dataStorageService.GetBytesAvailable(sessionHandle, out bytesAvailable);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetBytesAvailable failed: " + StatusCodes.ToString(ret));
            }

            IStorageApplication storageApplication = new StorageApplicationImpl(
                enterpriseName,
                vendorName,
                appName,
                uuid,
                handle,
                true,
                bytesAvailable,
                sessionHandle,
                _mtu,
                _dataStorageService);

            return storageApplication;
        }
        
        /// <summary>
        /// Only builds a local description and makes no service call. Unlike RegisterApplication,
        /// it allows an empty enterprise name.
        /// </summary>
        public IApplicationInfo CreateApplication(
                string enterpriseName,
                string vendorName,
                string appName,
                Guid uuid,
                uint handle,
                bool handleIsvalid)
        {
            // Argument checking
            StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);

            ApplicationInfoImpl applicationInfo = new ApplicationInfoImpl(
                enterpriseName,
                vendorName,
                appName,
                uuid,
                handle,
                handleIsvalid);
            return applicationInfo;
        }

        /// <summary>
        /// Needs a working connection: it reads the service instance and its MTU at once, and
        /// throws ManageabilityException if the MTU cannot be read.
        /// </summary>
        public StorageImpl(AMTInstanceManager context)
        {
            this.Client = context.WsManClient;

            _dataStorageService = new AMT_ThirdPartyDataStorageService(Client);
            _dataStorageService.Get();
            PT_STATUS ret = (PT_STATUS)_dataStorageService.GetMTU(out _mtu);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetMTU failed: " + StatusCodes.ToString(ret));
            }
        }


        /**
         * Convert from a byte array to a string,
         * each byte is converted to a hex string and
         * '-' dashes are removed
         */
        public static String ConvertUUID(byte[] uuid)
        {
            // Bytes follow Guid.ToByteArray order, in which the first three fields are
            // byte-reversed. Example: bytes {0x01, 0xAB, 0xFF} become "01-AB-FF" and then
            // "01ABFF", so a 16-byte Guid gives 32 upper-case hex characters.
            String result = BitConverter.ToString(uuid);

            // Get rid of '-' dashes
            String[] fields = result.Split('-');
            result = string.Join("", fields);

            return result;
        }
    }
}
