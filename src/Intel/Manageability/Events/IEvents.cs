using Intel.Manageability.Interfaces;

namespace Intel.Manageability.Events
{
    /// <summary>
    /// The events features of Intel AMT: PET alerts and WS-Eventing subscriptions.
    /// </summary>
    public interface IEvents
    {
        /// <summary>
        /// PET subscriptions and their filters
        /// </summary>
        IPETEvents PETEvents { get; }

        /// <summary>
        /// WS-Eventing subscriptions
        /// </summary>
        IWSEvents WSEvents { get; }
    }
}
