using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// A System Defense policy. Policies compare by value: every field, the filters in any order,
    /// the device InstanceID not included.
    /// </summary>
    public class Policy
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Policy"/> class with no filters and default
        /// policy filters that do nothing.
        /// </summary>
        public Policy()
        {
            Filters = new Collection<UserFilter>();
            TxFilter = PolicyFilter.DefaultPolicyFilter;
            RxFilter = PolicyFilter.DefaultPolicyFilter;
        }

        /// <summary>
        /// Gets or sets the device handle of the policy.
        /// </summary>
        public uint InstanceID { get; set; }

        /// <summary>
        /// Gets or sets the policy name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the precedence of the policy.
        /// </summary>
        public uint Precedence { get; set; }

        /// <summary>
        /// Gets or sets the default behaviour for transmitted packets.
        /// </summary>
        public PolicyFilter TxFilter { get; set; }

        /// <summary>
        /// Gets or sets the default behaviour for received packets.
        /// </summary>
        public PolicyFilter RxFilter { get; set; }

        /// <summary>
        /// Gets or sets the anti-spoofing behaviour.
        /// </summary>
        public AntiSpoofingSupport antiSpoofingSupport { get; set; }

        /// <summary>
        /// Gets or sets the policy timeout.
        /// </summary>
        public uint Timeout { get; set; }

        /// <summary>
        /// Gets or sets the user filters of the policy.
        /// </summary>
        public Collection<UserFilter> Filters { get; set; }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="policy1">first policy</param>
        /// <param name="policy2">second policy</param>
        /// <returns>true if equal</returns>
        public static bool operator ==(Policy policy1, Policy policy2)
        {
            return Equals(policy1, policy2);
        }

        /// <summary>
        /// not-Equality operator
        /// </summary>
        /// <param name="policy1">first policy</param>
        /// <param name="policy2">second policy</param>
        /// <returns>true if not equal</returns>
        public static bool operator !=(Policy policy1, Policy policy2)
        {
            return !Equals(policy1, policy2);
        }

        /// <summary>
        /// Returns whether obj is a policy with equal fields and the same filters, counted with
        /// their repetitions.
        /// </summary>
        public override bool Equals(object obj)
        {
            Policy other = obj as Policy;
            if ((object)other == null)
            {
                return false;
            }
            if (other.Name != Name || other.Precedence != Precedence || other.TxFilter != TxFilter || other.RxFilter != RxFilter ||
                other.antiSpoofingSupport != antiSpoofingSupport || other.Timeout != Timeout)
            {
                return false;
            }
            if (Filters == null || other.Filters == null)
            {
                return Filters == other.Filters;
            }
            List<UserFilter> rest = new List<UserFilter>(other.Filters);
            foreach (UserFilter filter in Filters)
            {
                // Remove takes out one equal filter, so repeated filters must repeat on both sides.
                if (!rest.Remove(filter))
                {
                    return false;
                }
            }
            return rest.Count == 0;
        }

        /// <summary>
        /// Returns a hash code made of the name.
        /// </summary>
        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
}
