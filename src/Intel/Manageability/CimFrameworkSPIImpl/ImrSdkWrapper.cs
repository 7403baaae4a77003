/*
 * Declares the native redirection calls behind one interface: library setup, client registration,
 * serial-over-LAN and IDE-redirection sessions, and options. Callers see the same calls whatever
 * the bitness. Every call returns an IMRResult status, and results come back through out or ref
 * parameters or through caller-supplied IntPtr buffers. Per-client calls take the clientId that
 * AddClient returns.
 */
using System;
using Intel.Manageability.Redirection;
using IMRClientType = Intel.Manageability.CimFrameworkSPIImpl.RedirectionImpl.IMRClientType;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// The calls into the native redirection library. x64NativeMethods and x32NativeMethods
    /// implement it over the 64-bit and 32-bit builds of the library; RedirectionImpl picks one
    /// by the process bitness.
    /// </summary>
    internal interface ImrSdkWrapper
    {
        IMRResult Init(ref ImrSdkVersion versionInfo, String iniFilePath);
        /// <summary>
        /// Same as Init, plus an array of function pointers for the socket callbacks.
        /// </summary>
        IMRResult InitEx(ref ImrSdkVersion versionInfo, String iniFilePath, IntPtr[] socketsCallbacks);
        IMRResult ReadyReadSock(uint connId);
        IMRResult Close();
        IMRResult GetErrorStringLen(IMRResult res, out int len);
        /// <summary>
        /// GetErrorString writes into caller-owned memory at errorString; GetErrorStringLen reports
        /// the length of the same message.
        /// </summary>
        IMRResult GetErrorString(IMRResult res, IntPtr errorString);
        IMRResult SetCertificateInfo(String root_cert, String private_cert, String cert_pass);
        IMRResult SetClientCertificateInfo(String common_name);
        IMRResult SetAcceptSelfSignedCertificate(bool acceptSelfSignedCert);
        /// <summary>
        /// The clientId returned here is the key for every per-client call below, up to
        /// RemoveClient.
        /// </summary>
        IMRResult AddClient(IMRClientType type, String ip, byte[] guid, out uint clientId);
        IMRResult RemoveClient(uint clientId);
        IMRResult RemoveAllClients();
        IMRResult GetAllClients(IntPtr client_list, out int list_size);
        IMRResult GetClientInfo(uint clientId, IntPtr info);
        IMRResult SOLOpenTCPSession(uint clientId, byte[] loginparams, IntPtr touts, IntPtr loopback);
        IMRResult SOLOpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, IntPtr loopback);
        IMRResult SOLCloseSession(uint clientId);
        IMRResult SOLSendText(uint clientId, byte[] data, int len);
        /// <summary>
        /// data is a caller-owned buffer, and len is passed by reference both in and out.
        /// </summary>
        IMRResult SOLReceiveText(uint clientId, IntPtr data, ref int len);
        IMRResult IDEROpenTCPSession(uint clientId, byte[] sessionparams, IntPtr touts, String drive0, String drive1);
        IMRResult IDEROpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, String drive0, String drive1);
        IMRResult IDERCloseSession(uint clientId);
        IMRResult IDERClientFeatureSupported(uint clientId, IntPtr supportedfeatures);
        IMRResult IDERGetDeviceState(uint clientId, IntPtr state);
        IMRResult IDERSetDeviceState(uint clientId, byte[] IDERDeviceCmd, IntPtr IDERDeviceResult);
        IMRResult IDERGetSessionStatistics(uint clientId, IntPtr IDERStatistics);
        IMRResult SetOpt(uint clientid, int optname, byte[] opvalue, int optlen);
        /// <summary>
        /// Option values are raw bytes with an explicit length; GetOpt hands back a new array.
        /// </summary>
        IMRResult GetOpt(uint clientId, int optname, out byte[] opvalue, out int optlen);
    }
}
