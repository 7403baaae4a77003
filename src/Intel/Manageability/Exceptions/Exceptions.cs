/*
 * Defines the exception raised when AMTAuthenticate fails, along with the failure categories it
 * carries. Each constructor only forwards the message, source, machine origin, failure code,
 * counsel and optional status or inner exception to ManageabilityException, so the category is how
 * callers tell failures apart. Authenticator uses GeneralError for a non-success return code and
 * InvalidAmtAuthenticateResponse for too many certificate lengths.
 */
using System;

namespace Intel.Manageability.Exceptions
{
    public class AuthenticatorException : ManageabilityException<AuthenticatorFailureStatus>
    {

        internal AuthenticatorException(string s, string source, string machineOrigin, AuthenticatorFailureStatus failure, string counsel,
                                uint? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, ptStatus, inner)
        {
        }

        internal AuthenticatorException(string s, string source, string machineOrigin, AuthenticatorFailureStatus failure, string counsel, uint? ptStatus)
            : base(s, source, machineOrigin, failure, counsel, ptStatus)
        {
        }

        internal AuthenticatorException(string s, string source, string machineOrigin, AuthenticatorFailureStatus failure, string counsel)
           : base(s, source, machineOrigin, failure, counsel)
        {
        }

        internal AuthenticatorException(string s, string source, string machineOrigin, AuthenticatorFailureStatus failure, string counsel, Exception inner)
           : base(s, source, machineOrigin, failure, counsel, inner)
        {
        }

    }

    public enum AuthenticatorFailureStatus
    {
        GeneralError,
        InvalidAmtAuthenticateResponse,
        Unsupported
    }

}
