/*
 * Exposes network administration of a managed machine: general and DDNS settings, IPv4 mode, IPv4
 * and per-interface settings, IPv6 state and settings, and disabling the network. Most public
 * methods first compare the machine's Version string with a threshold constant through
 * Utils.CompareVersions and throw a NotSupported NetworkAdminManageabilityException when the
 * version is outside the allowed range. They then delegate to the single networkAdminInternal back
 * end created in the constructor. A NetworkAdminManageabilityException from the back end is
 * rethrown wrapped with this method's name and MachineAddress, in most methods keeping the inner
 * Failure code. Dispose releases nothing, and no call order is required after construction.
 */
using System;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Utils;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.NetworkAdmin;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// This class implements the requestied actions and the getting of information for NetworkAdmin.
    /// </summary>
    class NetworkAdminManager : BaseImpl, INetworkAdmin, IDisposable
    {
        /// <summary>
        /// This private field contains instance of NetworkAdminWSMAN implementation.
        /// </summary>
        private INetworkAdminInternal networkAdminInternal;
        /// <summary>
        /// Constants
        /// </summary>
        private const string DISABLE_NETWORK_IP = "0.0.0.0";
        /// <summary>
        /// DisableNetwork uses this mask together with DISABLE_NETWORK_IP as a static IPv4
        /// assignment, but only on versions from 8.0 up to but not including 9.0.
        /// </summary>
        private const string DISABLE_NETWORK_SUBNETMASK = "255.255.255.0";
        /// <summary>
        /// Minimum versions: a gated call is allowed only when CompareVersions(Version, constant)
        /// is zero or more. For example, "6.0" gates every IPv6 method and the DDNS-only overloads,
        /// so a machine reporting "5.1" is rejected.
        /// </summary>
        private const string VERSION_SUPPORT_IPV6 = "6.0";
        private const string VERSION_SUPPORT_DISABLE_NETWORK = "8.0";
        private const string VERSION_SUPPORT_DISABLE_NETWORK_THROUGH_PROPERTY = "9.0";
        private const string VERSION_SUPPORT_DDNSSettings = "6.0";
        private const string VERSION_SUPPORT_SHARED_STATIC_IP = "7.0";
        private const string VERSION_SUPPORT_SYNCED_IP = "7.0";
        /// <summary>
        /// Upper bound, unlike the other constants: every method that returns or sends DDNS data
        /// throws once the version compares zero or more against "18.0". The DDNS-only calls
        /// therefore work only in the range from 6.0 up to but not including 18.0.
        /// </summary>
        private const string VERSION_DDNS_DEPRECATED = "18.0";
        /// <summary>
        /// Initializes a new instance of the NetworkAdminManager class.
        /// </summary>
        /// <param name="amtInstanceMng">The AMT Instance Manager</param>
        public NetworkAdminManager(AMTInstanceManager amtInstanceMng) : base(amtInstanceMng)
        {
            // AMTInstance can be used here because the base constructor has already run with
            // amtInstanceMng.
            networkAdminInternal = new NetworkAdminWSMAN(AMTInstance);
        }

        /// <summary>
        /// Sets the network settings.
        /// </summary>
        /// <param name="networksettings">The network settings</param>
        /// <param name="ddnsSettings">The DDNS settings</param>
        public void SetGeneralSetting(NetworkSettings networksettings, DDNSSettings ddnsSettings)
        {
            // This combined overload rejects 18.0 and later even when the caller only needs
            // network settings. On those machines the single-argument NetworkSettings overload,
            // which has no version check, is the usable path. There is no lower-bound check here,
            // unlike the DDNS-only overload.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_DDNS_DEPRECATED) >= 0)
            {
                throw new NetworkAdminManageabilityException("DDNS is no longer supported from CSME 18.0 and later", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }

            // Only NetworkAdminManageabilityException is caught and rewrapped. Any other exception
            // type from the back end propagates unchanged.
            try
            {
                networkAdminInternal.SetGeneralSetting(networksettings, ddnsSettings);
            }
            catch (NetworkAdminManageabilityException e)
            {
                // The back end's Failure code is kept, and the original exception is attached as
                // the inner exception, so callers can still reach its details.
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetGeneralSetting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the network settings.
        /// </summary>
        /// <param name="networksettings">The network settings</param>
        public void SetGeneralSetting(NetworkSettings networksettings)
        {
            try
            {
                // A null DDNS argument is how this class asks for the network part only. The
                // DDNS-only overload mirrors this by passing null network settings.
                networkAdminInternal.SetGeneralSetting(networksettings, null);
            }
            catch (NetworkAdminManageabilityException e)
            {
                // Unlike the sibling wrappers, this one reports GeneralError instead of the inner
                // Failure. The inner exception is still attached.
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the DDNS settings.
        /// </summary>
        /// <param name="ddnsSettings">The DDNS settings</param>
        public void SetGeneralSetting(DDNSSettings ddnsSettings)
        {
            // The DDNS-only setter enforces both bounds. For example, "5.1" fails here, "18.0"
            // fails the next check, and "11.8" passes both.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_DDNSSettings) < 0)
            {
                throw new NetworkAdminManageabilityException("DDNSSetting supported from AMT release 6.0 and later", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }
            if (Utils.Utils.CompareVersions(this.Version, VERSION_DDNS_DEPRECATED) >= 0)
            {
                throw new NetworkAdminManageabilityException("DDNS is no longer supported from CSME 18.0 and later", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }

            try
            {
                networkAdminInternal.SetGeneralSetting(null, ddnsSettings);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetGeneralSetting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the network settings.
        /// </summary>
        /// <param name="networksettings">The network settings</param>
        /// <param name="ddnsSettings">The DDNS settings</param>
        public void GetGeneralSetting(out NetworkSettings networksettings, out DDNSSettings ddnsSettings)
        {
            // Blocked from 18.0 on, even though it also returns network settings. The
            // GetGeneralSetting(out NetworkSettings) overload has no such check.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_DDNS_DEPRECATED) >= 0)
            {
                throw new NetworkAdminManageabilityException("DDNS is no longer supported from CSME 18.0 and later", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }

            try
            {
                // The back end assigns both out parameters. If it throws, this method leaves by
                // the rethrow, so the out values are never observed unassigned.
                networkAdminInternal.GetGeneralSetting(out networksettings, out ddnsSettings);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the network settings", "GetNetworkSetting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the network settings.
        /// </summary>
        /// <param name="networksettings">The network settings</param>
        public void GetGeneralSetting(out NetworkSettings networksettings)
        {
            try
            {
                // Holds the DDNS value that the back end call requires as an out argument. It is
                // discarded, so only the network settings reach the caller.
                DDNSSettings ddnsSettings;
                networkAdminInternal.GetGeneralSetting(out networksettings, out ddnsSettings);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the network settings", "GetNetworkSetting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the DDNS settings.
        /// </summary>
        /// <param name="ddnsSettings">The DDNS settings</param>
        public void GetGeneralSetting(out DDNSSettings ddnsSettings)
        {
            // Same window as the DDNS-only setter: allowed only from 6.0 up to but not including
            // 18.0.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_DDNSSettings) < 0)
            {
                throw new NetworkAdminManageabilityException("DDNSSetting supported from AMT release 6.0 and later", "SetNetworkSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }
            if (Utils.Utils.CompareVersions(this.Version, VERSION_DDNS_DEPRECATED) >= 0)
            {
                throw new NetworkAdminManageabilityException("DDNS is no longer supported from CSME 18.0 and later", "SetGeneralSetting", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, "the version of the machine is: " + this.Version);
            }

            try
            {
                // Receives the network settings only to satisfy the back end signature. They are
                // dropped, and only ddnsSettings is returned.
                NetworkSettings networksettings;
                networkAdminInternal.GetGeneralSetting(out networksettings, out ddnsSettings);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetNetworkSetting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the IPv4 mode.
        /// </summary>
        /// <param name="staticIPSetting">The static IP Settings</param>
        /// <param name="shared">A flag for shared</param>
        public void SetIPv4Mode(IPv4Settings staticIPSetting, bool shared)
        {
            // The version gate applies only when shared is true. Non-shared static settings go
            // through at any version. For example, with version "6.2", shared=true throws
            // NotSupported, while shared=false proceeds.
            if (shared && Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_SHARED_STATIC_IP) < 0)
            {
                throw new NetworkAdminManageabilityException("The shared option doesn't supported in AMT earlier to 7.0", "SetIPv4Mode", this.MachineAddress,
                                                              NetworkAdminFailures.NotSupported, string.Empty);
            }

            try
            {
                networkAdminInternal.SetIPv4StaticMode(staticIPSetting, shared);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetIPv4Mode", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the IPv4 mode.
        /// </summary>
        /// <param name="staticIPSetting">The static IP Settings</param>
        public void SetIPv4Mode(IPv4Settings staticIPSetting)
        {
            // Delegates with shared=false, so this overload never hits the 7.0 shared-mode check.
            SetIPv4Mode(staticIPSetting, false);
        }

        /// <summary>
        /// Sets the IPv4 mode.
        /// </summary>
        /// <param name="mode">The IPv4 config mode</param>
        public void SetIPv4Mode(IPv4ConfigMode mode)
        {
            // The NotSupported and Invalid exceptions thrown inside this try are caught by the
            // catch below. They are rewrapped with the generic message, keeping their Failure code
            // and carrying the original as the inner exception.
            try
            {
                if (mode == IPv4ConfigMode.SharedDHCP)
                {
                    // SharedDHCP has no version requirement.
                    networkAdminInternal.SetIPv4DHCPMode();
                }
                else if (mode == IPv4ConfigMode.SyncedWithHost)
                {
                    // SyncedWithHost requires 7.0 or later; "6.9" is rejected.
                    if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_SYNCED_IP) < 0)
                    {
                        throw new NetworkAdminManageabilityException("The synced option is not supported in AMT versions earlier than 7.0", "SetIPv4Mode", this.MachineAddress,
                                                                    NetworkAdminFailures.NotSupported, string.Empty);
                    }
                    networkAdminInternal.SetIPv4SyncMode();
                }
                else
                {
                    // Any IPv4ConfigMode value other than SharedDHCP or SyncedWithHost, including
                    // the static case, is rejected here. Static addressing goes through the
                    // IPv4Settings overloads instead.
                    throw new NetworkAdminManageabilityException("The mode parameter accepts only the following values of the IPv4ConfigMode enumeration: SharedDHCP and SyncedWithHost.", "SetIPv4Mode", this.MachineAddress,
                                                                NetworkAdminFailures.Invalid, string.Empty);
                }
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the network settings", "SetIPv4Mode", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the IPv4 settings.
        /// </summary>
        /// <returns>The IPv4 settings</returns>
        public IPv4Settings GetIPv4Settings()
        {
            try
            {
                // The parameterless overload always queries the wired interface.
                return networkAdminInternal.GetIPv4Settings(NetworkInterface.Wired);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the network settings", "GetIPv4Settings", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the IPv4 settings.
        /// </summary>
        /// <param name="networkInerface">The network interface type (wired or wireless)</param>
        /// <returns>The IPv4 settings</returns>
        public IPv4Settings GetIPv4Settings(NetworkInterface networkInerface)
        {
            try
            {
                return networkAdminInternal.GetIPv4Settings(networkInerface);
            }
            catch (NetworkAdminManageabilityException e)
            {
                // This overload forwards the inner exception's Tip, whereas the other wrappers
                // pass an empty string.
                throw new NetworkAdminManageabilityException("Failed to get the network settings", "GetIPv4Settings", this.MachineAddress,
                                                              e.Failure, e.Tip, e);
            }
        }

        /// <summary>
        /// Gets the network settings
        /// </summary>
        /// <param name="networkInerface">The network interface type (wired or wireless)</param>
        /// <returns>The network settings</returns>
        public NetworkInterfaceSettings GetNetworkInterfaceSettings(NetworkInterface networkInerface)
        {
            // The threshold is an inline literal instead of a constant. Versions below "2.5" go to
            // the else branch, which throws NotSupported with a tip.
            if (Utils.Utils.CompareVersions(this.Version, "2.5") >= 0)
            {
                try
                {
                    // Every value other than Wired takes the wireless branch.
                    if (networkInerface == NetworkInterface.Wired)
                    {
                        return networkAdminInternal.GetWiredSettings();
                    }
                    else
                    {
                        return networkAdminInternal.GetWirelessSettings();
                    }
                }
                catch (NetworkAdminManageabilityException e)
                {
                    throw new NetworkAdminManageabilityException("Failed to get the network settings for the " + networkInerface.ToString() + " interface", "GetNetworkInterfaceSettings", this.MachineAddress,
                                                    e.Failure, string.Empty, e);
                }
            }
            else
            {
                throw new NetworkAdminManageabilityException("Failed to get the network settings for the " + networkInerface.ToString() + " interface. ", "GetNetworkInterfaceSettings", this.MachineAddress,
                                                    NetworkAdminFailures.NotSupported, "The operation is supported from AMT 2.5 and above.");
            }
        }

        /// <summary>
        /// Sets the IPv6 state for the specified interface
        /// </summary>
        /// <param name="networkInterface">The network interface type (wired or wireless)</param>
        /// <param name="enable">If true, the state will be enabled. If false, the state will be disabled</param>
        public void SetIPv6State(NetworkInterface networkInterface, bool enable)
        {
            // All five IPv6 methods share this 6.0 gate, and each reports its own method name in
            // the exception.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "SetIPv6State", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                // As in GetNetworkInterfaceSettings, any interface value other than Wired is
                // treated as wireless.
                if (networkInterface == NetworkInterface.Wired)
                {
                    networkAdminInternal.SetWiredIPv6State(enable);
                }
                else
                {
                    networkAdminInternal.SetWirelessIPv6State(enable);
                }
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the IPv6 state for the " + networkInterface.ToString() + " interface", "SetIPv6State", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the IPv6 state of the specified interface
        /// </summary>
        /// <param name="networkInterface">The network interface type (wired or wireless)</param>
        /// <returns>If true, the state is enabled. If false, the state is disabled</returns>
        public bool GetIPv6State(NetworkInterface networkInterface)
        {
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "GetIPv6State", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                if (networkInterface == NetworkInterface.Wired)
                {
                    return networkAdminInternal.GetWiredIPv6state();
                }
                else
                {
                    return networkAdminInternal.GetWirelessIPv6state();
                }
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the IPv6 state for the " + networkInterface.ToString() + " interface", "GetIPv6State", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the IPv6 settings for the wired interface
        /// </summary>
        /// <param name="wiredIPv6Setting">The wired IPv6 settings</param>
        public void SetWiredIPv6Setting(WiredIPv6Settings wiredIPv6Setting)
        {
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "SetWiredIPv6Setting", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                networkAdminInternal.SetWiredIPv6Setting(wiredIPv6Setting);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings state for the wired interface", "SetWiredIPv6Setting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the IPv6 settings for the wired interface
        /// </summary>
        /// <returns>The wired IPv6 settings</returns>
        public WiredIPv6Settings GetWiredIPv6Setting()
        {
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "GetWiredIPv6Setting", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                return networkAdminInternal.GetWiredIPv6Setting();
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings state for the wired interface", "GetWiredIPv6Setting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Sets the IPv6 settings for the wireless interface
        /// </summary>
        /// <param name="WirelessIPv6Setting">The wireless IPv6 settings</param>
        public void SetWirelessIPv6Setting(WirelessIPv6Settings WirelessIPv6Setting)
        {
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "SetWirelessIPv6Setting", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                networkAdminInternal.SetWirelessIPv6Setting(WirelessIPv6Setting);
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings state for the wireless interface", "SetWirelessIPv6Setting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Gets the IPv6 settings for the wireless interface
        /// </summary>
        /// <returns>The wireless IPv6 settings</returns>
        public WirelessIPv6Settings GetWirelessIPv6Setting()
        {
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_IPV6) < 0)
            {
                throw new NetworkAdminManageabilityException("IPv6 supported from AMT release 6.0 and later", "GetWirelessIPv6Setting", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            try
            {
                return networkAdminInternal.GetWirelessIPv6Setting();
            }
            catch (NetworkAdminManageabilityException e)
            {
                throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings state for the wireless interface", "GetWirelessIPv6Setting", this.MachineAddress,
                                                              e.Failure, string.Empty, e);
            }
        }

        /// <summary>
        /// Disables the network
        /// </summary>
        public void DisableNetwork()
        {
            // There are two mechanisms, chosen by version. Below 8.0 the call is unsupported. From
            // 8.0 up to but not including 9.0, the wired IPv4 settings are overwritten with the
            // disable address and mask. From 9.0 on, the network state is set directly. For
            // example, "8.5" takes the static-address path and "9.0" takes the state path.
            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_DISABLE_NETWORK) < 0)
            {
                throw new NetworkAdminManageabilityException("DisableNetwork supported from AMT release 8.0 and later", "DisableNetwork", this.MachineAddress,
                                                                   NetworkAdminFailures.NotSupported, "The version of the machine is: " + this.Version);
            }

            if (Utils.Utils.CompareVersions(this.Version, VERSION_SUPPORT_DISABLE_NETWORK_THROUGH_PROPERTY) < 0)
            {
                IPv4Settings iPv4Settings = default(IPv4Settings);
                // Only the address and mask are set explicitly, from the class constants.
                iPv4Settings.ipAddress = DISABLE_NETWORK_IP;
                iPv4Settings.subnetMask = DISABLE_NETWORK_SUBNETMASK;

                try
                {
                    // This goes through the public SetIPv4Mode with shared=false, so it skips the
                    // 7.0 shared check. Its already-wrapped exception is wrapped again here, so
                    // the Failure code passes through two layers.
                    SetIPv4Mode(iPv4Settings, false);
                }
                catch (NetworkAdminManageabilityException e)
                {
                    throw new NetworkAdminManageabilityException("Failed to disable the network", "DisableNetwork", this.MachineAddress,
                                                                  e.Failure, string.Empty, e);
                }
            }
            else
            {
                try
                {
                    // On 9.0 and later, the disable is a single state change in the back end and
                    // no IPv4 settings are written.
                    networkAdminInternal.SetNetworkState(NetworkState.Disabled);
                }
                catch (NetworkAdminManageabilityException e)
                {
                    throw new NetworkAdminManageabilityException("Failed to disable the network", "DisableNetwork", this.MachineAddress,
                                                                  e.Failure, string.Empty, e);
                }
            }
        }

        #region IDisposable Members
        private bool _disposed;

        /// <summary>
        /// This class owns nothing to release, so the disposing branch is empty and repeated calls
        /// have no effect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this object.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
