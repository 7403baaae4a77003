/*
 * Exposes the configuration features of one AMT device. Setup and Unprovision go straight to a
 * CimConfigWSMAN built in the constructor. The ACL, network admin, certificate management and
 * wireless managers are each created on first access through the internal properties and then
 * reused, all built on the same AMTInstance. Wireless access first checks the firmware version.
 * Dispose releases only the managers that were actually created.
 */
using Intel.Manageability.Impl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;
using System;
using System.Security;
using Intel.Manageability.ACL;
using Intel.Manageability.CertificateManagement;
using Intel.Manageability.NetworkAdmin;
using Intel.Manageability;
using HLAPI.Interface;
using HLAPI.Wireless;

namespace HLAPI.Config
{
    /// <summary>
    /// Implements IConfig
    /// </summary>
    internal class ConfigManager : BaseImpl, IConfig, IDisposable
    {
        /// <summary>
        /// These manager fields stay null until their property is first read, which is why Dispose
        /// uses null-conditional calls on each of them.
        /// </summary>
        private Intel.Manageability.ACL.ACLManager aclManager;
        private CimConfigWSMAN configWSMAN;
        private Intel.Manageability.Impl.NetworkAdminManager networkAdminManager;

        private HLAPI.Wireless.WirelessManager wirelessManager;
        private Intel.Manageability.Impl.CertificateManagementManager certificateManagementManager;
        /// <summary>
        /// Format string whose {0} slot is filled with the feature name, for example "Wireless".
        /// </summary>
        private const string NOT_SUPPORTED_EXCEPTION = "{0} is not supported by the Intel AMT device.";
        private bool _disposed;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="context">Context</param>
        public ConfigManager(AMTInstanceManager context)
            : base(context)
        {
            // Created eagerly, unlike the managers, because Setup and Unprovision call it
            // directly.
            configWSMAN = new CimConfigWSMAN(context);
        }

        /// <summary>
        ///gets the IACL implementation
        /// </summary>
        public IACL ACL => AclManager;


        ///<summary>
        /// gets the INetworkAdmin implementation
        ///</summary>
        public INetworkAdmin NetworkAdmin => NetworkAdminManager;

        /// <summary>
        ///gets the ICertificateManagement implementation
        /// </summary>
        public ICertificateManagement CertificateManagement => CertificateManagementManager;

        /// <summary>
        /// To support interface IConfig
        /// </summary>
        public IWireless Wireless => WirelessManager;

        /// <summary>
        /// Setup
        /// </summary>
        /// <param name="newAdminPassword">admin password</param>
        /// <returns>Success indication</returns>
        public void Setup(SecureString newAdminPassword)
        {
            configWSMAN.Setup(newAdminPassword);
        }

        /// <summary>
        /// UnProvision
        /// </summary>
        /// <param name="mode">Provisioning mode</param>
        /// <returns>Success indicator</returns>
        public void Unprovision(UnprovisionMode mode)
        {
            configWSMAN.Unprovision(mode);
        }

        internal ACLManager AclManager
        {
            get
            {
                // Built on the first read and the same instance is returned afterwards. The three
                // managers below follow the same pattern.
                if (aclManager == null)
                {
                    aclManager = new ACLManager(AMTInstance);
                }
                return aclManager;
            }
        }

        internal CertificateManagementManager CertificateManagementManager
        {
            get
            {
                if (certificateManagementManager == null)
                {
                    certificateManagementManager = new CertificateManagementManager(AMTInstance);
                }
                return certificateManagementManager;
            }
        }

        internal NetworkAdminManager NetworkAdminManager
        {
            get
            {
                if (networkAdminManager == null)
                {
                    networkAdminManager = new NetworkAdminManager(AMTInstance);
                }
                return networkAdminManager;
            }
        }

        internal WirelessManager WirelessManager
        {
            get
            {
                // The version check runs on every read, before the cached instance is looked at,
                // so unsupported firmware always gets ManageabilityFeatureNotSupportedException
                // and never a manager.
                if (!WirelessSupported())
                {
                    throw new ManageabilityFeatureNotSupportedException(string.Format(NOT_SUPPORTED_EXCEPTION, "Wireless"));
                }
                if (wirelessManager == null)
                {
                    wirelessManager = new WirelessManager(AMTInstance);
                }
                return wirelessManager;
            }
        }

        private bool WirelessSupported()
        {

            // Major versions 3 and 5 have no wireless support. Under major 2, only minor 2 is
            // excluded, so 2.2 gives false and 2.5 gives true. Every other major version gives
            // true.
            switch (AMTInstance.MajorVersion)
            {
                case 5:
                case 3:
                    return false;
                case 2:
                    return !(AMTInstance.MinorVersion == 2);
                default:
                    return true;
            }
        }


        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. The managers are disposed only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                aclManager?.Dispose();
                certificateManagementManager?.Dispose();
                networkAdminManager?.Dispose();
                wirelessManager?.Dispose();
            }
            _disposed = true;
        }

        public void Dispose()

        {
            Dispose(true);

            // Dispose(true) has already released everything, so the runtime is told to skip
            // finalization of this object.
            GC.SuppressFinalize(this);
        }



    }
}
