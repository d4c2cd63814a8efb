namespace Telmeria.Hubic.Sync.IPC
{
    /// <summary>
    /// Enum used to pass the status of a folder, from the Core to the Shell Extension
    /// </summary>
    public enum DirectoryStatus
    {
        /// <summary>
        /// CanBeSynchronized 
        /// => Not listed in DB
        /// </summary>
        CanBeSynchronized,
        /// CannotBeSynchronized
        ///  => Not listed in DB  AND Not useful for the user
        ///  => Skipped from the beginning => Not created
        ///  => System folder for instance
        CannotBeSynchronized,
        /// /!\ Following are for folders existing in the DB /!\
        ///  RootActive 
        ///  => DB.Directory.Status.Code == "active" and DB.Directory.Status.Type = "root"
        ///  => When folder is not yet published
        RootActive,
        ///  RootInactive 
        ///  => DB.Directory.Status.Code == "inactive" and DB.Directory.Status.Type = "root"
        RootInactive,
        /// NotRootActive 
        ///  => DB.Directory.Status.Code == "active" and DB.Directory.Status.Type = "sub"
        ///  => When folder is published
        NotRootActive,
        /// NotRootInactive 
        ///  => DB.Directory.Status.Code == "inactive" and DB.Directory.Status.Type = "sub"
        NotRootInactive,
        /// Error
        ///  => Only is case of notification of error
        ///  => If folder has been deleted while hubiC changing got details. Certainly because impossible to create it
        Error
    };
}
