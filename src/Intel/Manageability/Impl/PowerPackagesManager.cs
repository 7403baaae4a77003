/*
 * Reads and sets a managed machine's power package together with its inactivity timeout. On read,
 * the back end returns an identifier string, which ConvertFromStringToEnum matches against the
 * GUID strings that PowerPackagesAttribute attaches to each SupportedGetPowerPackages member. On
 * write, ConvertFromEnumValueToString chooses an identifier by firmware version, and for versions
 * below 6.0 also by a platform type derived from the major version. For 6.0 and later it falls
 * back to the back end's own conversion, and then the package and timeout are sent in that order.
 * The address and "major.minor" version string are captured once in the constructor.
 */
using System;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Utils;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.PowerPackages;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// This class implements the requestied actions and the getting of information for PowerPackages.
    /// </summary>
    class PowerPackagesManager : BaseImpl, IPowerPackages, IDisposable
    {
        /// <summary>
        /// Back end for every read and write. It is created once in the constructor over the same
        /// AMTInstance.
        /// </summary>
        private IPowerPackagesInternal powerPackagesInternal;
        /// <summary>
        /// Built as Major + "." + Minor; for example, major 5 and minor 1 give "5.1". It is the
        /// value that ConvertFromEnumValueToString passes to CompareVersions.
        /// </summary>
        public string version;
        /// <summary>
        /// Used as the machine address in every exception this class throws.
        /// </summary>
        public string machineAddress;

        /// <summary>
        /// Opaque identifiers that are returned as-is to the back end. ConvertFromEnumValueToString
        /// chooses among these six by version and platform, and they are never parsed here.
        /// </summary>
        private const string MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 = "djmXEQtWUEOIcJgS85G1YA==";
        private const string MOBILE_ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5 = "MIAN7gnAeEOvKHhootu+Og==";
        private const string DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0 = "lE+DEvsQT9yWjh4jKwyQZQ==";
        private const string DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0_CAN_WAKE_S3_S4_S5 = "cyJzRiPcQy+pihPTeYLYVQ==";
        private const string ME_IS_ACTIVE_ONLY_IN_S0_VERSION_2_5 = "QrbeESX/Q8qmONverzDF6Q==";
        private const string ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5_VERSION_2_5 = "H7nCYShvSFyyZ5KI/zoKkQ==";

        /// <summary>
        /// Initializes a new instance of the PowerPackagesManager class.
        /// </summary>
        /// <param name="amtInstanceMng">The AMT Instance Manager</param>
        public PowerPackagesManager(AMTInstanceManager amtInstanceMng) : base(amtInstanceMng)
        {
            machineAddress = this.AMTInstance.WsManConnection.Address;
            version = (this.AMTInstance.MajorVersion).ToString() + "." + (this.AMTInstance.MinorVersion).ToString();
            powerPackagesInternal = new PowerPackagesWSMAN(this.AMTInstance);
        }

        /// <summary>
        /// Gets the power packages details.
        /// </summary>
        /// <returns>The power packages details</returns>
        public LegacyPowerPackageDetails GetPowerPackage()
        {
            SupportedGetPowerPackages powerPackage;
            UInt32 timeout;

            try
            {
                // Both reads share one try, so any failure becomes GeneralError, including the
                // ManageabilityException thrown when no enum member matches the returned string.
                powerPackage = ConvertFromStringToEnum(GetPowerPackageInString());
                timeout = GetIdleTimeoutInInt();
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to get the current power package", "GetPowerPackage", this.machineAddress,
                                                              PowerPackagesFailures.GeneralError, string.Empty, e);
            }
            // Built only after both reads succeeded. A partial result is never returned.
            return new LegacyPowerPackageDetails(timeout, powerPackage);
        }

        /// <summary>
        /// Set the power packages.
        /// </summary>
        /// <param name="powerPackageDetails">The power packages details</param>
        public void SetPowerPackage(PowerPackageDetails powerPackageDetails)
        {
            // A zero timeout is replaced with 65535 before anything is sent, so the back end never
            // receives 0 from this method.
            if (powerPackageDetails.InactivityTimeout == 0)
            {
                powerPackageDetails.InactivityTimeout = 65535;
            }

            try
            {
                string powerPackageToStr;
                try
                {
                    // A conversion failure is wrapped as GeneralError here. The outer
                    // PowerPackagesManageabilityException catch then wraps it again as "Failed to
                    // set the powerPackage", keeping GeneralError.
                    powerPackageToStr = ConvertFromEnumValueToString(powerPackageDetails.PowerPackage);
                }
                catch (Exception e)
                {
                    throw new PowerPackagesManageabilityException("Failed to convert the powerPackage value to a GUID string", "ConvertFromEnumValuetoString", this.machineAddress,
                                                              PowerPackagesFailures.GeneralError, string.Empty, e);
                }

                // Only the back end fallback can produce null; the version branches always return
                // a constant. When it is null, the package is left unsent but the timeout below is
                // still set.
                if(powerPackageToStr != null)
                {
                    powerPackagesInternal.SetPowerPackage(powerPackageToStr);
                }

                // Sent after the package. If sending the package throws, the timeout is not
                // changed.
                powerPackagesInternal.SetInactivityTimeout(powerPackageDetails.InactivityTimeout);
            }
            catch (PowerPackagesManageabilityException e)
            {
                throw new PowerPackagesManageabilityException("Failed to set the powerPackage", "SetPowerPackage", this.machineAddress,
                                                              e.Failure, string.Empty, e);
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to set the powerPackage", "SetPowerPackage", this.machineAddress,
                                                              PowerPackagesFailures.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Verifies GUID found in power package
        /// </summary>
        /// <param name="enumValue">Parameter is an enumeration </param>
        /// <param name="value">Parameter is the content of attribute GUID
        /// </param>
        public static bool FindGuid(SupportedGetPowerPackages enumValue, string value)
        {
            // Uses reflection to read the custom attributes on the enum member's field. It
            // requires the first attribute to be a PowerPackagesAttribute; otherwise the cast or
            // the index fails. The comparison is an exact, case-sensitive string Equals.
            Type type = enumValue.GetType();
            string name = enumValue.ToString();
            System.Reflection.FieldInfo fieldinfo = type.GetField(name);
            object[] objectAttributearray = fieldinfo.GetCustomAttributes(false);
            PowerPackagesAttribute attributeInObject = (PowerPackagesAttribute)objectAttributearray[0];

            foreach (string str in attributeInObject.GetGuids())
            {
                if (str.Equals(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts GUID from string to enum
        /// </summary>
        /// <param name="value">Parameter is GUID as a string</param>
        public static SupportedGetPowerPackages ConvertFromStringToEnum(string value)
        {
            // Members are tried in Enum.GetValues order, and the first one whose GUID list
            // contains the value wins. If none matches, a ManageabilityException is thrown.
            foreach (SupportedGetPowerPackages enumValue in Enum.GetValues(typeof(SupportedGetPowerPackages)))
            {
                if (FindGuid(enumValue, value))
                {
                    return enumValue;
                }

            }
            throw new ManageabilityException("There is not a matching value.");
        }

        #region private methods

        /// <summary>
        /// Gets the power packages details as received from AMT.
        /// </summary>
        /// <returns>The power packages details</returns>
        internal string GetPowerPackageInString()
        {
            // Returns the raw identifier string from the back end. GetPowerPackage maps it to an
            // enum value.
            return powerPackagesInternal.GetPowerPackage();
        }

        /// <summary>
        /// Gets the power packages details as received from AMT.
        /// </summary>
        /// <returns>The power packages details</returns>
        internal uint GetIdleTimeoutInInt()
        {
            return powerPackagesInternal.GetInactivityTimeout();
        }

        /// <summary>
        /// Converts a power packages enumeration to its corresponding string
        /// </summary>
        /// <param name="powerPackage">The power packages enumeration</param>
        /// <returns>The string of the power packages</returns>
        private string ConvertFromEnumValueToString(SupportedSetPowerPackage powerPackage)
        {
            string platformType = "";
            // Versions from 2.5 up to but not including 3.0 get the 2.5 pair whatever the
            // platform. Other versions below 6.0 get the desktop or mobile pair, and 6.0 and later
            // defer to the back end. For example, "2.6" gives the 2.5 pair, "4.0" gives the mobile
            // pair, "5.0" gives the desktop pair, and "7.0" uses the back end.
            if (Utils.Utils.CompareVersions(this.version, "2.5") >= 0 && Utils.Utils.CompareVersions(this.version, "3.0") < 0)
            {
                if (powerPackage == SupportedSetPowerPackage.MeIsActiveOnlyInS0)
                {
                    return ME_IS_ACTIVE_ONLY_IN_S0_VERSION_2_5;
                }
                else
                {
                    return ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5_VERSION_2_5;
                }
            }
            else if (Utils.Utils.CompareVersions(this.version, "6.0") < 0)
            {

                // Platform by major version: 3 and 5 are Desktop, 4 is Mobile, and 2 is Desktop
                // when minor is below 5. Any other major version leaves platformType empty.
                if (this.AMTInstance.MajorVersion == 3)
                {
                    platformType = "Desktop";
                }
                if (this.AMTInstance.MajorVersion == 4)
                {
                    platformType = "Mobile";
                }
                if (this.AMTInstance.MajorVersion == 5)
                {
                    platformType = "Desktop";
                }
                if (this.AMTInstance.MajorVersion == 2)
                {
                    if (this.AMTInstance.MinorVersion < 5)
                    {
                        platformType = "Desktop";
                    }
                    else
                    {
                        platformType = "Mobile";
                    }
                }

                // Anything other than "Desktop", including the empty string, selects the mobile
                // constants.
                if (platformType.CompareTo("Desktop") == 0)
                {
                    // Every package value other than MeIsActiveOnlyInS0 selects the constant that
                    // can wake from S3, S4 or S5; the same rule applies in each branch.
                    if (powerPackage == SupportedSetPowerPackage.MeIsActiveOnlyInS0)
                    {
                        return DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0;
                    }
                    else
                    {
                        return DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0_CAN_WAKE_S3_S4_S5;
                    }
                }
                else
                {
                    if (powerPackage == SupportedSetPowerPackage.MeIsActiveOnlyInS0)
                    {
                        return MOBILE_ME_IS_ACTIVE_ONLY_IN_S0;
                    }
                    else
                    {
                        return MOBILE_ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5;
                    }
                }
            }

            // Reached only for versions 6.0 and later, because every other branch above returns.
            return powerPackagesInternal.ConvertFromEnumValueToString(powerPackage);
        }

        #endregion

        #region IDisposable Members
        private bool _disposed;

        /// <summary>
        /// No resources are held, so the disposing branch is empty and repeated calls change
        /// nothing.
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
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
