using System;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Database;
using PetaPoco;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// One old version of a backed-up file: the object that holds it in the versions container,
    /// and the time from which it was the current version.
    /// </summary>
    [TableName("backupVersions")]
    [PrimaryKey("Id", autoIncrement = true)]
    [ExplicitColumns]
    public sealed class BackupVersionedFile : GenericDAO
    {
        public BackupVersionedFile() { }

        public BackupVersionedFile(BackupDir backup, string relativePath, VersionDescriptor version)
        {
            BackupId = backup.Id.Value;
            RelativePath = relativePath.Trim('/');
            ValidFrom = version.ValidFrom;
            VersionContainer = version.VersionHandle.IContainer.Name;
            VersionPath = version.VersionHandle.RelativePath;
            Size = version.VersionHandle.Size;
            SerializedHash = version.VersionHandle.Hash == null ? null : version.VersionHandle.Hash.Serialize();
        }

        [Column]
        public long BackupId { get; set; }

        /// <summary>
        /// Gets or sets the path of the file in the backup.
        /// </summary>
        [Column]
        public string RelativePath { get; set; }

        [Column]
        public DateTime ValidFrom { get; set; }

        [Column]
        public string VersionContainer { get; set; }

        /// <summary>
        /// Gets or sets the path of the version object in VersionContainer.
        /// </summary>
        [Column]
        public string VersionPath { get; set; }

        [Column]
        public long Size { get; set; }

        [Column("Hash")]
        public byte[] SerializedHash { get; set; }

        /// <summary>
        /// Gets the version object, as a source to download.
        /// </summary>
        public FrozenFile Freeze()
        {
            IHash hash = SerializedHash == null ? null : Model.Instance.CurrentAccount.DeserializeHash(SerializedHash);
            return new FrozenFile(VersionPath, new FrozenLocalContainer(VersionContainer, null, ContainerKind.DesktopBackup), hash, Size, false, null, ValidFrom);
        }
    }
}
