/*
 * Exposes the functions of the native imrsdk.dll to managed code through the ImrSdkWrapper
 * contract. Each function is declared once as a private Cdecl P/Invoke import and then exposed by
 * a public instance method that passes its arguments straight through and returns the native
 * IMRResult unchanged. The only method that adds logic is GetOpt, which allocates the output
 * buffer itself. Buffers passed as IntPtr are allocated and freed by the caller, and no state is
 * kept between calls here.
 */
using Intel.Manageability.Redirection;
using IMRClientType = Intel.Manageability.CimFrameworkSPIImpl.RedirectionImpl.IMRClientType;
using System;
using System.Runtime.InteropServices;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// Passed by ref to IMR_Init and IMR_InitEx. As a C# struct it has sequential layout, so the
    /// two ushort backing fields marshal in declaration order as four contiguous bytes.
    /// </summary>
    internal struct ImrSdkVersion
    {
        /// <summary>
        /// The private accessors mean managed code outside the struct cannot read or set either
        /// value. Its contents are visible only to the native side of the ref call.
        /// </summary>
        private ushort major { get; set; }
        private ushort minor { get; set; }
    }

    /// <summary>
    /// Represents native methods that used to work with SDK
    /// </summary>
    internal class x32NativeMethods : ImrSdkWrapper
    {
        #region imrsdk.dll API IMPORTS

        /// <summary>
        /// Every import uses Cdecl, so the caller clears the stack. On 32-bit this must match how
        /// the library exports the functions, or the stack is unbalanced after each call.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_Init(ref ImrSdkVersion versionInfo,
        [MarshalAs(UnmanagedType.LPStr)] string iniFilePath);

        /// <summary>
        /// socketsCallbacks is marshaled as a native array of pointer-sized values, and the array
        /// is valid only for the duration of the call.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_InitEx(ref ImrSdkVersion versionInfo,
        [MarshalAs(UnmanagedType.LPStr)] string iniFilePath,
        IntPtr[] socketsCallbacks);

        /// <summary>
        /// connId is forwarded as a 32-bit unsigned value. No check is made here that it names an
        /// open connection.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_ReadyReadSock(UInt32 connId);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_Close();

        //
        // Error reporting
        //
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_GetErrorStringLen(IMRResult res, out int len);

        /// <summary>
        /// errorString is a raw pointer the caller must have allocated and must free. The LPStr
        /// attributes elsewhere do not apply to this buffer.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_GetErrorString(IMRResult res, IntPtr errorString);

        //
        // System settings
        //
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SetCertificateInfo(
            [MarshalAs(UnmanagedType.LPStr)] string root_cert,
            [MarshalAs(UnmanagedType.LPStr)] string private_cert,
            [MarshalAs(UnmanagedType.LPStr)] string cert_pass);

        /// <summary>
        /// The LPStr strings are converted to null-terminated ANSI copies for the call. The guid
        /// byte array is pinned and passed as a pointer, so the native side may only use it until
        /// the call returns. clientId is written by the native side.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_AddClient(
            IMRClientType type,
            [MarshalAs(UnmanagedType.LPStr)] string ip,
            byte[] guid,
            out UInt32 clientId);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_RemoveClient(UInt32 clientId);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_RemoveAllClients();

        /// <summary>
        /// client_list is caller-owned unmanaged memory. list_size comes back from the native side,
        /// and the caller reads the entries from that memory.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_GetAllClients(IntPtr client_list, out int list_size);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_GetClientInfo(UInt32 clientId, IntPtr info);

        //
        // SOL API
        //
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SOLOpenTCPSession(UInt32 clientId, Byte[] loginparams, IntPtr touts, IntPtr loopback);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SOLOpenTCPSessionEx(UInt32 clientId, Byte[] paramsEx, IntPtr touts, IntPtr loopback);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SOLCloseSession(UInt32 clientId);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SOLSendText(UInt32 clientId, Byte[] data, int len);

        /// <summary>
        /// len is both an input and an output. The native side receives the caller's value and can
        /// overwrite it, and the overwritten value is what the caller sees after the call.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SOLReceiveText(UInt32 clientId, IntPtr data, ref int len);

        //
        // IDER API
        //
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDEROpenTCPSession(
            UInt32 clientId,
            Byte[] sessionparams,
            IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] string drive0,
            [MarshalAs(UnmanagedType.LPStr)] string drive1);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDEROpenTCPSessionEx(
            UInt32 clientId,
            Byte[] paramsEx,
            IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] string drive0,
            [MarshalAs(UnmanagedType.LPStr)] string drive1);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDERCloseSession(UInt32 clientId);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDERClientFeatureSupported(UInt32 clientId, IntPtr supportedfeatures);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDERGetDeviceState(UInt32 clientId, IntPtr state);

        /// <summary>
        /// The command goes in as a pinned byte array, while the result is written to
        /// caller-allocated unmanaged memory at IDERDeviceResult.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDERSetDeviceState(UInt32 clientId, Byte[] IDERDeviceCmd, IntPtr IDERDeviceResult);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_IDERGetSessionStatistics(UInt32 clientId, IntPtr IDERStatistics);

        //
        // SetOpt
        //
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SetOpt(UInt32 client_id, Int32 optname, Byte[] opvalue, Int32 optlen);

        /// <summary>
        /// [Out] makes the marshaler copy whatever the native side wrote in the array back into the
        /// managed byte[]. ref optlen lets the native side report a length different from the one
        /// passed in.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_GetOpt(UInt32 clientId, Int32 optname, [Out] byte[] opvalue, ref int optlen);

        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SetClientCertificate([MarshalAs(UnmanagedType.LPStr)] string common_name);

        /// <summary>
        /// A bool with no MarshalAs attribute is passed as a four-byte Win32 BOOL, with 0 for false
        /// and 1 for true.
        /// </summary>
        [DllImport("imrsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IMRResult IMR_SetAcceptSelfSignedCertificate(bool acceptSelfSignedCert);

        #endregion

        #region public methods
        /// <summary>
        /// The MarshalAs attributes on these public methods only matter for the extern
        /// declarations. Marshaling actually happens at the inner IMR_ call, where the string is
        /// converted.
        /// </summary>
        public IMRResult Init(ref ImrSdkVersion versionInfo, [MarshalAs(UnmanagedType.LPStr)] string iniFilePath)
        {
            return IMR_Init(ref versionInfo, iniFilePath);
        }

        public IMRResult InitEx(ref ImrSdkVersion versionInfo,
        [MarshalAs(UnmanagedType.LPStr)] string iniFilePath,
        IntPtr[] socketsCallbacks)
        {
            return IMR_InitEx(ref versionInfo, iniFilePath, socketsCallbacks);
        }

        public IMRResult ReadyReadSock(UInt32 connId)
        {
            return IMR_ReadyReadSock(connId);
        }

        public IMRResult Close()
        {
            return IMR_Close();
        }

        public IMRResult GetErrorStringLen(IMRResult res, out int len)
        {
            return IMR_GetErrorStringLen(res, out len);
        }

        public IMRResult GetErrorString(IMRResult res, IntPtr errorString)
        {
            return IMR_GetErrorString(res, errorString);
        }

        public IMRResult SetCertificateInfo(
            [MarshalAs(UnmanagedType.LPStr)] string root_cert,
            [MarshalAs(UnmanagedType.LPStr)] string private_cert,
            [MarshalAs(UnmanagedType.LPStr)] string cert_pass)
        {
            return IMR_SetCertificateInfo(root_cert, private_cert, cert_pass);
        }

        /// <summary>
        /// The public name ends in Info, but it forwards to IMR_SetClientCertificate with the
        /// single common_name string.
        /// </summary>
        public IMRResult SetClientCertificateInfo(string common_name)
        {
            return IMR_SetClientCertificate(common_name);
        }

        public IMRResult SetAcceptSelfSignedCertificate(bool acceptSelfSignedCert)
        {
            return IMR_SetAcceptSelfSignedCertificate(acceptSelfSignedCert);
        }

        /// <summary>
        /// clientId is assigned only by the native call, which C# accepts because it is passed on
        /// as an out argument. The caller should check the IMRResult before using clientId.
        /// </summary>
        public IMRResult AddClient(
IMRClientType type,
[MarshalAs(UnmanagedType.LPStr)] string ip,
byte[] guid,
out UInt32 clientId)
        {
            return IMR_AddClient(type, ip, guid, out clientId);
        }

        public IMRResult RemoveClient(UInt32 clientId)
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

        public IMRResult GetClientInfo(UInt32 clientId, IntPtr info)
        {
            return IMR_GetClientInfo(clientId, info);
        }

        public IMRResult SOLOpenTCPSession(UInt32 clientId, Byte[] loginparams, IntPtr touts, IntPtr loopback)
            => IMR_SOLOpenTCPSession(clientId, loginparams, touts, loopback);

        public IMRResult SOLOpenTCPSessionEx(UInt32 clientId, Byte[] paramsEx, IntPtr touts, IntPtr loopback)
            => IMR_SOLOpenTCPSessionEx(clientId, paramsEx, touts, loopback);

        public IMRResult SOLCloseSession(UInt32 clientId)
            => IMR_SOLCloseSession(clientId);

        public IMRResult SOLSendText(UInt32 clientId, Byte[] data, int len)
            => IMR_SOLSendText(clientId, data, len);

        public IMRResult SOLReceiveText(UInt32 clientId, IntPtr data, ref int len)
            => IMR_SOLReceiveText(clientId, data, ref len);

        public IMRResult IDEROpenTCPSession(
            UInt32 clientId,
            Byte[] sessionparams,
            IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] string drive0,
            [MarshalAs(UnmanagedType.LPStr)] string drive1)
            => IMR_IDEROpenTCPSession(clientId, sessionparams, touts, drive0, drive1);

        public IMRResult IDEROpenTCPSessionEx(
            UInt32 clientId,
            Byte[] paramsEx,
            IntPtr touts,
            [MarshalAs(UnmanagedType.LPStr)] string drive0,
            [MarshalAs(UnmanagedType.LPStr)] string drive1)
            => IMR_IDEROpenTCPSessionEx(clientId, paramsEx, touts, drive0, drive1);

        public IMRResult IDERCloseSession(UInt32 clientId)
            => IMR_IDERCloseSession(clientId);

        public IMRResult IDERClientFeatureSupported(UInt32 clientId, IntPtr supportedfeatures)
            => IMR_IDERClientFeatureSupported(clientId, supportedfeatures);

        public IMRResult IDERGetDeviceState(UInt32 clientId, IntPtr state)
            => IMR_IDERGetDeviceState(clientId, state);

        public IMRResult IDERSetDeviceState(UInt32 clientId, Byte[] IDERDeviceCmd, IntPtr IDERDeviceResult)
            => IMR_IDERSetDeviceState(clientId, IDERDeviceCmd, IDERDeviceResult);

        public IMRResult IDERGetSessionStatistics(UInt32 clientId, IntPtr IDERStatistics)
            => IMR_IDERGetSessionStatistics(clientId, IDERStatistics);

        public IMRResult SetOpt(UInt32 clientid, Int32 optname, Byte[] opvalue, Int32 optlen)
            => IMR_SetOpt(clientid, optname, opvalue, optlen);

        /// <summary>
        /// Unlike the other methods, this one hides the buffer from callers. It returns a fresh
        /// array through opvalue and the length reported by the native side through optlen.
        /// </summary>
        public IMRResult GetOpt(UInt32 clientId, int optname, out byte[] opvalue, out int optlen)
        {
            // The buffer and its size go in as x64NativeMethods.GetOpt sends them.
            opvalue = new byte[4];
            // optlen starts at 4, the capacity of the new array, so the native side is told how
            // many bytes it may write.
            optlen = opvalue.Length;
            // After the call, opvalue holds the bytes written by the native side and optlen holds
            // whatever length the native side wrote back. For example, a 4-byte option leaves
            // optlen at 4. The array is still 4 bytes long whatever optlen says, so readers should
            // use optlen to know how many bytes are valid.
            return IMR_GetOpt(clientId, optname, opvalue, ref optlen);
        }
        #endregion

    }
}
