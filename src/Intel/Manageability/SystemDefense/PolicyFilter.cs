namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// holds the default behaviore of a policy
    /// </summary>
    public class PolicyFilter
    {
        /// <summary>
        /// Gets or sets the default count.
        /// </summary>
        /// <value>
        /// The default count.
        /// </value>
        public bool DefaultCount { get; set; }

        /// <summary>
        /// Gets or sets the default drop.
        /// </summary>
        /// <value>
        /// The default drop.
        /// </value>
        public bool DefaultDrop { get; set; }

        /// <summary>
        /// Gets or sets the default log event.
        /// </summary>
        /// <value>
        /// true if [default log event]; otherwise, false.
        /// </value>
        public bool DefaultMatchEvent { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyFilter"/> class.
        /// </summary>
        /// <param name="defaultCount">if set to <c>true</c> [default count].</param>
        /// <param name="defaultDrop">if set to <c>true</c> [default drop].</param>
        /// <param name="defaultMatchEvent">if set to <c>true</c> [default log event].</param>
        public PolicyFilter(bool defaultCount, bool defaultDrop, bool defaultMatchEvent)
        {
            // All three flags false means the filter does nothing, which is the same as
            // DefaultPolicyFilter.
            DefaultCount = defaultCount;
            DefaultDrop = defaultDrop;
            DefaultMatchEvent = defaultMatchEvent;
        }

        /// <summary>
        /// Gets the default policy filter. default filter is not set to do anything
        /// </summary>
        /// <value>
        /// The default policy filter.
        /// </value>
        public static PolicyFilter DefaultPolicyFilter
        {
            get
            {
                // A new instance on every get, so changing the returned object never affects later
                // callers.
                return new PolicyFilter(false, false, false);
            }
        }
        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="filter1">first filter</param>
        /// <param name="filter2">second filter</param>
        /// <returns>true if equal</returns>
        public static bool operator == (PolicyFilter filter1, PolicyFilter filter2)
        {
            // The cast to object is needed so the null check does not call this operator again and
            // recurse forever. Two nulls are equal, and null is never equal to an instance.
            if ((object) filter1 == null)
            {
                if ((object)filter2 == null)
                {
                    return true;
                }
                return false;
            }
            return filter1.Equals(filter2);
        }

        /// <summary>
        /// not-Equality operator
        /// </summary>
        /// <param name="filter1">first filter</param>
        /// <param name="filter2">second filter</param>
        /// <returns>true if not equal</returns>
        public static bool operator != (PolicyFilter filter1, PolicyFilter filter2)
        {
            return !(filter1 == filter2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Equality is by value over all three flags. A subclass instance compares equal when
            // its flags match.
            PolicyFilter other = obj as PolicyFilter;
            if (other == null)
            {
                return false;
            }

            return DefaultCount == other.DefaultCount &&
                DefaultDrop == other.DefaultDrop &&
                DefaultMatchEvent == other.DefaultMatchEvent;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // The sum agrees with Equals, since equal filters always hash the same. Filters that
            // differ can still collide: for example, (true, false, false) and (false, true, false)
            // give the same sum. Because the properties are settable, a filter mutated after being
            // put in a hash set can no longer be found there.
            return DefaultCount.GetHashCode() + DefaultDrop.GetHashCode() + DefaultMatchEvent.GetHashCode();
        }
    }
}
