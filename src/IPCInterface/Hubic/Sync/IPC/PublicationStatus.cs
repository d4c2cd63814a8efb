namespace Telmeria.Hubic.Sync.IPC
{
    /// <summary>
    /// Enum used to pass the Publication status of an object, from the Core to the Shell Extension
    /// </summary>
    public enum PublicationStatus
    {
        /// <summary>
        /// Values are compared by name on both sides, so renaming or reordering needs both ends
        /// rebuilt.
        /// </summary>
        Published,
        Unpublished,
        NotSupported
    };
}
