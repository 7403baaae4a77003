using Intel.Manageability.Exceptions;

namespace Intel.Manageability.TimeSynchronization
{
    /// <summary>
    /// Raised when an error has happened during a time synchronization operator.
    /// </summary>
    public class TimeSynchronizationManageabilityException : ManageabilityException<TimeSynchronizationFailures>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeSynchronizationManageabilityException"/> class.
        /// </summary>
	    /// <param name="s">Error message</param>
	    /// <param name="source">the time synchronization operator</param>
	    /// <param name="machineOrigin">machineOrigin</param>
	    /// <param name="failure">Failure enumeration with reason for the exception</param>
	    /// <param name="tip">Tip for how to deal with the exception</param>
	    /// <param name="ptStatus">Raw error message from error</param>
	    /// <param name="inner">Inner exception</param>
        internal TimeSynchronizationManageabilityException(string s, string source, string machineOrigin, TimeSynchronizationFailures failure, string tip, uint? ptStatus, System.Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeSynchronizationManageabilityException"/> class.
        /// </summary>
        ///	<param name="s">Error message</param>
        ///	<param name="source">the time synchronization operator</param>
        ///	<param name="machineOrigin">machineOrigin</param>
        ///	<param name="failure">Failure enumeration with reason for the exception</param>
        ///	<param name="tip">Tip for how to deal with the exception</param>
        ///	<param name="ptStatus">Raw error message from error</param>
        internal TimeSynchronizationManageabilityException(string s, string source, string machineOrigin, TimeSynchronizationFailures failure, string tip, uint? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TimeSynchronizationManageabilityException"/> class.
        /// </summary>
        /// <param name="s">Error message</param>
        /// <param name="source">the time synchronization operator</param>
        /// <param name="machineOrigin">machineOrigin</param>
        /// <param name="failure">Failure enumeration with reason for the exception</param>
        /// <param name="tip">Tip for how to deal with the exception</param>
        internal TimeSynchronizationManageabilityException(string s, string source, string machineOrigin, TimeSynchronizationFailures failure, string tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

	    /// <summary>
        /// Initializes a new instance of the <see cref="TimeSynchronizationManageabilityException"/> class.
        /// </summary>
	    /// <param name="s">Error message</param>
	    /// <param name="source">the time synchronization operator</param>
	    /// <param name="machineOrigin">machineOrigin</param>
	    /// <param name="failure">Failure enumeration with reason for the exception</param>
	    /// <param name="tip">Tip for how to deal with the exception</param>
	    /// <param name="inner">Inner exception</param>
        internal TimeSynchronizationManageabilityException(string s, string source, string machineOrigin, TimeSynchronizationFailures failure, string tip, System.Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
}
