/*
 * Exposes system defense queries for one AMT instance. At construction it picks a backend realm
 * that fits the firmware version, and each capability call is forwarded to that backend. The
 * policy store is built on first access and then kept. Disposal reaches only the backend, and only
 * when it is the EOI kind.
 */
using System;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Configuration;
using Intel.Manageability.EOI;
using Intel.Manageability.Exceptions;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.Utils;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Implementation of ISystemDefense
    /// <see cref="Intel.Manageability.SystemDefense.ISystemDefense h"/>
    /// </summary>
    internal class SystemDefenseImpl : BaseImpl, ISystemDefense, IDisposable
    {
        /// <summary>
        /// Threshold compared against the instance's "Major.Minor" string to choose which backend
        /// realm to construct.
        /// </summary>
        private const String AMT_VERSION_3_2 = "3.2";

        private IPolicyStore _policyStore;

        /// <summary>
        /// Assigned in both constructor branches, so it is never null afterwards; every query
        /// method below delegates to it.
        /// </summary>
        private Intel.Manageability.HLAPI.Implementation.InternalSPI.Realms.ISystemDefenseRealm _CIMsystemDefense;

        private bool _disposed;

        /// <summary>
        /// SystemDefenseImpl CTOR
        /// </summary>
        /// <param name="amtInstance"></param>
        internal SystemDefenseImpl(AMTInstanceManager amtInstance)
            : base(amtInstance)
        {
            // The version is joined as "Major.Minor", so major 3 and minor 2 give "3.2", which
            // compares equal to the threshold (result 0) and selects the CIM realm; a lower
            // version gives a negative result and falls through to the EOI realm.
            if (Utils.Utils.CompareVersions(String.Concat(AMTInstance.MajorVersion, ".", AMTInstance.MinorVersion), AMT_VERSION_3_2) >= 0)
            {
                _CIMsystemDefense = new CimSystemDefenseImpl(amtInstance);
            }
            else
            {
                _CIMsystemDefense = new EOISystemDefenseImpl(amtInstance);
            }
        }

        /// <summary>
        /// Get Policy Store.
        /// <see cref="Intel.Manageability.SystemDefense.IPolicyStore h"/>
        /// </summary>
        public IPolicyStore PolicyStore
        {
            get 
            {
                // Built lazily on the first read; every later read returns the same instance.
                if (_policyStore == null)
                {
                    _policyStore = new PolicyStoreImpl(AMTInstance);
                }
                return _policyStore;
            }
        }
        
        /// <summary>
        /// Retrieve a network interface which the system defense feature is enabled on it
        /// </summary>
        /// <returns></returns>
        public NetworkInterface GetSupportedInterface()
        {
            return _CIMsystemDefense.GetEnabledNetworkInterfaces();
        }

        /// <summary>
        /// GetGeneralCapabilities
        /// <see cref="Intel.Manageability.SystemDefense.GeneralSystemDefenseCapabilities h"/>
        /// </summary>
        /// <returns></returns>
        public GeneralSystemDefenseCapabilities GetGeneralCapabilities()
        {
            return _CIMsystemDefense.GetGeneralCapabilities();
        }

        /// <summary>
        /// GetNetworkInterfaceCapabilities
        /// <see cref="Intel.Manageability.SystemDefense.NetworkInterfaceSystemDefenseCapabilities h"/>
        /// </summary>
        /// <param name="networkInterface"></param>
        /// <returns></returns>
        public NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface)
        {
            return _CIMsystemDefense.GetNetworkInterfaceCapabilities(networkInterface);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Returns early once a disposal has been recorded, so repeated calls do nothing.
            if (_disposed)
            {
                return;
            }

            // Only an EOI backend is disposed here; with a CIM backend this branch is skipped and
            // _disposed stays false.
            if (disposing && _CIMsystemDefense is EOISystemDefenseImpl)
            {
                ((EOISystemDefenseImpl)_CIMsystemDefense).Dispose();

                _disposed = true;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because cleanup has already run; this class declares no
            // finalizer itself.
            GC.SuppressFinalize(this);
        }
    }
}
