/*
 * Drives serial-over-LAN and IDE-R redirection to one AMT host through a native redirection
 * library wrapped by ImrSdkWrapper, and toggles the AMT redirection service over WS-Management.
 * init must run first: it turns the redirection listener on, takes a static reference on the
 * library and registers the host as a library client whose id later native calls use. A
 * thread-pool loop watches each started session and raises state events; once both sessions have
 * ended, the client is released and, unless a session dropped, the listener restored. With a
 * forwarder, the library sends its traffic through static callbacks that own the sockets.
 */
using System;
using System.Collections;
using System.Text;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

using Intel.Manageability;
using Intel.Manageability.Impl;
using Intel.Manageability.InternalSPI.Realms;
using Intel.Manageability.Redirection;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;
using HLAPI.General;
using HLAPI.Services;
using Common.Utils;

using Intel.Management.Wsman;


namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// This class implements all the CIM Framework SPI functionality that relates to redirection (IDE-R and Serial-over-LAN).
    /// This class wraps the native imrsdk library, which implements the redirection functionality.
    /// </summary>
    internal class RedirectionImpl : CimFrameworkBase, IRedirectionRealm, IDisposable
    {
        /// <summary>
        /// Selects the single AMT_RedirectionService instance by its Name; every WSMan helper below
        /// reads or writes EnabledState or ListenerEnabled on this reference.
        /// </summary>
        private const string ReiderctionServiceSQL = "SELECT * FROM AMT_RedirectionService WHERE Name='Intel(r) AMT Redirection Service'";
        /// <summary>
        /// Upper bound of open attempts in StartIDER; the second attempt only happens after
        /// UserConsentRequiredEvent was raised on the first.
        /// </summary>
        private const int RETRY_TIMES = 2;
        /// <summary>
        /// Guards state shared by all instances: the library reference counter, native calls that
        /// open, close or enumerate clients, and session cleanup. StopSOL and StopIDER take _Lock
        /// before this lock.
        /// </summary>
        private static object _GlobalLock = new object();
        /// <summary>
        /// True between a successful init and CleanAll; it keeps init from loading the library or
        /// adding the client twice and keeps CleanAll from decrementing the reference counter
        /// twice.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Library client id of this host; 0xffffffff equals uint.MaxValue, the value AddClient and
        /// CleanAll store when no client is registered, and StartSOLSession refuses to run while it
        /// is set.
        /// </summary>
        private uint _clientId = 0xffffffff;
        // References counter for iniitialize and terminate of the Redirection library
        private static int _libRefCounter;
        /// <summary>
        /// Listener state read before init switched it on; CleanAll writes it back when neither
        /// session dropped.
        /// </summary>
        private bool _LastListenerStatus;
        /// <summary>
        /// Firmware version as "major.minor", compared against "6.0" in init and "12.0" in
        /// AddClient.
        /// </summary>
        string version;

        /// <summary>
        /// Timeouts of the last StartSOLSession, packed into the native open request by
        /// ExSOLOpenTCPSession.
        /// </summary>
        private SOLTimeouts _SOLtimeout;
        /// <summary>
        /// Timeouts of the last StartIDER, packed into the native open request by
        /// ExIDEROpenTCPSession.
        /// </summary>
        private IDERTimeouts _IDERtimeout;
        /// <summary>
        /// Floppy and CD image paths handed to the native IDE-R open call and reported by the
        /// Floppy and CD properties.
        /// </summary>
        private string _floppy;
        private string _cd;
        /// <summary>
        /// Name of the image written by CreateDummyFile, relative to the temp files directory and
        /// starting with a backslash; CleanIDER deletes that file and empties the name.
        /// </summary>
        private string _dummyFile = string.Empty;
        /// <summary>
        /// Shared by all instances; after each TLS open the file at this name in the temp directory
        /// is deleted and the name emptied, and CleanAll does the same when the last library
        /// reference goes.
        /// </summary>
        private static string _trustedRootCertificatesPemFile = string.Empty;
        /// <summary>
        /// Cleared by StartSOLSession and set by CleanSOL, so cleanup reached from both StopSOL and
        /// Dispose runs once per session; the IDE-R flag below works the same way.
        /// </summary>
        private bool _SOLCleaned;
        private bool _IDERCleaned;
        // to lock Dispose() method
        private object _Lock = new Object();
        /// <summary>
        /// Set at the end of DisposeResources so Dispose and the finalizer stop the sessions only
        /// once.
        /// </summary>
        private bool _disposed;

        // CurrentSOLSessionState current SOL session state. This is changed by the event handler and also by the StartSOL() and StopSOL().
        private SOLState _currentSOLSessionState = SOLState.ConnectionClosed;
        // CurrentIDERSesstionState current IDE-R session state. This is changed by the StartIDER() and StopIDER().
        private IDERState _currentIDERSesstionState = IDERState.ConnectionClosed;
        // Signaled by the SOL loop thread when it exits.
        private ManualResetEvent _SOLdoneEvent;

        // Signaled by the IDE-R loop thread when it exits.
        private ManualResetEvent _IDERdoneEvent;

        // The delegate that notifies on SOL state changes and on received text.
        public delegate void StatusSOLChanged_D(SOLState state, object data);
        // The delegate that notifies on IDER state change.
        public delegate void StatusIDERChanged_D(IDERState state, object data);
        // The delegate that notifies when IDER CD image selection is required
        public delegate void UserConsentRequired();

        // an event that fires on SOL state changes and on received text.
        public event StatusSOLChanged_D StatusSOLChangedEvent;
        /// <summary>
        /// Raised from StartIDER when the session opens and from the IDE-R loop thread when it
        /// ends.
        /// </summary>
        public event StatusIDERChanged_D StatusIDERChangedEvent;
        /// <summary>
        /// Raised at most once per StartIDER, when the first open attempt reports that user consent
        /// is needed, before the second attempt.
        /// </summary>
        public event UserConsentRequired UserConsentRequiredEvent;
        /// <summary>
        /// Native library wrapper shared by all instances, chosen by the constructor of the first
        /// instance.
        /// </summary>
        private static ImrSdkWrapper _imrSdkWrapper;

        //more agreesive cal to recieve - limit in 1024 byte:
        private const int GlobalReceiveBufferlen = 1024;
        /// <summary>
        /// Unmanaged buffer for SOL receives, allocated on a successful StartSOLSession when not
        /// already present and freed when the SOL loop exits; ExSOLReceiveText treats IntPtr.Zero
        /// as not initialized.
        /// </summary>
        private IntPtr _GlobalReceiveBuffer = IntPtr.Zero;
        /// <summary>
        /// Set by each constructor from whether a forwarder is configured; Initialize reads it only
        /// when it actually loads the library, to choose InitEx with callbacks over Init.
        /// </summary>
        private static bool _libAlternateTransport = true;
        /// <summary>
        /// Source of connection settings, forwarder and hostname-mismatch policy; the static open
        /// callback reaches it through the owner table.
        /// </summary>
        private AMTInstanceManager Context;

        // Function pointers of the alternate transport callbacks passed to the redirection library
        private static IntPtr[] fptrsArray;
        // Keep the callback delegates alive while the native library uses them
        private static OpenHandler _openDelegate;
        private static CloseHandler _closeDelegate;
        private static ReceiveHandler _receiveDelegate;
        private static SendHandler _sendDelegate;

        /// <summary>
        /// Serializes access to the transport table and to each connection's queue of received
        /// chunks.
        /// </summary>
        private static object AlternateTransportLock = new object();
        // Alternate transport connections by connection id
        private static Hashtable AlternateTransportTable = new Hashtable();
        // Redirection instances by client id
        private static Hashtable AlternateTransportOwners = new Hashtable();

        /// <summary>
        /// EnabledState values of the redirection service: 32768 plus 1 when IDE-R is enabled and
        /// plus 2 when SOL is enabled, so 32771 means both. The set and get helpers map between
        /// these values and the two interfaces.
        /// </summary>
        private enum RedirectionServiceStates : ushort
        {
            NONE = 32768,
            IDER = 32769,
            SOL = 32770,
            IDER_SOL = 32771
        }

        /// <summary>
        /// Reads EnabledState, computes the value with only the requested interface changed, and
        /// sends RequestStateChange when that differs. Example: enabling IDE-R at 32770 (SOL only)
        /// requests 32771; disabling SOL at 32768 changes nothing and sends no request. A nonzero
        /// ReturnValue throws, and after an enable the state is read again and must equal the
        /// requested value. Every failure, including those thrown inside, is rethrown as a
        /// ManageabilityException naming the host.
        /// </summary>
        private void SetInterfaceStateWSMan(bool enabled, RedirectionType redirectionType)
        {
            try
            {        
                IManagedReference aref = Connection.NewReference(ReiderctionServiceSQL);

                ushort iderSolState;
                // EnabledState arrives as text and is parsed as ushort; a non-numeric value throws
                // and is wrapped by the catch below.
                iderSolState = ushort.Parse(aref.Get().GetProperty("EnabledState").ToString());

                ushort newStateSol = iderSolState;

                if (redirectionType == RedirectionType.IDER)
                {
                    if (enabled)
                    {
                        if (iderSolState == (ushort)RedirectionServiceStates.NONE)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.IDER;
                        }
                        if (iderSolState == (ushort)RedirectionServiceStates.SOL)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.IDER_SOL;
                        }
                    }
                    else
                    {
                        if (iderSolState == (ushort)RedirectionServiceStates.IDER_SOL)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.SOL;
                        }
                        if (iderSolState == (ushort)RedirectionServiceStates.IDER)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.NONE;
                        }
                    }
                }
                else
                {
                    if (enabled)
                    {
                        if (iderSolState == (ushort)RedirectionServiceStates.NONE)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.SOL;
                        }
                        if (iderSolState == (ushort)RedirectionServiceStates.IDER)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.IDER_SOL;
                        }
                    }
                    else
                    {
                        if (iderSolState == (ushort)RedirectionServiceStates.IDER_SOL)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.IDER;
                        }
                        if (iderSolState == (ushort)RedirectionServiceStates.SOL)
                        {
                            newStateSol = (ushort)RedirectionServiceStates.NONE;
                        }
                    }
                }

                // Only a real transition is sent; an interface already in the requested state
                // leaves the service untouched.
                if (newStateSol != iderSolState)
                {
                    IManagedInstance stateChangeInput = aref.CreateMethodInput("RequestStateChange");

                    stateChangeInput.SetProperty("RequestedState", newStateSol.ToString());

                    IManagedInstance stateChangeOutput = aref.InvokeMethod(stateChangeInput);

                    if (stateChangeOutput == null)
                    {
                        throw new WsmanException("Error encountered when sending WSMan command to AMT");
                    }

                    // RequestStateChange reports success with ReturnValue 0; any other code is
                    // passed on in the exception text.
                    IWsmanItem outValue = stateChangeOutput.GetProperty("ReturnValue");
                    if (uint.Parse(outValue.ToString()) != 0)
                    {
                        throw new ManageabilityException("error code " + outValue.ToString());
                    }
                    // The read-back is done only on enable; a disable is accepted once ReturnValue
                    // is 0.
                    if (enabled)
                    {
                        if (ushort.Parse(aref.Get().GetProperty("EnabledState").ToString()) != newStateSol)
                        {
                            throw new ManageabilityException("Check the interface state in the MEBx");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to change the interface state for " + Client.Connection.Host + ": " + e.Message, e);
            }
        }
        /// <summary>
        /// True when EnabledState includes the requested interface: SOL for 32770 or 32771, IDE-R
        /// for 32769 or 32771; every other value, including 32768, gives false.
        /// </summary>
        private bool GetIntefaceStateWSMan(RedirectionType redirectionType)
        {
            try
            {      
                IManagedReference aref = Connection.NewReference(ReiderctionServiceSQL);
                ushort status = ushort.Parse(aref.Get().GetProperty("EnabledState").ToString());
                if (redirectionType == RedirectionType.SOL)
                {
                    return (status == (ushort)RedirectionServiceStates.IDER_SOL || status == (ushort)RedirectionServiceStates.SOL);
                }
                else
                {
                    return (status == (ushort)RedirectionServiceStates.IDER_SOL || status == (ushort)RedirectionServiceStates.IDER);
                }

            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to get the Interface state for " + Client.Connection.Host + ": " + e.Message, e);
            }
        }
        /// <summary>
        /// Parses ListenerEnabled as a boolean; a value that does not parse ends in the wrapping
        /// ManageabilityException.
        /// </summary>
        private bool GetRedirectionListenerStatusWSMan()
        {
            try
            {
                IManagedReference aref = Connection.NewReference(ReiderctionServiceSQL);
                return bool.Parse(aref.Get().GetProperty("ListenerEnabled").ToString());        
            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to get the redirection listener status for " + Client.Connection.Host + ": " + e.Message, e);
            }            
        }
        /// <summary>
        /// Fetches the whole instance, sets ListenerEnabled to "true" or "false" in lower case and
        /// puts the instance back.
        /// </summary>
        private void SetRedirectionListenerStatusWSMan(bool enabled)
        {
            try
            {
                IManagedReference aref = Connection.NewReference(ReiderctionServiceSQL);
                IManagedInstance i = aref.Get();
                i.SetProperty("ListenerEnabled", enabled.ToString().ToLower());
                aref.Put(i);
            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to set the redirection listener status for " + Client.Connection.Host + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Copies the WSMan client and connection from the context, picks the native wrapper once
        /// per process and registers the certificate callback. No library call happens here; init
        /// does that.
        /// </summary>
        internal RedirectionImpl(AMTInstanceManager context)
        {
            Client = context.WsManClient;
            Connection = context.WsManConnection;
            version = context.MajorVersion + "." + context.MinorVersion;
            if (_imrSdkWrapper == null)
            {
                // An 8-byte pointer means a 64-bit process, which needs the 64-bit native methods.
                if (IntPtr.Size == 8)
                {
                    _imrSdkWrapper = new x64NativeMethods();
                }
                else
                {
                    _imrSdkWrapper = new x32NativeMethods();
                }
            }
            this.Context = context;
            // Installs the process-wide ServicePointManager callback on each construction,
            // replacing whatever callback was set before, so all HttpWebRequest certificate checks
            // in the process go through RemoteCertificateValidationCallbackSink.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallbackSink;

            // Static, so the most recently constructed instance decides how Initialize loads the
            // library when the reference counter is zero.
            _libAlternateTransport = this.Context.ConnectionInfoEX.Forwarder!=null;
        }

        // Set the redirection listener status
        public void SetRedirectionListenerStatus(bool enabled)
        {
            SetRedirectionListenerStatusWSMan(enabled);
        }

        // Get the redirection listener status
        public bool GetRedirectionListenerStatus()
        {
            return GetRedirectionListenerStatusWSMan();
        }
        /// <summary>
        /// Enables or disables one redirection interface on the AMT redirection service.
        /// </summary>
        public void SetInterfaceState(bool enabled, RedirectionType redirectionType)
        {
            SetInterfaceStateWSMan(enabled, redirectionType);
        }
        // Get the redirection Interface State
        public bool GetInterfaceState(RedirectionType redirectionType)
        {
            return GetIntefaceStateWSMan(redirectionType);
        }

        #region Public redirection SPI implementation

        #region General
        // Initializes the redirection library. Must be called prior to any other call
        public void init()
        {
            // Runs its steps once per instance under _Lock. The listener is switched on first and
            // its former state kept in _LastListenerStatus; Initialize then takes a library
            // reference and AddClient registers the host, so SetOpt already has a client id.
            // Firmware at or above 6.0, as CompareVersions judges it, also gets the console link
            // preference option.
            lock (_Lock)
            {
                if (!_initialized)
                {

                    _LastListenerStatus = GetRedirectionListenerStatus();
                    if (!_LastListenerStatus)
                    {
                        SetRedirectionListenerStatus(true);
                    }
                    Initialize();
                    AddClient();
                    if (Utils.Utils.CompareVersions(version, "6.0")>=0)
                    {
                        SetOpt(SetClientOption.SET_CLIENT_OPTION_LINK_PREFERENCE, CLIENT_LINK_PREFERENCE_OPTION.CONSOLE_LINK_PREFERENCE);
                    }
                    // When hostname mismatch is allowed, the verify-certificate option is set to
                    // the value 1.
                    if (Context.AllowHostnameMismatch)
                    {
                        SetOpt(SetClientOption.SET_CLIENT_OPTION_VERIFY_CERT, CLIENT_LINK_PREFERENCE_OPTION.CONSOLE_LINK_PREFERENCE);
                    }
                    // Set last, so a failure before this point leaves the instance uninitialized.
                    _initialized = true;
                }
            }
        }
        #endregion

        #region SOL

        // Start SOL session and pass a delegate to a SOL receive text events handler.
        public void StartSOLSession(SOLTimeouts timeout)
        {
            // Cleared first so that StopSOL's cleanup runs again for this session.
            _SOLCleaned = false;
            _SOLtimeout = timeout;
            // The sentinel means init has not run or CleanAll already released the client.
            if (_clientId == 0xffffffff)
            {
                throw new ManageabilityException("Not initialized. Please call Initialize and AddClient first");
            }
            IMRResult hr;
            // For a secure connection AddClient registered a TLS client type; OpenTLSSession
            // applies the TLS settings and throws instead of returning on failure.
            if (Client.Connection.Secure)
            {
                hr = OpenTLSSession(RedirectionType.SOL);
                // Removes the trusted-root PEM file named by the shared static after the open, and
                // empties the name.
                if (File.Exists(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile))
                {
                    File.Delete(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile);
                }
                _trustedRootCertificatesPemFile = string.Empty;
            }
            else
            {
                hr = ExSOLOpenTCPSession();
            }
            if (hr == IMRResult.IMR_RES_OK)
            {
                _currentSOLSessionState = SOLState.ConnectionAlive;
                // The receive buffer is reused if still allocated; the SOL loop frees it when it
                // exits.
                if (_GlobalReceiveBuffer == System.IntPtr.Zero)
                {
                    _GlobalReceiveBuffer = Marshal.AllocHGlobal(GlobalReceiveBufferlen);
                }
                // A fresh done event per session; the loop thread sets it on exit, and
                // DisposeResources closes the latest one.
                _SOLdoneEvent = new ManualResetEvent(false);
                // The loop runs only while the state is ConnectionAlive or DataAvailable, so the
                // state is set before it is queued.
                ThreadPool.QueueUserWorkItem(new WaitCallback(SOLLoop), _SOLdoneEvent);

                // Listeners first see ConnectionAlive here on the calling thread; received data
                // and later changes arrive on the loop thread.
                if (StatusSOLChangedEvent != null)
                {
                    StatusSOLChangedEvent(_currentSOLSessionState, null);
                }
            }
            else
            {
                throw new IMRException("Failed to open SOL session to " + Client.Connection.Host, hr);
            }
        }

        // Sends text using an open SOL session.
        public void Write(string text)
        {
            // Sending is allowed while received data is pending as well as when the session is
            // idle.
            if (_currentSOLSessionState != SOLState.ConnectionAlive && _currentSOLSessionState != SOLState.DataAvailable)
            {
                throw new ManageabilityException(Client.Connection.Host + ": SOL not initialized. Please call StartSOL first");
            }
            // The text goes out as UTF-8, so a non-ASCII character sends more than one byte.
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            IMRResult hr = _imrSdkWrapper.SOLSendText(_clientId, buffer, buffer.Length);
            if (hr != IMRResult.IMR_RES_OK)
            {
                throw new IMRException("Failed to send text to " + Client.Connection.Host, hr);
            }
        }
        // Sends bytes using an open SOL session.
        public void WriteBytes(byte[] buffer)
        {
            // Same state check as Write; the bytes are sent unchanged through the same native send
            // call.
            if (_currentSOLSessionState != SOLState.ConnectionAlive && _currentSOLSessionState != SOLState.DataAvailable)
            {
                throw new ManageabilityException(Client.Connection.Host + ": SOL not initialized. Please call StartSOL first");
            }
            IMRResult hr = _imrSdkWrapper.SOLSendText(_clientId, buffer, buffer.Length);
            if (hr != IMRResult.IMR_RES_OK)
            {
                throw new IMRException("Failed to send text to " + Client.Connection.Host, hr);
            }
        }

        // indecates the timeout of the current SOL session
        public SOLTimeouts SOLTimeout
        {
            get
            {
                // Timeouts are only reported while a session is alive or has data available.
                if (_currentSOLSessionState != SOLState.ConnectionAlive && _currentSOLSessionState != SOLState.DataAvailable)
                {
                    throw new ManageabilityException("SOL session is closed");
                }
                return _SOLtimeout;
            }
        }

        // indicates the current SOL session state
        public SOLState CurrentSOLSessionState
        {
            get
            {
                // Read without a lock; the SOL loop thread and StopSOL change this state.
                return _currentSOLSessionState;
            }
        }

        // Stop the current SOL session.
        public void StopSOL()
        {
            // _Lock is taken before _GlobalLock, as Dispose and init take them, so a session
            // dropping while Dispose runs cannot deadlock.
            lock (_Lock)
            lock (_GlobalLock)
            {
                // A drop recorded by the loop thread is kept so CleanAll can tell a dropped
                // session from a closed one; any other state becomes ConnectionClosed before the
                // native close, which also ends the SOL loop.
                if (_currentSOLSessionState != SOLState.ConnectionDropped)
                {
                    _currentSOLSessionState = SOLState.ConnectionClosed;
                }
                try
                {
                    // If the library no longer knows the client id, the id is looked up again by
                    // matching each library client's address against the first address DNS returns
                    // for the host, and the close is retried once.
                    IMRResult hr = _imrSdkWrapper.SOLCloseSession(_clientId);
                    if (hr == IMRResult.IMR_RES_CLIENT_NOT_FOUND)
                    {
                        uint[] clients = ExGetClientList();
                        if (clients == null)
                        {
                            // A failed client listing throws into the catch below, which only
                            // writes to the console; cleanup still runs in finally.
                            throw new IMRException("Failed to close SOL session.", hr);
                        }
                        foreach (uint client in clients)
                        {
                            ClientInfo clientInfo = GetClientInfo(client);
                            IPAddress[] hostip = Dns.GetHostAddresses(Client.Connection.Host);
                            if (clientInfo.ip.Equals(hostip[0]))
                            {
                                _clientId = client;
                                break;
                            }
                        }
                        hr = _imrSdkWrapper.SOLCloseSession(_clientId);
                    }
                    if (hr == IMRResult.IMR_RES_OK)
                    {
                        _currentSOLSessionState = SOLState.ConnectionClosed;
                    }
                }
                catch (Exception e)
                {
                    // Close failures are reported on the console and not rethrown, so
                    // DisposeResources goes on to the other session.
                    System.Console.WriteLine("Failed to close SOL session: " + e.Message);
                }
                finally
                {
                    // Runs whether or not the native close succeeded.
                    CleanSOL();
                }
            }
        }
        #endregion

        #region IDER

        // Create a dummy IDER Floppy/CD image file
        public string CreateDummyFile(string extention)
        {
            // Picks the first free name by appending "x": with DummyFile.iso and DummyFilex.iso
            // already in the temp directory and extension ".iso", the result is DummyFilexx.iso.
            // The ".img" extension gets the floppy resource and any other extension the CD
            // resource. The full path is returned and the relative name kept so CleanIDER can
            // delete the file.
            _dummyFile = "\\DummyFile";
            StringBuilder fileName = new StringBuilder(_dummyFile);

            while (File.Exists(HLAPIVariables.TempFilesDirectory + fileName.ToString() + extention))
            {
                fileName.Append("x");
            }
            _dummyFile = fileName.ToString();
            _dummyFile += extention;

            File.WriteAllBytes(HLAPIVariables.TempFilesDirectory + _dummyFile, extention == ".img" ? Resources.FloppyDummyFile : Resources.CDDummyFile);

            return HLAPIVariables.TempFilesDirectory + _dummyFile;
        }

        // Start IDE-R session and set its state
        public void StartIDER(string cd, string floppy, IDERTimeouts timeout, RedirectState state)
        {
            // Cleared so StopIDER cleans up again for this session. Paths and timeouts are stored
            // before the open because ExIDEROpenTCPSession reads them from these fields.
            _IDERCleaned = false;
            _cd = cd;
            _floppy = floppy;
            _IDERtimeout = timeout;

            bool sessionOpened = false;
            // At most two attempts. The first may end with IMR_RES_USER_CONSENT_REQUIRED, which,
            // when a handler is attached, raises UserConsentRequiredEvent and loops; any other
            // failure, consent required on the second attempt, or no handler, throws.
            for (int i = 0; (i < RETRY_TIMES) && !sessionOpened; i++)
            {
                IMRResult hr;
                if (Client.Connection.Secure)
                {
                    hr = OpenTLSSession(RedirectionType.IDER);
                    if (File.Exists(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile))
                    {
                        File.Delete(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile);
                    }
                    _trustedRootCertificatesPemFile = string.Empty;
                }
                else
                {
                    hr = ExIDEROpenTCPSession();
                }
                // The i < 1 check limits the consent event to the first attempt.
                if ((hr == IMRResult.IMR_RES_USER_CONSENT_REQUIRED) && (UserConsentRequiredEvent != null) && (i < 1))
                {
                    // give the software the opportunity to fix the issue and call us again
                    UserConsentRequiredEvent();
                }
                else if (hr == IMRResult.IMR_RES_OK)
                {
                    sessionOpened = true;
                    // The state is set before the device-state request so the loop and the
                    // properties see a live session.
                    _currentIDERSesstionState = IDERState.ConnectionAlive;
                    // The device-state request runs under the global lock, as the disable in
                    // StopIDER does.
                    lock (_GlobalLock)
                    {
                        hr = ExIDERSetDeviceState(RedirectOperations.IDER_ENABLE, state);
                    }
                    if (hr == IMRResult.IMR_RES_OK)
                    {
                        // As for SOL, a new done event per session and a thread-pool loop that
                        // watches the session.
                        _IDERdoneEvent = new ManualResetEvent(false);
                        ThreadPool.QueueUserWorkItem(new WaitCallback(IDERLoop), _IDERdoneEvent);

                        if (StatusIDERChangedEvent != null)
                        {
                            StatusIDERChangedEvent(_currentIDERSesstionState, null);
                        }
                    }
                    else
                    {
                        // A rejected device state closes the session that was just opened before
                        // throwing.
                        ExIDERCloseSession();
                        throw new IMRException("Failed to set the IDE-R device state to " + Client.Connection.Host, hr);
                    }
                }
                else
                {
                    throw new IMRException("Failed to open IDE-R session to " + Client.Connection.Host, hr);
                }
            }
        }

        // Indicates the timeouts of the current IDE-R session
        public IDERTimeouts IDERTimeout
        {
            get
            {
                // Only ConnectionAlive counts as open for IDE-R; the CD, Floppy and statistics
                // members below use the same check.
                if (_currentIDERSesstionState != IDERState.ConnectionAlive)
                {
                    throw new ManageabilityException("IDE-R session is close");
                }
                return _IDERtimeout;
            }
        }

        // Indicates the current IDE-R state
        public IDERState CurrentIDERSessionState
        {
            get
            {
                return _currentIDERSesstionState;
            }
        }

        // Indicates the current IDE-R CD image in use
        public string CD
        {
            get
            {
                if (_currentIDERSesstionState != IDERState.ConnectionAlive)
                {
                    throw new ManageabilityException("IDE-R session is closed");
                }
                return _cd;
            }
        }

        // Indicates the current IDE-R floppy image in use
        public string Floppy
        {
            get
            {
                if (_currentIDERSesstionState != IDERState.ConnectionAlive)
                {
                    throw new ManageabilityException("IDE-R session is closed");
                }
                return _floppy;
            }
        }

        // Get the current IDE-R statistics
        public IDERStatistics GetIDERStatistics()
        {
            if (_currentIDERSesstionState != IDERState.ConnectionAlive)
            {
                throw new ManageabilityException("IDE-R session is closed");
            }
            // The counters are filled by ExIDERGetSessionStatistics; a native failure throws
            // IMRException with the host name.
            IDERStatistics statistics = new IDERStatistics();
            IMRResult hr = ExIDERGetSessionStatistics(ref statistics);
            if (hr != IMRResult.IMR_RES_OK)
            {
                throw new IMRException("Failed to get IDE-R statistics for" + Client.Connection.Host, hr);
            }
            return statistics;
        }

        // Stop the current IDE-R session
        public void StopIDER()
        {
            // The same lock order as StopSOL.
            lock (_Lock)
            lock (_GlobalLock)
            {
                // As in StopSOL, a drop recorded by the loop is kept and any other state becomes
                // ConnectionClosed, which ends the IDE-R loop.
                if (_currentIDERSesstionState != IDERState.ConnectionDropped)
                {
                    _currentIDERSesstionState = IDERState.ConnectionClosed;
                }
                    
                try
                {
                    // The devices are disabled immediately before closing; the result of that
                    // request is overwritten, so only the close result decides whether the client
                    // id is looked up again.
                    IMRResult hr = ExIDERSetDeviceState(RedirectOperations.IDER_DISABLE, RedirectState.IDER_SET_IMMEDIATELY);
                    hr = ExIDERCloseSession();
                    // Same recovery as StopSOL: take the library client whose address equals the
                    // host's first resolved address and retry the close once.
                    if (hr == IMRResult.IMR_RES_CLIENT_NOT_FOUND)
                    {
                        uint[] clients = ExGetClientList();
                        if (clients == null)
                        {
                            throw new IMRException("Failed to close IDER session.", hr);
                        }
                        foreach (uint client in clients)
                        {
                            ClientInfo clientInfo = GetClientInfo(client);
                            IPAddress[] hostip = Dns.GetHostAddresses(Client.Connection.Host);
                            if (clientInfo.ip.Equals(hostip[0]))
                            {
                                _clientId = client;
                                break;
                            }
                        }
                        hr = ExIDERCloseSession();
                    }
                }
                catch (Exception e)
                {
                    // Reported on the console only, so DisposeResources still reaches StopSOL.
                    System.Console.WriteLine("Failed to close IDER session: " + e.Message);
                }
                finally
                {
                    // CleanIDER deletes the dummy image and, when SOL has also ended, releases the
                    // client and library reference.
                    CleanIDER();
                }
            }
        }
        #endregion

        // call this method to clean resources
        protected virtual void DisposeResources()
        {
            // Serialized by _Lock, which the same thread may take again inside StopIDER, StopSOL
            // and the Clean methods. IDE-R is stopped before SOL, each stop swallowing its own
            // errors. The done events are closed afterwards; the loops check IsClosed before
            // setting them.
            lock (_Lock)
            {
                if (_disposed)
                {
                    return;
                }
                // release unmanaged resources here.	

                // stop IDER
                StopIDER();
                // stop SOL
                StopSOL();

                if (_IDERdoneEvent != null)
                {
                    _IDERdoneEvent.Close();
                }
                if (_SOLdoneEvent != null)
                {
                    _SOLdoneEvent.Close();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            DisposeResources();
            // A finalizer run is not needed once the sessions were stopped here.
            GC.SuppressFinalize(this);
        }

        ~RedirectionImpl()
        {
            // Stops the sessions when an instance is collected without Dispose.
            DisposeResources();
        }
        #endregion

        #region Redirection library helpers

        // Initializes the redirection library once for all instances
        private static void Initialize()
        {
            // The first reference loads the library; every call increments the counter, which
            // CleanAll decrements, closing the library at zero.
            lock (_GlobalLock)
            {
                if (_libRefCounter == 0)
                {
                    FileStream iniStream = null;
                    IMRResult hr;
                    try
                    {
                        string iniFile;
                        // An MC.ini next to the application is used as is; otherwise a small one
                        // is written to the temp files directory and passed instead.
                        if (!File.Exists(AppContext.BaseDirectory + "\\MC.ini"))
                        {
                            byte[] iniContent = Encoding.UTF8.GetBytes("[COMMON]\r\nDebug_Level=1\r\nStorage_Enabled=0\r\n");
                            // Created or overwritten, and disposed in finally before the init
                            // result is checked.
                            iniStream = new FileStream(HLAPIVariables.TempFilesDirectory + "\\MC.ini", FileMode.Create);
                            iniStream.Write(iniContent, 0, iniContent.Length);
                            iniStream.Flush();
                            iniFile = HLAPIVariables.TempFilesDirectory + "\\MC.ini";
                        }
                        else
                        {
                            iniFile = AppContext.BaseDirectory + "\\MC.ini";
                        }

                        ImrSdkVersion sdkVersion = new ImrSdkVersion();
                        // The library gets four function pointers in the order open, close,
                        // receive, send, so it calls the static sinks below for its connections
                        // instead of opening sockets itself.
                        if (_libAlternateTransport)
                        {
                            fptrsArray = new IntPtr[4];
                            // Created once per process; after the library was closed and loaded
                            // again, the same delegates are reused and their pointers taken again.
                            if (_openDelegate == null)
                            {
                                _openDelegate = new OpenHandler(IMRCALLBACK_OpenSink);
                                _closeDelegate = new CloseHandler(IMRCALLBACK_CloseSink);
                                _receiveDelegate = new ReceiveHandler(IMRCALLBACK_ReceiveSink);
                                _sendDelegate = new SendHandler(IMRCALLBACK_SendSink);
                            }
                            fptrsArray[0] = Marshal.GetFunctionPointerForDelegate(_openDelegate);
                            fptrsArray[1] = Marshal.GetFunctionPointerForDelegate(_closeDelegate);
                            fptrsArray[2] = Marshal.GetFunctionPointerForDelegate(_receiveDelegate);
                            fptrsArray[3] = Marshal.GetFunctionPointerForDelegate(_sendDelegate);
                            hr = _imrSdkWrapper.InitEx(ref sdkVersion, iniFile, fptrsArray);
                        }
                        else
                        {
                            hr = _imrSdkWrapper.Init(ref sdkVersion, iniFile);
                        }
                    }
                    finally
                    {
                        if (iniStream != null)
                        {
                            iniStream.Dispose();
                        }
                    }

                    // A failed load throws before the counter is incremented, so the next
                    // Initialize tries to load again.
                    if (hr != IMRResult.IMR_RES_OK)
                    {
                        throw new IMRException("Failed to init imrsdk.dll", hr);
                    }

                    // remove clients left over in the library
                    uint[] clients = ExGetClientList();
                    // A null list, from a failed query, is skipped; each listed client is removed
                    // and the results ignored.
                    if (clients != null && clients.Length != 0)
                    {
                        foreach (uint client in clients)
                        {
                            _imrSdkWrapper.RemoveClient(client);
                        }
                    }
                }
                // Incremented on every call, including those that did not load the library.
                _libRefCounter++;
            }
        }

        // Adds this host as a client of the redirection library
        private void AddClient()
        {
            // Registers the host under the global lock. The type is plain TCP unless the
            // connection is secure, then TLS, or TLS_256 for firmware 12.0 or later. A random GUID
            // is passed each time. A duplicate-client result is resolved by picking the existing
            // client whose resolved address equals the host's first address; other failures set
            // the id to uint.MaxValue and throw.
            lock (_GlobalLock)
            {
                IMRClientType clientType = IMRClientType.CLI_TCP;
                if (Client.Connection.Secure)
                {
                    clientType = Utils.Utils.CompareVersions(version, "12.0") >= 0 ? IMRClientType.CLI_TLS_256 : IMRClientType.CLI_TLS;
                }
                IMRResult hr = _imrSdkWrapper.AddClient(clientType, Client.Connection.Host, Guid.NewGuid().ToByteArray(), out _clientId);
                if (hr != IMRResult.IMR_RES_OK)
                {
                    if (hr == IMRResult.IMR_RES_DUPLICATE_CLIENT)
                    {
                        uint[] clients = ExGetClientList();
                        if (clients == null)
                        {
                            _clientId = uint.MaxValue;
                            throw new IMRException("Failed to add client to " + Client.Connection.Host, hr);
                        }
                        foreach (uint client in clients)
                        {
                            ClientInfo clientInfo = GetClientInfo(client);
                            IPAddress[] hostip = Dns.GetHostAddresses(Client.Connection.Host);
                            if (clientInfo.ip.Equals(hostip[0]))
                            {
                                _clientId = client;
                                break;
                            }
                        }
                    }
                    else
                    {
                        _clientId = uint.MaxValue;
                        throw new IMRException("Failed to add client to " + Client.Connection.Host, hr);
                    }
                }
                // The owner table lets the static open callback find this instance from the client
                // id the library passes.
                if (_libAlternateTransport)
                {
                    AlternateTransportOwners[_clientId] = this;
                }
            }
        }

        // Sets a client option of the redirection library
        private void SetOpt(SetClientOption optionName, CLIENT_LINK_PREFERENCE_OPTION optionValue)
        {
            // The value is a 4-byte buffer whose first byte carries the enum value and whose other
            // bytes stay zero; for 1 the bytes are 01 00 00 00, which reads as the 32-bit integer
            // 1 on a little-endian machine.
            byte[] value = new byte[4];
            value[0] = (byte)optionValue;
            int valueLength = 4;
            IMRResult hr = _imrSdkWrapper.SetOpt(_clientId, (int)optionName, value, valueLength);
            if (hr != IMRResult.IMR_RES_OK)
            {
                throw new IMRException("Failed to SetOpt to Console link preference", hr);
            }
        }

        // Opens a TLS session of the requested type
        private IMRResult OpenTLSSession(RedirectionType seesionType)
        {
            // Under the global lock, passes the self-signed acceptance and the client certificate
            // to the library, calls that take no client id, then opens the session with the same
            // helpers as plain TCP.
            OperatingSystem os = Environment.OSVersion;
            lock (_GlobalLock)
            {
                IMRResult tlsResult = IMRResult.IMR_RES_OK;
                IMRResult openResult = IMRResult.IMR_RES_OK;
                if (Client.Connection.AcceptSelfSignedCertificate)
                {
                    tlsResult = _imrSdkWrapper.SetAcceptSelfSignedCertificate(true);
                }
                if (!string.IsNullOrEmpty(Client.Connection.Certificate))
                {
                    tlsResult = _imrSdkWrapper.SetClientCertificateInfo(Client.Connection.Certificate);
                }
                // The open is attempted only when the TLS settings succeeded; otherwise openResult
                // stays IMR_RES_OK and the settings error is the one thrown below.
                if (tlsResult == IMRResult.IMR_RES_OK)
                {
                    openResult = (seesionType == RedirectionType.SOL) ? ExSOLOpenTCPSession() : ExIDEROpenTCPSession();
                    if (openResult == IMRResult.IMR_RES_OK)
                    {
                        return IMRResult.IMR_RES_OK;
                    }
                }
                if (openResult != IMRResult.IMR_RES_OK)
                {
                    // Windows NT 5.1 is Windows XP; an open failure there gets its own message.
                    if (os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 1)
                    {
                        throw new ManageabilityException("The redirection library is not supported in Windows XP");
                    }
                    throw new IMRException("Failed to open session to:" + Client.Connection.Host, openResult);
                }
                if (tlsResult != IMRResult.IMR_RES_OK)
                {
                    throw new IMRException("Failed to set TLS info", tlsResult);
                }
                return IMRResult.IMR_RES_OK;
            }
        }

        /// <summary>
        /// For each HttpWebRequest with a connection group name, stores the chain's certificates in
        /// the TLS certificate cache under the request's host, then accepts only certificates
        /// without any policy error; the self-signed and hostname settings play no part here.
        /// </summary>
        private static bool RemoteCertificateValidationCallbackSink(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sender.GetType() == typeof(HttpWebRequest))
            {
                HttpWebRequest request = (HttpWebRequest)sender;
                X509Certificate2[] chainCertificates = new X509Certificate2[chain.ChainElements.Count];
                for (int i = 0; i < chain.ChainElements.Count; i++)
                {
                    chainCertificates[i] = chain.ChainElements[i].Certificate;
                }
                if (request.ConnectionGroupName != null)
                {
                    CertificateOperations.AddTlsCertificateCache(request.Address.Host, chainCertificates);
                }
            }
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        // Validates the certificate of the redirection connection according to the connection settings
        private bool RedirectionCertificateValidationSink(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Clears the error flags the connection permits and accepts only when none remain.
            // Example: chain errors plus a name mismatch with only self-signed certificates
            // accepted leaves RemoteCertificateNameMismatch, so the handshake is refused; with
            // both settings on it passes. A missing remote certificate is never cleared.
            SslPolicyErrors remaining = sslPolicyErrors;
            if (Client.Connection.AcceptSelfSignedCertificate)
            {
                remaining &= ~SslPolicyErrors.RemoteCertificateChainErrors;
            }
            if (Context.AllowHostnameMismatch)
            {
                remaining &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
            }
            return remaining == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the first certificate the store lookup finds for the connection's certificate
        /// setting, or null so no client certificate is sent.
        /// </summary>
        private X509Certificate LocalCertificateSelectionSink(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (Client.Connection.Certificate == null)
            {
                return null;
            }
            X509CertificateCollection certificates = CertificateOperations.getCertFromStore(Client.Connection.Certificate);
            if (certificates != null && certificates.Count > 0)
            {
                return certificates[0];
            }
            return null;
        }

        // Returns the ids of all the clients known by the redirection library, or null on failure
        private static uint[] ExGetClientList()
        {
            int count;
            // The first call passes no buffer to learn the count; the second fills 4 bytes per id.
            // Example: a count of 3 allocates 12 bytes and reads ids at offsets 0, 4 and 8. Either
            // call failing gives null rather than an empty array.
            if (_imrSdkWrapper.GetAllClients(IntPtr.Zero, out count) != IMRResult.IMR_RES_OK)
            {
                return null;
            }
            uint[] clients;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(4 * count);
                if (_imrSdkWrapper.GetAllClients(buffer, out count) != IMRResult.IMR_RES_OK)
                {
                    return null;
                }
                clients = new uint[count];
                for (int i = 0; i < count; i++)
                {
                    clients[i] = (uint)Marshal.ReadInt32(buffer, i * 4);
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return clients;
        }

        /// <summary>
        /// Reads the native client record into a 148-byte buffer under the global lock; a native
        /// failure throws IMRException. The type is the int at offset 0; the host is the ANSI text
        /// at offset 132 without its first four characters, cut at the first NUL, and resolved by
        /// DNS keeping the first address. With no address an empty ClientInfo, whose ip is null, is
        /// returned.
        /// </summary>
        private static ClientInfo GetClientInfo(uint clientId)
        {
            lock (_GlobalLock)
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    buffer = Marshal.AllocHGlobal(148);
                    IMRResult hr = _imrSdkWrapper.GetClientInfo(clientId, buffer);
                    if (hr != IMRResult.IMR_RES_OK)
                    {
                        throw new IMRException("Failed to get client info", hr);
                    }

                    ClientInfo clientInfo = new ClientInfo();
                    clientInfo.type = (IMRClientType)Marshal.ReadInt32(buffer, 0);

                    string host = Marshal.PtrToStringAnsi(buffer, 132);
                    host = host.Substring(4);
                    host = host.Substring(0, host.IndexOf("\0"));
                    IPAddress[] addresses = Dns.GetHostAddresses(host);
                    if (addresses == null || addresses.Length == 0)
                    {
                        return new ClientInfo();
                    }
                    clientInfo.ip = addresses[0];

                    byte[] guidBytes = new byte[16];
                    for (int i = 0; i < 16; i++)
                    {
                        guidBytes[i] = Marshal.ReadByte(buffer, i + 132);
                    }
                    clientInfo.guid = new Guid(guidBytes);
                    return clientInfo;
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Reads ten 4-byte values from a 40-byte native buffer: ErrorState and DataTransfer as
        /// booleans (nonzero is true), three counters cut to ushort, then LastCmdLength, DataSent,
        /// DataReceived, PacketsSent and PacketsReceived. On failure the caller's reference is set
        /// to null and the code returned.
        /// </summary>
        private IMRResult ExIDERGetSessionStatistics(ref IDERStatistics statistics)
        {
            IMRResult hr;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(40);
                hr = _imrSdkWrapper.IDERGetSessionStatistics(_clientId, buffer);
                if (hr != IMRResult.IMR_RES_OK)
                {
                    statistics = null;
                    return hr;
                }
                statistics.ErrorState = Marshal.ReadInt32(buffer, 0) != 0;
                statistics.DataTransfer = Marshal.ReadInt32(buffer, 4) != 0;
                statistics.NumReopen = (ushort)Marshal.ReadInt32(buffer, 8);
                statistics.NumError = (ushort)Marshal.ReadInt32(buffer, 12);
                statistics.NumReset = (ushort)Marshal.ReadInt32(buffer, 16);
                statistics.LastCmdLength = (uint)Marshal.ReadInt32(buffer, 20);
                statistics.DataSent = (uint)Marshal.ReadInt32(buffer, 24);
                statistics.DataReceived = (uint)Marshal.ReadInt32(buffer, 28);
                statistics.PacketsSent = (uint)Marshal.ReadInt32(buffer, 32);
                statistics.PacketsReceived = (uint)Marshal.ReadInt32(buffer, 36);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return hr;
        }

        // Builds the session parameters (credentials and proxy) for opening a session
        private byte[] CreateTCPSessionParamsEx2()
        {
            // Builds a 1036-byte block: a 4-byte value 3, user name in 257 bytes, password in 128,
            // domain in 255, a 4-byte proxy type, then 388 bytes of proxy data. With a SOCKS proxy
            // those are host 128, port 4, user 128 and password 128, or host, port and 256 zero
            // bytes without a proxy user; without a proxy all 388 are zero. Text fields are UTF-8
            // and zero-padded.
            byte[] field = null;
            MemoryStream stream = new MemoryStream(1036);
            try
            {
                stream.Write(BitConverter.GetBytes(3), 0, 4);

                string userName;
                string domain;
                // Digest uses the user name as is with no domain. Otherwise a non-empty name must
                // be exactly one domain and one user split by a backslash: "EXAMPLE\admin" gives
                // domain "EXAMPLE" and user "admin", while "admin" alone throws; an empty name
                // sends empty user and domain.
                if (Client.Connection.Auth == ConnectionInfo.AuthMethod.Digest)
                {
                    userName = Client.Connection.UserName;
                    domain = string.Empty;
                }
                else if (!string.IsNullOrEmpty(Client.Connection.UserName))
                {
                    string[] parts = Client.Connection.UserName.Split('\\');
                    if (parts.Length != 2)
                    {
                        throw new ManageabilityException("Invalid Kerberos parameters. Please enter Domain\\username or an empty string for current user");
                    }
                    domain = parts[0];
                    userName = parts[1];
                }
                else
                {
                    userName = domain = string.Empty;
                }

                // Rejects a user name over 256 characters, a password over 127 and a domain over
                // 254, so each leaves at least one zero byte in its field when every character is
                // one UTF-8 byte.
                if (userName.Length > 256)
                {
                    throw new ManageabilityException("The user name is limited to 254 characters");
                }
                if (Client.Connection.Password.Length > 127)
                {
                    throw new ManageabilityException("The password is limited to 254 characters");
                }
                if (domain.Length > 254)
                {
                    throw new ManageabilityException("The Domain name is limited to 254 characters");
                }

                field = new byte[257];
                Encoding.UTF8.GetBytes(userName, 0, Math.Min(userName.Length, 257), field, 0);
                stream.Write(field, 0, field.Length);

                field = new byte[128];
                Encoding.UTF8.GetBytes(SecureStringExtensions.ConvertToCharArray(Client.Connection.Password), 0, Math.Min(Client.Connection.Password.Length, 128), field, 0);
                stream.Write(field, 0, field.Length);

                field = new byte[255];
                Encoding.UTF8.GetBytes(domain, 0, Math.Min(domain.Length, 255), field, 0);
                stream.Write(field, 0, field.Length);

                // Only a SOCKS v5 proxy type is ever written, so an HTTP proxy without SoxProxy is
                // refused.
                if (Client.Connection.Proxy != null && Client.Connection.SoxProxy == null)
                {
                    throw new ManageabilityException("In order to set proxy settings to redirection, need to fill the SockProxy parameter");
                }

                if (Client.Connection.SoxProxy == null)
                {
                    stream.Write(BitConverter.GetBytes((uint)PROXY_TYPE.PROXY_NO_PROXY), 0, 4);
                    field = new byte[388];
                    stream.Write(field, 0, field.Length);
                }
                else
                {
                    stream.Write(BitConverter.GetBytes((uint)PROXY_TYPE.PROXY_SOCKS_V5), 0, 4);

                    field = new byte[128];
                    Encoding.UTF8.GetBytes(Client.Connection.SoxProxy.Host, 0, Math.Min(Client.Connection.SoxProxy.Host.Length, 128), field, 0);
                    stream.Write(field, 0, field.Length);

                    // The proxy port follows the 128-byte host as a 4-byte unsigned value.
                    stream.Write(BitConverter.GetBytes((uint)Client.Connection.SoxProxy.Port), 0, 4);

                    if (Client.Connection.SoxProxy.UserName != null)
                    {
                        field = new byte[128];
                        Encoding.UTF8.GetBytes(Client.Connection.SoxProxy.UserName, 0, Math.Min(Client.Connection.SoxProxy.UserName.Length, 128), field, 0);
                        stream.Write(field, 0, field.Length);

                        field = new byte[128];
                        Encoding.UTF8.GetBytes(SecureStringExtensions.ConvertToCharArray(Client.Connection.SoxProxy.Password), 0, Math.Min(Client.Connection.SoxProxy.Password.Length, 128), field, 0);
                        stream.Write(field, 0, field.Length);
                    }
                    else
                    {
                        field = new byte[256];
                        stream.Write(field, 0, field.Length);
                    }
                }
                return stream.ToArray();
            }
            finally
            {
                // Zeroes the last field array before the stream is closed.
                if (field != null)
                {
                    Array.Clear(field, 0, field.Length);
                }
                stream.Close();
            }
        }

        // Receives SOL data while the session is alive and notifies the listeners
        private void SOLLoop(object doneEvent)
        {
            // Polls the library while the session is ConnectionAlive or DataAvailable. Received
            // bytes set DataAvailable and go to StatusSOLChangedEvent; an empty read sets
            // ConnectionAlive and sleeps 50 ms; a receive error marks the session dropped and
            // calls StopSOL from this thread. The final state is reported once after the loop.
            try
            {
                while (_currentSOLSessionState == SOLState.ConnectionAlive || _currentSOLSessionState == SOLState.DataAvailable)
                {
                    byte[] data;
                    if (ExSOLReceiveText(out data) != IMRResult.IMR_RES_OK)
                    {
                        // A closed state means StopSOL is already shutting down; marking a drop
                        // only otherwise keeps a user stop from being reported as a drop.
                        if (_currentSOLSessionState != SOLState.ConnectionClosed)
                        {
                            _currentSOLSessionState = SOLState.ConnectionDropped;
                            StopSOL();
                        }
                    }
                    else if (data != null && StatusSOLChangedEvent != null &&
                             (_currentSOLSessionState == SOLState.ConnectionAlive || _currentSOLSessionState == SOLState.DataAvailable))
                    {
                        // Reached only with a listener and a live session; without a listener,
                        // received data falls to the last branch and is discarded.
                        _currentSOLSessionState = SOLState.DataAvailable;
                        if (StatusSOLChangedEvent != null)
                        {
                            StatusSOLChangedEvent(_currentSOLSessionState, data);
                        }
                    }
                    else if (_currentSOLSessionState == SOLState.ConnectionClosed || _currentSOLSessionState == SOLState.ConnectionDropped)
                    {
                        break;
                    }
                    else
                    {
                        _currentSOLSessionState = SOLState.ConnectionAlive;
                        Thread.Sleep(50);
                    }
                }
                if (StatusSOLChangedEvent != null)
                {
                    StatusSOLChangedEvent(_currentSOLSessionState, null);
                }
            }
            catch (ThreadInterruptedException e)
            {
                throw new ThreadInterruptedException("SOL Loop failed with 'ThreadInterruptedException'", e);
            }
            finally
            {
                // The loop owns the receive buffer; after it is freed, ExSOLReceiveText returns
                // IMR_RES_NOT_INITIALIZED until StartSOLSession allocates a new one.
                if (_GlobalReceiveBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_GlobalReceiveBuffer);
                    _GlobalReceiveBuffer = IntPtr.Zero;
                }
                // DisposeResources may already have closed the event, so it is set only while its
                // handle is open.
                ManualResetEvent done = (ManualResetEvent)doneEvent;
                if (!done.SafeWaitHandle.IsClosed)
                {
                    done.Set();
                }
            }
        }

        private IMRResult ExSOLReceiveText(out byte[] buf)
        {
            if (_GlobalReceiveBuffer == IntPtr.Zero)
            {
                buf = null;
                return IMRResult.IMR_RES_NOT_INITIALIZED;
            }
            // Goes in as the buffer size, 1024, and comes back as the byte count received. A
            // failure or zero bytes gives a null array; otherwise only the received bytes are
            // copied, so 17 bytes give a 17-byte array.
            int length = GlobalReceiveBufferlen;
            IMRResult hr = _imrSdkWrapper.SOLReceiveText(_clientId, _GlobalReceiveBuffer, ref length);
            if (hr != IMRResult.IMR_RES_OK || length == 0)
            {
                buf = null;
                return hr;
            }
            buf = new byte[length];
            Marshal.Copy(_GlobalReceiveBuffer, buf, 0, length);
            return hr;
        }

        private IMRResult ExIDEROpenTCPSession()
        {
            IMRResult hr;
            IntPtr timeouts = IntPtr.Zero;
            try
            {
                // Three IDE-R timeouts as 16-bit values at offsets 0, 2 and 4 of a 6-byte block;
                // the short cast keeps each value's low 16 bits. The block is freed after the
                // native call.
                timeouts = Marshal.AllocHGlobal(6);
                Marshal.WriteInt16(timeouts, 0, (short)_IDERtimeout.RxTimeout);
                Marshal.WriteInt16(timeouts, 2, (short)_IDERtimeout.TxTimeout);
                Marshal.WriteInt16(timeouts, 4, (short)_IDERtimeout.HBTimeout);
                byte[] sessionParams = CreateTCPSessionParamsEx2();
                hr = _imrSdkWrapper.IDEROpenTCPSessionEx(_clientId, sessionParams, timeouts, _floppy, _cd);
            }
            finally
            {
                if (timeouts != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(timeouts);
                }
            }
            return hr;
        }

        private IMRResult ExSOLOpenTCPSession()
        {
            IMRResult hr;
            IntPtr timeouts = IntPtr.Zero;
            try
            {
                // Five SOL timeouts as 16-bit values at offsets 0, 2, 4, 6 and 8 of a 10-byte
                // block, in the order TxOverTimeout, TxBufTimeout, HBInterval, FifoRxFlushTimeout,
                // RxTimeout.
                timeouts = Marshal.AllocHGlobal(10);
                Marshal.WriteInt16(timeouts, 0, (short)_SOLtimeout.TxOverTimeout);
                Marshal.WriteInt16(timeouts, 2, (short)_SOLtimeout.TxBufTimeout);
                Marshal.WriteInt16(timeouts, 4, (short)_SOLtimeout.HBInterval);
                Marshal.WriteInt16(timeouts, 6, (short)_SOLtimeout.FifoRxFlushTimeout);
                Marshal.WriteInt16(timeouts, 8, (short)_SOLtimeout.RxTimeout);
                byte[] sessionParams = CreateTCPSessionParamsEx2();
                hr = _imrSdkWrapper.SOLOpenTCPSessionEx(_clientId, sessionParams, timeouts, IntPtr.Zero);
            }
            finally
            {
                if (timeouts != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(timeouts);
                }
            }
            return hr;
        }

        private IMRResult ExIDERSetDeviceState(RedirectOperations operation, RedirectState state)
        {
            MemoryStream stream = new MemoryStream();
            IntPtr result = IntPtr.Zero;
            try
            {
                // The 16-byte request holds four ints in machine byte order: the operation, the
                // state, the value 2 and the state again.
                stream.Write(BitConverter.GetBytes((int)operation), 0, 4);
                stream.Write(BitConverter.GetBytes((int)state), 0, 4);
                stream.Write(BitConverter.GetBytes(2), 0, 4);
                stream.Write(BitConverter.GetBytes((int)state), 0, 4);
                byte[] request = stream.ToArray();

                result = Marshal.AllocHGlobal(8);
                IMRResult hr = _imrSdkWrapper.IDERSetDeviceState(_clientId, request, result);
                // The library fills an 8-byte result; a first int other than 1 turns a successful
                // call into IMR_RES_UNKNOWN, so callers treat the request as rejected.
                if (Marshal.ReadInt32(result, 0) != 1 && hr == IMRResult.IMR_RES_OK)
                {
                    hr = IMRResult.IMR_RES_UNKNOWN;
                }
                return hr;
            }
            finally
            {
                stream.Close();
                if (result != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(result);
                }
            }
        }

        private IMRResult ExIDERCloseSession()
        {
            // Closes the IDE-R session of the current client id; StopIDER retries with a refreshed
            // id when the library reports it unknown.
            return _imrSdkWrapper.IDERCloseSession(_clientId);
        }

        // Watches the IDE-R session while it is alive
        private void IDERLoop(object doneEvent)
        {
            // Polls session statistics every 50 ms while ConnectionAlive; a failed poll marks the
            // session dropped, unless it is already closed, and calls StopIDER from this thread.
            // The final state is reported once, then the done event is set if its handle is still
            // open.
            try
            {
                IDERStatistics statistics = new IDERStatistics();
                while (_currentIDERSesstionState == IDERState.ConnectionAlive)
                {
                    if (ExIDERGetSessionStatistics(ref statistics) != IMRResult.IMR_RES_OK)
                    {
                        if (_currentIDERSesstionState != IDERState.ConnectionClosed)
                        {
                            _currentIDERSesstionState = IDERState.ConnectionDropped;
                            StopIDER();
                        }
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
                if (StatusIDERChangedEvent != null)
                {
                    StatusIDERChangedEvent(_currentIDERSesstionState, null);
                }
            }
            catch (ThreadInterruptedException e)
            {
                throw new ThreadInterruptedException("IDER Loop failed with 'ThreadInterruptedException'", e);
            }
            finally
            {
                ManualResetEvent done = (ManualResetEvent)doneEvent;
                if (!done.SafeWaitHandle.IsClosed)
                {
                    done.Set();
                }
            }
        }

        private void CleanSOL()
        {
            lock (_Lock)
            {
                // The flag makes this run once per session even when both StopSOL and
                // DisposeResources reach it.
                if (_SOLCleaned)
                {
                    return;
                }
                _SOLCleaned = true;
                CleanAll();
            }
        }

        private void CleanIDER()
        {
            lock (_Lock)
            {
                // Runs once per session; deletes the dummy image from CreateDummyFile before
                // CleanAll.
                if (_IDERCleaned)
                {
                    return;
                }
                _IDERCleaned = true;
                if (!string.IsNullOrEmpty(_dummyFile) && File.Exists(HLAPIVariables.TempFilesDirectory + _dummyFile))
                {
                    File.Delete(HLAPIVariables.TempFilesDirectory + _dummyFile);
                }
                _dummyFile = string.Empty;
                CleanAll();
            }
        }

        // Releases the client and the library once both sessions are closed
        private void CleanAll()
        {
            lock (_GlobalLock)
            {
                // Returns without change until both sessions are closed or dropped; a session
                // never started counts as closed, so with only SOL in use StopSOL releases
                // everything. Clearing _initialized at the end makes later calls return at once.
                if (!_initialized)
                {
                    return;
                }
                bool solEnded = _currentSOLSessionState == SOLState.ConnectionClosed || _currentSOLSessionState == SOLState.ConnectionDropped;
                bool iderEnded = _currentIDERSesstionState == IDERState.ConnectionClosed || _currentIDERSesstionState == IDERState.ConnectionDropped;
                if (!solEnded || !iderEnded)
                {
                    return;
                }

                // The listener's earlier state is restored only when neither session dropped; a
                // failure here is written to the console and cleanup goes on.
                if (_currentSOLSessionState != SOLState.ConnectionDropped && _currentIDERSesstionState != IDERState.ConnectionDropped)
                {
                    try
                    {
                        SetRedirectionListenerStatus(_LastListenerStatus);
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("Failed to set the redirection listener status for " + Client.Connection.Host + ": " + e.Message);
                    }
                }

                // After removal the id becomes uint.MaxValue, so StartSOLSession fails its check
                // until init runs again.
                if (_clientId != uint.MaxValue)
                {
                    _imrSdkWrapper.RemoveClient(_clientId);
                }
                _clientId = uint.MaxValue;

                // The last reference deletes any leftover trusted-root PEM file and closes the
                // library; the next Initialize loads it again.
                _libRefCounter--;
                if (_libRefCounter == 0)
                {
                    if (!string.IsNullOrEmpty(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile) && File.Exists(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile))
                    {
                        File.Delete(HLAPIVariables.TempFilesDirectory + _trustedRootCertificatesPemFile);
                    }
                    _trustedRootCertificatesPemFile = string.Empty;
                    _imrSdkWrapper.Close();
                }
                _initialized = false;
            }
        }
        #endregion

        #region Alternate transport callbacks

        // Opens the connection of the redirection library through our own socket
        private static int IMRCALLBACK_OpenSink(uint clientID, uint conID)
        {
            // Called by the library when it needs a connection for a client, found through the
            // owner table. Port: the forwarder's redirect port when nonzero, else 16995 when
            // secure and 16994 otherwise. Host: the redirection proxy, then the forwarder host,
            // then the AMT host. Example: a secure connection with a forwarder whose port is 0 and
            // host set connects to that host on 16995. Any exception returns 1; 0 means success.
            try
            {
                RedirectionImpl owner = (RedirectionImpl)AlternateTransportOwners[clientID];
                var connectionInfo = owner.Context.ConnectionInfoEX;

                int port;
                if (connectionInfo.Forwarder.HasValue && connectionInfo.Forwarder.Value.RedirectPort != 0)
                {
                    port = connectionInfo.Forwarder.Value.RedirectPort;
                }
                else
                {
                    port = connectionInfo.Secure ? 16995 : 16994;
                }

                string host;
                if (connectionInfo.RedirectionProxy != null)
                {
                    host = connectionInfo.RedirectionProxy.Host;
                }
                else if (connectionInfo.Forwarder.HasValue && connectionInfo.Forwarder.Value.Host != null)
                {
                    host = connectionInfo.Forwarder.Value.Host;
                }
                else
                {
                    host = connectionInfo.Host;
                }

                // The socket is IPv4 only.
                TcpClient tcpClient = new TcpClient(AddressFamily.InterNetwork);
                tcpClient.Connect(host, port);
                AlternateTransportState state = new AlternateTransportState
                {
                    clientID = clientID,
                    conID = conID,
                    client = tcpClient,
                    buffer = new byte[4096],
                    readbuffers = new ArrayList(),
                    dispose = false
                };
                if (owner.Client.Connection.Secure)
                {
                    // TLS is negotiated with the AMT host name even when the socket goes to a
                    // proxy or forwarder; validation and client certificate selection use the
                    // owner's settings. TLS 1.0, 1.1 and 1.2 are offered and revocation is not
                    // checked.
                    SslStream ssl = new SslStream(tcpClient.GetStream(), false,
                        new RemoteCertificateValidationCallback(owner.RedirectionCertificateValidationSink),
                        new LocalCertificateSelectionCallback(owner.LocalCertificateSelectionSink));
                    ssl.AuthenticateAsClient(owner.Client.Connection.Host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    state.ssl = ssl;
                    state.stream = ssl;
                }
                else
                {
                    state.stream = tcpClient.GetStream();
                }
                // Registered before the first read so OnDataHandler and the other sinks can find
                // the state by connection id.
                AlternateTransportTable[conID] = state;

                // Starts the read chain; each completion starts the next read in OnDataHandler.
                state.stream.BeginRead(state.buffer, 0, state.buffer.Length, new AsyncCallback(OnDataHandler), conID);
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        private static int IMRCALLBACK_CloseSink(uint conID)
        {
            try
            {
                lock (AlternateTransportLock)
                {
                    // An unknown connection id counts as already closed. Otherwise the socket is
                    // closed, the state marked disposed so later reads and sends skip it, and the
                    // entry removed.
                    AlternateTransportState state = (AlternateTransportState)AlternateTransportTable[conID];
                    if (state == null)
                    {
                        return 0;
                    }
                    state.client.Close();
                    state.dispose = true;
                    AlternateTransportTable.Remove(conID);
                    return 0;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static int IMRCALLBACK_ReceiveSink(IntPtr buffer, ref uint length, uint conID)
        {
            try
            {
                lock (AlternateTransportLock)
                {
                    // Hands the oldest queued chunk to the library whole. Length goes in as the
                    // native buffer size and comes back as the chunk size. A buffer smaller than
                    // the chunk returns 1 and leaves the chunk queued; an empty queue makes the
                    // index access throw, which also returns 1. A closed or unknown connection
                    // reports 0 bytes with success.
                    AlternateTransportState state = (AlternateTransportState)AlternateTransportTable[conID];
                    if (state == null || state.dispose)
                    {
                        length = 0;
                        return 0;
                    }
                    byte[] data = (byte[])state.readbuffers[0];
                    if (length < data.Length)
                    {
                        return 1;
                    }
                    state.readbuffers.RemoveAt(0);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    length = (uint)data.Length;
                    return 0;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static int IMRCALLBACK_SendSink(IntPtr buffer, uint length, uint conID)
        {
            try
            {
                lock (AlternateTransportLock)
                {
                    // Copies the native bytes and writes them synchronously to the plain or TLS
                    // stream; a closed or unknown connection drops the data and reports success,
                    // and a write exception returns 1.
                    AlternateTransportState state = (AlternateTransportState)AlternateTransportTable[conID];
                    if (state == null || state.dispose)
                    {
                        return 0;
                    }
                    byte[] data = new byte[length];
                    Marshal.Copy(buffer, data, 0, (int)length);
                    state.stream.Write(data, 0, data.Length);
                    return 0;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        // Queues the data read from the socket and tells the redirection library it can read
        private static void OnDataHandler(IAsyncResult ar)
        {
            // Completes a read, queues a copy of the bytes under the transport lock and calls
            // ReadyReadSock so the library fetches them through the receive callback, then starts
            // the next read. A zero-byte read, a read error or a disposed state ends the chain
            // without another read.
            uint conID = (uint)ar.AsyncState;
            AlternateTransportState state = (AlternateTransportState)AlternateTransportTable[conID];
            if (state == null || state.dispose)
            {
                return;
            }

            int bytesRead;
            try
            {
                bytesRead = state.stream.EndRead(ar);
                if (bytesRead <= 0 || bytesRead > 4096)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            lock (AlternateTransportLock)
            {
                byte[] data = new byte[bytesRead];
                // The 4096-byte read buffer is reused by the next read, so each chunk is copied
                // out first.
                Array.Copy(state.buffer, 0, data, 0, bytesRead);
                state.readbuffers.Add(data);
            }
            _imrSdkWrapper.ReadyReadSock(conID);

            try
            {
                state.stream.BeginRead(state.buffer, 0, state.buffer.Length, new AsyncCallback(OnDataHandler), conID);
            }
            catch (Exception)
            {
                // the connection was closed
            }
        }
        #endregion

        #region Types

        /// <summary>
        /// Per-connection state: the socket, the stream used for I/O (the SslStream when secure),
        /// the 4096-byte read buffer, the FIFO of received chunks, and the disposed flag set by the
        /// close callback.
        /// </summary>
        private class AlternateTransportState
        {
            public uint clientID;
            public uint conID;
            public TcpClient client;
            public byte[] buffer;
            public ArrayList readbuffers;
            public Stream stream;
            public SslStream ssl;
            public bool dispose;
        }

        /// <summary>
        /// Values written into the first byte of a SetOpt value; the link-preference and
        /// verify-certificate names share the numbers 0 and 1.
        /// </summary>
        private enum CLIENT_LINK_PREFERENCE_OPTION : int
        {
            LEGACY_ME_LINK_CONTROL = 0,
            CONSOLE_LINK_PREFERENCE = 1,
            VERIFY_CERT_CHECK_CN = 0,
            VERIFY_CERT_SKIP_CN = 1,
        }

        /// <summary>
        /// Result of GetClientInfo; ip is null when DNS returned no address.
        /// </summary>
        private struct ClientInfo
        {
            public IMRClientType type;
            public IPAddress ip;
            public Guid guid;
        }

        /// <summary>
        /// StdCall signature of the close callback passed to InitEx; like the other three callbacks
        /// it returns 0 on success and 1 on failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CloseHandler(uint conID);

        /// <summary>
        /// Client types passed to AddClient; CLI_TLS_256 is chosen for secure connections on
        /// firmware 12.0 or later.
        /// </summary>
        internal enum IMRClientType : int
        {
            CLI_TCP = 1,
            CLI_TLS = 2,
            CLI_TLS_256 = 3,
        }

        /// <summary>
        /// Open callback signature: the library passes its client id and a new connection id.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OpenHandler(uint clientID, uint conID);

        /// <summary>
        /// Proxy type written after the domain field of the session parameters.
        /// </summary>
        private enum PROXY_TYPE : int
        {
            PROXY_NO_PROXY = 0,
            PROXY_SOCKS_V5 = 1,
        }

        /// <summary>
        /// Receive callback signature; length is the buffer size on entry and the bytes delivered
        /// on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ReceiveHandler(IntPtr buffer, ref uint length, uint conID);

        /// <summary>
        /// Operation written as the first int of the IDE-R device-state request.
        /// </summary>
        private enum RedirectOperations : int
        {
            IDER_ENABLE = 0,
            IDER_DISABLE = 1,
            IDER_NOP = 2,
        }

        /// <summary>
        /// Selects the interface in the WSMan helpers and the open helper in OpenTLSSession.
        /// </summary>
        internal enum RedirectionType : int
        {
            SOL = 0,
            IDER = 1,
        }

        /// <summary>
        /// Send callback signature: a native buffer and its byte count for one connection.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SendHandler(IntPtr buffer, uint length, uint conID);

        /// <summary>
        /// Option ids passed to SetOpt as ints.
        /// </summary>
        private enum SetClientOption : int
        {
            SET_CLIENT_OPTION_LINK_PREFERENCE = 0,
            SET_CLIENT_OPTION_VERIFY_CERT = 1000,
        }
        #endregion
    }
}
