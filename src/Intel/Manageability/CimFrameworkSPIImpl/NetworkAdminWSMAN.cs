/*
 * Reads and writes the management engine's network configuration over WS-Management. It covers
 * general settings (ping, address family, DDNS), wired and wireless IPv4 port settings, IPv6 port
 * settings, and whether the management network is enabled. Nearly every operation follows one
 * cycle: build a reference from a selection query on the shared Connection, Get the instance, read
 * or change properties as text, and for setters Put the whole instance back. Features are gated by
 * comparing the "major.minor" version string captured in the constructor against version
 * constants. Failures are wrapped in NetworkAdminManageabilityException, whose failure category
 * comes from matching the underlying error text, often after probing the wired port settings to
 * detect a lan-less machine.
 */
using Intel.Manageability.NetworkAdmin;
using Intel.Manageability.Utils;
using Intel.Manageability.Exceptions;
using System;
using System.Collections.Generic;
using Intel.Manageability.Impl;
using Intel.Management.Wsman;


namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// Keeps no state beyond the inherited connection objects and the two strings set in the
    /// constructor, so one object serves one managed machine. In the port-settings queries below,
    /// the wired interface is always instance 0 and the wireless interface is instance 1.
    /// </summary>
    class NetworkAdminWSMAN : CimFrameworkBase, INetworkAdminInternal
    {
        /// <summary>
        /// Version as "major.minor"; for example, MajorVersion 11 and MinorVersion 8 give "11.8".
        /// Each version gate passes it to Utils.CompareVersions with one of the constants below and
        /// treats a non-negative result as "at or above".
        /// </summary>
        string version;
        /// <summary>
        /// Host name from the connection info, passed into every exception thrown here so each
        /// failure names the machine.
        /// </summary>
        string machineaddress;
        /// <summary>
        /// Values written to and compared with the IPv6 IsCurrent property: enabling writes "1",
        /// disabling writes "2", and the getters report enabled only for an exact "1".
        /// </summary>
        const string IPV6ENABLED = "1";
        const string IPV6DISABLED = "2";

        /// <summary>
        /// Error text that marks a missing instance or unreachable target. Most catches test it
        /// with Contains, but GetIPv4Settings requires the whole message to equal it.
        /// </summary>
        const string NOT_EXIST_EXCEPTION = "No route can be determined to reach the destination role defined by the WSAddressing To.";
        /// <summary>
        /// Second error text treated as a sign that a feature is absent: where it appears, the IPv6
        /// and wireless methods report a not-supported category instead of GeneralError.
        /// </summary>
        const string PROCESSING_ERRORS_EXCEPTION = "The service cannot comply with the request due to internal processing errors";
        /// <summary>
        /// Below this version, SetIPv4StaticMode also writes SharedMAC as false.
        /// </summary>
        const string NOT_SUPPORTED_SHARED_MAC_VERSION = "4.0";
        /// <summary>
        /// From this version on, static mode writes SharedStaticIp and IpSyncEnabled; below it,
        /// DHCP mode writes SharedMAC as true.
        /// </summary>
        const string SHARED_STATIC_IP_SUPPORT_VERSION = "7.0";
        /// <summary>
        /// Matched by exact equality rather than Contains, and only in SetIPv4StaticMode, to report
        /// NotSupported.
        /// </summary>
        const string NOT_SUPPORTED_EXCEPTION = "The action is not supported by the service.";
        /// <summary>
        /// Nothing reads this value. SetNetworkState looks for the status name inside
        /// Connection.LastError.Code instead.
        /// </summary>
        const uint AMT_STATUS_UNSUPPORTED_CONFIGURATION = 0x81A;
        /// <summary>
        /// At or above this version, SetGeneralSetting refuses DDNS values, and GetGeneralSetting
        /// leaves the DDNS output at its default.
        /// </summary>
        const string VERSION_DDNS_DEPRECATED = "18.0";
        /// <summary>
        /// At or above this version, the general settings carry PreferredAddressFamily,
        /// DHCPv6ConfigurationTimeout and the DDNS fields. Below it, none of these are read or
        /// written.
        /// </summary>
        const string VERSION_SUPPORT_DDNSSettings = "6.0"; // ME 6.0 and later

        /// <summary>
        /// Takes the WS-Management client and connection from the instance manager and computes
        /// version and host once. Later calls reuse them, so version gates reflect the version seen
        /// at construction.
        /// </summary>
        public NetworkAdminWSMAN(AMTInstanceManager amtInstance)
        {
            Client = amtInstance.WsManClient;
            Connection = amtInstance.WsManConnection;
            version = amtInstance.MajorVersion.ToString() + "." + amtInstance.MinorVersion.ToString();
            machineaddress = amtInstance.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// Sets the general settings:
        /// 1) Ping support
        /// 2) DDNS Settings
        /// </summary>
        /// <param name="networkSetting">Network settings structure</param>
        /// <param name="ddnsSettings">DDNS settings structure</param>
        public void SetGeneralSetting(NetworkSettings? networkSetting, DDNSSettings? ddnsSettings)
        {
            // Reads the single AMT_GeneralSettings instance, overwrites only the properties whose
            // argument is present, and writes the whole instance back with one Put at the end.
            // Passing null for both arguments still performs a Get followed by a Put of the
            // unchanged values.
            try
            {
                // The general settings are one instance, selected by its fixed InstanceID;
                // GetGeneralSetting and SetNetworkState use the same query.
                IManagedReference generalSettingsRef = Connection.NewReference("SELECT * FROM AMT_GeneralSettings where InstanceID='Intel(r) AMT: General Settings'");
                IManagedInstance generalSettings = generalSettingsRef.Get();

                if (networkSetting.HasValue)
                {
                    // bool.ToString gives "True" or "False"; lowering it gives "true" or "false",
                    // the form used for every boolean this class writes.
                    generalSettings.SetProperty("PingResponseEnabled", networkSetting.Value.PingResponseEnabled.ToString().ToLower());
                    generalSettings.SetProperty("WsmanOnlyMode", networkSetting.Value.WsmanOnlyMode.ToString().ToLower());
                    generalSettings.SetProperty("RmcpPingResponseEnabled", networkSetting.Value.RmcpPingResponseEnabled.ToString().ToLower());

                    // Address family and DHCPv6 timeout are written only from 6.0 on; on older
                    // versions these fields of networkSetting are ignored.
                    if (Utils.Utils.CompareVersions(version, VERSION_SUPPORT_DDNSSettings) >= 0)
                    {
                        // The address family enum is written as its integer text, for example a
                        // member with value 1 becomes "1". GetGeneralSetting casts the parsed
                        // integer back the same way.
                        generalSettings.SetProperty("PreferredAddressFamily", ((int)networkSetting.Value.PreferredAddressFamily.Value).ToString());
                        generalSettings.SetProperty("DHCPv6ConfigurationTimeout", networkSetting.Value.DHCPv6ConfigurationTimeout.ToString());
                    }
                }

                // DDNS values are applied only when supplied and the version is at least 6.0. On
                // older versions, a supplied ddnsSettings is ignored without any error.
                if (ddnsSettings.HasValue && Utils.Utils.CompareVersions(version, VERSION_SUPPORT_DDNSSettings) >= 0) // DDNS Settings available
                {
                    // From 18.0 on, supplying DDNS values stops the method before Put, so none of
                    // the other changes made in this call are written either.
                    if (Utils.Utils.CompareVersions(version, VERSION_DDNS_DEPRECATED) >= 0)
                    {
                        throw new NetworkAdminManageabilityException("DDNS is deprectaed from ME 18.0 and on", "SetNetworkSetting", machineaddress, NetworkAdminFailures.NotSupported, string.Empty);
                    }
                    generalSettings.SetProperty("DDNSUpdateEnabled", ddnsSettings.Value.DDNSUpdateEnabled.ToString().ToLower());
                    // TTL and interval are written as decimal text; GetGeneralSetting parses them
                    // back with int.Parse and uint.Parse respectively.
                    generalSettings.SetProperty("DDNSTTL", ddnsSettings.Value.DDNSTTL.ToString());
                    generalSettings.SetProperty("DDNSPeriodicUpdateInterval", ddnsSettings.Value.DDNSPeriodicUpdateInterval.ToString());
                }
                // Sends back the instance read above with the changes applied, so properties not
                // touched here are written with the values just read.
                generalSettingsRef.Put(generalSettings);
            }
            catch (Exception ex)
            {
                // A failed Get or Put surfaces as GeneralError, with the original exception kept
                // as the inner exception.
                throw new NetworkAdminManageabilityException("Failed to set the general network settings", "SetNetworkSetting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the general setting:
        /// 1) Ping 
        /// 2) DDNS Settings
        /// </summary>
        /// <param name="networkSetting">Network settings structure</param>
        /// <param name="ddnsSettings">DDNS settings structure</param>
        public void GetGeneralSetting(out NetworkSettings networkSetting, out DDNSSettings ddnsSettings)
        {

            // Both outputs start as default-constructed values. Fields not read for this version
            // keep their defaults: the address family and timeout below 6.0, and the DDNS values
            // outside the range from 6.0 up to but not including 18.0.
            try
            {
                networkSetting = new NetworkSettings();
                ddnsSettings = new DDNSSettings();

                IManagedReference generalSettingsRef = Connection.NewReference("SELECT * FROM AMT_GeneralSettings where InstanceID='Intel(r) AMT: General Settings'");
                IManagedInstance generalSettings = generalSettingsRef.Get();

                // bool.Parse accepts "true" or "false" in any letter case; any other text makes it
                // throw, which the catch reports as GeneralError.
                networkSetting.NetworkInterfaceEnabled = bool.Parse(generalSettings.GetProperty("NetworkInterfaceEnabled").ToString());
                networkSetting.WsmanOnlyMode = bool.Parse(generalSettings.GetProperty("WsmanOnlyMode").ToString());
                // RmcpPingResponseEnabled may be null; in that case it is read as false instead of
                // being parsed.
                networkSetting.RmcpPingResponseEnabled = bool.Parse(generalSettings.GetProperty("RmcpPingResponseEnabled").IsNull ? "false" : generalSettings.GetProperty("RmcpPingResponseEnabled").ToString());
                networkSetting.PingResponseEnabled = bool.Parse(generalSettings.GetProperty("PingResponseEnabled").ToString());
                if (Utils.Utils.CompareVersions(version, VERSION_SUPPORT_DDNSSettings) >= 0)
                {
                    // The parsed integer is cast straight to IPVersion, so a number with no
                    // matching member still yields a value rather than an error.
                    networkSetting.PreferredAddressFamily = ((IPVersion)int.Parse(generalSettings.GetProperty("PreferredAddressFamily").ToString()));
                    networkSetting.DHCPv6ConfigurationTimeout = int.Parse(generalSettings.GetProperty("DHCPv6ConfigurationTimeout").ToString());
                }

                // DDNS is read only from 6.0 inclusive to 18.0 exclusive; for example, "6.0" reads
                // it and "18.0" does not.
                if (Utils.Utils.CompareVersions(version, VERSION_SUPPORT_DDNSSettings) >= 0 && Utils.Utils.CompareVersions(version, VERSION_DDNS_DEPRECATED) < 0)
                {
                    ddnsSettings.DDNSUpdateEnabled = bool.Parse(generalSettings.GetProperty("DDNSUpdateEnabled").ToString());
                    ddnsSettings.DDNSTTL = int.Parse(generalSettings.GetProperty("DDNSTTL").ToString());
                    // The interval is parsed as unsigned and the TTL as signed; a negative
                    // interval text therefore throws here.
                    ddnsSettings.DDNSPeriodicUpdateInterval = uint.Parse(generalSettings.GetProperty("DDNSPeriodicUpdateInterval").ToString());
                }
            }
            catch (Exception ex)
            {
                // Every parse or transport failure is reported as GeneralError; general settings
                // have no not-supported case on the read path.
                throw new NetworkAdminManageabilityException("Failed to get the general network settings", "GetNetworkSetting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the settings for the wired interface.
        /// </summary>
        /// <returns>Wired interface settings structure</returns>
        public NetworkInterfaceSettings GetWiredSettings()
        {
            // Reads wired port settings instance 0 and maps MAC address, link state and link
            // policy through GetInterfaceSettings.
            try
            {
                return GetInterfaceSettings(Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'").Get());
            }
            catch (Exception ex)
            {
                // On failure, issues a second Get on the same instance only to classify the error.
                // A WsmanUnreachableException whose message contains NOT_EXIST_EXCEPTION marks a
                // lan-less machine and yields NotSupported.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot get Wired Settings in a lan-less machine.", "GetWiredSettings", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                // Reached when the probe succeeds or fails with WsmanUnreachableException carrying
                // other text; the first exception is then reported as GeneralError.
                throw new NetworkAdminManageabilityException("Failed to get the settings for the wired interface", "GetWiredSettings", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the settings for the wireless interface.
        /// </summary>
        /// <returns>Wireless interface settings structure</returns>
        public NetworkInterfaceSettings GetWirelessSettings()
        {
            // Same mapping as GetWiredSettings but for instance 1. There is no probe: a missing
            // wireless port is recognised straight from the first error's text.
            try
            {
                return GetInterfaceSettings(Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 1'").Get());
            }
            catch (Exception ex)
            {
                // Either known error text yields WirelessNotSupported; any other failure is
                // GeneralError.
                if (ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION) || ex.Message.Contains(NOT_EXIST_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the settings for the wireless interface", "GetWirelessSettings", machineaddress, NetworkAdminFailures.WirelessNotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the settings for the wireless interface", "GetWirelessSettings", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the IPv6 state for the wired interface.
        /// </summary>
        /// <param name="enable">boolean indicating whether to enable or disable</param>
        public void SetWiredIPv6State(bool enable)
        {
            // Finds the wired IPv6 settings through the association walk in
            // GetWiredIPS_IPv6PortSettings, which also returns the reference the Put must go to.
            try
            {
                IManagedReference r;
                IManagedInstance p = GetWiredIPS_IPv6PortSettings(out r);
                // Only IsCurrent changes; every other property goes back as read.
                p.SetProperty("IsCurrent", (enable) ? IPV6ENABLED : IPV6DISABLED);
                r.Put(p);
            }
            catch (Exception ex)
            {
                // The two known error texts give NotSupported for the wired setter.
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the state of the wired IPv6", "SetWiredIPv6State", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                }
                // Matches the exact message thrown by GetWiredIPS_IPv6PortSettings for a lan-less
                // machine, so the two strings must stay identical for this branch to fire.
                if (ex.Message.Contains("Cannot retrieve the wired IPv6 settings in a lan-less machine."))
                {
                    throw new NetworkAdminManageabilityException("Cannot set the wired IPv6 state in a lan-less machine.", "SetWiredIPv6State", machineaddress, NetworkAdminFailures.NotSupported, string.Empty);
                }
                throw new NetworkAdminManageabilityException("Failed to set the state of the wired IPv6", "SetWiredIPv6State", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the IPv6 state for the wireless interface.
        /// </summary>
        /// <param name="enable">boolean indicating whether to enable or disable</param>
        public void SetWirelessIPv6State(bool enable)
        {
            // Wireless counterpart of SetWiredIPv6State. It uses GetWirelessIPS_IPv6PortSettings,
            // which has no lan-less probe, and maps the known error texts to WirelessNotSupported.
            try
            {
                IManagedReference r;
                IManagedInstance p = GetWirelessIPS_IPv6PortSettings(out r);
                p.SetProperty("IsCurrent", (enable) ? IPV6ENABLED : IPV6DISABLED);
                r.Put(p);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the state of the wireless IPv6", "SetWirelessIPv6State", machineaddress, NetworkAdminFailures.WirelessNotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the state of the wireless IPv6", "SetWirelessIPv6State", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the IPv6 state for the wired interface.
        /// </summary>
        /// <returns>The IPv6 state for the wired interface</returns>
        public bool GetWiredIPv6state()
        {
            // Returns true only when IsCurrent is exactly "1"; "2", empty text or any other value
            // yields false.
            try
            {
                IManagedReference r;
                return GetWiredIPS_IPv6PortSettings(out r).GetProperty("IsCurrent").ToString().CompareTo(IPV6ENABLED) == 0;
            }
            catch (Exception ex)
            {
                // Here the known error texts map to IPv6NotSupported, whereas SetWiredIPv6State
                // maps the same texts to NotSupported.
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to get the state of the wired IPv6", "GetWiredIPv6state", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                if (ex.Message.Contains("Cannot retrieve the wired IPv6 settings in a lan-less machine."))
                {
                    throw new NetworkAdminManageabilityException("Cannot retrieve the wired IPv6 state in a lan-less machine.", "GetWiredIPv6state", machineaddress, NetworkAdminFailures.NotSupported, string.Empty);
                }
                throw new NetworkAdminManageabilityException("Failed to get the state of the wired IPv6", "GetWiredIPv6state", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the IPv6 state for the wireless interface.
        /// </summary>
        /// <returns>The IPv6 state for the wireless interface</returns>
        public bool GetWirelessIPv6state()
        {
            // Same test as GetWiredIPv6state, applied to the wireless IPv6 settings found by
            // association; no lan-less branch applies.
            try
            {
                IManagedReference r;
                return GetWirelessIPS_IPv6PortSettings(out r).GetProperty("IsCurrent").ToString().CompareTo(IPV6ENABLED) == 0;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the state of the wireless IPv6", "GetWirelessIPv6state", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the state of the wireless IPv6", "GetWirelessIPv6state", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the wired interface IPv6 settings
        /// </summary>
        /// <param name="wiredIPv6Setting">IPv6 address settings structure</param>
        public void SetWiredIPv6Setting(WiredIPv6Settings wiredIPv6Setting)
        {
            // Unlike SetWiredIPv6State, this selects the IPv6 settings directly by InstanceID
            // instead of walking the association from the Ethernet port.
            try
            {
                // This query targets the wired interface, because the InstanceId property is 
                // 'Intel(r) IPS IPv6 Settings 0'. In case of wireless, it would be 1.
                IManagedReference r = Connection.NewReference("SELECT * FROM IPS_IPv6PortSettings WHERE InstanceID='Intel(r) IPS IPv6 Settings 0'");
                IManagedInstance wiredSettings = r.Get();

                // These five properties are always written from the argument, while
                // ManualInterfaceID below is conditional.
                wiredSettings.SetProperty("IPv6Address", wiredIPv6Setting.IPAddress);
                wiredSettings.SetProperty("PrimaryDNS", wiredIPv6Setting.PrimaryDNS);
                wiredSettings.SetProperty("SecondaryDNS", wiredIPv6Setting.SecondaryDNS);
                wiredSettings.SetProperty("DefaultRouter", wiredIPv6Setting.DefaultRouter);
                // The enum is written as "0", "1" or "2"; Reserved becomes the empty string.
                wiredSettings.SetProperty("InterfaceIDType", ConvertInterfaceIDTypeToString(wiredIPv6Setting.InterfaceIDType));

                // A null ManualInterfaceID leaves the value read from the instance in place, so
                // switching away from manual mode does not clear a stored ID.
                if (wiredIPv6Setting.ManualInterfaceID != null)
                {
                    wiredSettings.SetProperty("ManualInterfaceID", wiredIPv6Setting.ManualInterfaceID);
                }

                r.Put(wiredSettings);
            }
            catch (Exception ex)
            {
                // Classifies the failure by probing the wired Ethernet port settings. An
                // unreachable-not-exist error there means lan-less and gives NotSupported, and
                // this check runs before the text matches below.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");

                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot set the IPv6 settings for the wired interface in a lan-less machine.", "SetWiredIPv6Setting", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                // Otherwise the first error's text decides between IPv6NotSupported and
                // GeneralError.
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings for the wired interface", "SetWiredIPv6Setting", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings for the wired interfcae", "SetWiredIPv6Setting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the wired IPv6 settings
        /// </summary>
        /// <returns>The settings for the wired interface</returns>
        public WiredIPv6Settings GetWiredIPv6Setting()
        {
            // Reads wired IPv6 instance 0 and copies both configured and current values into a new
            // WiredIPv6Settings.
            try
            {
                WiredIPv6Settings response = new WiredIPv6Settings();
                IManagedInstance wiredSettings = Connection.NewReference("SELECT * FROM IPS_IPv6PortSettings WHERE InstanceID='Intel(r) IPS IPv6 Settings 0'").Get();

                // IPv6Address is read without a null check, unlike the next three configured
                // values, which become null when their property is null.
                response.IPAddress = wiredSettings.GetProperty("IPv6Address").ToString();
                response.PrimaryDNS = !wiredSettings.GetProperty("PrimaryDNS").IsNull ? wiredSettings.GetProperty("PrimaryDNS").ToString() : null;
                response.SecondaryDNS = !wiredSettings.GetProperty("SecondaryDNS").IsNull ? wiredSettings.GetProperty("SecondaryDNS").ToString() : null;
                response.DefaultRouter = !wiredSettings.GetProperty("DefaultRouter").IsNull ? wiredSettings.GetProperty("DefaultRouter").ToString() : null;
                // The Current* values are copied as text, with no null check.
                response.CurrentDefaultRouter = wiredSettings.GetProperty("CurrentDefaultRouter").ToString();
                response.CurrentPrimaryDNS = wiredSettings.GetProperty("CurrentPrimaryDNS").ToString();
                response.CurrentSecondaryDNS = wiredSettings.GetProperty("CurrentSecondaryDNS").ToString();

                // CurrentAddressInfo may hold several entries; ConvertAddressInfo splits each into
                // address, type and state.
                IWsmanItem addressInfo = wiredSettings.GetProperty("CurrentAddressInfo");
                response.CurrentAddressInfo = ConvertAddressInfo(addressInfo);

                response.InterfaceIDType = ConvertStringToInterfaceIDType(wiredSettings.GetProperty("InterfaceIDType").ToString());
                // ManualInterfaceID is read only in manual mode; for other types the response
                // leaves it unset.
                if (response.InterfaceIDType == InterfaceIDType.Manual)
                {
                    response.ManualInterfaceID = wiredSettings.GetProperty("ManualInterfaceID").ToString();
                }
                return response;
            }
            catch (Exception ex)
            {
                // Same lan-less probe and error-text mapping as SetWiredIPv6Setting, with get-side
                // messages.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");

                try
                {
                    r.Get();
                }

                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot get the IPv6 settings for the wired interface in a lan-less machine.", "GetWiredIPv6Setting", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings for the wired interface", "GetWiredIPv6Setting", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings for the wired interface", "GetWiredIPv6Setting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }


        /// <summary>
        /// Sets the wireless IPv6 settings
        /// </summary>
        /// <param name="WirelessIPv6Setting">IPv6 address settings structure</param>
        public void SetWirelessIPv6Setting(WirelessIPv6Settings WirelessIPv6Setting)
        {

            // Writes only the interface ID settings of wireless IPv6 instance 1. The address, DNS
            // and router properties are removed from the instance before Put, so they are not sent
            // back.
            try
            {
                IManagedReference r = Connection.NewReference("SELECT * FROM IPS_IPv6PortSettings WHERE InstanceID='Intel(r) IPS IPv6 Settings 1'");
                IManagedInstance wirelessPortSettings = r.Get();

                wirelessPortSettings.SetProperty("InterfaceIDType", ConvertInterfaceIDTypeToString(WirelessIPv6Setting.InterfaceIDType));
                // A null ManualInterfaceID removes the property instead of keeping the read value,
                // which differs from the wired setter.
                if (WirelessIPv6Setting.ManualInterfaceID == null)
                {
                    wirelessPortSettings.RemoveProperty("ManualInterfaceID");
                }
                else
                {
                    wirelessPortSettings.SetProperty("ManualInterfaceID", WirelessIPv6Setting.ManualInterfaceID);
                }
                // These four are removed whatever the argument holds; WirelessIPv6Settings is not
                // consulted for them.
                wirelessPortSettings.RemoveProperty("PrimaryDNS");
                wirelessPortSettings.RemoveProperty("SecondaryDNS");
                wirelessPortSettings.RemoveProperty("DefaultRouter");
                wirelessPortSettings.RemoveProperty("IPv6Address");

                r.Put(wirelessPortSettings);
            }
            catch (Exception ex)
            {
                // There is no lan-less probe here; the two known texts give IPv6NotSupported.
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings for the wireless interface", "SetWirelessIPv6Setting", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the IPv6 settings for the wireless interface", "SetWirelessIPv6Setting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the wireless IPv6 settings
        /// </summary>
        /// <returns>Wireless IPv6 settings</returns>
        public WirelessIPv6Settings GetWirelessIPv6Setting()
        {
            // Reads wireless IPv6 instance 1 but fills only the current values, address info and
            // interface ID. Configured address, DNS and router are not returned.
            try
            {
                WirelessIPv6Settings response = new WirelessIPv6Settings();
                IManagedInstance wirelessSettings = Connection.NewReference("SELECT * FROM IPS_IPv6PortSettings WHERE InstanceID='Intel(r) IPS IPv6 Settings 1'").Get();

                response.CurrentDefaultRouter = wirelessSettings.GetProperty("CurrentDefaultRouter").ToString();
                response.CurrentPrimaryDNS = wirelessSettings.GetProperty("CurrentPrimaryDNS").ToString();
                response.CurrentSecondaryDNS = wirelessSettings.GetProperty("CurrentSecondaryDNS").ToString();

                IWsmanItem addressInfo = wirelessSettings.GetProperty("CurrentAddressInfo");
                response.CurrentAddressInfo = ConvertAddressInfo(addressInfo);

                response.InterfaceIDType = ConvertStringToInterfaceIDType(wirelessSettings.GetProperty("InterfaceIDType").ToString());
                if (response.InterfaceIDType == InterfaceIDType.Manual)
                {
                    response.ManualInterfaceID = wirelessSettings.GetProperty("ManualInterfaceID").ToString();
                }

                return response;
            }

            catch (Exception ex)
            {
                // The two known texts give IPv6NotSupported; anything else is GeneralError.
                if (ex.Message.Contains(NOT_EXIST_EXCEPTION) || ex.Message.Contains(PROCESSING_ERRORS_EXCEPTION))
                {
                    throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings for the wireless interface", "GetWirelessIPv6Setting", machineaddress, NetworkAdminFailures.IPv6NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to get the IPv6 settings for the wireless interface", "GetWirelessIPv6Setting", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the IPv4 to static mode (dedicated or shared) along with the needed static IP settings
        /// </summary>
        /// <param name="staticIPSetting">IPv4 address settings structure</param>
        /// <param name="shared">Whether shared or dedicated IPv4 settings</param>
        public void SetIPv4StaticMode(IPv4Settings staticIPSetting, bool shared)
        {
            // Always targets wired port settings instance 0; no wireless static mode exists in
            // this class.
            try
            {
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                IManagedInstance wiredSettings = r.Get();

                // The five address fields are written exactly as given, whether shared or
                // dedicated.
                wiredSettings.SetProperty("IPAddress", staticIPSetting.IPAddress);
                wiredSettings.SetProperty("SubnetMask", staticIPSetting.SubnetMask);
                wiredSettings.SetProperty("DefaultGateway", staticIPSetting.DefaultGateway);
                wiredSettings.SetProperty("PrimaryDNS", staticIPSetting.PrimaryDNS);
                wiredSettings.SetProperty("SecondaryDNS", staticIPSetting.SecondaryDNS);
                // GetIPv4Settings reads DHCPEnabled false with IP sync off as a static mode,
                // shared or dedicated according to SharedStaticIp.
                wiredSettings.SetProperty("DHCPEnabled", "false");
                // From 7.0, the shared flag is written and IP sync is turned off; for example,
                // shared = true writes "true". Below 7.0, the shared argument has no effect.
                if (Utils.Utils.CompareVersions(version, SHARED_STATIC_IP_SUPPORT_VERSION) >= 0)
                {
                     wiredSettings.SetProperty("SharedStaticIp", shared.ToString().ToLower());
                     wiredSettings.SetProperty("IpSyncEnabled", "false");
                }
                // Below 4.0, SharedMAC is written as false; at 4.0 and above the property is sent
                // back as read.
                if (Utils.Utils.CompareVersions(version, NOT_SUPPORTED_SHARED_MAC_VERSION) < 0)
                {
                    wiredSettings.SetProperty("SharedMAC", "false");
                }
                r.Put(wiredSettings);
            }
            catch (Exception ex)
            {
                // Same lan-less probe on wired instance 0 as the other wired methods.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot set the IPv4 to static mode in a lan-less machine.", "SetIPv4StaticMode", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                // Exact whole-message match, so a longer message that merely contains this text
                // falls through to GeneralError.
                if (ex.Message.CompareTo(NOT_SUPPORTED_EXCEPTION) == 0)
                {
                    throw new NetworkAdminManageabilityException("Failed to set the IPv4 to static mode", "SetIPv4StaticMode", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                }
                throw new NetworkAdminManageabilityException("Failed to set the IPv4 to static mode", "SetIPv4StaticMode", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the IPv4 to DHCP mode
        /// </summary>
        public void SetIPv4DHCPMode()
        {
            // Removes the five static address properties from the instance so the Put does not
            // send them, then enables DHCP.
            try
            {
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                IManagedInstance wiredSettings = r.Get();

                wiredSettings.RemoveProperty("IPAddress");
                wiredSettings.RemoveProperty("SubnetMask");
                wiredSettings.RemoveProperty("DefaultGateway");
                wiredSettings.RemoveProperty("PrimaryDNS");
                wiredSettings.RemoveProperty("SecondaryDNS");
                wiredSettings.SetProperty("DHCPEnabled", "true");
                // Below 7.0, DHCP mode also sets SharedMAC to true; this gate uses the
                // shared-static version constant.
                if (Utils.Utils.CompareVersions(version, SHARED_STATIC_IP_SUPPORT_VERSION) < 0)
                {
                    wiredSettings.SetProperty("SharedMAC", "true");
                }
                // IpSyncEnabled is written as false at every version, whereas SetIPv4StaticMode
                // writes it only from 7.0.
                wiredSettings.SetProperty("IpSyncEnabled", "false");
                r.Put(wiredSettings);
            }
            catch (Exception ex)
            {
                // Lan-less probe; any other failure becomes GeneralError.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot set the IPv4 to DHCP mode in a lan-less machine.", "SetIPv4DHCPMode", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                throw new NetworkAdminManageabilityException("Failed to set the IPv4 to DHCP mode", "SetIPv4DHCPMode", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Sets the IPv4 to Sync mode
        /// </summary>
        public void SetIPv4SyncMode()
        {
            // Like DHCP mode, this removes the static address fields, but it turns DHCP off and IP
            // sync on. GetIPv4Settings checks IpSyncEnabled first, so the result reads back as one
            // of the synced modes.
            try
            {
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                IManagedInstance wiredSettings = r.Get();

                wiredSettings.RemoveProperty("IPAddress");
                wiredSettings.RemoveProperty("SubnetMask");
                wiredSettings.RemoveProperty("DefaultGateway");
                wiredSettings.RemoveProperty("PrimaryDNS");
                wiredSettings.RemoveProperty("SecondaryDNS");
                wiredSettings.SetProperty("DHCPEnabled", "false");
                wiredSettings.SetProperty("IpSyncEnabled", "true");
                r.Put(wiredSettings);
            }
            catch (Exception ex)
            {
                // Lan-less probe; any other failure becomes GeneralError.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot set the IPv4 to sync mode in a lan-less machine.", "SetIPv4SyncMode", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                throw new NetworkAdminManageabilityException("Failed to set the IPv4 to sync mode", "SetIPv4SyncMode", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Gets the IPv4 settings for the desired Network interface
        /// </summary>
        /// <param name="networkInterface">The network interface to get the settings for</param>
        /// <returns>Returns the IPv4 settings for the desired Network interface</returns>
        public IPv4Settings GetIPv4Settings(NetworkInterface networkInterface)
        {
            // Reads the port settings for the requested interface and copies each non-null address
            // field. Null fields keep the defaults of the new IPv4Settings.
            try
            {
                IPv4Settings response = new IPv4Settings();
                IManagedReference r;

                // Wired selects instance 0; every other NetworkInterface value selects instance 1.
                if (networkInterface == NetworkInterface.Wired)
                {
                    r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                }
                else
                {
                    r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 1'");
                }

                IManagedInstance iPv4PortSettings = r.Get();

                if (!iPv4PortSettings.GetProperty("IPAddress").IsNull)
                {
                    response.IPAddress = iPv4PortSettings.GetProperty("IPAddress").ToString();
                }
                if (!iPv4PortSettings.GetProperty("DefaultGateway").IsNull)
                {
                    response.DefaultGateway = iPv4PortSettings.GetProperty("DefaultGateway").ToString();
                }
                if (!iPv4PortSettings.GetProperty("PrimaryDNS").IsNull)
                {
                    response.PrimaryDNS = iPv4PortSettings.GetProperty("PrimaryDNS").ToString();
                }
                if (!iPv4PortSettings.GetProperty("SecondaryDNS").IsNull)
                {
                    response.SecondaryDNS = iPv4PortSettings.GetProperty("SecondaryDNS").ToString();
                }
                if (!iPv4PortSettings.GetProperty("SubnetMask").IsNull)
                {
                    response.SubnetMask = iPv4PortSettings.GetProperty("SubnetMask").ToString();
                }

                // The wired config mode is derived from four flags, each read as false when its
                // property is null.
                if (networkInterface == NetworkInterface.Wired) // We don't know the IP mode with wireless
                {
                    bool isSync = false;
                    if (!iPv4PortSettings.GetProperty("IpSyncEnabled").IsNull)
                    {
                        isSync = bool.Parse(iPv4PortSettings.GetProperty("IpSyncEnabled").ToString());
                    }
                    bool isDHCP = false;
                    if (!iPv4PortSettings.GetProperty("DHCPEnabled").IsNull)
                    {
                        isDHCP = bool.Parse(iPv4PortSettings.GetProperty("DHCPEnabled").ToString());
                    }
                    bool isSharedStatic = false;
                    // The property is spelled "SharedStaticIp", as SetIPv4StaticMode writes it.
                    if (!iPv4PortSettings.GetProperty("SharedStaticIp").IsNull)
                    {
                        isSharedStatic = bool.Parse(iPv4PortSettings.GetProperty("SharedStaticIp").ToString());

                    }
                    bool isSharedDynamicIP = false;
                    if (!iPv4PortSettings.GetProperty("SharedDynamicIP").IsNull)
                    {
                        isSharedDynamicIP = bool.Parse(iPv4PortSettings.GetProperty("SharedDynamicIP").ToString());
                    }

                    // Decision order is IP sync, then DHCP, then shared static. IpSyncEnabled true
                    // with SharedDynamicIP false gives SyncedStatic; IpSyncEnabled false with
                    // DHCPEnabled true gives SharedDHCP whatever SharedStaticIp says; all four
                    // false gives DedicatedStatic.
                    if (isSync)
                    {
                        if (isSharedDynamicIP)
                        {
                            response.IPv4ConfigMode = IPv4ConfigMode.SyncedDHCP;
                        }
                        else
                        {
                            response.IPv4ConfigMode = IPv4ConfigMode.SyncedStatic;
                        }
                    }
                    else if (isDHCP)
                    {
                        response.IPv4ConfigMode = IPv4ConfigMode.SharedDHCP;
                    }
                    else if (isSharedStatic)
                    {
                        response.IPv4ConfigMode = IPv4ConfigMode.SharedStatic;
                    }
                    else
                    {
                        response.IPv4ConfigMode = IPv4ConfigMode.DedicatedStatic;
                    }
                }
                else
                {
                    response.IPv4ConfigMode = IPv4ConfigMode.SharedDHCP; // We don't support IP mode operations for WiFi ME
                }

                return response;
            }

            catch (Exception ex)
            {
                // f and msg are filled by the branches below and used by the final throw.
                NetworkAdminFailures f;
                string msg;

                // A wireless request whose message equals NOT_EXIST_EXCEPTION exactly means no
                // wireless port, giving WirelessNotSupported without probing.
                if (networkInterface == NetworkInterface.Wireless && ex.Message == NOT_EXIST_EXCEPTION)
                {
                    f = NetworkAdminFailures.WirelessNotSupported;
                    msg = "Wireless is not supported on the specified machine";
                }
                else
                {
                    // Otherwise the wired port is probed, even for a wireless request. A lan-less
                    // result throws at once with NotSupported; in every other case GeneralError is
                    // used.
                    IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                    try
                    {
                        r.Get();
                    }
                    catch (WsmanUnreachableException wex1)
                    {
                        if (wex1.Message.Contains(NOT_EXIST_EXCEPTION))
                        {
                            msg = "Cannot get the wired IPv4 settings in a lan-less machine.";
                            f = NetworkAdminFailures.NotSupported;
                            throw new NetworkAdminManageabilityException(msg, "GetIPv4Settings", machineaddress, f, string.Empty, ex);
                        }
                    }
                    f = NetworkAdminFailures.GeneralError;
                    msg = "Failed get the IPv4 settings";
                }

                throw new NetworkAdminManageabilityException(msg, "GetIPv4Settings", machineaddress, f, string.Empty, ex);
            }
        }

        /// <summary>
        /// Enables or disables the Manageability network
        /// </summary>
        /// <param name="networkState">The new network state, either enable or disable</param>
        public void SetNetworkState(NetworkState networkState)
        {
            // The Get has its own try block, so a failure reading the instance is wrapped as a
            // GeneralError.
            IManagedReference r = Connection.NewReference("SELECT * FROM AMT_GeneralSettings where InstanceID='Intel(r) AMT: General Settings'");
            IManagedInstance p;
            try
            {
                p = r.Get();
            }
            catch (Exception ex)
            {
                throw new NetworkAdminManageabilityException(String.Format("Failed to {0} the network state: {1}", networkState, ex.Message), "SetNetworkState", machineaddress, NetworkAdminFailures.GeneralError, string.Empty, ex);
            }
            // The enum's numeric value is written as text; for example, a member with value 1
            // becomes "1".
            p.SetProperty("AMTNetworkEnabled", ((uint)networkState).ToString());
            try
            {
                // Only WsmanException is caught around Put, and the error code is then read from
                // Connection.LastError rather than from the exception.
                r.Put(p);
            }
            catch (WsmanException ex)
            {
                // Looks for the status name as a substring of the error code, not for the numeric
                // constant declared above.
                if (Connection.LastError.Code.Contains("AMT_STATUS_UNSUPPORTED_CONFIGURATION"))
                {
                    // Reported as NotSupported, with a detail string naming the policies that may
                    // have blocked the change.
                    throw new NetworkAdminManageabilityException("Failed to disable the network, unsupported configuration", "SetNetworkState", machineaddress, NetworkAdminFailures.NotSupported, "SystemDefense or OCHeuristics policy might block this configuration to avoid a loss of access to the machine");
                }
                // Other WS-Management failures put the requested state and the error text into the
                // message.
                throw new NetworkAdminManageabilityException(String.Format("Failed to {0} the network state: {1}", networkState, ex.Message), "SetNetworkState", machineaddress, NetworkAdminFailures.GeneralError, string.Empty);
            }
        }

        /// <summary>
        /// Maps "0", "1" and "2" to Randomized, IntelMACBased and Manual; any other text, including
        /// empty, becomes Reserved. It is the inverse of ConvertInterfaceIDTypeToString, so
        /// Reserved goes out as empty text and comes back as Reserved.
        /// </summary>
        private static InterfaceIDType ConvertStringToInterfaceIDType(string interfaceIDType)
        {
            switch (interfaceIDType)
            {
                case "0":
                    return InterfaceIDType.Randomized;
                case "1":
                    return InterfaceIDType.IntelMACBased;
                case "2":
                    return InterfaceIDType.Manual;
                default:
                    return InterfaceIDType.Reserved;
            }
        }

        /// <summary>
        /// Builds interface settings from one Ethernet port settings instance. LinkIsUp must parse
        /// as a boolean, or the exception reaches the calling getter's catch.
        /// </summary>
        static NetworkInterfaceSettings GetInterfaceSettings(IManagedInstance ethernetPortSettingsInterface)
        {
            NetworkInterfaceSettings networkInterfaceSettings = new NetworkInterfaceSettings()
            {
                MACAddress = ethernetPortSettingsInterface.GetProperty("MACAddress").ToString(),
                LinkIsUp = bool.Parse(ethernetPortSettingsInterface.GetProperty("LinkIsUp").ToString()),
                LinkPolicy = ConvertLinkPolicy(ethernetPortSettingsInterface.GetProperty("LinkPolicy"))
            };

            return networkInterfaceSettings;
        }

        /// <summary>
        /// Translates each value of the multi-valued LinkPolicy property: "1", "14", "16" and "224"
        /// become S0_AC, Sx_AC, S0_DC and Sx_DC. Other values are dropped and repeats are kept, so
        /// "1","224","5" gives [S0_AC, Sx_DC]. A property with no items gives an empty list.
        /// </summary>
        static List<LinkPolicy> ConvertLinkPolicy(IWsmanItem linkPolicy)
        {
            List<LinkPolicy> response = new List<LinkPolicy>();

            for (int i = 0; i < linkPolicy.Count; i++)
            {
                switch (linkPolicy.Item(i).ToString())
                {
                    case "1":
                        response.Add(LinkPolicy.S0_AC);
                        break;
                    case "14":
                        response.Add(LinkPolicy.Sx_AC);
                        break;
                    case "16":
                        response.Add(LinkPolicy.S0_DC);
                        break;
                    case "224":
                        response.Add(LinkPolicy.Sx_DC);
                        break;
                    default:
                        break;
                }
            }

            return response;
        }

        /// <summary>
        /// Finds the IPv6 settings tied to WiFi port 0. It enumerates CIM_ElementSettingData
        /// associations whose ManagedElement selector is that port, using selector-filter
        /// enumeration.
        /// </summary>
        IManagedInstance GetWirelessIPS_IPv6PortSettings(out IManagedReference ipv6PortSettings)
        {
            IManagedReference wifiPortRef = Connection.NewReference("SELECT * FROM CIM_WiFiPort WHERE DeviceID='WiFi Port 0'");
            IManagedReference elemSettingDataRef = Connection.NewReference("CIM_ElementSettingData");
            elemSettingDataRef.AddSelector("ManagedElement", wifiPortRef);

            foreach (IWsmanItem i in elemSettingDataRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
            {
                // The first association whose SettingData is an IPS_IPv6PortSettings wins. The out
                // parameter gets a reference built from that association item, and the instance is
                // fetched through it so the caller can Put to the same reference.
                if (i.Object.GetProperty("SettingData").IsA("IPS_IPv6PortSettings"))
                {
                    ipv6PortSettings = i.Object.ToReference("ManagedElement SettingData");
                    return ipv6PortSettings.Get();
                }
            }
            // No matching association gives GeneralError; the out parameter stays unassigned
            // because the method throws.
            throw new NetworkAdminManageabilityException("Failed to retrieve the wireless IPV6 setting", "GetWirelessIPS_IPv6PortSettings", machineaddress, NetworkAdminFailures.GeneralError, string.Empty);
        }

        /// <summary>
        /// Same association walk, starting from wired Ethernet port 0; unlike the wireless version,
        /// failures are classified here.
        /// </summary>
        IManagedInstance GetWiredIPS_IPv6PortSettings(out IManagedReference ipv6PortSettings)
        {
            try
            {
                IManagedReference ethPortRef = Connection.NewReference("SELECT * FROM CIM_EthernetPort WHERE DeviceID='Intel(r) AMT Ethernet Port 0'");
                IManagedReference elemSettingDataRef = Connection.NewReference("CIM_ElementSettingData");
                elemSettingDataRef.AddSelector("ManagedElement", ethPortRef);

                foreach (IWsmanItem wsmanItem in elemSettingDataRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    if (wsmanItem.Object.GetProperty("SettingData").IsA("IPS_IPv6PortSettings"))
                    {
                        ipv6PortSettings = wsmanItem.Object.ToReference("ManagedElement SettingData");
                        return ipv6PortSettings.Get();
                    }
                }
                // This not-found exception is thrown inside the try, so it also passes through the
                // lan-less probe below before being rethrown.
                throw new NetworkAdminManageabilityException("Failed to retrieve the wired IPV6 setting", "GetWiredIPS_IPv6PortSettings", machineaddress, NetworkAdminFailures.GeneralError, string.Empty);
            }
            catch (Exception ex)
            {
                // Probes wired port settings instance 0; an unreachable-not-exist error there
                // becomes the lan-less NotSupported exception that the wired IPv6 state methods
                // match by message.
                IManagedReference r = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");

                try
                {
                    r.Get();
                }
                catch (WsmanUnreachableException wex)
                {
                    if (wex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        throw new NetworkAdminManageabilityException("Cannot retrieve the wired IPv6 settings in a lan-less machine.", "GetWiredIPS_IPv6PortSettings", machineaddress, NetworkAdminFailures.NotSupported, string.Empty, ex);
                    }
                }
                // In every other case, rethrows the original exception with its stack intact, so
                // callers still match on its message text.
                throw;
            }
        }

        /// <summary>
        /// Writes "0", "1" or "2" for the three defined types and empty text for anything else,
        /// including Reserved.
        /// </summary>
        static string ConvertInterfaceIDTypeToString(InterfaceIDType interfaceIDType)
        {
            switch (interfaceIDType)
            {
                case InterfaceIDType.Randomized:
                    return "0";
                case InterfaceIDType.IntelMACBased:
                    return "1";
                case InterfaceIDType.Manual:
                    return "2";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each item is text of the form "address,type,state"; for example, "fe80::1,2,3" gives
        /// IPAddress "fe80::1" and enum values 2 and 3. An item with fewer than three fields, or a
        /// non-numeric type or state, throws, and the calling getter reports it through its catch.
        /// </summary>
        static List<AddressInfo> ConvertAddressInfo(IWsmanItem currentAddressInfo)
        {
            List<AddressInfo> adressInfoList = new List<AddressInfo>();
            for (int i = 0; i < currentAddressInfo.Count; i++)
            {
                AddressInfo addressInfo = new AddressInfo();
                // Splitting on the first comma works because IPv6 addresses contain colons, not
                // commas; the same item text is split once per field.
                addressInfo.IPAddress = currentAddressInfo.Item(i).ToString().Split(',')[0];
                addressInfo.IPv6Type = (IPv6Type)int.Parse(currentAddressInfo.Item(i).ToString().Split(',')[1]);
                addressInfo.IPv6State = (IPv6State)int.Parse(currentAddressInfo.Item(i).ToString().Split(',')[2]);
                adressInfoList.Add(addressInfo);
            }
            return adressInfoList;
        }
    }
}
