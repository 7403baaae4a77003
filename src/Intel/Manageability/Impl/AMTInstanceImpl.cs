/*
 * Wraps one managed system reached over WS-Management and hands out feature objects for it. The
 * constructor builds a WS-Management client from the system's connection info. It then uses that
 * client to read the firmware version and the registered CIM profiles, so a remote failure in
 * either step stops construction. Each feature property creates its implementation on first
 * access, passes it this instance, and returns the same cached object afterwards. KVM setup also
 * requires the KVM profile found at construction. SupportsFeatures checks requested flags against
 * a fixed mask, not against the queried profiles.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Impl;
using Intel.Manageability.KVM;
using Intel.Manageability.WSManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Intel.Manageability.HardwareAssets;
using Intel.Manageability.Power;
using Intel.Manageability.Storage.Admin;
using Intel.Manageability.Storage;
using Intel.Manageability.Redirection;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.BootControl;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using HLAPI.Implementation.InternalSPI;

namespace Intel.Manageability.Impl
{
    internal class AMTInstanceImpl : IAMTInstance
    {
        private const string NOT_SUPPORTED_EXCEPTION = "{0} is not supported by the Intel AMT device.";

        /// <summary>
        /// Flag mask consulted only by SupportsFeatures. It is independent of both the Features
        /// property and the profile-based SupportedFeatures list.
        /// </summary>
        const Feature _supported = Feature.Power | Feature.HardwareAsset | Feature.Storage;

        ManagedSystem _ManagedSystem;
        PowerImpl _PowerImpl;
        HardwareAssetImpl _hwimpl;
        Intel.Manageability.Storage.Admin.StorageAdminImpl _storageAdminImpl;
        Intel.Manageability.CimFrameworkSPIImpl.StorageImpl _storageImpl;
        KVMImpl _kvm;
        Redirection _redirection;
        Intel.Manageability.CimFrameworkSPIImpl.BootControlImpl _bootControl;
        HLAPI.Implementation.InternalSPI.AlarmClockImpl _alarmClock;

        private SystemDefenseImpl _systemDefense;
        IWSManClient _client;

        int _MajorVersion;
        int _MinorVersion;

        /// <summary>
        /// Filled once in the constructor. It holds the four base features, plus KVM only when the
        /// device reports the KVM registered profile.
        /// </summary>
        private List<AMTFeatures> _supportedFeatures;
        private List<AMTFeatures> SupportedFeatures
        {
            get
            {
                return _supportedFeatures;
            }
            set
            {
                _supportedFeatures = value;
            }
        }


        /// <summary>
        /// Compared by exact, case-sensitive string equality against each profile's InstanceID.
        /// </summary>
        private string KVM_PROFILE = "Intel(r) ME:KVM Redirection";

        public AMTInstanceImpl(ManagedSystem ms, String certificatePassword)
        {
            _ManagedSystem = ms;
            // The password is only stored here; nothing in this class reads it back.
            CertificatePassword = certificatePassword;
            // The client must be assigned before the next two calls, because both send their
            // queries through _client.
            _client = new DotNetWSManClient(ms.ConnectionInfo);
            SetVersionInfo();
            GetSupportedFeatures();
        }

        private void GetSupportedFeatures()
        {
            // These four entries are added for every device without any query; only KVM depends on
            // what the device reports.
            SupportedFeatures = new List<AMTFeatures>(new AMTFeatures[]
                                                          {AMTFeatures.Power, AMTFeatures.HardwareAsset, AMTFeatures.Storage, AMTFeatures.Redirection});
            Collection<CIM_RegisteredProfile> registeredProfiles = CIM_RegisteredProfile.Enumerate(_client);

            // The loop stops at the first match, so KVM is added at most once even if several
            // profiles share that InstanceID.
            foreach (CIM_RegisteredProfile profile  in registeredProfiles)
            {
                if (CheckSupportedFeature(KVM_PROFILE, profile))
                {
                    SupportedFeatures.Add(AMTFeatures.KVM);
                    break;
                }
            }
        }

        private bool CheckSupportedFeature(string profileID, CIM_RegisteredProfile instance)
        {
            return instance.InstanceID == profileID;
        }

        /// <summary>
        /// Gets or sets the Management Presence Server (MPS) password needed to get the certificate needed to make an SSL connection to the system.
        /// </summary>
        public string CertificatePassword
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the IWSManClient instance of the currently selected server
        /// </summary>
        public IWSManClient WsManClient
        {
            get
            {
                return _client;
            }
        }

        internal ManagedSystem Session
        {
            get
            {
                return _ManagedSystem;
            }
        }

        public int MajorVersion
        {
            get
            {
                return _MajorVersion;
            }
        }

        public int MinorVersion
        {
            get
            {
                return _MinorVersion;
            }
        }

        public ManagedSystem ManagedSystem
        {
            get
            {
                return _ManagedSystem;
            }
        }

        public IPower Power
        {
            get
            {
                // Created on first access and reused afterwards; the implementation receives this
                // instance rather than the client alone.
                if (_PowerImpl == null)
                {
                    _PowerImpl = new PowerImpl(this);
                }
                return _PowerImpl;
            }
        }

        public Feature[] Features
        {
            get
            {
                // Returns a new fixed two-element array on each call. Its contents do not come
                // from _supported or from SupportedFeatures.
                return new Feature[] { Feature.HardwareAsset, Feature.Redirection };
            }
        }

        /// <summary>
        /// returns interface for HWA 
        /// </summary>
        public IHardwareAsset HardwareAsset
        {
            get
            {
                if (_hwimpl == null)
                {
                    _hwimpl = new HardwareAssetImpl(this);
                }
                return _hwimpl;
            }
        }

        /// <summary>
        ///  returns interface for storage administration functionality
        /// </summary>
        public IStorageAdmin StorageAdmin
        {
            get
            {
                if (_storageAdminImpl == null)
                {
                    _storageAdminImpl = new Intel.Manageability.Storage.Admin.StorageAdminImpl(this);
                }
                return _storageAdminImpl;
            }
        }
        
        /// <summary>
        /// returns interface for accessing the storage implementation of the profile
        /// </summary>
        public IStorage Storage
        {
            get
            {
                if (_storageImpl == null)
                {
                    _storageImpl = new Intel.Manageability.CimFrameworkSPIImpl.StorageImpl(this);
                }
                return _storageImpl;
            }
        }


        /// <summary>
        /// Redirection Serial Over Lan interface
        /// </summary>
        public IRedirectionSOL RedirectionSOL
        {
            get
            {
                // RedirectionSOL and RedirectionIDER share one Redirection object, created by
                // whichever property is read first.
                if (_redirection == null)
                    _redirection = new Redirection(this);

                return _redirection.SOL;
            }
        }


        /// <summary>
        /// Redirection IDE interface
        /// </summary>
        public IRedirectionIDER RedirectionIDER
        {
            get
            {
                if (_redirection == null)
                    _redirection = new Redirection(this);

                return _redirection.IDER;
            }
        }

        /// <summary>
        /// System Defense interface.
        /// </summary>
        public ISystemDefense SystemDefense
        {
            get
            {

                // Created on first access and cached, following the same pattern as the other
                // feature properties.
                if (_systemDefense == null)
                    _systemDefense = new SystemDefenseImpl(this);
                return _systemDefense;

            }
        }

        /// <summary>
        /// Boot Control interface.
        /// </summary>
        public IBootControl BootControl
        {
            get
            {
                if (_bootControl == null)
                    _bootControl = new Intel.Manageability.CimFrameworkSPIImpl.BootControlImpl(this);
                return _bootControl;
            }
        }

        /// <summary>
        /// Alarm Clock interface.
        /// </summary>
        public IAlarmClock AlarmClock
        {
            get
            {
                if (_alarmClock == null)
                    _alarmClock = new HLAPI.Implementation.InternalSPI.AlarmClockImpl(this);
                return _alarmClock;
            }
        }
		

        public IKVMSetup KVMSetup
        {
            get
            {
                // The check runs before construction, so no KVMImpl is ever created for a device
                // without the KVM profile. Every read on such a device throws.
                if (!SupportedFeatures.Contains(AMTFeatures.KVM))
                {
                    // The message becomes "KVM is not supported by the Intel AMT device."
                    throw new ManageabilityFeatureNotSupportedException(string.Format(NOT_SUPPORTED_EXCEPTION, "KVM"));
                }

                if (_kvm == null)
                {
                    _kvm = new KVMImpl(this);
                }
                return _kvm;
            }
        }


        /// <summary>
        /// Sets the major and minor version numbers of the manageable feature set
        /// </summary>
        private void SetVersionInfo()
        {
            // Call Get Version to get MajorVersion and MinorVersion
            CIM_SoftwareIdentity cim_SoftwareIdentityRes = new CIM_SoftwareIdentity(_client);
            // The key selects the single software identity instance whose InstanceID is the
            // firmware core version entry.
            CIM_SoftwareIdentity.CimKeys softKey = new CIM_SoftwareIdentity.CimKeys();
            softKey.InstanceID = "AMT FW Core Version";
            cim_SoftwareIdentityRes.Get(softKey);

            // Example: a VersionString of "11.8.50" splits into three parts, giving major 11 and
            // minor 8; further parts are ignored. With fewer than two parts the indexing throws
            // IndexOutOfRangeException, and a non-numeric part makes int.Parse throw
            // FormatException.
            string[] strArray = cim_SoftwareIdentityRes.VersionString.Split('.');
            _MajorVersion = int.Parse(strArray[0]);
            _MinorVersion = int.Parse(strArray[1]);
        }

        public bool SupportsFeatures(Feature featureSet)
        {
            // Masking with the complement of _supported leaves only the requested flags outside
            // Power, HardwareAsset and Storage. Example: Power|Storage leaves nothing and returns
            // true. Power|Redirection leaves Redirection and returns false.
            Feature f = ((featureSet) & (~(_supported)));

            // do we have features that we don't support remaining?
            return f == Feature.None;
        }
    }
}
