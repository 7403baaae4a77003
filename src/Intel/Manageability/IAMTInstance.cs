using System;
using Intel.Manageability.AccessMonitor;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.BootControl;
using Intel.Manageability.Events;
using Intel.Manageability.HardwareAssets;
using Intel.Manageability.KVM;
using Intel.Manageability.Power;
using Intel.Manageability.PowerPackages;
using Intel.Manageability.Redirection;
using Intel.Manageability.RemoteAccess;
using Intel.Manageability.RemotePlatformErase;
using Intel.Manageability.StorageFileSystem;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.TimeSynchronization;
using Intel.Manageability.UserConsent;
using Intel.Manageability.WebStorage;

namespace Intel.Manageability
{
    /// <summary>
    /// One connected Intel AMT device: each property is one feature of it. Created by
    /// AMTInstanceFactory; Dispose ends the connection.
    /// </summary>
    public interface IAMTInstance : IDisposable
    {
        /// <summary>
        /// The config functionality of Intel AMT
        /// </summary>
        HLAPI.Interface.IConfig Config { get; }

        /// <summary>
        /// The power and reset functionality of Intel AMT
        /// </summary>
        IPower Power { get; }

        /// <summary>
        /// Intel AMT features that are supported
        /// </summary>
        Feature[] Features { get; }

        /// <summary>
        /// The hardware asset functionality of Intel AMT
        /// </summary>
        IHardwareAsset HardwareAsset { get; }

        /// <summary>
        /// The network time functionality of Intel AMT
        /// </summary>
        ITimeSynchronization TimeSynchronization { get; }

        /// <summary>
        /// The storage functionality of Intel AMT
        /// </summary>
        Intel.Manageability.Storage.IStorage Storage { get; }

        /// <summary>
        /// The storage admin functionality of Intel AMT
        /// </summary>
        Intel.Manageability.Storage.Admin.IStorageAdmin StorageAdmin { get; }

        /// <summary>
        /// The file store kept in the storage of Intel AMT
        /// </summary>
        IStorageFileSystem StorageFileSystem { get; }

        /// <summary>
        /// The general info functionality of Intel AMT
        /// </summary>
        HLAPI.Interface.IGeneralInfo GeneralInfo { get; }

        /// <summary>
        /// The redirection SOL functionality of Intel AMT
        /// </summary>
        IRedirectionSOL RedirectionSOL { get; }

        /// <summary>
        /// The IDE-R redirection functionality of Intel AMT
        /// </summary>
        IRedirectionIDER RedirectionIDER { get; }

        /// <summary>
        /// The system defense functionality of Intel AMT
        /// </summary>
        ISystemDefense SystemDefense { get; }

        /// <summary>
        /// The boot control functionality of Intel AMT
        /// </summary>
        IBootControl BootControl { get; }

        /// <summary>
        /// The alarm clock functionality of Intel AMT
        /// </summary>
        IAlarmClock AlarmClock { get; }

        /// <summary>
        /// The KVM functionality of Intel AMT
        /// </summary>
        IKVMSetup KVMSetup { get; }

        /// <summary>
        /// The Events features of Intel AMT
        /// </summary>
        IEvents Events { get; }

        /// <summary>
        /// The agent presence functionality of Intel AMT
        /// </summary>
        IAgentPresence AgentPresence { get; }

        /// <summary>
        /// The Power Packages features of Intel AMT
        /// </summary>
        IPowerPackages PowerPackages { get; }

        /// <summary>
        /// The User Consent features of Intel AMT
        /// </summary>
        IUserConsent UserConsent { get; }

        /// <summary>
        /// The Access Monitor features of Intel AMT
        /// </summary>
        IAccessMonitor AccessMonitor { get; }

        /// <summary>
        /// The WebStorage features of Intel AMT
        /// </summary>
        IWebStorage WebStorage { get; }

        /// <summary>
        /// The Remote Platform Erase functionality of Intel AMT
        /// </summary>
        IRemotePlatformErase RemotePlatformErase { get; }

        /// <summary>
        /// The remote access functionality of Intel AMT
        /// </summary>
        IRemoteAccess RemoteAccess { get; }

        /// <summary>
        /// Major firmware version, e.g. 16 for 16.1.25
        /// </summary>
        int MajorVersion { get; }

        /// <summary>
        /// Minor firmware version, e.g. 1 for 16.1.25
        /// </summary>
        int MinorVersion { get; }

        /// <summary>
        /// Checks if all the bits of the given feature set are supported.
        /// </summary>
        bool SupportsFeatures(Feature featureSet);
    }
}
