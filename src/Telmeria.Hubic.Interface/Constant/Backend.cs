using System;

namespace Telmeria.Hubic.Interface.Constant
{
    /// <summary>
    /// This class regroups all protocol constants
    /// </summary>
    public class Backend
    {
        public const string DEFAULT_CONTAINER_NAME = "default";

        /// <summary>
        /// Key used as metadata on a container that defines the synchronization root path
        /// </summary>
        public const string SYNCFOLDER_PATH = "hubic-syncfolder-localpath";

        /// <summary>
        /// Content type for a directory, saved on web service
        /// </summary>
        public const string DIRECTORY_CONTENT_TYPE = "application/directory";

        /// <summary>
        /// MIME value for a simple file (backend.FILE_CONTENT_TYPE)
        /// </summary>
        public const string FILE_CONTENT_TYPE = "application/octet-stream";

        /// <summary>
        /// Tag for file's local creation date
        /// </summary>
        public const string FILE_LOCALCREATIONDATE = "hubiclocalcreationdate";

        /// <summary>
        /// Tag for file's local modification date
        /// </summary>
        public const string FILE_LOCALLASTMODIFIED = "hubiclocallastmodified";

        /// <summary>
        /// prefix of the name of the container's metadata that defines the last successful synchronization date of the machine
        /// </summary>
        public const string SYNCFOLDER_LASTSYNC_PREFIX = "hubic-syncfolder-lastsync-";

        /// <summary>
        /// Key used as metadata to define the version of the file structure. Useful e.g. to update folder-separator (from '/' to '\')
        /// </summary>
        public const string SYNC_VERSION_META = "evrilix-version";

        /// <summary>
        /// Value used as metadata to define the version of the file structure. Useful e.g. to update folder-separator (from '/' to '\')
        /// </summary>
        public const int SYNC_VERSION = 2;

        /// <summary>
        /// Prefix for the names of desktop backup containers.
        /// </summary>
        public const string BACKUP_CONTAINER_PREFIX = "HubiC-DeskBackup_";

        /// <summary>
        /// Key used as metadata to define the version of the file structure. Useful e.g. to update folder-separator (from '/' to '\')
        /// </summary>
        public const string BACKUP_VERSION_META = "Hubic-DeskBackup-Version";

        public const string BACKUP_DEVICEID_META = "Hubic-DeskBackup-DeviceID";

        public const string BACKUP_PATH_META = "Hubic-DeskBackup-Path";

        public const string BACKUP_STARTDATE_META = "Hubic-DeskBackup-StartDate";

        public const string BACKUP_LASTBACKUP_META = "Hubic-DeskBackup-LastBackupDate";

        public const string BACKUP_FREQUENCY_META = "Hubic-DeskBackup-Frequency";

        public const string BACKUP_DELETED_FILE_HANDLING = "Hubic-DeskBackup-DeleteHandling";

        public const string BACKUP_VERSIONS_KEPT_META = "Hubic-DeskBackup-VersionsKept";
        
        /// <summary>
        /// Metadata key that can flag a container whose deletion is under way.
        /// </summary>
        public const string CONTAINER_DELETING_META = "Hubic-Deleting";

        /// <summary>
        /// Value used as metadata to define the version of the file structure. Useful e.g. to update folder-separator (from '/' to '\')
        /// </summary>
        public const int BACKUP_VERSION = 2;

        /// <summary>
        /// Name of the container's metadata that defines the last successful synchronization date of the machine
        /// </summary>
        public static readonly string SYNCFOLDER_LASTSYNC;

        /// <summary>
        /// Time to wait between two creations of a tag. This parameter limits the number of writes EACH DAY.
        /// </summary>
        public static readonly TimeSpan FILE_CREATETAG_TIMEOUT = new TimeSpan(7, 0, 0, 0);

        /// <summary>
        /// Runs once per process and builds a machine-specific key, so each machine keeps its own
        /// last-sync date.
        /// </summary>
        static Backend()
        {
            string hostname = null;
            try
            {
                hostname = System.Net.Dns.GetHostName();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A host name lookup failure must not break type initialization, so a fixed name
                // is used instead.
                hostname = "unkwnown";
            }
            // Lower-cased with invariant culture, so the key is the same however the host name is
            // cased; for example host "PC1" gives "hubic-syncfolder-lastsync-pc1".
            SYNCFOLDER_LASTSYNC = SYNCFOLDER_LASTSYNC_PREFIX + hostname.ToLowerInvariant();
        }
    }
}
