/*
 * Reports general facts about an AMT device over WS-Management: its FQDNs, build number, SKU,
 * provisioning mode and the features supported for a firmware version and SKU.
 * ParseSupportedFeatures loads an embedded XML resource once. It walks that tree level by level,
 * from major version to minor version, revision and SKU, and maps the feature text it finds to
 * AMTFeatures values. GeneralInfoWSMAN reads single instances from the device, converts their
 * properties and wraps retrieval failures in GeneralInfoException.
 */
using Common;
using Intel.Management.Wsman;
using Intel.Manageability;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;
using Intel.Manageability.WSManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;

namespace HLAPI.GeneralInfo
{
    /// <summary>
    /// Utility class that will parse the SupportedFeature list
    /// </summary>
    internal static class ParseSupportedFeatures
    {
        /// <summary>
        /// Loaded once by the static constructor and shared by every call. A malformed resource
        /// makes the type initializer fail on first use.
        /// </summary>
        private static XmlDocument docXmlSkus;
        static ParseSupportedFeatures()
        {
            docXmlSkus = new XmlDocument();
            docXmlSkus.LoadXml(HLAPI.Services.Resources.SKUSupportedFeatures);
        }

        /// <summary>
        /// Get the features supported for given version and sku
        /// </summary>
        /// <param name="majorVersion">Major version</param>
        /// <param name="minorVersion">Minor version</param>
        /// <param name="revision">revision</param>
        /// <param name="sku">sku</param>
        /// <returns>AMT Features</returns>
        public static List<AMTFeatures> GetSupportedFeatures(int majorVersion, int minorVersion, int revision, SKU sku)
        {
            List<AMTFeatures> supportedFeatures = new List<AMTFeatures>();
            // The walk starts at the third top-level node of the document. When that level has no
            // entries for the major version, the result holds only Unknown.
            XmlNodeList versionNodes = GetSubNodes(majorVersion, docXmlSkus.ChildNodes[2].ChildNodes);
            if (versionNodes.Count == 0)
                supportedFeatures.Add(AMTFeatures.Unknown);
            else
            {
                // Each call narrows the tree by one level. At the SKU level a node counts only
                // when its name is exactly sku.ToString(), and when no node matches, an empty list
                // is returned.
                versionNodes = GetSubNodes(minorVersion, versionNodes);
                versionNodes = GetSubNodes(revision, versionNodes);
                foreach (XmlNode node in versionNodes)
                {
                    if (node.Name == sku.ToString())
                    {
                        foreach (XmlNode featureNode in node.ChildNodes)
                        {
                            // The feature text is the first child of each feature node, and names
                            // that are not recognized come back as Unknown.
                            supportedFeatures.Add(ParseFeatureType(featureNode.ChildNodes[0].Value));
                        }
                    }
                }
            }
            return supportedFeatures;
        }

        /// <summary>
        /// Parse the feature.
        /// </summary>
        /// <param name="feature">Feature</param>
        /// <returns>AMTFeature</returns>
        private static AMTFeatures ParseFeatureType(string feature)
        {
            // Matching is exact and case-sensitive. Several enum members are spelled differently
            // from their XML text ("AlarmClock" gives Alarmclock, "SystemDefense" gives
            // SystemDefence, "WSEvents" gives WSEventing), so the resource and this switch must
            // change together.
            switch (feature)
            {
                case "AgentPresence":
                    return AMTFeatures.AgentPresence;
                case "AlarmClock":
                    return AMTFeatures.Alarmclock;
                case "BootControl":
                    return AMTFeatures.BootControl;
                case "ACL":
                    return AMTFeatures.ACL;
                case "GeneralInfo":
                    return AMTFeatures.GeneralInfo;
                case "HardwareAsset":
                    return AMTFeatures.HardwareAsset;
                case "KVM":
                    return AMTFeatures.KVM;
                case "Power":
                    return AMTFeatures.Power;
                case "Redirection":
                    return AMTFeatures.Redirection;
                case "Storage":
                    return AMTFeatures.Storage;
                case "SystemDefense":
                    return AMTFeatures.SystemDefence;
                case "TimeSynchronization":
                    return AMTFeatures.TimeSynchronization;
                case "PETEvents":
                    return AMTFeatures.PETEvents;
                case "WSEvents":
                    return AMTFeatures.WSEventing;
                case "PowerPackages":
                    return AMTFeatures.PowerPackages;
                case "Wireless":
                    return AMTFeatures.Wireless;
                case "UserConsent":
                    return AMTFeatures.UserConsent;
                case "AccessMonitor":
                    return AMTFeatures.AccessMonitor;
                case "RemoteAccess":
                    return AMTFeatures.RemoteAccess;
                case "EventLog":
                    return AMTFeatures.EventLog;
                default:
                    return AMTFeatures.Unknown;
            }
        }

        /// <summary>
        /// GEt subnodes for the particular version
        /// </summary>
        /// <param name="_version">version</param>
        /// <param name="nodes">nodes</param>
        /// <returns>list of subnodes</returns>
        private static XmlNodeList GetSubNodes(int _version, XmlNodeList nodes)
        {
            uint ver;
            // Node names are one leading character followed by a number. When the first node's
            // name is not like that, as with SKU-named nodes, the list is returned unchanged so
            // the caller can pass through a level.
            if (nodes.Count > 0 && !uint.TryParse(nodes[0].Name.Substring(1), out ver))
                return nodes;

            int i;
            // Picks the node i with name number <= _version < next node's number. With nodes x2,
            // x5 and x9 and a version of 6, the loop breaks at x5. When no pair brackets the
            // version, i ends at the last index and the last node's children are returned.
            for (i = 0; i < nodes.Count - 1; i++)
            {
                if (_version >= Convert.ToUInt32(nodes[i].Name.Substring(1)) && _version < Convert.ToUInt32(nodes[i + 1].Name.Substring(1)))
                    break;
            }
            return nodes[i].ChildNodes;
        }
    }

    /// <summary>
    /// Implements IGeneralInfoInternal
    /// </summary>
    internal class GeneralInfoWSMAN : CimFrameworkBase, IGeneralInfoInternal
    {

        private const string CIM_SOFTWARE_IDENTITIY_Q = "SELECT * FROM CIM_SoftwareIdentity WHERE InstanceID='AMT FW Core Version'";
        private const string PRIMARY_BIOS_Q = "SELECT * FROM  CIM_BIOSElement WHERE Name='Primary BIOS'";

        /// <summary>
        /// HOST_FQDN_SUPPORTED_VERSION
        /// </summary>
        private const string HOST_FQDN_SUPPOTED_VERSION = "6.0";

        /// <summary>
        /// HOST_SUPPORTED_VERSION
        /// </summary>
        private const string HOST_SUPPOTED_VERSION = "3.0";

        private IWsmanConnection connection;
        private string version;
        private AMTInstanceManager amt;

        /// <summary>
        /// constructor
        /// </summary>
        public GeneralInfoWSMAN(AMTInstanceManager amtInstanceManager)
        {
            // The version is kept as "major.minor" text, so 6 and 2 give "6.2", for the string
            // comparison in GetFQDN.
            amt = amtInstanceManager;
            connection = amt.WsManConnection;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
        }

        /// <summary>
        /// Get the FQDN
        /// </summary>
        /// <returns>FQDN</returns>
        public string GetFQDN(FQDN fqdn)
        {
            // The host FQDN is refused below 6.0, so "5.2" compared with "6.0" gives a negative
            // result and throws before any WS-Man call is made.
            if (fqdn == FQDN.Host && Utils.CompareVersions(version, HOST_FQDN_SUPPOTED_VERSION) < 0)
            {
                throw new ManageabilityFeatureNotSupportedException("Host OS FQDN is not supported in FW versions lower than 6.0. This AMT version is" + version);
            }

            IManagedReference genSetRef = connection.NewReference("SELECT * FROM AMT_GeneralSettings WHERE InstanceID='Intel(r) AMT: General Settings'");
            IManagedInstance genSetInst;
            string hostName, domain, hostFqdn;

            try
            {
                // Only the Get is wrapped, and every failure is reported as Unsupported. The
                // property reads after it are not wrapped.
                genSetInst = genSetRef.Get();
            }
            catch (Exception ex)
            {
                string exceptionString = fqdn == FQDN.Amt ? "Failed to retrieve Intel AMT FQDN." : "Failed to retrieve Host FQDN on the Intel AMT platform.";
                throw new GeneralInfoException(exceptionString, "GetFQDN", amt.WsManConnection.Address, GeneralInfoFailure.Unsupported, string.Empty, ex);
            }

            hostName = genSetInst.GetProperty("HostName").ToString();
            domain = genSetInst.GetProperty("DomainName").ToString();
            hostFqdn = genSetInst.GetProperty("HostOSFQDN").ToString();
            StringBuilder strBuilder = new StringBuilder();

            // The AMT FQDN is HostName plus "." plus DomainName. An empty HostName gives an empty
            // string even when a domain is set, and an empty domain gives the bare host name. The
            // host FQDN is passed through as the device reports it.
            if (fqdn == FQDN.Amt)
            {
                if (!string.IsNullOrEmpty(hostName))
                {
                    strBuilder.Append(hostName);
                    if (!string.IsNullOrEmpty(domain))
                        strBuilder.Append("." + domain);
                }
            }
            else if (fqdn == FQDN.Host)
            {
                strBuilder.Append(hostFqdn);
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Get the build number
        /// </summary>
        /// <returns>build number</returns>
        public uint GetBuildNumber()
        {
            IManagedReference buildNumberRef = connection.NewReference("SELECT * FROM CIM_SoftwareIdentity WHERE InstanceID='Build Number'");
            try
            {
                // Parsing errors on VersionString are caught too, so non-numeric text also comes
                // back as GeneralInfoException.
                return Convert.ToUInt32(buildNumberRef.Get().GetProperty("VersionString").ToString());
            }
            catch (Exception ex)
            {
                throw new GeneralInfoException("Failed to retrieve build number", "GetBuildNumber", amt.WsManConnection.Address, GeneralInfoFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Get the SKU version
        /// </summary>
        /// <returns>SKU version</returns>
        public SKU GetSKUVersion()
        {
            IManagedReference skuVersionRef = connection.NewReference("SELECT * FROM CIM_SoftwareIdentity WHERE InstanceID='Sku'");
            try
            {
                // Parsing sits inside the try, so a ManageabilityException from ParseSkuVersion is
                // wrapped again as GeneralInfoException.
                return ParseSkuVersion(skuVersionRef.Get());
            }
            catch (Exception ex)
            {
                throw new GeneralInfoException("Failed to retrieve SKU version", "GetSkuVersion", amt.WsManConnection.Address, GeneralInfoFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Get the provisioning mode of the AMT
        /// </summary>
        /// <returns>Provision mode</returns>
        public ProvisioningMode GetProvisionMode()
        {
            IManagedReference provModeRef = connection.NewReference("SELECT * FROM AMT_SetupAndConfigurationService WHERE Name='Intel(r) AMT Setup and Configuration Service'");
            IManagedInstance provModeInst;
            try
            {
                provModeInst = provModeRef.Get();
            }
            catch (Exception ex)
            {
                throw new GeneralInfoException("Failed to get provision mode", "GetProvisionMode", amt.WsManConnection.Address, GeneralInfoFailure.GeneralError, string.Empty, ex);
            }
            // The property is converted outside the try, so a non-numeric value throws without
            // being wrapped.
            return ParseProvisionMode(Convert.ToUInt32(provModeInst.GetProperty("ProvisioningMode").ToString()));
        }

        /// <summary>
        /// Parse the provisioning mode
        /// </summary>
        /// <param name="provisionMode">provisionmode</param>
        /// <returns></returns>
        private static ProvisioningMode ParseProvisionMode(uint provisionMode)
        {
            // Only 4 is remapped. Every other number is cast straight to ProvisioningMode, so
            // those values must match the enum's numeric values, and a value that matches none
            // still yields an enum without any error.
            switch (provisionMode)
            {
                case 4:
                    return ProvisioningMode.ClientControlMode;
                default:
                    return (ProvisioningMode)provisionMode;
            }
        }

        /// <summary>
        /// Parses the sku version
        /// </summary>
        /// <param name="softwareIdentityInstance">Software Identity instance</param>
        /// <returns>sku version</returns>
        private static SKU ParseSkuVersion(IManagedInstance softwareIdentityInstance)
        {
            try
            {
                // Bits are tested in order (8, 16, 32768, 65536) and the first set bit decides. A
                // mask of 24 gives AMT because bit 8 comes first, 65552 gives STD_MNG, and a mask
                // with none of these bits also gives AMT.
                int skuMask = Convert.ToInt32(softwareIdentityInstance.GetProperty("VersionString").ToString());
                if ((skuMask & 8) == 8)
                    return SKU.AMT;
                if ((skuMask & 16) == 16)
                    return SKU.STD_MNG;
                if ((skuMask & 32768) == 32768)
                    return SKU.L3_MNG;
                if ((skuMask & 65536) == 65536)
                    return SKU.SMB;

                return SKU.AMT;
            }
            catch (Exception ex)
            {
                throw new ManageabilityException("Failed to parse version string", ex.Message);
            }
        }
    }
}
