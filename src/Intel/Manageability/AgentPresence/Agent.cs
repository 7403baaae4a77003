using System.Collections.Generic;
using System.Linq;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.AgentPresence
{
    /// <summary>
    /// Represents an agent.
    /// </summary>
    public class Agent
    {
        /// <summary>
        /// Fields are set only through validating setters, so a constructed Agent always holds
        /// values within the ranges checked below.
        /// </summary>
        string _applicationName;

        ushort _startupInterval;

        ushort _timeoutInterval;

        List<AgentAction> _actions;

        /// <summary>Initializes a new instance of the Agent class.</summary>
        /// <param name="applicationName">Description None</param>
        /// <param name="actions">comment: type List<AgentAction> describes...</param>
        /// <param name="startupInterval">Description None</param>
        /// <param name="timeoutInterval">Description None</param>
        public Agent(string applicationName, List<AgentAction> actions, ushort startupInterval,
                    ushort timeoutInterval)
        {
            // The setters run in this order, so with several bad inputs the application-name error
            // is the one thrown.
            this.ApplicationName = applicationName;
            this.Actions = actions;
            this.StartupInterval = startupInterval;
            this.TimeoutInterval = timeoutInterval;
        }

        /// <summary>The textual description for the agent</summary>
        public string ApplicationName
        {
            get { return _applicationName; }

            private set
            {
                // The name must be 1 to 16 characters long. For example, a 17-character name
                // throws.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ManageabilityIllegalInputException("Application name can not be empty or null.");
                }
                if (value.Length > 16)
                {
                    throw new ManageabilityIllegalInputException("ApplicationName's max length is 16 characters.");
                }
                _applicationName = value;
            }
        }

        /// <summary>comment: type List<AgentAction> describes...</summary>
        public List<AgentAction> Actions
        {
            get { return _actions; }
            set
            {
                // At least one action is required. The public setter enforces the same rule after
                // construction.
                if (value == null || value.Count == 0)
                {
                    throw new ManageabilityIllegalInputException("Actions list can not be empty or null.");
                }
                // The list is stored by reference, so later changes the caller makes to it are
                // seen by this Agent.
                _actions = value;
            }
        }

        /// <summary>The actual current state of the agent</summary>
        public AgentState CurrentState { get; internal set; }

        /// <summary>Device ID of the agent</summary>
        public string DeviceID { get; internal set; }

        /// <summary>Timer resolution of the agent</summary>
        public int TimerResolution { get; internal set; }

        /// <summary>Enabled state of the agent</summary>
        public int EnabledState { get; internal set; }

        /// <summary>Monitored entity of the agent</summary>
        public int MonitoredEntity { get; internal set; }

        /// <summary>Time in seconds allowed being no agent presence messages before system defense actions are triggered  (shall be over 10 seconds)</summary>
        public ushort StartupInterval
        {
            get { return _startupInterval; }

            private set
            {
                // Valid values are 11 to 65535 seconds. A value of 10 throws, and 11 is accepted.
                if (value <= 10)
                {
                    throw new ManageabilityIllegalInputException("Startup internal must be greater than 10.");
                }
                _startupInterval = value;
            }
        }

        /// <summary>Time in seconds allowed between two full agent presence cycles, shall exceed 5 secs</summary>
        public ushort TimeoutInterval
        {
            get { return _timeoutInterval; }

            private set
            {
                // Valid values are 6 to 65535 seconds. A value of 5 throws, and 6 is accepted.
                if (value <= 5)
                {
                    throw new ManageabilityIllegalInputException("Timeout internal must be greater than 5.");
                }
                _timeoutInterval = value;
            }
        }

        /// <summary>
        /// checks equality between two objects.
        /// </summary>
        /// <param name="left">left object for comparison</param>
        /// <param name="right">right object for comparison</param>
        /// <returns>
        /// return value is true if objects are equal.
        /// </returns>
        public static bool operator ==(Agent left, Agent right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// checks inequality between two objects.
        /// </summary>
        /// <param name="left">left object for comparison</param>
        /// <param name="right">right object for comparison</param>
        /// <returns>
        /// return value is true if objects are unequal.
        /// </returns>
        public static bool operator !=(Agent left, Agent right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// checks if two objects hold the same value.
        /// </summary>
        /// <param name="obj">second object.</param>
        /// <returns>
        /// true if they have the same value, false otherwise.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Only an exact Agent type matches.
            if (obj.GetType() != typeof(Agent))
            {
                return false;
            }
            return Equals(obj as Agent);
        }

        /// <summary>
        /// checks if two objects hold the same value.
        /// </summary>
        /// <param name="other">second object.</param>
        /// <returns>
        /// true if they have the same value, false otherwise.
        /// </returns>
        public bool Equals(Agent other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Name, both intervals and the number of actions must match before the lists are
            // compared.
            if (!((this.ApplicationName == other.ApplicationName) &&
                  (this.StartupInterval == other.StartupInterval) &&
                  (this.TimeoutInterval == other.TimeoutInterval) &&
                  (this.Actions.Count == other.Actions.Count)))
            {
                return false;
            }

            if (this.Actions.Count != other.Actions.Count)
            {
                return false;
            }

            // Each action is matched with List.Contains, which uses AgentAction.Equals, so order
            // does not matter. For example, [a, b] equals [b, a].
            foreach (AgentAction action in this.Actions)
            {
                if (!other.Actions.Contains(action))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns hashcode of the object.
        /// </summary>
        /// <returns>
        /// hashcode of the object.
        /// </returns>
        public override int GetHashCode()
        {
            // One shared hash code keeps hashing consistent with Equals, which ignores list order.
            return int.MaxValue;
        }
    }
}
