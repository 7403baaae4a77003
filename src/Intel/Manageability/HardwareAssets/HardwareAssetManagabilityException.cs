/*
 * Exception type for hardware-asset failures that carries a HardwareAssetFailure code and forwards
 * every constructor argument unchanged to the generic ManageabilityException base.
 */
using System;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.HardwareAssets
{
    public class HardwareAssetManagabilityException : ManageabilityException<HardwareAssetFailure>
    {
        /// <summary>
        /// The four internal overloads differ only in whether a ptStatus value and an inner
        /// exception are supplied; arguments an overload omits are left to the matching base
        /// constructor.
        /// </summary>
        internal HardwareAssetManagabilityException(string s, string source, string machineOrigin, HardwareAssetFailure failure, string tip, uint? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {

        }

        internal HardwareAssetManagabilityException(string s, string source, string machineOrigin, HardwareAssetFailure failure, string tip, uint? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {

        }

        internal HardwareAssetManagabilityException(string s, string source, string machineOrigin, HardwareAssetFailure failure, string tip)
            : base(s, source, machineOrigin, failure, tip)
        {

        }

        internal HardwareAssetManagabilityException(string s, string source, string machineOrigin, HardwareAssetFailure failure, string tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
}
