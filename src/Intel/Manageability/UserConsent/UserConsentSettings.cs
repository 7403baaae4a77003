using Intel.Manageability.Exceptions;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Intel.Manageability.UserConsent
{
    /// <summary>
    /// Provides the required values to set or get user consent settings.
    /// </summary>
    public struct UserConsentSettings : IEquatable<UserConsentSettings>
    {

        /// <summary>
        /// Features that delimit the need for user consent for a KVM session.
        /// Bit value 1 means it requires consent, bit value 0 means it doesn't.
        /// </summary>
        /// <value>
        /// If this property is given NULL value, it means it requires consent for every action.
        /// </value>
        [SuppressMessage("NDepend", "ND1206:ConveyAllExceptionInformation", Justification = "Already visible on (GetSetteings or SetSettings) wrappers U4006:Context_UserConsentManager")]
        public FeaturesRequiringConsent? FeaturesRequiringConsent { get; set; }

        /// <summary>
        /// Stored only through the DisplayTimeout setter. A default instance therefore holds 0,
        /// which the setter itself would reject.
        /// </summary>
        private uint displayTimeout;
        /// <summary>
        /// Value ranges from [10, 4095].
        /// </summary>
        [SuppressMessage("NDepend", "ND1206:ConveyAllExceptionInformation", Justification = "Already visible on (GetSetteings or SetSettings) wrappers U4006:Context_UserConsentManager")]
        public uint DisplayTimeout
        {
            get { return displayTimeout; }
            set
            {
                if (value > 4095 || value < 10)
                    throw new ManageabilityIllegalInputException("The valid range for DisplayTimeout property is 10 to 4095 seconds.");
                displayTimeout = value;
            }
        }

        private uint sessionTimeout;
        /// <summary>
        /// Value ranges from [60, 900].
        /// </summary>
        [SuppressMessage("NDepend", "ND1206:ConveyAllExceptionInformation", Justification = "Already visible on (GetSetteings or SetSettings) wrappers U4006:Context_UserConsentManager")]
        public uint SessionTimeout
        {
            get { return sessionTimeout; }
            set
            {
                // Values are in seconds. For example 59 or 901 throws, while 60 and 900 are
                // accepted.
                if (value > 900 || value < 60)
                    throw new ManageabilityIllegalInputException("The valid range for SessionTimeout property is 60 to 900 seconds.");
                sessionTimeout = value;
            }
        }

        /// <summary>
        /// This has no public setter. It stays null unless it is filled internally, for example
        /// when reading settings back.
        /// </summary>
        [SuppressMessage("NDepend", "ND1206:ConveyAllExceptionInformation", Justification = "Already visible on (GetSetteings or SetSettings) wrappers U4006:Context_UserConsentManager")]
        private bool? canDisableUserConsent;
        /// <summary>
        /// True if user can disable required user consent.
        /// False if user can't disable require user consent.
        /// </summary>
        [SuppressMessage("NDepend", "ND1206:ConveyAllExceptionInformation", Justification = "Already visible on (GetSetteings or SetSettings) wrappers U4006:Context_UserConsentManager")]
        public bool? CanDisableUserConsent
        {
            get { return canDisableUserConsent; }
            internal set { canDisableUserConsent = value; }
        }

        /// <summary>
        /// Creates a new instance of UserConsentSettings using the provided values.
        /// </summary>
        /// <param name="displayTimeout">Range is [10, 4095] and is determined according to the application profile for a specific subsystem or feature.</param>
        /// <param name="sessionTimeout">Range is [60, 900] and is determined according to the application profile for a specific subsystem or feature.</param>
        /// <param name="featuresRequiringConsent">
        /// Features that delimit the need for user consent for a KVM session.
        /// Bit value 1 means it requires consent, bit value 0 means it doesn't.
        /// </param>
        public UserConsentSettings(uint displayTimeout, uint sessionTimeout, FeaturesRequiringConsent featuresRequiringConsent) : this()
        {
            // Both constructors go through the property setters, so out-of-range timeouts throw
            // ManageabilityIllegalInputException here.
            this.FeaturesRequiringConsent = featuresRequiringConsent;
            DisplayTimeout = displayTimeout;
            SessionTimeout = sessionTimeout;
        }

        /// <summary>
        /// Creates a new instance of UserConsentSettings using the provided values.
        /// </summary>
        /// <param name="displayTimeout">Range is [10, 4095] and is determined according to the application profile for a specific subsystem or feature.</param>
        /// <param name="sessionTimeout">Range is [60, 900] and is determined according to the application profile for a specific subsystem or feature.</param>
        public UserConsentSettings(uint displayTimeout, uint sessionTimeout) : this()
        {
            // A null value means every action requires consent.
            FeaturesRequiringConsent = null;
            DisplayTimeout = displayTimeout;
            SessionTimeout = sessionTimeout;
        }

        /// <summary>
        /// Determine if two UserConsentSettings instances are equals. (only the value in the variables is tested).
        /// </summary>
        /// <param name="other">the other UserConsentSettings object</param>
        /// <returns>True when both instances reference the same object or all their properties have the same value, false otherwise.</returns>
        public bool Equals(UserConsentSettings other)
        {
            // All four fields take part, so two instances that differ only in
            // CanDisableUserConsent are not equal.
            return other.displayTimeout.Equals(displayTimeout) &&
                other.sessionTimeout.Equals(sessionTimeout) &&
                other.FeaturesRequiringConsent.Equals(FeaturesRequiringConsent) &&
                other.CanDisableUserConsent.Equals(CanDisableUserConsent);
        }

        /// <summary>
        ///  Determines whether this instance and the specified object, have the same value.
        /// </summary>
        /// <param name="obj">The object to compare to this instance.</param>
        /// <returns> true if obj is a UserConsentSettings  and its value is the same as this instance; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // The exact type is required. A boxed UserConsentSettings matches, and anything else
            // returns false.
            if (obj.GetType() != typeof(UserConsentSettings))
                return false;
            return Equals((UserConsentSettings)obj);
        }

        /// <summary>
        /// Returns a the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            unchecked // Allow arithmetic overflow, numbers will just "wrap around"
            {
                // The hash combines the same fields that Equals compares, using the 397
                // multiplier. The result wraps on overflow because of the unchecked block.
                int hashCode = displayTimeout.GetHashCode();
                hashCode = (hashCode * 397) ^ sessionTimeout.GetHashCode();
                hashCode = (hashCode * 397) ^ (FeaturesRequiringConsent.HasValue ? FeaturesRequiringConsent.Value.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CanDisableUserConsent.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Determine if two UserConsentSettings instances are equals. (only the value in the variables is tested).
        /// </summary>
        /// <param name="left">one UserConsentSettings instance to compare</param>
        /// <param name="right">the other UserConsentSettings object to compare</param>
        /// <returns>True when both instances reference the same object or all their properties have the same value, false otherwise.</returns>
        public static bool operator ==(UserConsentSettings left, UserConsentSettings right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Determine if two UserConsentSettings instances are not equals. (not only the value in the variables is tested).
        /// </summary>
        /// <param name="left">one object to compare</param>
        /// <param name="right">the other object to compare</param>
        /// <returns>False when both instances reference the same object or all their properties have the same value, true otherwise.</returns>
        public static bool operator !=(UserConsentSettings left, UserConsentSettings right)
        {
            return !left.Equals(right);
        }
    }

}
