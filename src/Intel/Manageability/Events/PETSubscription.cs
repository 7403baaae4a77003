namespace Intel.Manageability.Events
{
    /// <summary>
    /// A PET subscription: where alerts go, which filter raises them and who is named as their
    /// sender. The filter is given either as a Filter or by its policy ID (FilterID), and the
    /// sender either as a SenderIDType or as free text.
    /// </summary>
    public class PETSubscription
    {
        /// <summary>
        /// Subscription with a filter and a sender ID type
        /// </summary>
        /// <param name="listenerAddress">Address of the listener that receives the alerts</param>
        /// <param name="filter">Filter that raises the alerts</param>
        /// <param name="senderIDType">What the sender ID is taken from</param>
        public PETSubscription(string listenerAddress, Filter filter, SenderIDType senderIDType)
        {
            ListenerAddress = listenerAddress;
            Filter = filter;
            SenderIDType = senderIDType;
        }

        /// <summary>
        /// Subscription with a filter and a free text sender
        /// </summary>
        /// <param name="listenerAddress">Address of the listener that receives the alerts</param>
        /// <param name="filter">Filter that raises the alerts</param>
        /// <param name="freeText">Sender ID text</param>
        public PETSubscription(string listenerAddress, Filter filter, string freeText)
        {
            ListenerAddress = listenerAddress;
            Filter = filter;
            FreeText = freeText;
        }

        /// <summary>
        /// Subscription with the policy ID of an existing filter and a sender ID type
        /// </summary>
        /// <param name="listenerAddress">Address of the listener that receives the alerts</param>
        /// <param name="filterID">Policy ID of an existing filter</param>
        /// <param name="senderIDType">What the sender ID is taken from</param>
        public PETSubscription(string listenerAddress, byte filterID, SenderIDType senderIDType)
        {
            ListenerAddress = listenerAddress;
            FilterID = filterID;
            SenderIDType = senderIDType;
        }

        /// <summary>
        /// Subscription with the policy ID of an existing filter and a free text sender
        /// </summary>
        /// <param name="listenerAddress">Address of the listener that receives the alerts</param>
        /// <param name="filterID">Policy ID of an existing filter</param>
        /// <param name="freeText">Sender ID text</param>
        public PETSubscription(string listenerAddress, byte filterID, string freeText)
        {
            ListenerAddress = listenerAddress;
            FilterID = filterID;
            FreeText = freeText;
        }

        /// <summary>
        /// Address of the listener that receives the alerts
        /// </summary>
        public string ListenerAddress { get; internal set; }

        /// <summary>
        /// Filter that raises the alerts
        /// </summary>
        public Filter Filter { get; internal set; }

        /// <summary>
        /// Policy ID of the filter. It is 0 for a subscription made with a Filter until the
        /// subscription is sent.
        /// </summary>
        public byte FilterID { get; internal set; }

        /// <summary>
        /// Sender ID as sent to Intel AMT
        /// </summary>
        public string Sender { get; internal set; }

        /// <summary>
        /// Sender ID text; null unless the subscription was made with free text
        /// </summary>
        public string FreeText { get; private set; }

        /// <summary>
        /// What the sender ID is taken from
        /// </summary>
        public SenderIDType SenderIDType { get; private set; }
    }
}
