using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// The System Defense policies stored in the machine and their use on the network interfaces.
    /// </summary>
    public interface IPolicyStore
    {
        /// <summary>
        /// Creates or updates the policies in the machine.
        /// </summary>
        /// <param name="newPolicies">The policies.</param>
        void CreateOrUpdatePolicies(Collection<Policy> newPolicies);

        /// <summary>
        /// Deletes the policy with the given name.
        /// </summary>
        /// <param name="policyName">Name of the policy to delete.</param>
        /// <param name="forceDeleteAll">Delete every policy of that name.</param>
        void DeletePolicy(string policyName, bool forceDeleteAll);

        /// <summary>
        /// Deletes the policy with the given name.
        /// </summary>
        /// <param name="policyName">Name of the policy to delete.</param>
        void DeletePolicy(string policyName);

        /// <summary>
        /// Deletes the policy with the given id.
        /// </summary>
        /// <param name="policyID">ID of the policy to delete.</param>
        void DeletePolicy(uint policyID);

        /// <summary>
        /// Returns all policies of the machine.
        /// </summary>
        Collection<Policy> GetAllPolicies();

        /// <summary>
        /// Deletes all policies.
        /// </summary>
        void DeleteAllPolicies();

        /// <summary>
        /// Enables a user policy on the given interfaces.
        /// </summary>
        /// <param name="policyName">The policy name.</param>
        /// <param name="interfaceToEnable">The network interfaces.</param>
        void EnableUserPolicy(string policyName, NetworkInterface interfaceToEnable);

        /// <summary>
        /// Disables the user policy on the given interfaces.
        /// </summary>
        /// <param name="interfaceToDisable">The network interfaces.</param>
        void DisableUserPolicy(NetworkInterface interfaceToDisable);

        /// <summary>
        /// Enables a default policy on the given interfaces.
        /// </summary>
        /// <param name="policyName">The policy name.</param>
        /// <param name="interfaceToEnable">The network interfaces.</param>
        void EnableDefaultPolicy(string policyName, NetworkInterface interfaceToEnable);

        /// <summary>
        /// Disables the default policy on the given interfaces.
        /// </summary>
        /// <param name="interfaceToDisable">The network interfaces.</param>
        void DisableDefaultPolicy(NetworkInterface interfaceToDisable);

        /// <summary>
        /// Returns the statistics of the active policy on an interface.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        Dictionary<Filter, PolicyStatistics> GetStatistics(NetworkInterface networkInterface);

        /// <summary>
        /// Resets the statistics of the active policy on an interface.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        void ResetStatistics(NetworkInterface networkInterface);

        /// <summary>
        /// Returns the policy that a source enabled on an interface, or null.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        /// <param name="source">The enabling source.</param>
        Policy GetEnabledPolicy(NetworkInterface networkInterface, EnablingSource source);

        /// <summary>
        /// Returns the active policy on an interface and the source that enabled it.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        /// <param name="source">The enabling source.</param>
        Policy GetActivePolicy(NetworkInterface networkInterface, out EnablingSource source);
    }
}
