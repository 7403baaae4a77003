/*
 * Reads the Intel AMT FQDN through the SOAP network administration service, which is created and
 * initialised with the instance's connection info when the object is built. Host-OS FQDN requests
 * always throw here, with the firmware version in the message.
 */
using System;
using HLAPI.Interface;
using Intel.Manageability;
using Intel.Manageability.Impl;
using System.Web.Services;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Exceptions;

namespace HLAPI.Implementation.EOI_Implementation
{
    class EOIGeneralInfoImpl : IGeneralInfo
    {
        NetworkAdministrationInterface.NetworkAdministrationService networkAdministrationService;

        string version;

        public EOIGeneralInfoImpl(AMTInstanceManager context)
        {
            networkAdministrationService = new NetworkAdministrationInterface.NetworkAdministrationService();
            General.SOAPConnection.SOAPServiceInit(networkAdministrationService, context.ConnectionInfoEX);
            version = context.MajorVersion + "." + context.MinorVersion;
        }

        public string GetFQDN(FQDN fqdn)
        {

            string hostName = String.Empty;
            string domainName = String.Empty;


            if (fqdn == FQDN.IntelAMT)
            {
                try
                {
                    // Two separate SOAP calls; only a ManageabilityException from them is
                    // rewrapped, and other exception types propagate as thrown.
                    networkAdministrationService.GetHostName(out hostName);
                    networkAdministrationService.GetDomainName(out domainName);
                }
                catch (ManageabilityException e)
                {
                    throw new ManageabilityException("Failed to retrieve Intel AMT FQDN.", e);
                }
            


                // The dot join happens only when both parts are non-empty: a host with no domain
                // is returned alone, and an empty host name with a domain returns an empty string.
                if (hostName != String.Empty && domainName != String.Empty)
                {
                    hostName = hostName + "." + domainName;
                }
            }
            else if (fqdn == FQDN.Host)
            {
                throw new ManageabilityFeatureNotSupportedException("Host OS FQDN is not supported in FW version lower than 6.0. This AMT version is: " + version);
            }

            // Any FQDN value other than IntelAMT or Host reaches here with the initial empty
            // string.
            return hostName;
        }


    }
}
