/*
 * Declares the backend operations behind the public System Defense and policy store interfaces:
 * reading, writing and deleting policies one at a time, enabling and disabling them on interfaces,
 * reading statistics and capabilities, and checking single device features. Unlike IPolicyStore,
 * it writes one policy per call, and it covers the default-policy case of enabling and disabling
 * with a boolean flag instead of separate methods.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// The System Defense backend that SystemDefenseManager and PolicyStoreManager use.
    /// </summary>
    internal interface ISystemDefenseInternal
    {
        void ResetPolicies();

        Collection<Policy> GetAllPolicies();

        Policy GetPolicy(string policyName);

        /// <summary>
        /// Returns a uint, the same type that the handle overload of DeletePolicy takes.
        /// </summary>
        uint CreateOrUpdatePolicy(Policy policy);

        void DeletePolicy(string policyName, bool forceDeleteAll);

        void DeletePolicy(uint policyHandle);

        void DeleteAllPolicies();

        NetworkInterface GetEnabledNetworkInterfaces();

        void CheckNetworkInterface(NetworkInterface networkInterface);

        void EnableUserPolicy(string policyName, NetworkInterface interfaceToEnable, bool toDefault);

        void DisableUserPolicy(NetworkInterface interfaceToDisable, bool fromDefault);

        Policy GetEnabledPolicy(NetworkInterface networkInterface, EnablingSource source);

        Policy GetActivePolicy(NetworkInterface networkInterface, out EnablingSource source);

        Dictionary<Filter, PolicyStatistics> GetStatistics(NetworkInterface networkInterface);

        void ResetStatistics(NetworkInterface networkInterface);

        NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface);

        GeneralSystemDefenseCapabilities GetGeneralCapabilities();

        bool CanBeEnabledPolicy(Policy policy, NetworkInterface networkInterface, bool oneInterface);

        bool SupportsNSFlag();

        bool SupportsCWRandECNEFlag();

        bool SupportsAntiSpoffing4();
    }
}
