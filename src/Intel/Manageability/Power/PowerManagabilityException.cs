/*
 * Defines the exception for power feature failures. It carries a message, a source, the machine
 * origin, a PowerFailure code, a tip and, optionally, a status code and an inner exception, and
 * passes them unchanged to the generic ManageabilityException base.
 */
using System;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Power
{
    /// <summary>
    /// Ties power errors to the PowerFailure code. The constructors are internal, so only this
    /// assembly raises it.
    /// </summary>
    public class PowerManagabilityException : ManageabilityException<PowerFailure>
    {
        /// <summary>
        /// Each overload passes its arguments straight to the base constructor of the same shape
        /// and adds no logic of its own.
        /// </summary>
        internal PowerManagabilityException(string s, string source, string machineOrigin, PowerFailure failure, string tip, uint? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        internal PowerManagabilityException(string s, string source, string machineOrigin, PowerFailure failure, string tip, uint? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// PowerWSMAN uses this form for a nonzero ReturnValue, where there is no underlying
        /// exception to keep.
        /// </summary>
        internal PowerManagabilityException(string s, string source, string machineOrigin, PowerFailure failure, string tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// PowerManager and PowerWSMAN use this form to wrap an exception they caught.
        /// </summary>
        internal PowerManagabilityException(string s, string source, string machineOrigin, PowerFailure failure, string tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
}
