/*
 * Describes the WiFi capabilities a platform reports as lists of supported methods in three groups
 * (user, admin, 802.1x), which WirelessCapabilities bundles together. Each struct gives value
 * equality over its lists. Two lists are equal when they are the same reference, or when both are
 * non-null with equal counts and every item of the other list is found in this one, so order does
 * not matter. The == and != operators call object.Equals, which boxes both values and reaches the
 * Equals(object) override and then the typed Equals. WirelessCapabilities compares its members
 * with their own == operators, so equality cascades through the nested structs, while hash codes
 * mix list counts through the multiplier 397.
 */
using System.Collections.Generic;

namespace HLAPI.Wireless
{
    /// <summary>
    /// Provides information about the platform's WiFi capabilities.
    /// </summary>
    public struct WirelessCapabilities
    {
        /// <summary>
        /// Multiplier that chains the three member hash codes in GetHashCode.
        /// </summary>
        private const int PRIME_NUMBER = 397;

        /// <summary>
        /// Represents the user capabilities of the platform's WiFi.
        /// </summary>
        public UserCapabilities UserCapabilities;

        /// <summary>
        /// Represents the admin capabilities of the platform's WiFi.
        /// </summary>
        public AdminCapabilities AdminCapabilities;

        /// <summary>
        /// Represents the 802.1x capabilities of the platform's WiFi.
        /// </summary>
        public Admin1XCapabilities Admin1XCapabilities;

        /// <inheritdoc/>
        public bool Equals(WirelessCapabilities other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Each == here is the nested struct's own operator, which goes through object.Equals
            // to that struct's Equals(object) and typed Equals, so the whole value is equal only
            // when all three groups match list by list.
            return (other.AdminCapabilities == AdminCapabilities) &&
                (other.Admin1XCapabilities == Admin1XCapabilities) &&
                (other.UserCapabilities == UserCapabilities);
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Multiplication binds tighter than ^, so this is ((Admin*397 ^ Admin1X)*397) ^ User;
            // arithmetic is unchecked by default, so a large product wraps around instead of
            // throwing.
            return ((AdminCapabilities.GetHashCode() * PRIME_NUMBER) ^ Admin1XCapabilities.GetHashCode()) * PRIME_NUMBER ^ UserCapabilities.GetHashCode();
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires the exact boxed type, so any other object compares unequal even if its
            // fields match.
            if (obj.GetType() != typeof(WirelessCapabilities))
                return false;
            return Equals((WirelessCapabilities)obj);
        }
        /// <inheritdoc/>
        public static bool operator ==(WirelessCapabilities left, WirelessCapabilities right)
        {
            // object.Equals(left, right) boxes both structs and calls the left one's
            // Equals(object) override, which then calls the typed Equals.
            return Equals(left, right);
        }
        /// <inheritdoc/>
        public static bool operator !=(WirelessCapabilities left, WirelessCapabilities right)
        {
            // Defined as the negation of ==, so the two operators always give opposite results.
            return !Equals(left, right);
        }
    }

    /// <summary>
    /// Provides information about the user capabilities of the platform's WiFi.
    /// </summary>
    public struct UserCapabilities
    {
        /// <summary>
        /// Shared multiplier for combining the counts of the two lists.
        /// </summary>
        private const int PRIME_NUMBER = 397;

        /// <summary>
        /// List of supported user encryption methods.
        /// </summary>
        public List<UserEncryptionMethod> SupportedEncryptionMethods { get; internal set; }
        /// <summary>
        /// List of supported user authentication methods.
        /// </summary>
        public List<UserAuthenticationMethod> SupportedAuthenticationMethods { get; internal set; }


        /// <inheritdoc/>
        public bool Equals(UserCapabilities other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Lists that are the same reference, including both null, skip the checks; otherwise
            // the XOR is true when exactly one list is null, so a null list never equals an empty
            // one.
            if (!ReferenceEquals(SupportedAuthenticationMethods, other.SupportedAuthenticationMethods))
            {
                if ((SupportedAuthenticationMethods == null) ^ (other.SupportedAuthenticationMethods == null))
                {
                    return false;
                }

                // Comparing counts first keeps the membership loop from passing when this list
                // holds extra items; GetHashCode relies on these counts too, e.g. 2 authentication
                // and 3 encryption methods hash to 2*397 ^ 3 = 794 ^ 3 = 793.
                if (SupportedAuthenticationMethods.Count != other.SupportedAuthenticationMethods.Count)
                {
                    return false;
                } 

                // Each item of the other list must appear somewhere in this list, using the
                // element type's default equality; presence alone is checked, so [A, A, B] and [A,
                // B, B], both of count 3, compare equal.
                foreach (UserAuthenticationMethod methods in other.SupportedAuthenticationMethods)
                {
                    if (!SupportedAuthenticationMethods.Contains(methods))
                    {
                        return false;
                    }
                }
            }

            // The encryption list follows the same rules, and the method returns false at the
            // first list that differs.
            if (!ReferenceEquals(SupportedEncryptionMethods, other.SupportedEncryptionMethods))
            {
                if ((SupportedEncryptionMethods == null) ^ (other.SupportedEncryptionMethods == null))
                {
                    return false;
                }

                if (SupportedEncryptionMethods.Count != other.SupportedEncryptionMethods.Count)
                {
                    return false;
                }

                foreach (UserEncryptionMethod method in other.SupportedEncryptionMethods)
                {
                    if (!SupportedEncryptionMethods.Contains(method))
                    {
                        return false;
                    }
                }
            }
            // Reached only when both lists passed their checks or were skipped as the same
            // reference.
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Equal values have lists of equal counts (Equals ignores order), so the counts are
            // hashed; a null list counts as 0.
            return (SupportedAuthenticationMethods?.Count ?? 0) * PRIME_NUMBER ^ (SupportedEncryptionMethods?.Count ?? 0);
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != typeof(UserCapabilities))
                return false;
            // The cast unboxes a copy, and the typed Equals then does the list comparison.
            return Equals((UserCapabilities)obj);
        }
        /// <inheritdoc/>
        public static bool operator ==(UserCapabilities left, UserCapabilities right)
        {
            // This is the path that the nested == calls in WirelessCapabilities.Equals take.
            return Equals(left, right);
        }
        /// <inheritdoc/>
        public static bool operator !=(UserCapabilities left, UserCapabilities right)
        {
            return !Equals(left, right);
        }
    }

    /// <summary>
    /// Provides information about the admin capabilities of the platform's WiFi.
    /// </summary>
    public struct AdminCapabilities
    {
        /// <summary>
        /// Shared multiplier for combining the counts of the two lists.
        /// </summary>
        private const int PRIME_NUMBER = 397;

        /// <summary>
        /// List of supported admin encryption methods.
        /// </summary>
        public List<AdminEncryptionMethod> SupportedEncryptionMethods { get; internal set; }
        /// <summary>
        /// List of supported admin authentication methods.
        /// </summary>
        public List<AdminAuthenticationMethod> SupportedAuthenticationMethods { get; internal set; }


        /// <inheritdoc/>
        public bool Equals(AdminCapabilities other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Compares encryption before authentication, the reverse of UserCapabilities, with the
            // same rules: same reference passes, exactly one null fails, counts must match, and
            // each item of the other list must be found in this one.
            if (!ReferenceEquals(SupportedEncryptionMethods, other.SupportedEncryptionMethods))
            {
                if ((SupportedEncryptionMethods == null) ^ (other.SupportedEncryptionMethods == null))
                {
                    return false;
                }

                if (SupportedEncryptionMethods.Count != other.SupportedEncryptionMethods.Count)
                {
                    return false;
                }

                foreach (AdminEncryptionMethod method in other.SupportedEncryptionMethods)
                {
                    if (!SupportedEncryptionMethods.Contains(method))
                    {
                        return false;
                    }
                }
            }

            // Reached when the encryption lists matched or were the same reference; authentication
            // is checked the same way.
            if (!ReferenceEquals(SupportedAuthenticationMethods, other.SupportedAuthenticationMethods))
            {
                if ((SupportedAuthenticationMethods == null) ^ (other.SupportedAuthenticationMethods == null))
                {
                    return false;
                }

                if (SupportedAuthenticationMethods.Count != other.SupportedAuthenticationMethods.Count)
                {
                    return false;
                }

                foreach (AdminAuthenticationMethod methods in other.SupportedAuthenticationMethods)
                {
                    if (!SupportedAuthenticationMethods.Contains(methods))
                    {
                        return false;
                    }
                }
            }

            // Reached only after both lists pass, so equal values also have equal counts and share
            // a hash.
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The list counts are hashed, as in UserCapabilities.
            return (SupportedAuthenticationMethods?.Count ?? 0) * PRIME_NUMBER ^ (SupportedEncryptionMethods?.Count ?? 0);
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Exact type check, so a boxed UserCapabilities never matches even though it has lists
            // with the same names.
            if (obj.GetType() != typeof(AdminCapabilities))
                return false;
            return Equals((AdminCapabilities)obj);
        }
        /// <inheritdoc/>
        public static bool operator ==(AdminCapabilities left, AdminCapabilities right)
        {
            // Same object.Equals route as the other structs.
            return Equals(left, right);
        }
        /// <inheritdoc/>
        public static bool operator !=(AdminCapabilities left, AdminCapabilities right)
        {
            return !Equals(left, right);
        }
    }


    /// <summary>
    /// Provides information about the 802.1x capabilities of the platform's WiFi.
    /// </summary>
    public struct Admin1XCapabilities
    {
        /// <summary>
        /// Shared multiplier for chaining the four list counts.
        /// </summary>
        private const int PRIME_NUMBER = 397;

        /// <summary>
        /// List of supported port types.
        /// </summary>
        public List<PortType> SupportedPortTypes { get; internal set; }
        /// <summary>
        /// List of supported authentication protocols.
        /// </summary>
        public List<AuthenticationProtocol> SupportedAuthenticationProtocols { get; internal set; }
        /// <summary>
        /// List of supported admin encryption methods.
        /// </summary>
        public List<AdminEncryptionMethod> SupportedEncryptionMethods { get; internal set; }
        /// <summary>
        /// List of supported 802.1x authentication methods.
        /// </summary>
        public List<Admin1XAuthenticationMethod> SupportedAuthenticationMethods { get; internal set; }


        /// <inheritdoc/>
        public bool Equals(Admin1XCapabilities other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Four lists are compared in turn (authentication methods, protocols, encryption
            // methods, port types), each with the UserCapabilities rules, and the method stops at
            // the first list that differs.
            if (!ReferenceEquals(SupportedAuthenticationMethods, other.SupportedAuthenticationMethods))
            {
                if ((SupportedAuthenticationMethods == null) ^ (other.SupportedAuthenticationMethods == null))
                {
                    return false;
                }

                if (SupportedAuthenticationMethods.Count != other.SupportedAuthenticationMethods.Count)
                {
                    return false;
                }

                foreach (Admin1XAuthenticationMethod methods in other.SupportedAuthenticationMethods)
                {
                    if (!SupportedAuthenticationMethods.Contains(methods))
                    {
                        return false;
                    }
                }
            }

            // Protocols are compared only after the authentication methods have matched.
            if (!ReferenceEquals(SupportedAuthenticationProtocols, other.SupportedAuthenticationProtocols))
            {
                if ((SupportedAuthenticationProtocols == null) ^ (other.SupportedAuthenticationProtocols == null))
                {
                    return false;
                }

                if (SupportedAuthenticationProtocols.Count != other.SupportedAuthenticationProtocols.Count)
                {
                    return false;
                }

                foreach (AuthenticationProtocol protocol in other.SupportedAuthenticationProtocols)
                {
                    if (!SupportedAuthenticationProtocols.Contains(protocol))
                    {
                        return false;
                    }
                }
            }

            // This list has the AdminEncryptionMethod element type of AdminCapabilities, but it is
            // a separate property and is compared only here.
            if (!ReferenceEquals(SupportedEncryptionMethods, other.SupportedEncryptionMethods))
            {
                if ((SupportedEncryptionMethods == null) ^ (other.SupportedEncryptionMethods == null))
                {
                    return false;
                }

                if (SupportedEncryptionMethods.Count != other.SupportedEncryptionMethods.Count)
                {
                    return false;
                }

                foreach (AdminEncryptionMethod method in other.SupportedEncryptionMethods)
                {
                    if (!SupportedEncryptionMethods.Contains(method))
                    {
                        return false;
                    }
                }
            }

            // Port types come last here and also close the hash chain: counts 1, 2, 3 and 4 give
            // ((1*397 ^ 2)*397 ^ 3)*397 ^ 4 = (399*397 ^ 3)*397 ^ 4 = 158400*397 ^ 4 = 62884804.
            if (!ReferenceEquals(SupportedPortTypes, other.SupportedPortTypes))
            {
                if ((SupportedPortTypes == null) ^ (other.SupportedPortTypes == null))
                {
                    return false;
                }

                if (SupportedPortTypes.Count != other.SupportedPortTypes.Count)
                {
                    return false;
                }

                foreach (PortType types in other.SupportedPortTypes)
                {
                    if (!SupportedPortTypes.Contains(types))
                    {
                        return false;
                    }
                }
            }

            // Reached only when all four lists pass, including when every pair is the same
            // reference or both null.
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Chains the four list counts through 397, as in UserCapabilities.
            return (((SupportedAuthenticationMethods?.Count ?? 0) * PRIME_NUMBER ^ (SupportedAuthenticationProtocols?.Count ?? 0)) * PRIME_NUMBER ^ (SupportedEncryptionMethods?.Count ?? 0)) * PRIME_NUMBER ^ (SupportedPortTypes?.Count ?? 0);
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Exact type check, so a boxed value of any of the other capability structs never
            // matches.
            if (obj.GetType() != typeof(Admin1XCapabilities))
                return false;
            return Equals((Admin1XCapabilities)obj);
        }
        /// <inheritdoc/>
        public static bool operator ==(Admin1XCapabilities left, Admin1XCapabilities right)
        {
            // Same object.Equals route, reached from the nested == in WirelessCapabilities.Equals.
            return Equals(left, right);
        }
        /// <inheritdoc/>
        public static bool operator !=(Admin1XCapabilities left, Admin1XCapabilities right)
        {
            // Negation of ==, as in the other structs.
            return !Equals(left, right);
        }
    }
}
