/*
 * Declares the authentication entry point that Authenticator implements, made disposable through
 * IDisposable.
 */
using System;

namespace HLAPI.AmtAuthenticate
{
    public interface IAuthenticator : IDisposable
    {
        bool Authenticate(bool debug = false);
    }
}
