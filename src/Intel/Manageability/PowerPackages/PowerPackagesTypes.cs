using System;

namespace Intel.Manageability.PowerPackages
{
    /// <summary>
    /// The power packages that can be set.
    /// </summary>
    public enum SupportedSetPowerPackage
    {
        /// <summary>
        /// The firmware is active only while the host is in S0.
        /// </summary>
        MeIsActiveOnlyInS0 = 0,
        /// <summary>
        /// The same package under the name that the WS-Management backend compares with; it must
        /// keep the value of MeIsActiveOnlyInS0.
        /// </summary>
        MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 = MeIsActiveOnlyInS0,
        /// <summary>
        /// The firmware is active in S0 and can wake the host from S3, S4 and S5.
        /// </summary>
        MeIsActiveInS0CanWakeS3S4S5 = 1
    }

    /// <summary>
    /// The power packages that can be read back. Each member lists, in its PowerPackages
    /// attribute, the scheme GUIDs that the firmware reports for it.
    /// </summary>
    public enum SupportedGetPowerPackages
    {
        [PowerPackages("djmXEQtWUEOIcJgS85G1YA==", "lE+DEvsQT9yWjh4jKwyQZQ==", "QrbeESX/Q8qmONverzDF6Q==")]
        MeIsActiveOnlyInS0,

        [PowerPackages("MIAN7gnAeEOvKHhootu+Og==", "cyJzRiPcQy+pihPTeYLYVQ==", "H7nCYShvSFyyZ5KI/zoKkQ==",
            "ezLNTWu+Q4mmKk172NvQJg==", "1gvj7QTFLEa3ctGAGO4vxA==", "BV3Vtkykh02lqLR8FN7aXw==")]
        MeIsActiveInS0CanWakeS3S4S5
    }

    /// <summary>
    /// Lists the firmware scheme GUIDs of a SupportedGetPowerPackages member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PowerPackagesAttribute : Attribute
    {
        private string[] guids;

        public PowerPackagesAttribute(params string[] guids)
        {
            this.guids = guids;
        }

        public string[] GetGuids()
        {
            return guids;
        }
    }

    /// <summary>
    /// The power package and inactivity timeout as read from the device.
    /// </summary>
    public class LegacyPowerPackageDetails
    {
        public LegacyPowerPackageDetails(uint inactivityTimeout, SupportedGetPowerPackages powerPackage)
        {
            InactivityTimeout = inactivityTimeout;
            PowerPackage = powerPackage;
        }

        public uint InactivityTimeout { get; private set; }
        public SupportedGetPowerPackages PowerPackage { get; private set; }
    }

    /// <summary>
    /// The power package and inactivity timeout to set.
    /// </summary>
    public class PowerPackageDetails
    {
        public uint InactivityTimeout { get; set; }
        public SupportedSetPowerPackage PowerPackage { get; set; }
    }
}
