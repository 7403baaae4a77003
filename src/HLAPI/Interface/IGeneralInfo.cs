using System;
using Intel.Manageability;

namespace HLAPI.Interface
{
    /// <summary>
    /// An interface exposing general system information data
    /// </summary>
    public interface IGeneralInfo
    {
        /// <summary>
        /// Returns the firmware's or the host's network name.
        /// </summary>
        String GetFQDN(FQDN fqdn);
    }
}
