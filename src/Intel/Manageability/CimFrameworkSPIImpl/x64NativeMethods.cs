/*
 * Forwards each call of the ImrSdkWrapper contract to the export of the same name, with an IMR_
 * prefix, in imrsdk_x64.dll, and returns the native IMRResult unchanged. Each public method is a
 * one-line pass-through to a private Cdecl P/Invoke declaration. Strings go out as ANSI char
 * pointers, byte arrays as pointers to their elements, and IntPtr arguments are buffers the caller
 * owns. AddClient hands back a uint client id, and the per-client session, option and removal
 * calls take a uint client id. GetOpt is the only method that builds its own buffer before
 * calling.
 */
using Intel.Manageability.CimFrameworkSPIImpl;
using System;
using Intel.Manageability.Redirection;
using System.Runtime.InteropServices;
using IMRClientType = Intel.Manageability.CimFrameworkSPIImpl.RedirectionImpl.IMRClientType;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// Implementation of the interface with 64 bit redirection sdk libraries.
    /// </summary>
    class x64NativeMethods : ImrSdkWrapper
    {
        /// <summary>
        /// DllImport binds the library lazily on the first call to one of these methods. A missing
        /// or unloadable imrsdk_x64.dll therefore surfaces as an exception at that call, not when
        /// an x64NativeMethods instance is created.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_Init(ref ImrSdkVersion versionInfo, [MarshalAs(UnmanagedType.LPStr)] String iniFilePath);
        /// <summary>
        /// The IntPtr array reaches native code as a pointer to its first element. The native side
        /// gets the pointers themselves, so whatever they point to stays the caller's to keep
        /// alive.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_InitEx(ref ImrSdkVersion versionInfo, [MarshalAs(UnmanagedType.LPStr)] String iniFilePath, IntPtr[] socketsCallbacks);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_ReadyReadSock(uint connId);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_Close();
        /// <summary>
        /// GetErrorStringLen and GetErrorString work as a pair: the caller can learn the text
        /// length first, then pass an unmanaged buffer of that size to GetErrorString.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_GetErrorStringLen(IMRResult res, out int len);
        /// <summary>
        /// errorString is a raw unmanaged buffer from the caller; nothing in this class allocates,
        /// sizes or frees it.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_GetErrorString(IMRResult res, IntPtr errorString);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SetCertificateInfo([MarshalAs(UnmanagedType.LPStr)] String root_cert, [MarshalAs(UnmanagedType.LPStr)] String private_cert, [MarshalAs(UnmanagedType.LPStr)] String cert_pass);
        /// <summary>
        /// guid is passed as a bare pointer with no length, so the native side decides how many
        /// bytes it reads. IMRClientType is the enum nested in RedirectionImpl, aliased above.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_AddClient(IMRClientType type, [MarshalAs(UnmanagedType.LPStr)] String ip, byte[] guid, out uint clientId);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_RemoveClient(uint clientId);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_RemoveAllClients();
        /// <summary>
        /// client_list is caller-owned memory. list_size is an out value, so any size the caller
        /// held beforehand is not passed in.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_GetAllClients(IntPtr client_list, out int list_size);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_GetClientInfo(uint clientId, IntPtr info);

        /// <summary>
        /// loginparams is a structure the caller has already packed into bytes; this layer forwards
        /// the array without inspecting it.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SOLOpenTCPSession(uint clientId, byte[] loginparams, IntPtr touts, IntPtr loopback);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SOLOpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, IntPtr loopback);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SOLCloseSession(uint clientId);
        /// <summary>
        /// len is passed separately from data, and the native side is told to read that many bytes.
        /// Callers keep it no larger than data.Length, because nothing here compares the two.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SOLSendText(uint clientId, byte[] data, int len);
        /// <summary>
        /// len is passed by reference, so the native side both reads it and may overwrite it. data
        /// is an unmanaged buffer the caller supplies.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SOLReceiveText(uint clientId, IntPtr data, ref int len);

        /// <summary>
        /// drive0 and drive1 are marshalled as ANSI strings, so characters outside the current ANSI
        /// code page do not reach native code intact.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDEROpenTCPSession(uint clientId, byte[] sessionparams, IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] String drive0, [MarshalAs(UnmanagedType.LPStr)] String drive1);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDEROpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] String drive0, [MarshalAs(UnmanagedType.LPStr)] String drive1);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDERCloseSession(uint clientId);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDERClientFeatureSupported(uint clientId, IntPtr supportedfeatures);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDERGetDeviceState(uint clientId, IntPtr state);
        /// <summary>
        /// The device command goes in as packed bytes, while the result comes back through the
        /// caller's unmanaged IDERDeviceResult buffer.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDERSetDeviceState(uint clientId, byte[] IDERDeviceCmd, IntPtr IDERDeviceResult);
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_IDERGetSessionStatistics(uint clientId, IntPtr IDERStatistics);

        /// <summary>
        /// optlen is sent as given; it is not derived from opvalue.Length here.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SetOpt(uint client_id, int optname, byte[] opvalue, int optlen);
        /// <summary>
        /// The native side writes the option value into the caller's buffer; optlen goes in as
        /// the buffer's size and comes back as the value's length.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_GetOpt(uint clientId, int optname, [Out] byte[] opvalue, ref int optlen);

        /// <summary>
        /// Exposed publicly as SetClientCertificateInfo, although the native export has no "Info"
        /// in its name.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SetClientCertificate([MarshalAs(UnmanagedType.LPStr)] String common_name);

        /// <summary>
        /// With no MarshalAs, a bool parameter is marshalled as a 4-byte Win32 BOOL, where 0 means
        /// false and 1 means true.
        /// </summary>
        [DllImport("imrsdk_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IMRResult IMR_SetAcceptSelfSignedCertificate(bool acceptSelfSignedCert);

        public IMRResult Init(ref ImrSdkVersion versionInfo, [MarshalAs(UnmanagedType.LPStr)] String iniFilePath)
        {
            // versionInfo is passed by reference, so changes the native side makes to the
            // structure are visible to the caller after the call.
            return IMR_Init(ref versionInfo, iniFilePath);
        }
        public IMRResult InitEx(ref ImrSdkVersion versionInfo, [MarshalAs(UnmanagedType.LPStr)] String iniFilePath, IntPtr[] socketsCallbacks)
        {
            return IMR_InitEx(ref versionInfo, iniFilePath, socketsCallbacks);
        }
        public IMRResult ReadyReadSock(uint connId)
        {
            return IMR_ReadyReadSock(connId);
        }
        public IMRResult Close()
        {
            return IMR_Close();
        }
        /// <summary>
        /// len is only meaningful when the returned IMRResult reports success, since the native
        /// side sets it.
        /// </summary>
        public IMRResult GetErrorStringLen(IMRResult res, out int len)
        {
            return IMR_GetErrorStringLen(res, out len);
        }
        public IMRResult GetErrorString(IMRResult res, IntPtr errorString)
        {
            return IMR_GetErrorString(res, errorString);
        }
        public IMRResult SetCertificateInfo([MarshalAs(UnmanagedType.LPStr)] String root_cert, [MarshalAs(UnmanagedType.LPStr)] String private_cert, [MarshalAs(UnmanagedType.LPStr)] String cert_pass)
        {
            return IMR_SetCertificateInfo(root_cert, private_cert, cert_pass);
        }

        /// <summary>
        /// The public name differs from the export it calls, IMR_SetClientCertificate.
        /// </summary>
        public IMRResult SetClientCertificateInfo(String common_name)
        {
            return IMR_SetClientCertificate(common_name);
        }

        public IMRResult SetAcceptSelfSignedCertificate(bool acceptSelfSignedCert)
        {
            return IMR_SetAcceptSelfSignedCertificate(acceptSelfSignedCert);
        }

        /// <summary>
        /// clientId is assigned by the native side and is the handle that later RemoveClient, SOL,
        /// IDER and option calls take.
        /// </summary>
        public IMRResult AddClient(IMRClientType type, [MarshalAs(UnmanagedType.LPStr)] String ip, byte[] guid, out uint clientId)
        {
            return IMR_AddClient(type, ip, guid, out clientId);
        }
        public IMRResult RemoveClient(uint clientId)
        {
            return IMR_RemoveClient(clientId);
        }
        public IMRResult RemoveAllClients()
        {
            return IMR_RemoveAllClients();
        }
        public IMRResult GetAllClients(IntPtr client_list, out int list_size)
        {
            return IMR_GetAllClients(client_list, out list_size);
        }
        public IMRResult GetClientInfo(uint clientId, IntPtr info)
        {
            return IMR_GetClientInfo(clientId, info);
        }
        public IMRResult SOLOpenTCPSession(uint clientId, byte[] loginparams, IntPtr touts, IntPtr loopback)
        {
            return IMR_SOLOpenTCPSession(clientId, loginparams, touts, loopback);
        }
        public IMRResult SOLOpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, IntPtr loopback)
        {
            return IMR_SOLOpenTCPSessionEx(clientId, paramsEx, touts, loopback);
        }
        public IMRResult SOLCloseSession(uint clientId)
        {
            return IMR_SOLCloseSession(clientId);
        }
        /// <summary>
        /// Both data and len reach native code untouched; see the note on IMR_SOLSendText about
        /// keeping len in range.
        /// </summary>
        public IMRResult SOLSendText(uint clientId, byte[] data, int len)
        {
            return IMR_SOLSendText(clientId, data, len);
        }
        public IMRResult SOLReceiveText(uint clientId, IntPtr data, ref int len)
        {
            return IMR_SOLReceiveText(clientId, data, ref len);
        }
        public IMRResult IDEROpenTCPSession(uint clientId, byte[] sessionparams, IntPtr touts,
                                                    [MarshalAs(UnmanagedType.LPStr)] String drive0,
                                                    [MarshalAs(UnmanagedType.LPStr)] String drive1)
        {
            return IMR_IDEROpenTCPSession(clientId, sessionparams, touts, drive0, drive1);
        }
        public IMRResult IDEROpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts,
                                               [MarshalAs(UnmanagedType.LPStr)] String drive0,
                                               [MarshalAs(UnmanagedType.LPStr)] String drive1)
        {
            return IMR_IDEROpenTCPSessionEx(clientId, paramsEx, touts, drive0, drive1);
        }
        public IMRResult IDERCloseSession(uint clientId)
        {
            return IMR_IDERCloseSession(clientId);
        }
        public IMRResult IDERClientFeatureSupported(uint clientId, IntPtr supportedfeatures)
        {
            return IMR_IDERClientFeatureSupported(clientId, supportedfeatures);
        }
        public IMRResult IDERGetDeviceState(uint clientId, IntPtr state)
        {
            return IMR_IDERGetDeviceState(clientId, state);
        }
        public IMRResult IDERSetDeviceState(uint clientId, byte[] IDERDeviceCmd, IntPtr IDERDeviceResult)
        {
            return IMR_IDERSetDeviceState(clientId, IDERDeviceCmd, IDERDeviceResult);
        }
        public IMRResult IDERGetSessionStatistics(uint clientId, IntPtr IDERStatistics)
        {
            return IMR_IDERGetSessionStatistics(clientId, IDERStatistics);
        }
        /// <summary>
        /// Unlike GetOpt, the caller chooses the buffer and its stated length here.
        /// </summary>
        public IMRResult SetOpt(uint clientid, int optname, byte[] opvalue, int optlen)
        {
            return IMR_SetOpt(clientid, optname, opvalue, optlen);
        }
        /// <summary>
        /// Both out parameters are assigned before the native call, so the caller always receives a
        /// 4-byte array and a length, even when IMR_GetOpt fails.
        /// </summary>
        public IMRResult GetOpt(uint clientId, int optname, out byte[] opvalue, out int optlen)
        {
            // An option value is 4 bytes, as RedirectionImpl.SetOpt sends it.
            opvalue = new byte[4];
            // optlen goes in as the buffer's capacity. For example, it starts at 4, and after a
            // successful call it holds the length the native side reports for the value.
            optlen = opvalue.Length;
            // The [Out] attribute on the import makes native writes into opvalue visible in the
            // returned array. On failure the array may still be all zeros, so check the IMRResult
            // first.
            return IMR_GetOpt(clientId, optname, opvalue, ref optlen);
        }

    }
}
