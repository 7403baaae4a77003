using System.Diagnostics.CodeAnalysis;

namespace Intel.Manageability.Utils
{
    /// <summary>
    /// Extension methods for HLAPI classes.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class HLAPIExtentions
    {
        /// <summary>
        /// Converts the System.Version to AMT format version string.
        /// </summary>
        /// <param name="version">System.Version object to be converted to string</param>
        public static string ToStringAMTFormat(this System.Version version)
        {
            return new System.Version(version.Major, version.Minor, version.Revision, version.Build).ToString();
        }
    }
}
