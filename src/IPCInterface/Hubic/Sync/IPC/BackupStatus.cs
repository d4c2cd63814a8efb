namespace Telmeria.Hubic.Sync.IPC
{
    /// <summary>
    /// Enum used to pass the Backup status of an object, from the Core to the Shell Extension
    /// </summary>
    public enum BackupStatus
    {
        /// <summary>
        /// No Backup status returned ; can be a non-eligible file
        /// </summary>
        NoStatus,
        /// <summary>
        /// Values after NoStatus describe eligible items; order matters since values cross the
        /// channel as integers.
        /// </summary>
        CanCreateBackup,
        IsBackupRoot,
        IsBackupContent,
        CannotCreateBackup
    };
}
