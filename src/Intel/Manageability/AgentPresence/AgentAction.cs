using Intel.Manageability.Exceptions;
using Intel.Manageability.Interfaces;

namespace Intel.Manageability.AgentPresence
{
    using Impl;

    /// <summary>
    /// Describes AgentStates transition and actions should occur on state change
    /// </summary>
    public class AgentAction
    {
        /// <summary>Initializes a new instance of the AgentAction class describes AgentStates transition and actions should occur on state change</summary>
        /// <param name="oldState">comment: type AgentState describes what the actual state of the agent</param>
        /// <param name="newState">comment: type AgentState describes agent state after transition to new state</param>
        /// <param name="eventOnTransition">comment: type bool if true an event to host will be fired upon this state transition</param>
        /// <param name="actionSystemDefense">comment: type ActionSystemDefense the system defense action should occur</param>
        /// <param name="actionEAC">comment: type bool if true will execute eac for is patch for the corresponding state transition</param>
        public AgentAction(AgentState oldState, AgentState newState, bool eventOnTransition,
                         ActionSystemDefense actionSystemDefense, bool actionEAC)
        {
            // This constructor sets every field. The shorter overloads leave ActionSystemDefense
            // null and/or ActionEAC unset, and an unset ActionEAC reads as false.
            OldState = oldState;
            NewState = newState;
            EventOnTransition = eventOnTransition;
            ActionSystemDefense = actionSystemDefense;
            ActionEAC = actionEAC;
        }

        /// <summary>
        /// ActionEAC is not set here, so it reads false.
        /// </summary>
        public AgentAction(AgentState oldState, AgentState newState, bool eventOnTransition,
                          ActionSystemDefense actionSystemDefense)
        {
            OldState = oldState;
            NewState = newState;
            EventOnTransition = eventOnTransition;
            ActionSystemDefense = actionSystemDefense;
        }

        /// <summary>
        /// ActionSystemDefense stays null here, which Equals treats as different from any defense
        /// value.
        /// </summary>
        public AgentAction(AgentState oldState, AgentState newState, bool eventOnTransition,
                          bool actionEAC)
        {
            this.OldState = oldState;
            this.NewState = newState;
            this.EventOnTransition = eventOnTransition;
            this.ActionEAC = actionEAC;
        }

        /// <summary>
        /// No defense action and no EAC: ActionSystemDefense is null and ActionEAC reads false.
        /// </summary>
        public AgentAction(AgentState oldState, AgentState newState, bool eventOnTransition)
        {
            OldState = oldState;
            NewState = newState;
            EventOnTransition = eventOnTransition;
        }

        /// <summary>comment: type AgentState describes what the actual state of the agent</summary>
        public AgentState OldState { get; private set; }

        /// <summary>comment: type AgentState describes agent state after transition to new state</summary>
        public AgentState NewState { get; private set; }

        /// <summary>comment: type bool for transition to new state to potify host with IMAgentStateEvent</summary>
        public bool EventOnTransition { get; private set; }

        /// <summary>comment: type ActionSystemDefense the system defense action should occur</summary>
        public ActionSystemDefense? ActionSystemDefense { get; private set; }

        /// <summary>
        /// checks equality between two objects.
        /// </summary>
        /// <param name="left">left object for comparison</param>
        /// <param name="right">right object for comparison</param>
        /// <returns>
        /// return value is true if objects are equal.
        /// </returns>
        public static bool operator ==(AgentAction left, AgentAction right)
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
        public static bool operator !=(AgentAction left, AgentAction right)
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
            // Only an exact AgentAction type matches, so an instance of a derived class never
            // equals a base instance.
            if (obj.GetType() != typeof(AgentAction))
            {
                return false;
            }
            return Equals(obj as AgentAction);
        }

        /// <summary>
        /// checks if two objects hold the same value.
        /// </summary>
        /// <param name="other">second object.</param>
        /// <returns>
        /// true if they have the same value, false otherwise.
        /// </returns>
        public bool Equals(AgentAction other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Value equality over all five fields. Nullable ActionSystemDefense values are equal
            // only when both are null or both hold the same value. ActionEAC compares the read
            // value, so an unset flag equals an explicit false.
            if ((OldState == other.OldState) &&
                (NewState == other.NewState) &&
                (EventOnTransition == other.EventOnTransition) &&
                (ActionSystemDefense == other.ActionSystemDefense) &&
                (ActionEAC == other.ActionEAC))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns hashcode of the object.
        /// </summary>
        /// <returns>
        /// hashcode of the object.
        /// </returns>
        public override int GetHashCode()
        {
            // All instances share one hash code. This stays consistent with Equals, but hash-based
            // collections then rely entirely on Equals comparisons.
            return int.MaxValue;
        }

        /// <summary type="bool">eac to execute on state transition</summary>
        internal bool? actionEacEx { get; set; }

        /// <summary>comment: type bool for transition to new state to active EAC policies</summary>
        public bool ActionEAC
        {
            get
            {
                // Null means no EAC value was given; it is reported as false.
                if (this.actionEacEx != null)
                {
                    return (bool) actionEacEx;
                }
                return false;
            }
            private set { actionEacEx = value; }
        }
    }
}
