using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Intel.Manageability.SystemDefense
{
	/// <summary>
	/// Represents principals that provide the System Defense functionality of the Intel vPro platform. 
	/// </summary>
    class SystemDefenseManager : BaseImpl, ISystemDefense, IDisposable
	{		
		/// <summary>
		/// These are major version numbers, compared against the machine's version in the support
		/// checks below.
		/// </summary>
		private const uint AMT_VERSION_4 = 4;
		private const uint AMT_VERSION_6 = 6;

		#region Private Members
		/// <summary>
		/// Internal SD manager.
		/// </summary>
		private ISystemDefenseInternal _systemDefenseInternal;

		/// <summary>
		/// PolicyStore manager.
		/// </summary>
		private IPolicyStore _policyStore;

		/// <summary>
		/// Internal flag for the state of the object is in.
		/// </summary>
		private bool _disposed;
		#endregion Private Members

        /// <summary>
        /// Default constructor for the SystemDefenseManager class.
        /// <param name="amtInstanceMng">AMT instance manager.</param>
        /// </summary>
        public SystemDefenseManager(AMTInstanceManager amtInstanceMng)
            : base(amtInstanceMng)
        {
			// 3.2 support is WSMAN only
            if (Utils.Utils.CompareVersions(this.Version, "3.2") >= 0)
            {
                // Below 3.2 the internal implementation stays null, and every method that uses it
                // fails with NullReferenceException.
                this._systemDefenseInternal = new SystemDefenseWSMAN(amtInstanceMng);                
            }
        }

        #region ISystemDefense methods implementation


        /// <summary>
        /// Gets an instance of PolicyStore.
        /// </summary>
        public IPolicyStore PolicyStore
        {
            get 
            {         
                // The store is created once, on first access, and it shares the same internal
                // implementation as this manager.
                return this._policyStore ?? (this._policyStore = new PolicyStoreManager(this.AMTInstance, this._systemDefenseInternal));
            }
        }

        /// <summary>
        /// Gets the network interface supported by the given AMT.
        /// </summary>
        public NetworkInterface GetSupportedInterface()
        {
            try
            {
                return this._systemDefenseInternal.GetEnabledNetworkInterfaces();
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "GetSupportedInterface", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, string.Empty);
            }
        }

        /// <summary>
        /// Returns the system defense general capabilities. 
        /// </summary>
        public GeneralSystemDefenseCapabilities GetGeneralCapabilities()
        {
            try
            {
                return this._systemDefenseInternal.GetGeneralCapabilities();
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "GetGeneralCapabilities", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, string.Empty);
            }
        }

		/// <summary>
		/// Returns the system defense Network Interface capabilities.
		/// </summary>
		/// <param name="networkInterface">The network interface to check settings for.</param>
		public NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface)
		{
            try
            {
                // The interface is checked before the capabilities are read, so a missing wired
                // interface produces the lan-less message handled below.
                this._systemDefenseInternal.CheckNetworkInterface(networkInterface);
                return this._systemDefenseInternal.GetNetworkInterfaceCapabilities(networkInterface);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                // The message is matched on its text, and the original exception is kept as the
                // inner exception.
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Failed to get the wired network interface capabilities.", 
						"GetNetworkInterfaceCapabilities", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e, string.Empty);
                }
                throw new ManageabilitySystemDefenseException(e.Message, "GetNetworkInterfaceCapabilities", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, string.Empty);
            }
		}		
        #endregion ISystemDefense methods implementation

        #region IDisposable methods implementation

        /// <summary>
        /// Internal Dispose implementation.
        /// </summary>
        /// <param name="disposing">If true, called from Dispose, else called from Finalize.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                // not much here... scripting objects don't need to be released.
            }
        }

        /// <summary>
        /// Releases all resources used by this instance using Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
			GC.SuppressFinalize(this);
        }
        #endregion IDisposable methods implementation

        #region Public Functions

		/// <summary>
		/// Returns whether policy can be fully supported by the AMT of the given machine.
		/// </summary>
		/// <param name="policy">The policy to check.</param>
		/// <param name="networkInterface">The interface to check parameters for.</param>
		/// <param name="oneInterface">Whether networkInterface difines only interface</param>
		public bool CanBeEnabledPolicy(Policy policy, NetworkInterface networkInterface, bool oneInterface)
		{
			// Working on a copy leaves policy.Filters unchanged. A Both filter is counted once in
			// each direction by the lists below.
			List<UserFilter> filters = new List<UserFilter>(policy.Filters);
			List<UserFilter> filtersIn = filters.FindAll(e => e.Direction == FilterDirection.Incoming || e.Direction == FilterDirection.Both);
            List<UserFilter> filtersInStatistics = filtersIn.FindAll(e => e.Profile == FilterType.StatisticsAndDrop || e.Profile == FilterType.StatisticsAndPass);
            List<UserFilter> filtersOut = filters.FindAll(e => e.Direction == FilterDirection.Outgoing || e.Direction == FilterDirection.Both);
            List<UserFilter> filtersOutStatistics = filtersOut.FindAll(e => e.Profile == FilterType.StatisticsAndDrop || e.Profile == FilterType.StatisticsAndPass);

			int filtersIn6 = filtersOut.FindAll(e => e is IPFilter && ((IPFilter)e).IpVersion == IPVersion.IPv6).Count;
			int filtersInStatistics6 = filtersOutStatistics.FindAll(e => e is IPFilter && ((IPFilter)e).IpVersion == IPVersion.IPv6).Count;
			int filtersOut6 = filtersIn.FindAll(e => e is IPFilter && ((IPFilter)e).IpVersion == IPVersion.IPv6).Count;
			int filtersOutStatistics6 = filtersInStatistics.FindAll(e => e is IPFilter && ((IPFilter)e).IpVersion == IPVersion.IPv6).Count;

			int filtersIn4 = filtersOut.Count - filtersIn6;
			int filtersInStatistics4 = filtersOutStatistics.Count - filtersInStatistics6;
			int filtersOut4 = filtersIn.Count - filtersOut6;
			int filtersOutStatistics4 = filtersInStatistics.Count - filtersOutStatistics6;

			// Anti-spoofing takes one IPv4 filter slot and also needs the interface to be
			// anti-spoofing capable.
			bool needsAntiSpoofing = false;
			if(policy.antiSpoofingSupport != AntiSpoofingSupport.Off)
			{
				needsAntiSpoofing = true;
				filtersIn4 = filtersIn4 + 1; // anti spoofing
			}

			// adding checking filters on and off
			filtersIn4 = filtersIn4 + 1;
			// Each direction also has one on/off check filter, plus a counter when the matching
			// DefaultCount is set.
			if(policy.TxFilter.DefaultCount)
			{
				filtersInStatistics4 = filtersInStatistics4 + 1;
			}

			filtersOut4 = filtersOut4 + 1;
			if (policy.RxFilter.DefaultCount)
			{
				filtersOutStatistics4 = filtersOutStatistics4 + 1;
			}

			// Without oneInterface, every interface must fit the policy. With it, the first
			// interface that fits decides the result. Any interface that does not fit returns
			// false at once.
			foreach (NetworkInterface inetworkInterface in SplitNetworkInterface(networkInterface))
			{
				this._systemDefenseInternal.CheckNetworkInterface(inetworkInterface);
				NetworkInterfaceSystemDefenseCapabilities networkInterfaceSDCap = this._systemDefenseInternal.GetNetworkInterfaceCapabilities(inetworkInterface);
				if (filtersIn4 <= networkInterfaceSDCap.IPv4MaxTxFilters && filtersInStatistics4 <= networkInterfaceSDCap.IPv4MaxTxCounters &&
					filtersOut4 <= networkInterfaceSDCap.IPv4MaxRxFilters && filtersOutStatistics4 <= networkInterfaceSDCap.IPv4MaxRxCounters &&
					filtersIn6 <= networkInterfaceSDCap.IPv6MaxTxFilters && filtersInStatistics6 <= networkInterfaceSDCap.IPv6MaxTxCounters &&
					filtersOut6 <= networkInterfaceSDCap.IPv6MaxRxFilters && filtersOutStatistics6 <= networkInterfaceSDCap.IPv6MaxRxCounters)
				{
					if (!needsAntiSpoofing || networkInterfaceSDCap.IPv4AntiSpoofingCapable)
					{
						if (oneInterface)
						{
							return true;
						}
						else
						{
							continue;
						}
					}
				}
				return false;
			}
			// All interfaces fitted, or networkInterface had no known bits and produced an empty
			// list.
			return true;			
		}

		/// <summary>
		/// Returns whether AMT version supports anti spoofing feature,
		/// introduced in the version 6.
		/// </summary>
		/// <param name="majorVersion">Version of the AMT to check.</param>		
		public bool SupportsAntiSpoffing4(int majorVersion)
		{
			return majorVersion >= AMT_VERSION_6;
		}

		/// <summary>
		/// Returns whether AMT version supports NS TCP flag,
		/// introduced in the version 7.
		/// </summary>
		public bool SupportsNSFlag()
		{
			return false;
		}

		/// <summary>
		/// Returns whether AMT version supports CWR and ECNE TCP flags,
		/// introduced in the version 4.
		/// </summary>
		/// <param name="majorVersion">Version of the AMT to check.</param>	
		public bool SupportsCWRandECNEFlag(int majorVersion)
		{
			return majorVersion >= AMT_VERSION_4;
		}


		/// <summary>
		/// Retrieves all separated network interfaces in a given interfaces.
		/// </summary>
		/// <param name="networkInterface">The interface(s) to disassemble.</param>
		public static Collection<NetworkInterface> SplitNetworkInterface(NetworkInterface networkInterface)
		{
			Collection<NetworkInterface> nets = new Collection<NetworkInterface>();
			// The output order is always Wired, Wireless, Reserved. For example, Wired | Wireless
			// gives [Wired, Wireless], and 0 gives an empty collection.
			if ((networkInterface & NetworkInterface.Wired) != 0)
			{
				nets.Add(NetworkInterface.Wired);
			}
			if ((networkInterface & NetworkInterface.Wireless) != 0)
			{
				nets.Add(NetworkInterface.Wireless);
			}
			if ((networkInterface & NetworkInterface.Reserved) != 0)
			{
				nets.Add(NetworkInterface.Reserved);
			}
			return nets;
		}

        #endregion Public Functions
	}
}
