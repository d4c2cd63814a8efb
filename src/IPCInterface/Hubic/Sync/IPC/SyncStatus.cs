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
        Error
    };
}
