/*
 * Picks the IGeneralInfo backend once, at construction, from the firmware version: 3.2 or later
 * uses the WS-Management CIM implementation, and anything older uses the SOAP one. GetFQDN rejects
 * host-OS requests below 6.0 itself and passes every other request to that backend.
 */
using System;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using HLAPI.Interface;
using HLAPI.Implementation.CimFrameworkSPIImpl;
using HLAPI.Implementation.EOI_Implementation;

namespace HLAPI.Implementation
{
    internal class GeneralInfoImpl : BaseImpl, IGeneralInfo
    {
        private const string AMT_VERSION_3_2 = "3.2";

        IGeneralInfo generalInfoImpl;

        string version;

        internal GeneralInfoImpl(AMTInstanceManager context) : base(context)
        {
            version = context.MajorVersion + "." + context.MinorVersion;
            // "3.2" or "8.0" select the CIM path and "3.0" the SOAP path; the comparison is
            // numeric, so "10.0" counts as newer than "3.2".
            if (CompareVersion(version, AMT_VERSION_3_2) >= 0)
            {
                generalInfoImpl = new CimGeneralInfoImpl(context);
            }
            else
            {
                generalInfoImpl = new EOIGeneralInfoImpl(context);
            }
        }

        public string GetFQDN(FQDN fqdn)
        {
            // Checked before delegating, so a 5.1 platform, which has the CIM backend, gets this
            // exception without any network call.
            if (fqdn == FQDN.Host && CompareVersion(version, "6.0") < 0)
            {
                throw new ManageabilityFeatureNotSupportedException("Host OS FQDN is not supported in FW version lower than 6.0. This AMT version is: " +
                    version); ;
            }

            return generalInfoImpl.GetFQDN(fqdn);
        }

        private static int CompareVersion(string current, string other)
        {
            Version parsedCurrent, parsedOther;
            if (Version.TryParse(current, out parsedCurrent) && Version.TryParse(other, out parsedOther))
                return parsedCurrent.CompareTo(parsedOther);
            return current.CompareTo(other);
        }
    }
}
