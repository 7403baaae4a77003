/*
 * Connects to one Intel AMT device over WS-Management and hands out lazily created feature
 * managers, all sharing this instance's connection, client, firmware version numbers and
 * certificate-validation state. Each constructor turns the caller's connection details into both a
 * ConnectionInfoEX and a ConnectionInfo. It then calls InitAMTInstanceMNG, which builds the
 * WsmanConnection and DotNetWSManClient, can derive the password from a digest master password,
 * reads the firmware version and, below 3.2, checks whether a wake-on-LAN power package is active.
 * Most public feature getters wake the machine if needed, install this instance's certificate
 * callback process-wide, then create their manager once and reuse it. Dispose releases many of the
 * created managers, the connection objects and the connection details, including objects the
 * caller passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Intel.Manageability.Events;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.Power;
using Intel.Manageability.HardwareAssets;
using Intel.Manageability.Utils;
using Intel.Manageability.Redirection;
using HLAPI.Implementation;
using Intel.Manageability.WSManagement;
using HLAPI.Config;
using Intel.Management.Wsman;
using Intel.Manageability.BootControl;
using Intel.Manageability.AccessMonitor;
using HLAPI.Implementation.InternalSPI;
using System.Net.Security;
using Intel.Manageability.PowerPackages;
using Intel.Manageability.UserConsent;
using Intel.Manageability.Storage.Admin;
using Intel.Manageability.WebStorage;
using Intel.Manageability.RemotePlatformErase;
using Intel.Manageability.StorageFileSystem;
using Intel.Manageability.Storage;
using Intel.Manageability.RemoteAccess;
using HLAPI.GeneralInfo;
using Intel.Manageability.Exceptions;
using Intel.Manageability.KVM;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.TimeSynchronization;
using Common.Utils;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Implements the interface with specific logic for the Intel AMT device
    /// </summary>
    class AMTInstanceManager : IAMTInstance, IDisposable
    {
        #region Members
        /// <summary>
        /// Format string filled with a feature's display name by the KVMSetup and UserConsent
        /// getters. For example "KVM" gives "KVM is not supported by the Intel AMT device."
        /// </summary>
        const string NOT_SUPPORTED_EXCEPTION = "{0} is not supported by the Intel AMT device.";
        /// <summary>
        /// Each manager field below starts as null and is filled on first access by its getter, so
        /// an unused feature never costs a WS-Man round trip. Every manager receives this instance,
        /// so all of them share one connection and client.
        /// </summary>
        private AccessMonitorManager _accessMonitorManager;
        private AgentPresenceManager _agentPresenceManager;
        private AlarmClockManager _alarmClockManager;
        private BootControlManager _bootControlManager;
        private CertificateManagementManager _certificateManagementManager;
        private ConfigManager _configManager;
        private EventsManager _eventManager;
        private GeneralInfoManager _generalInfoManager;
        private Intel.Manageability.HardwareAssets.HardwareAssetManager _hwManager;
        private KVMSetupManager _kvmSetupManager;
        /// <summary>
        /// Set only by the second constructor; an instance built from ConnectionInfoEX leaves it
        /// null, so Session and ManagedSystem return null there.
        /// </summary>
        private ManagedSystem _managedSystem;
        private Intel.Manageability.Power.PowerManager _powerManager;
        private PowerPackagesManager _powerPackagesManager;
        private Redirection _redirection;
        private RemoteAccessManager _remoteAccessManager;
        private RemotePlatformEraseManager _remotePlatformEraseManager;
        private SystemDefenseManager _systemDefense;
        private TimeSynchronizationManager _timeSynchronizationManager;
        private UserConsentManager _userConsentManager;
        private WebStorageManager _webStorageManager;
        private Intel.Manageability.Storage.Admin.StorageAdminManager _storageAdminManager;
        private Intel.Manageability.Storage.StorageManager _storageManager;
        private StorageFileSystemManager _storageFileSystemManager;
        /// <summary>
        /// The client and connection are both built in InitAMTInstanceMNG. The connection runs the
        /// WQL-style queries in this class, and IsLocalHost reads the host from the client.
        /// </summary>
        private IWSManClient _client;
        private IWsmanConnection _connection;
        /// <summary>
        /// Filled by SetVersionInfo from the firmware core version string; they stay 0 when the
        /// instance is built with isHBP set, because that path never queries the version.
        /// </summary>
        private int _majorVersion;
        private int _minorVersion;
        private int _revisionVersion;
        /// <summary>
        /// Cache for IsLocalHost; null means the host has not been checked yet.
        /// </summary>
        private bool? _isLocalHost = null;
        /// <summary>
        /// Wake-on-LAN state set only by CheckWOLEnabled. When WOLEnabled is true, most feature
        /// getters compare the time since lastWOLTimeStamp against IdleWakeTimeout before returning
        /// their manager.
        /// </summary>
        private bool WOLEnabled { get; set; }
        private DateTime lastWOLTimeStamp { get; set; }
        private uint IdleWakeTimeout { get; set; }
        /// <summary>
        /// Opaque caller-owned value; this class only stores and returns it.
        /// </summary>
        private object _tag = null;
        /// <summary>
        /// Cache for SupportedFeatures, read once from the device and reused by Features, KVMSetup
        /// and UserConsent.
        /// </summary>
        private List<AMTFeatures> _supportedFeatures;

        //Power pkg for sleep state between 0-5
        readonly string POWER_PAGKAGE_WOL1 = "ezLNTWu+Q4mmKk172NvQJg==";
        /// <summary>
        /// CheckWOLEnabled compares the device's power package string against these five values,
        /// and any match counts as wake-on-LAN enabled.
        /// </summary>
        readonly string POWER_PAGKAGE_WOL2 = "cyJzRiPcQy+pihPTeYLYVQ==";
        readonly string POWER_PAGKAGE_WOL3 = "1gvj7QTFLEa3ctGAGO4vxA==";
        readonly string POWER_PAGKAGE_WOL4 = "BV3Vtkykh02lqLR8FN7aXw==";
        readonly string POWER_PAGKAGE_WOL5 = "MIAN7gnAeEOvKHhootu+Og==";

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary> 
        /// <param name="info">connection details</param>
        public AMTInstanceManager(ConnectionInfoEX info, bool isHBP)
        {
            // Stores the caller's own object rather than a copy, so the null-password fix below
            // changes the caller's instance, and Dispose later disposes it.
            ConnectionInfoEX = info;

            // A missing password becomes an empty SecureString, so later Copy calls and the
            // ConnectionInfo have a value to work with.
            if (info.Password == null)
            {
                ConnectionInfoEX.Password = new SecureString();
            }
            // The SOCKS redirection proxy is rebuilt as a ConnectionInfo.SocksProxy, because the
            // ConnectionInfo constructor takes that type rather than the ConnectionInfoEX one.
            ConnectionInfo.SocksProxy redirectionProxy = null;

            if (info.RedirectionProxy != null)
            {
                redirectionProxy = new ConnectionInfo.SocksProxy();
                redirectionProxy.Host = info.RedirectionProxy.Host;
                redirectionProxy.Port = info.RedirectionProxy.Port;
                redirectionProxy.UserName = info.RedirectionProxy.UserName;
                try
                {
                    // An absent proxy password becomes an empty SecureString.
                    redirectionProxy.Password = info.RedirectionProxy.Password ?? new SecureString();

                }
                catch
                {
                    // The proxy is disposed only on failure: the ConnectionInfo below takes it.
                    redirectionProxy.Dispose();
                    throw;
                }
            }

            // The WebProxy is always created but is only passed on when info.Proxy is set.
            // Otherwise the ConnectionInfo receives null.
            WebProxy proxy = new WebProxy();
            if (info.Proxy != null)
            {
                proxy.Address = new Uri("http://" + info.Proxy.Host + ":" + info.Proxy.Port);
                proxy.Credentials = new NetworkCredential(info.Proxy.UserName, info.Proxy.Password);
            }
            // The ConnectionInfo gets its own copy of the password, so disposing one holder does
            // not clear the other. The EX auth enum maps to the ConnectionInfo enum: Digest stays
            // Digest, and every other value becomes Kerberos.
            ConnectionInfo connectionInfo = new ConnectionInfo(info.Host,
                                                                  info.UserName,
                                                                  info.Password?.Copy(),
                                                                  info.Secure,
                                                                  info.Certificate,
                                                                  info.Auth == ConnectionInfoEX.AuthMethod.Digest ? ConnectionInfo.AuthMethod.Digest : ConnectionInfo.AuthMethod.Kerberos,
                                                                  info.Proxy == null ? null : proxy,
                                                                  redirectionProxy,
                                                                  info.AcceptSelfSignedCertificate);

            // A TCP forwarder replaces the direct address. Its main port is later used for WS-Man,
            // and its redirect and RFB ports go along for redirection and KVM traffic.
            if (info.Forwarder.HasValue)
            {
                connectionInfo.Forwarder = new ConnectionInfo.TcpForwarder()
                {
                    Host = info.Forwarder.Value.Host,
                    Port = info.Forwarder.Value.MainPort,
                    RedirectPort = info.Forwarder.Value.RedirectPort,
                    RFBPort = info.Forwarder.Value.RFBPort
                };
            }

            // If initialisation fails, this instance releases what it has already created, and the
            // ConnectionInfo built here is disposed as well, because nothing else holds it yet.
            try
            {
                InitAMTInstanceMNG(info, isHBP, connectionInfo);
            }
            catch (Exception)
            {
                Dispose();
                connectionInfo.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds the connection details from an existing ManagedSystem, which this instance then
        /// owns: Dispose disposes it too.
        /// </summary>
        public AMTInstanceManager(ManagedSystem ms, string certificatePassword, bool isHBP)
        {
            _managedSystem = ms;
            // Copies each connection setting into a fresh ConnectionInfoEX. The password is shared
            // by reference, not copied.
            ConnectionInfoEX = new ConnectionInfoEX();
            ConnectionInfoEX.Host = ms.ConnectionInfo.Host;
            ConnectionInfoEX.Auth = ms.ConnectionInfo.Auth == ConnectionInfo.AuthMethod.Digest ? ConnectionInfoEX.AuthMethod.Digest : ConnectionInfoEX.AuthMethod.Kerberos;
            ConnectionInfoEX.Certificate = ms.ConnectionInfo.Certificate;
            ConnectionInfoEX.UserName = ms.ConnectionInfo.UserName;
            ConnectionInfoEX.Password = ms.ConnectionInfo.Password;
            ConnectionInfoEX.Secure = ms.ConnectionInfo.Secure;
            ConnectionInfoEX.AcceptSelfSignedCertificate = ms.ConnectionInfo.AcceptSelfSignedCertificate;
            // The ManagedSystem's SOCKS proxy becomes the EX redirection proxy, with its password
            // passed through as it is.
            if (ms.ConnectionInfo.SoxProxy != null)
            {
                ConnectionInfoEX.RedirectionProxy = new ConnectionInfoEX.SocksProxy(
                  ms.ConnectionInfo.SoxProxy.Host,
                  ms.ConnectionInfo.SoxProxy.Port,
                  ms.ConnectionInfo.SoxProxy.UserName,
                  ms.ConnectionInfo.SoxProxy.Password);
            }

            // The HTTP proxy must be a WebProxy whose credentials are a NetworkCredential. Any
            // other shape, or a null address or credential, fails inside the try and ends in a
            // ManageabilityException after cleanup.
            if (ms.ConnectionInfo.Proxy != null)
            {
                try
                {
                    WebProxy proxy = (WebProxy)ms.ConnectionInfo.Proxy;
                    NetworkCredential cred = (NetworkCredential)proxy.Credentials;
                    ConnectionInfoEX.Proxy = new ConnectionInfoEX.SocksProxy(proxy.Address.Host,
                                                        proxy.Address.Port,
                                                        cred.UserName,
                                                        cred.SecurePassword);
                }
                catch (Exception)
                {
                    Dispose();
                    throw new ManageabilityException("Failed set the proxy parameters");
                }
            }

            try
            {
                // Passes the ManagedSystem's own ConnectionInfo, so when digest master password
                // mode is on, InitAMTInstanceMNG overwrites that object's password.
                InitAMTInstanceMNG(ConnectionInfoEX, isHBP, ms.ConnectionInfo);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }
        #endregion

        #region Methods - Private

        /// <summary>
        /// check if the power pkg is set to WOL
        /// </summary>
        private void CheckWOLEnabled()
        {
            // The wake-on-LAN check is skipped entirely for a local host, so WOLEnabled stays
            // false and no getter ever tries to wake it.
            if (IsLocalHost)
            {
                return;
            }
            // Firmware 2.5 and later is checked by comparing the whole power package string. For
            // example major 2 and minor 6 give "2.6", which compares at or above "2.5".
            if (Utils.Utils.CompareVersions(_majorVersion + "." + _minorVersion, "2.5") >= 0)
            {
                //Check power pkg
                string pp = PowerPackageManager.GetPowerPackageInString();
                // On a match, the idle timeout and the current time are recorded. Getters later
                // use them to decide whether the machine may have gone back to sleep.
                if (pp == POWER_PAGKAGE_WOL1
                    || pp == POWER_PAGKAGE_WOL2
                    || pp == POWER_PAGKAGE_WOL3
                    || pp == POWER_PAGKAGE_WOL4
                    || pp == POWER_PAGKAGE_WOL5)
                {
                    WOLEnabled = true;
                    IdleWakeTimeout = PowerPackageManager.GetIdleTimeoutInInt();
                    lastWOLTimeStamp = DateTime.Now;
                    return;
                }
            }
            else//Tales older
            {
                // Firmware below 2.5 has no package comparison here: any non-zero idle timeout
                // counts as wake-on-LAN enabled, and 0 leaves it disabled.
                uint tmp = PowerPackageManager.GetIdleTimeoutInInt();
                if (tmp != 0)
                {
                    WOLEnabled = true;
                    IdleWakeTimeout = tmp;
                    lastWOLTimeStamp = DateTime.Now;
                }
                return;
            }
        }

        /// <summary>
        /// Gets the minutes that passed from the last wake up
        /// </summary>
        /// <returns></returns>
        private double DifferentDatesInMinutes()
        {
            // Elapsed time since the last recorded wake. For example a stamp at 10:00 read at
            // 10:45 gives 45.0.
            TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - lastWOLTimeStamp.Ticks);
            return diff.TotalMinutes;
        }

        /// <summary>
        /// Wakes the machine if needed
        /// </summary>
        private void WakeMachineIfNeeded()
        {
            // IdleWakeTimeout is compared directly against minutes. With a timeout of 30 and 45
            // minutes elapsed, the block runs and the timestamp is reset to now.
            if (DifferentDatesInMinutes() > IdleWakeTimeout)
            {
                const int numberOfTries = 3;
                for (int i = 0; i <= numberOfTries; ++i)
                {
                    try
                    {
                        lastWOLTimeStamp = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        if (i == numberOfTries)
                        {
                            throw new ManageabilityException("Can not connect to the remote server", ex);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    break;
                }
            }
        }

        #endregion

        /// <summary>
        /// The internal WSMAN client managed by this instance
        /// </summary>
        public IWSManClient WsManClient
        {
            // Null until InitAMTInstanceMNG has run; IsLocalHost depends on it being set.
            get
            {
                return _client;
            }
        }

        /// <summary>
        /// Internal alias of ManagedSystem; both return the same field.
        /// </summary>
        internal ManagedSystem Session
        {
            get
            {
                return _managedSystem;
            }
        }

        public IWsmanConnection WsManConnection
        {
            get { return _connection; }
        }

        public int MajorVersion
        {
            get { return _majorVersion; }
        }

        public int MinorVersion
        {
            get { return _minorVersion; }
        }

        internal int RevisionVersion
        {
            get { return _revisionVersion; }
        }

        /// <summary>
        /// Free slot for caller data, not read anywhere in this class.
        /// </summary>
        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        /// <summary>
        /// The managed system that represents the actual connection details set for this object
        /// </summary>
        public ManagedSystem ManagedSystem
        {
            get
            {
                return _managedSystem;
            }
        }

        /// <summary>
        /// The config functionality of Intel AMT
        /// </summary>
        public HLAPI.Interface.IConfig Config
        {
            // Unlike most getters, this one delegates creation to the internal ConfigManager
            // property, so internal callers and the public interface get the same manager object.
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                return ConfigManager;
            }
        }

        /// <summary>
        /// The power and reset functionality of Intel AMT
        /// </summary>
        public IPower Power
        {
            // The same sequence as the other feature getters: wake if needed, install the
            // certificate callback before any HTTPS call the manager may make, then create the
            // manager once.
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_powerManager == null)
                {
                    _powerManager = new Intel.Manageability.Power.PowerManager(this);
                }
                return _powerManager;
            }
        }

        /// <summary>
        /// Intel AMT features that are supported
        /// </summary>
        public Feature[] Features
        {
            get
            {
                // Converts the device's AMTFeatures list to the public Feature enum by name. An
                // AMTFeatures value appears in the result only when Feature has a member with
                // exactly the same name, and the result follows Feature's declaration order.
                return Enum.GetValues(typeof(Feature)).Cast<Feature>().Where(f => SupportedFeatures.Any(s => s.ToString() == f.ToString())).ToArray();
            }
        }


        /// <summary>
        /// The hardware asset functionality of Intel AMT
        /// </summary>
        public IHardwareAsset HardwareAsset
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_hwManager == null)
                {
                    _hwManager = new Intel.Manageability.HardwareAssets.HardwareAssetManager(this);
                }
                return _hwManager;
            }
        }

        public ITimeSynchronization TimeSynchronization
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_timeSynchronizationManager == null)
                {
                    _timeSynchronizationManager = new TimeSynchronizationManager(this);
                }
                return _timeSynchronizationManager;
            }
        }

        /// <summary>
        /// The storage functionality of Intel AMT
        /// </summary>
        public Intel.Manageability.Storage.IStorage Storage
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_storageManager == null)
                {
                    _storageManager = new Intel.Manageability.Storage.StorageManager(this);
                }
                return _storageManager;
            }
        }

        /// <summary>
        /// The storage admin functionality of Intel AMT
        /// </summary>
        public Intel.Manageability.Storage.Admin.IStorageAdmin StorageAdmin
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_storageAdminManager == null)
                {
                    _storageAdminManager = new Intel.Manageability.Storage.Admin.StorageAdminManager(this);
                }
                return _storageAdminManager;
            }
        }

        /// <summary>
        /// The storage functionality of Intel AMT
        /// </summary>
        public IStorageFileSystem StorageFileSystem
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_storageFileSystemManager == null)
                {
                    _storageFileSystemManager = new StorageFileSystemManager(this);
                }
                return _storageFileSystemManager;
            }
        }

        /// <summary>
        /// The general info functionality of Intel AMT
        /// </summary>
        public HLAPI.Interface.IGeneralInfo GeneralInfo
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_generalInfoManager == null)
                {
                    _generalInfoManager = new GeneralInfoManager(this);
                }
                return _generalInfoManager;
            }
        }

        /// <summary>
        /// The redirection SOL functionality of Intel AMT
        /// </summary>
        public IRedirectionSOL RedirectionSOL
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                // SOL and IDER share one Redirection object, so whichever getter runs first
                // creates it for both.
                if (_redirection == null)
                {
                    _redirection = new Redirection(this);
                }
                return _redirection.SOL;
            }
        }

        /// <summary>
        /// The IDE-R redirection functionality of Intel AMT
        /// </summary>
        public IRedirectionIDER RedirectionIDER
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_redirection == null)
                {
                    _redirection = new Redirection(this);
                }
                return _redirection.IDER;
            }
        }

        /// <summary>
        /// The system defense functionality of Intel AMT
        /// </summary>
        public ISystemDefense SystemDefense
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_systemDefense == null)
                {
                    _systemDefense = new SystemDefenseManager(this);
                }
                return _systemDefense;
            }
        }

        public IBootControl BootControl
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_bootControlManager == null)
                {
                    _bootControlManager = new BootControlManager(this);
                }
                return _bootControlManager;
            }
        }

        public IAlarmClock AlarmClock
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_alarmClockManager == null)
                {
                    _alarmClockManager = new AlarmClockManager(this);
                }
                return _alarmClockManager;
            }
        }

        /// <summary>
        /// The KVM functionality of Intel AMT
        /// </summary>
        public IKVMSetup KVMSetup
        {
            get
            {
                // The feature check comes before waking or installing the callback, so an
                // unsupported device fails fast. The first call reads the supported list from the
                // device through GeneralInfoManager.
                if (!SupportedFeatures.Contains(AMTFeatures.KVM))
                {
                    throw new ManageabilityFeatureNotSupportedException(string.Format(NOT_SUPPORTED_EXCEPTION, "KVM"));
                }
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                return KVMSetupManager;
            }
        }

        /// <summary>
        /// The Events fetures of Intel AMT
        /// </summary>
        public IEvents Events
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                // Returns the shared internal EventsManager, the same object that internal code
                // reaches through EventManager.
                return EventManager;
            }
        }


        public IAgentPresence AgentPresence
        {
            get
            {
                //no need to wake the machine
                SetCertificateValidationCallback();
                // Unlike the other feature getters, this one never wakes the machine, even when
                // wake-on-LAN is enabled.
                if (_agentPresenceManager == null)
                {
                    _agentPresenceManager = new AgentPresenceManager(this);
                }
                return _agentPresenceManager;
            }
        }

        /// <summary>
        /// The Power Packages fetures of Intel AMT
        /// </summary>
        public IPowerPackages PowerPackages
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                return PowerPackageManager;
            }
        }

        /// <summary>
        /// The User Consent Manager fetures of Intel AMT
        /// </summary>
        public IUserConsent UserConsent
        {
            get
            {
                // Rejects devices without the UserConsent feature. Like AgentPresence, this getter
                // does not wake the machine.
                if (!SupportedFeatures.Contains(AMTFeatures.UserConsent))
                {
                    throw new ManageabilityFeatureNotSupportedException(string.Format(NOT_SUPPORTED_EXCEPTION, "User Consent"));
                }
                SetCertificateValidationCallback();
                if (_userConsentManager == null)
                {
                    _userConsentManager = new UserConsentManager(this);
                }
                return _userConsentManager;
            }
        }

        /// <summary>
        /// The AMT Access Monitor fetures of Intel AMT
        /// </summary>
        public IAccessMonitor AccessMonitor
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                return AccessMonitorManager;
            }
        }

        /// <summary>
        /// The WebStorage features of Intel AMT
        /// </summary>
        public IWebStorage WebStorage
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_webStorageManager == null)
                {
                    // The only manager built with the connection details as well as this instance.
                    _webStorageManager = new WebStorageManager(this, ConnectionInfoEX);
                }
                return _webStorageManager;
            }
        }

        /// <summary>
        /// The Remote Platform Erase
        /// </summary>
        public IRemotePlatformErase RemotePlatformErase
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                if (_remotePlatformEraseManager == null)
                {
                    _remotePlatformEraseManager = new RemotePlatformEraseManager(this);
                }
                return _remotePlatformEraseManager;
            }
        }

        public IRemoteAccess RemoteAccess
        {
            get
            {
                if (WOLEnabled)
                {
                    WakeMachineIfNeeded();
                }
                SetCertificateValidationCallback();
                return RemoteAccessManager;
            }
        }

        internal bool IsLocalHost
        {
            get
            {
                // Checked once and cached. This needs _client to be set, so it can only run after
                // InitAMTInstanceMNG has created the client.
                if (_isLocalHost == null)
                {
                    _isLocalHost = Utils.Utils.IsLocalHost(WsManClient.Connection.Host);
                }
                return (bool)_isLocalHost;
            }
        }

        #region Methods - Internal

        /// <summary>
        /// The internal getters below create the manager on first use without waking the machine or
        /// installing the certificate callback. The public getters add those steps before calling
        /// them.
        /// </summary>
        internal KVMSetupManager KVMSetupManager
        {
            get
            {
                if (_kvmSetupManager == null)
                {
                    _kvmSetupManager = new KVMSetupManager(this);
                }
                return _kvmSetupManager;
            }
        }

        internal PowerPackagesManager PowerPackageManager
        {
            get
            {
                if (_powerPackagesManager == null)
                {
                    _powerPackagesManager = new PowerPackagesManager(this);
                }
                return _powerPackagesManager;
            }
        }

        internal EventsManager EventManager
        {
            get
            {
                if (_eventManager == null)
                {
                    _eventManager = new EventsManager(this);
                }
                return _eventManager;
            }
        }

        internal AccessMonitorManager AccessMonitorManager
        {
            get
            {
                if (_accessMonitorManager == null)
                {
                    _accessMonitorManager = new AccessMonitorManager(this);
                }
                return _accessMonitorManager;
            }
        }


        internal RemoteAccessManager RemoteAccessManager
        {
            get
            {
                if (_remoteAccessManager == null)
                {
                    _remoteAccessManager = new RemoteAccessManager(this);
                }
                return _remoteAccessManager;
            }
        }

        /// <summary>
        /// Shares its backing field with the public GeneralInfo getter, so both return the same
        /// manager whichever is called first.
        /// </summary>
        internal GeneralInfoManager GeneralInfoManager
        {
            get
            {
                if (_generalInfoManager == null)
                {
                    _generalInfoManager = new GeneralInfoManager(this);
                }
                return _generalInfoManager;
            }
        }

        internal CertificateManagementManager CertificateManagementManager
        {
            get
            {
                if (_certificateManagementManager == null)
                {
                    _certificateManagementManager = new CertificateManagementManager(this);
                }
                return _certificateManagementManager;
            }
        }

        internal ConfigManager ConfigManager
        {
            get
            {
                if (_configManager == null)
                {
                    _configManager = new ConfigManager(this);
                }
                return _configManager;
            }
        }

        /// <summary>
        /// Reads the realm without credentials. It sends a bare GET to the WS-Man address and
        /// expects it to fail with a WebException carrying the server's WWW-Authenticate challenge.
        /// If the request succeeds instead, the result is an empty string.
        /// </summary>
        private string GetDigestRealm()
        {
            string digestRealm = string.Empty;

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(_connection.Address);

            request.Method = "GET";
            request.ContentLength = 0;

            HttpWebResponse unauthorized;
            try
            {
                unauthorized = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                WebHeaderCollection header = e.Response.Headers;

                // Scans every response header and keeps the realm from the last WWW-Authenticate
                // header found.
                for (int z = 0; z < e.Response.Headers.Count; z++)
                {
                    if (header.GetKey(z) == "WWW-Authenticate")
                    {
                        string headerTemp = header.Get(z);
                        string realm = "realm=\"";
                        if (headerTemp != null)
                        {
                            int startIndex, endindex;
                            // Extracts the text between realm=" and the next quote. For example,
                            // Digest realm="X1", nonce="abc" yields X1.
                            startIndex = headerTemp.IndexOf(realm);
                            endindex = headerTemp.IndexOf('"', startIndex + realm.Length + 1);
                            digestRealm = headerTemp.Substring(startIndex + realm.Length, endindex - startIndex - realm.Length);
                        }
                    }
                }
            }
            return digestRealm;
        }

        /// <summary>
        /// The DigestRealm of the device's general settings.
        /// </summary>
        internal string GetDigestRealmFromWsman()
        {
            // Asks the device for the realm through an authenticated WS-Man query on the general
            // settings instance, so it needs working credentials on the connection.
            return _connection.NewReference("SELECT * FROM AMT_GeneralSettings WHERE InstanceID='Intel(r) AMT: General Settings'").Get().GetProperty("DigestRealm").ToString();
        }

        /// <summary>
        /// Derives the account password from a digest master password. It computes HMAC-SHA256 over
        /// the ASCII bytes of realm followed by user name, keyed with the master password, and
        /// Base64-encodes the result. The 32-byte digest always gives a 44-character password.
        /// </summary>
        private SecureString ComputeAdminPassword(SecureString dmp)
        {
            byte[] secured = null;

            try
            {
                // The realm comes from the unauthenticated challenge, because the password needed
                // for an authenticated query is what is being computed here.
                string realm = GetDigestRealm();

                // Get the secure pass
                secured = dmp.ConvertToByteArray();

                // Concatenate the DigestRealm and UserName...
                string saltString = realm + _connection.Username;
                using (HMACSHA256 hash = new HMACSHA256())
                {
                    if (secured != null)
                    {
                        // ...and key the hash with the Digest Master Password.
                        hash.Key = secured;

                        return Convert.ToBase64String(hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(saltString))).ConvertToSecureString();
                    }
                    // A null byte array is reported as a failure. The catch below wraps it, like
                    // every other error here, in a ManageabilityException.
                    throw new Exception();
                }

            }
            catch (Exception exp)
            {
                throw new ManageabilityException("Failed to compute the Digest Master Password.", exp);
            }
            finally
            {
                // The plain master password bytes are zeroed whether the hash succeeded or not, so
                // they do not linger in memory.
                if (secured != null)
                {
                    Array.Clear(secured, 0, secured.Length);
                }
            }
        }


        /// <summary>
        /// The EX form of the connection details, shared with WebStorageManager and read by the
        /// certificate callback. It is disposed with this instance.
        /// </summary>
        internal ConnectionInfoEX ConnectionInfoEX;

        /// <summary>
        /// The caller's validation callback is asked only once: its first answer is cached in
        /// AllowCertificatesErrors and returned for every later certificate, whatever its errors.
        /// </summary>
        private bool CertificateValidationCallback(
             object sender,
             X509Certificate certificate,
             X509Chain chain,
             SslPolicyErrors sslPolicyErrors)
        {
            if (!AllowCertificatesErrors.HasValue)
            {
                AllowCertificatesErrors = ConnectionInfoEX.CertificateValidationCallback(certificate, chain, sslPolicyErrors);
            }

            // Only an exact name-mismatch result with errors allowed sets AllowHostnameMismatch.
            // If the mismatch is combined with other error flags, the enum value is different and
            // the flag is not set.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch &&
                AllowCertificatesErrors.Value)
            {
                AllowHostnameMismatch = true;
            }

            return AllowCertificatesErrors.Value;
        }

        /// <summary>
        /// ServicePointManager's callback is process-wide, so it applies to every HTTPS request in
        /// the application domain. The last instance to call this method replaces the callback of
        /// any other instance. With no caller callback, the existing global setting stays
        /// untouched.
        /// </summary>
        private void SetCertificateValidationCallback()
        {
            if (ConnectionInfoEX.CertificateValidationCallback != null)
            {
                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallback;
            }
        }

        /// <summary>
        /// Null until the first certificate check; after that it holds the caller's cached verdict
        /// for the lifetime of this instance.
        /// </summary>
        internal bool? AllowCertificatesErrors = null;
        internal bool AllowHostnameMismatch = false;

        /// <summary>
        /// The steps must run in this order. The callback is installed before any HTTPS traffic,
        /// and the address and user name are set before ComputeAdminPassword, which reads them. The
        /// client is created after the password may have been replaced, and the version is read
        /// before the wake-on-LAN check, which compares against it.
        /// </summary>
        internal void InitAMTInstanceMNG(ConnectionInfoEX infoEx, bool isHBP, ConnectionInfo info)
        {
            SetCertificateValidationCallback();

            // A forwarder overrides both host and port. Otherwise the port is 16993 for a secure
            // connection and 16992 for a plain one.
            string host = infoEx.Forwarder.HasValue ? infoEx.Forwarder.Value.Host : infoEx.Host;
            string port = infoEx.Forwarder.HasValue ? infoEx.Forwarder.Value.MainPort.ToString() :
                infoEx.Secure ? "16993" : "16992";
            //Create wsman and wsmanconnection instances
            _connection = new WsmanConnection();
            _connection.Username = infoEx.UserName;
            // The connection keeps its own copy of the password, independent of the one in the
            // connection details.
            _connection.Password = infoEx.Password?.Copy();

            // Support the Ipv6  adress
            bool validHost = Utils.Utils.ValidateIPv6(host);
            // With secure web service connection:
            if (validHost)
            {
                _connection.Address = infoEx.Secure ? "https://" + "[" + host + "]" + ":" + port + "/wsman" : "http://" + "[" + host + "]" + ":" + port + "/wsman";
            }
            else
            {
                _connection.Address = infoEx.Secure ? "https://" + host + ":" + port + "/wsman" : "http://" + host + ":" + port + "/wsman";
            }

            //Check if client certificate was received
            if (!(string.IsNullOrEmpty(infoEx.Certificate)))
            {
                // A certificate name selects the client certificate from the store, and the first
                // result of that lookup is used.
                _connection.Options.ClientCertificate = HLAPI.General.CertificateOperations.getCertFromStore(infoEx.Certificate)[0];
            }

            // Digest keeps the Digest scheme; every other auth value, Kerberos included, goes out
            // as "Negotiate".
            _connection.AuthenticationScheme = infoEx.Auth == ConnectionInfoEX.AuthMethod.Digest ? "Digest" : "Negotiate";
            _connection.Options.Timeout = infoEx.Timeout;
            _connection.Options.AcceptSelfSignedCertificate = infoEx.AcceptSelfSignedCertificate;
            if (infoEx.Proxy != null)
            {
                // Brackets an IPv6 proxy host in the same way as the device address, then builds
                // an http proxy URL from host and port.
                string proxyHost = Utils.Utils.ValidateIPv6(infoEx.Proxy.Host) ? "[" + infoEx.Proxy.Host + "]" : infoEx.Proxy.Host;
                _connection.Options.ProxyAddress = "http://" + proxyHost + ":" + infoEx.Proxy.Port;
                _connection.Options.ProxyUser = infoEx.Proxy.UserName;
                _connection.Options.ProxyPassword = infoEx.Proxy.Password?.Copy();
            }

            // In master password mode, the derived password replaces the given one in all three
            // holders. The connection and the ConnectionInfo each get a copy, and the EX details
            // keep the computed object.
            if (infoEx.UseDigestMasterPassword)
            {
                _connection.Options.UseDigestMasterPassword = true;
                SecureString temp = ComputeAdminPassword(_connection.Password);
                _connection.Password = temp.Copy();
                info.Password = temp.Copy();
                ConnectionInfoEX.Password = temp;
            }
            // Created after the password step, so the client authenticates with the derived
            // password when that mode is on.
            _client = new DotNetWSManClient(info);

            // Host based provisioning skips the version query, leaving the version fields at 0,
            // and also skips the wake-on-LAN check.
            if (!isHBP)
            {
                SetVersionInfo();
                //Only for older versions: don't check the ModeList class if on Host Based Provisioning, causes problems
                if (Utils.Utils.CompareVersions(_majorVersion + "." + _minorVersion, "3.2") < 0)
                {
                    // Only firmware below 3.2 is checked for wake-on-LAN, so WOLEnabled stays
                    // false on newer devices.
                    CheckWOLEnabled();
                }
            }
        }

        private void SetVersionInfo()
        {
            // Expects at least three dot-separated integers. For example "11.8.50" gives major 11,
            // minor 8 and revision 50, and a shorter or non-numeric string throws.
            string[] splitVersion = GetVersionWSMan().Split('.');
            _majorVersion = Int32.Parse(splitVersion[0]);
            _minorVersion = Int32.Parse(splitVersion[1]);
            _revisionVersion = Int32.Parse(splitVersion[2]);
        }

        private string GetVersionWSMan()
        {
            // Reads the firmware core version string from the device's software identity instance.
            return _connection.NewReference("SELECT * FROM CIM_SoftwareIdentity WHERE InstanceID='AMT FW Core Version'").Get().GetProperty("VersionString").ToString();
        }

        /// <summary>
        /// Checks if all the bits of the given IAMTFeature are supported or not.
        /// This function must be called with only a single IAMTFeature at a time.
        /// </summary>
        /// <param name="featureSet">The IAMTFeature bitwise or of several features to check.</param>
        /// <returns></returns>
        public bool SupportsFeatures(Feature featureSet)
        {
            // A request passes only if every bit in it lies within the features the device lists.
            Feature _supported = Features.Aggregate(Feature.None, (all, f) => all | f);
            // first, check that we were asked for something that is currently not supported.
            return ((featureSet & ~(_supported)) == 0);
        }

        /// <summary>
        /// The first call queries the device through GeneralInfoManager. After that the cached list
        /// is returned, so changes on the device are not seen by this instance.
        /// </summary>
        public List<AMTFeatures> SupportedFeatures
        {
            get
            {
                if (_supportedFeatures == null)
                {
                    _supportedFeatures = GeneralInfoManager.GetSupportedFeatures();
                }
                return _supportedFeatures;
            }

        }
        #endregion      

        #region destructor
        private bool _disposed = false;
        /// <summary>
        /// Standard dispose pattern: the flag makes repeated calls no-ops, and only an explicit
        /// Dispose(true) releases the managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Each manager is disposed only if its getter created it, hence the
                // null-conditional calls.
                _powerPackagesManager?.Dispose();
                _eventManager?.Dispose();
                _certificateManagementManager?.Dispose();
                _hwManager?.Dispose();
                _timeSynchronizationManager?.Dispose();
                _generalInfoManager?.Dispose();
                _systemDefense?.Dispose();
                _bootControlManager?.Dispose();
                _powerManager?.Dispose();
                _configManager?.Dispose();
                _redirection?.Dispose();
                _agentPresenceManager?.Dispose();
                (_connection as IDisposable)?.Dispose();
                (_client as IDisposable)?.Dispose();
                // This also disposes the connection details and ManagedSystem handed to the
                // constructors, so callers must not use those objects after disposing this
                // instance.
                ConnectionInfoEX?.Dispose();
                ManagedSystem?.Dispose();
            }

            // The flag is set even on the finalizer path, where nothing managed is released.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer call is suppressed once managed cleanup has run, since it would do
            // nothing further.
            GC.SuppressFinalize(this);
        }

        ~AMTInstanceManager()
        {
            // Runs only if Dispose was never called, and releases nothing, because disposing is
            // false.
            Dispose(false);
        }
        #endregion
    }
}
