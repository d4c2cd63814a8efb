namespace Telmeria.Hubic.Sync.IPC
{
    /// <summary>
    /// Enum used to pass the Sync status of an object, from the Core to the Shell Extension
    /// </summary>
    public enum SyncStatus
    {
        /// <summary>
        /// NoStatus comes first so a default zero means nothing was reported.
        /// </summary>
        NoStatus,
        Synchronized,
        Unsynchronized,
        Error,
        /// <summary>
        /// The names the core's CommonIPC uses, given the values above so the integers sent over
        /// the channel keep one order: not managed, up to date, pending changes, no answer.
        /// </summary>
        None = NoStatus,
        FullySynchronized = Synchronized,
        Synchronizing = Unsynchronized,
        Unknown = Error
    };
}
