using System;
using System.Threading;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// One queued unit of synchronization work: do Action on Source (towards Destination), captured
    /// as frozen snapshots. Instances are immutable; equality and ordering are given by
    /// ChangeComparer and ChangeOrderer.
    /// </summary>
    public sealed class Change
    {
        /// <summary>
        /// One bit per action. Remote* acts on the cloud side, Local* on the local folder.
        /// </summary>
        [Flags]
        public enum ActionType
        {
            Upload          = 1,
            Download        = 1 << 1,
            DownloadInto    = 1 << 2,
            RemoteMkdir     = 1 << 3,
            LocalMkdir      = 1 << 4,
            RemoteDelete    = 1 << 5,
            LocalDelete     = 1 << 6,
            RemoteRename    = 1 << 7,
            LocalRename     = 1 << 8,
            RemoteCopy      = 1 << 9,
            LocalCopy       = 1 << 10,
            GenerateThumbs  = 1 << 11,
            SetSyncTag      = 1 << 12,
            Normalize       = 1 << 13,
            LocalNormalize  = 1 << 14,
            DeleteContainer = 1 << 15,
            ChangeConflict  = 1 << 16,
            FlushPending    = 1 << 17,

            /// <summary>Every action except the transfers; they run on the misc channel.</summary>
            LightweightChangeMask = RemoteMkdir | LocalMkdir | RemoteDelete | LocalDelete | RemoteRename | LocalRename | RemoteCopy | LocalCopy
                                  | GenerateThumbs | SetSyncTag | Normalize | LocalNormalize | DeleteContainer | ChangeConflict | FlushPending,
            AnyChangeMask   = Upload | Download | DownloadInto | LightweightChangeMask,
            /// <summary>Actions writing to the local folder, whose file system events are ignored.</summary>
            LocalChangeMask = Download | DownloadInto | LocalMkdir | LocalDelete | LocalRename | LocalCopy | LocalNormalize | Normalize,
            /// <summary>Actions that bring remote content down to the local folder.</summary>
            AnyRemote       = Download | DownloadInto | LocalMkdir | LocalDelete | LocalRename | LocalCopy | LocalNormalize,
            /// <summary>Actions that send local content up to the cloud.</summary>
            AnyLocal        = Upload | RemoteMkdir | RemoteDelete | RemoteRename | RemoteCopy | Normalize
        }

        static long _lastId;

        public ActionType Action { get; private set; }
        public FrozenFile Source { get; private set; }
        public FrozenFile Destination { get; private set; }
        /// <summary>
        /// Not backed by a tracked database item: no database write, dirty mark or user message.
        /// </summary>
        public bool IsVirtual { get; private set; }
        public long ByteDelta { get; private set; }
        public bool IsPrioritary { get; private set; }
        /// <summary>
        /// A queued change this one waits for.
        /// </summary>
        public Change Parent { get; private set; }
        public long ChangeId { get; private set; }
        /// <summary>
        /// UTC time at which the change was built.
        /// </summary>
        public DateTime CreationDate { get; private set; }

        public Change(ActionType action, FrozenFile source, FrozenFile destination = null, bool isVirtual = false, long byteDelta = 0, bool isPrioritary = false, Change parent = null)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            Action = action;
            Source = source;
            Destination = destination;
            IsVirtual = isVirtual;
            ByteDelta = byteDelta;
            IsPrioritary = isPrioritary;
            Parent = parent;
            ChangeId = Interlocked.Increment(ref _lastId);
            CreationDate = DateTime.UtcNow;
        }
    }
}
