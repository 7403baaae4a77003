namespace Intel.Manageability.Redirection
{
    /// <summary>
    /// Result codes of the redirection library. Each value is the index of its message in the
    /// IMRException table, so the members stay in table order, 0 to 38.
    /// </summary>
    public enum IMRResult : int
    {
        /// <summary>The requested operation was successfully executed.</summary>
        IMR_RES_OK = 0,
        /// <summary>Some unspecified error has occurred.</summary>
        IMR_RES_ERROR = 1,
        /// <summary>An invalid parameter was specified to the function.</summary>
        IMR_RES_INVALID_PARAMETER = 2,
        /// <summary>The library was not yet initialized.</summary>
        IMR_RES_NOT_INITIALIZED = 3,
        /// <summary>The library has already been initialized.</summary>
        IMR_RES_ALREADY_INITIALIZED = 4,
        /// <summary>Memory allocation has failed.</summary>
        IMR_RES_MEMALLOC_FAILED = 5,
        /// <summary>The requested operation is not supported by the library.</summary>
        IMR_RES_UNSUPPORTED = 6,
        /// <summary>The client ID does not exist in the library's list.</summary>
        IMR_RES_CLIENT_NOT_FOUND = 7,
        /// <summary>A client with the same properties already exists in the library's list.</summary>
        IMR_RES_DUPLICATE_CLIENT = 8,
        /// <summary>The client exists but has not been initialized by the library.</summary>
        IMR_RES_CLIENT_NOT_INITIALIZED = 9,
        /// <summary>The client has already been initialized by the library.</summary>
        IMR_RES_CLIENT_ALREADY_INITIALIZED = 10,
        /// <summary>A session of the requested type is already open with the client.</summary>
        IMR_RES_SESSION_ALREADY_OPEN = 11,
        /// <summary>There is no open session of the requested type with the client.</summary>
        IMR_RES_SESSION_CLOSED = 12,
        /// <summary>A socket error has occurred.</summary>
        IMR_RES_SOCKET_ERROR = 13,
        /// <summary>An internal error has occurred in the protocol handlers.</summary>
        IMR_RES_PROTOCOL_HANDLER_ERROR = 14,
        /// <summary>An internal error has occurred in the protocol handlers (second code of the same text).</summary>
        IMR_RES_PROTOCOL_INTERNAL_ERROR = 15,
        /// <summary>An internal error has occurred while trying to send a packet.</summary>
        IMR_RES_SEND_FAILED = 16,
        /// <summary>An unexpected protocol packet has been received.</summary>
        IMR_RES_UNEXPECTED_PACKET = 17,
        /// <summary>A timeout has occurred while executing the operation.</summary>
        IMR_RES_TIMEOUT = 18,
        /// <summary>A corrupted or malformed protocol packet has been received.</summary>
        IMR_RES_MALFORMED_PACKET = 19,
        /// <summary>An operating system error has occurred.</summary>
        IMR_RES_OS_ERROR = 20,
        /// <summary>The client uses an incompatible IDE-R protocol version.</summary>
        IMR_RES_INCOMPATIBLE_VERSION = 21,
        /// <summary>An IDE-R command is in progress.</summary>
        IMR_RES_IDER_COMMAND_IN_PROGRESS = 22,
        /// <summary>An error occurred while storing client information.</summary>
        IMR_RES_STORAGE_ERROR = 23,
        /// <summary>An unknown library result code was specified.</summary>
        IMR_RES_UNKNOWN = 24,
        /// <summary>Authentication with the client has failed.</summary>
        IMR_RES_AUTH_FAILED = 25,
        /// <summary>The IDE-R session cannot be established for an unknown reason.</summary>
        IMR_RES_IDER_UNKNOWN_STATUS = 26,
        /// <summary>The client already has an open session of this kind with another application.</summary>
        IMR_RES_SESSION_IN_USE = 27,
        /// <summary>The host capability does not support IDE-R.</summary>
        IMR_RES_IDER_NOT_SUPPORTED = 28,
        /// <summary>General error while establishing an IDE-R session.</summary>
        IMR_RES_IDER_SESSION_ERROR = 29,
        /// <summary>The buffer is too small to complete the operation.</summary>
        IMR_RES_BUFFER_TOO_SMALL = 30,
        /// <summary>The SOL session is in loopback mode.</summary>
        IMR_RES_SOL_LOOPBACK_MODE = 31,
        /// <summary>The TLS connection with the client could not be established.</summary>
        IMR_RES_TLS_CONNECTION_FAILED = 32,
        /// <summary>The SOCKSv5 proxy returned an error.</summary>
        IMR_RES_SOCKS_ERROR = 33,
        /// <summary>The connection failed with an authentication error.</summary>
        IMR_RES_CONNECT_AUTH_ERROR = 34,
        /// <summary>Local enable is required before the function will succeed.</summary>
        IMR_RES_LOCAL_ENABLE_REQUIRED = 35,
        /// <summary>The audit log is either full or locked.</summary>
        IMR_RES_AUDIT_LOG_FULL = 36,
        /// <summary>Invalid parameter in the function call.</summary>
        IMR_RES_INVALID_FUNCTION_PARAMETER = 37,
        /// <summary>The command cannot complete until the user consent sequence completes.</summary>
        IMR_RES_USER_CONSENT_REQUIRED = 38
    }
}
