/*
 * Reads the platform's FQDN over WS-Management by fetching the AMT_GeneralSettings instance and
 * building a string from its fields. The firmware version is captured as "major.minor" at
 * construction, and host-OS requests below 6.0 are refused before any network call. For the Intel
 * AMT FQDN the result joins the host and domain names; for the host it is the HostOSFQDN field as
 * returned.
 */
using System;
using System.Linq;
using System.Text;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Impl;
using Intel.Manageability.CimFrameworkSPIImpl;
using HLAPI.Interface;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    class CimGeneralInfoImpl : CimFrameworkBase, IGeneralInfo
    {
        string version;

        public CimGeneralInfoImpl(AMTInstanceManager context)
        {
            this.Client = context.WsManClient;
            // Built as "major.minor", e.g. 7 and 1 give "7.1", so CompareVersion can parse it as a
            // Version.
            version = context.MajorVersion + "." + context.MinorVersion;
        }

        public string GetFQDN(FQDN fqdn)
        {
            const string HOST_FQDN_SUPPOTED_VERSION = "6.0";

            if (fqdn == FQDN.Host && CompareVersion(version, HOST_FQDN_SUPPOTED_VERSION) < 0)
            {
                throw new ManageabilityFeatureNotSupportedException("Host OS FQDN is not supported in FW version lower than 6.0. This AMT version is" +
                    version); ;
            }

            AMT_GeneralSettings ref_ = new AMT_GeneralSettings(Client);
            
            AMT_GeneralSettings.CimKeys cimKey = new AMT_GeneralSettings.CimKeys();
            // The fetch is keyed by this fixed instance ID, and a failed fetch is rewrapped with a
            // message naming which FQDN was requested.
            cimKey.InstanceID = "Intel(r) AMT: General Settings";

            try
            {
                ref_.Get(cimKey);
            }
            catch(Exception e)
            {
                if( fqdn == FQDN.IntelAMT )
                    throw new ManageabilityException("Failed to retrieve Intel AMT FQDN.",e);
                
                throw new ManageabilityException("Failed to retrieve Host FQDN on the Intel AMT platform.",e);
            }

            StringBuilder sb = new StringBuilder();

            if (fqdn == FQDN.IntelAMT)
            {
                // With no host name the result is empty even if a domain is set; host "amt1" with
                // domain "corp.local" yields "amt1.corp.local", and a host with no domain yields
                // "amt1".
                if (!string.IsNullOrEmpty(ref_.HostName))
                {
                    sb.Append(ref_.HostName);
                    if (!string.IsNullOrEmpty(ref_.DomainName))
                    {
                        sb.Append("." + ref_.DomainName);
                    }
                }
            }
            else if (fqdn == FQDN.Host)
            {
                sb.Append(ref_.HostOSFQDN);
            }

            return sb.ToString();
        }

        private static int CompareVersion(string current, string other)
        {
            Version parsedCurrent, parsedOther;
            // Compares numerically when both strings parse, so "11.0" sorts above "6.0"; the plain
            // string fallback would order those two the other way.
            if (Version.TryParse(current, out parsedCurrent) && Version.TryParse(other, out parsedOther))
                return parsedCurrent.CompareTo(parsedOther);
            return current.CompareTo(other);
        }
    }
}
