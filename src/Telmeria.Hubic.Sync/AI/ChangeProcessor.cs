/*
 * Carries out a single synchronization Change between the local file system and the hubiC backend,
 * and turns its outcome into a result for the caller. Process first drops changes on paths that a
 * running conflict resolution has locked. It then dispatches on the action to one Do* handler,
 * retries most failures up to five times and maps known errors to user messages. Handlers that
 * succeed update the local database record unless the change is virtual or cancelled. Handlers
 * that find stale state call ResyncFile, which clears caches, queues a later resynchronization and
 * throws. Naming and case conflicts are solved by queuing a remote rename through the
 * ChangeBuffer, while static reservation and conflict sets, shared by every instance, keep other
 * changes off those paths until the rename ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
    /// <summary>
    /// One instance wraps one Change, and Process is its entry point; the static fields below are
    /// the only state shared between instances, so every access to the conflict collections goes
    /// through a lock on _runningConflicts.
    /// </summary>
    internal sealed class ChangeProcessor
    {
        private readonly Change _change;
        /// <summary>
        /// Read from Model.Instance.CurrentAccount once, in the constructor, so a processor keeps
        /// talking to the account that was current when it was built.
        /// </summary>
        private readonly IAccount _backend;
        private readonly CancellationToken _cancelToken;
        /// <summary>
        /// Receives user-facing messages produced outside the returned tuple, such as normalization
        /// renames and solved-conflict warnings.
        /// </summary>
        private readonly IObserver<CoreMessage> _messageDispatcher;
        /// <summary>
        /// Local cache cleared alongside the backend cache in ResyncFile, so both forget a path
        /// whose state turned out stale.
        /// </summary>
        private readonly ICacheHelper _localCacheHelper;
        /// <summary>
        /// Used both to queue follow-up changes (orphan parent folders, conflict renames) and to
        /// watch the progress of those changes through BufferModifications.
        /// </summary>
        private readonly ChangeBuffer _buffer;

        /// <summary>
        /// Local paths held by a running download, local mkdir, rename, copy or conflict
        /// resolution, compared with the platform file system's path comparer; a held path cannot
        /// be reserved again until its reservation is disposed.
        /// </summary>
        private static readonly PathStore _reservedPaths = new PathStore(PlatformManager.Instance.FileSystem.PathComparer);
        /// <summary>
        /// Source and destination of every conflict rename still in flight; Process drops any
        /// change on one of these paths or below one of them.
        /// </summary>
        private static readonly PathSet _runningConflicts = new PathSet();
        /// <summary>
        /// Change ids of the conflict renames themselves, which must pass the conflict check in
        /// Process even though their paths are in _runningConflicts.
        /// </summary>
        private static readonly HashSet<long> _conflictWhiteList = new HashSet<long>();

        /// <summary>
        /// Subclass of UnrecoverableError, so Process's UnrecoverableError catch returns it at once
        /// instead of retrying.
        /// </summary>
        internal class ConflictException : UnrecoverableError
        {
            public ConflictException(string message, Exception inner = null) : base(message, null, inner)
            {
            }
        }

        public ChangeProcessor(Change c, ChangeBuffer buffer, IObserver<CoreMessage> messageDispatcher, ICacheHelper cacheHelper, CancellationToken token)
        {
            _backend = Model.Instance.CurrentAccount;
            _change = c;
            _buffer = buffer;
            _messageDispatcher = messageDispatcher;
            _cancelToken = token;
            _localCacheHelper = cacheHelper;
        }

        /// <summary>
        /// Returns null when the change succeeded, was dropped or failed silently; otherwise
        /// returns the exception to report and an optional CoreMessage for the user.
        /// OperationCanceledException is the only error rethrown to the caller.
        /// </summary>
        public Tuple<Exception, CoreMessage> Process(IObserver<Progress> observer)
        {
            // Checks both paths, and their ancestors, so that a change on a file inside a folder
            // being renamed for a conflict is dropped as well as a change on the folder itself.
            lock (_runningConflicts)
            {
                if (_runningConflicts.Contains(_change.Source) || _runningConflicts.FindAncestor(_change.Source) != null ||
                    _change.Destination != null && (_runningConflicts.Contains(_change.Destination) || _runningConflicts.FindAncestor(_change.Destination) != null))
                {
                    // The rename queued by ResolveConflict touches exactly the locked paths, so
                    // its id is whitelisted to let it through while everything else on those paths
                    // is dropped.
                    if (!_conflictWhiteList.Contains(_change.ChangeId))
                    {
                        Log.Main.Info("Drop {0} on {1} because there is currently a conflict on it.", _change.Action, _change.Source.GetFullPath());
                        return null;
                    }
                }
            }

            // The post-decrement test runs the body for maxTries values 5, 4, 3, 2 and 1, so at
            // most five attempts are made, with no delay between them.
            var maxTries = 5;
            Exception lastError = null;
            while (maxTries-- > 0)
            {
                // Checked before every attempt, so a cancellation between retries ends the loop by
                // throwing OperationCanceledException instead of retrying.
                _cancelToken.ThrowIfCancellationRequested();

                try
                {
                    switch (_change.Action)
                    {
                        case Change.ActionType.RemoteMkdir:
                            DoRemoteMkdir(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.LocalMkdir:
                            DoLocalMkdir(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.RemoteDelete:
                            DoRemoteDelete(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.LocalDelete:
                            DoLocalDelete(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.RemoteRename:
                            DoRemoteRename(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.LocalRename:
                            DoLocalRename(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.RemoteCopy:
                            DoRemoteCopy(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.LocalCopy:
                            DoLocalCopy(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.Upload:
                            DoUpload(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.Download:
                            DoDownload(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.GenerateThumbs:
                            DoGenerateThumbs(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.SetSyncTag:
                            DoSetSyncTag(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.Normalize:
                            DoNormalize(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.LocalNormalize:
                            DoLocalNormalize(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.DownloadInto:
                            DoDownloadInto(_change, observer, _cancelToken);
                            break;
                        case Change.ActionType.DeleteContainer:
                            DoDeleteContainer(_change, observer, _cancelToken);
                            break;
                        default:
                            Log.Main.Error("Change {0} on {1} has not associated handler !", _change.Action, _change.Source.GetFullPath());
                            // Thrown silent, so the catch below only logs it.
                            throw new UnrecoverableError(string.Format("Change {0} on {1} has not associated handler !", _change.Action, _change.Source.GetFullPath()), null, null, true);
                    }

                    // Reaching here means the handler finished without throwing, including
                    // handlers that only log and return early.
                    return null;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown before the broader catches below, so cancellation is never counted
                    // as a failed attempt or turned into a result.
                    throw;
                }
                catch (UnrecoverableError e)
                {
                    // Silent errors are expected outcomes such as a stale file handed to
                    // ResyncFile, so they are only logged; others are reported through their inner
                    // exception when one exists.
                    if (e.Silent)
                    {
                        Log.Main.Info("Operation {0} on {1} failed because: {2}", _change.Action, _change.Source.GetFullPath(), e);
                        return null;
                    }
                    else
                    {
                        return new Tuple<Exception, CoreMessage>(e.InnerException ?? e, null);
                    }
                }
                catch (FileSystemError fsErr)
                {
                    Log.Main.Warn("Got a file system error on {0}: {1}", _change.Source.GetFullPath(), fsErr);
                    // Only the two naming kinds are final here; any other file system error is
                    // stored and the change retried.
                    switch ((fsErr).Kind)
                    {
                        case FileSystemError.ErrorKind.IllegalFileName:
                            // A virtual change has no local file of its own to rename, so the
                            // illegal name is reported to the user as an unsolved conflict
                            // instead.
                            if (_change.IsVirtual)
                            {
                                return new Tuple<Exception, CoreMessage>(fsErr,
                                    CoreMessage.Warning(
                                        string.Format(Translations.UNSOLVED_NAME_ERROR,
                                            (_change.Destination ?? _change.Source).RelativePath),
                                        CoreMessage.WellKnownMessages.UnsolvedConflict,
                                        _change.Destination ?? _change.Source));
                            }
                            else
                            {
                                // The destination carries the name that failed when there is one
                                // (rename, copy); otherwise the source is the offending path.
                                var file = _change.Destination ?? _change.Source;
                                ResolveIllegalName(file);
                                // ResolveIllegalName has already queued a rename to a sanitized
                                // name, so this attempt is ended as a conflict rather than
                                // retried.
                                return new Tuple<Exception, CoreMessage>(
                                    new ConflictException(fsErr.Message, fsErr), null);
                            }
                        // Too-long names are not renamed automatically; the user gets a warning
                        // naming the relative path.
                        case FileSystemError.ErrorKind.TooLongFilName:
                            return new Tuple<Exception, CoreMessage>(fsErr,
                                CoreMessage.Warning(
                                    string.Format(Translations.TOO_LONG_NAME_ERROR,
                                        (_change.Destination ?? _change.Source).RelativePath),
                                    CoreMessage.WellKnownMessages.UnsolvedConflict,
                                    _change.Destination ?? _change.Source));
                        default:
                            lastError = fsErr;
                            continue;
                    }
                }
                catch (StorageError storErr)
                {
                    // Quota errors are final because retrying cannot free space; every other
                    // storage error falls through to another attempt.
                    if (storErr.Kind == StorageError.ErrorKind.QuotaExceeded)
                    {
                        Log.Main.Info("Cannot {0} {1} because quota is exceeded.", _change.Action, _change.Source.GetFullPath());
                        CoreMessage msg = null;
                        // A sync-tag change is housekeeping on the container, so hitting the quota
                        // there returns the error without a quota message for the user.
                        if (!(_change.Action == Change.ActionType.SetSyncTag)) {
                            msg = CoreMessage.Error(Translations.QUOTA_EXCEEDED, CoreMessage.WellKnownMessages.QuotaExceeded);
                        }

                        return new Tuple<Exception, CoreMessage>(storErr, msg);
                    }
                    else
                    {
                        Log.Main.Warn(string.Format("Got exception while processing {0} on {1}: {2}",
                            _change.Action, _change.Source.GetFullPath(), storErr));
                        lastError = storErr;
                    }
                }
                catch (HubicException he)
                {
                    Log.Main.Warn(string.Format("Got exception while processing {0} on {1}: {2}",
                        _change.Action, _change.Source.GetFullPath(), he));
                    lastError = he;
                }
                catch (IOException ioEx)
                {
                    // Keeps the low 16 bits of the HRESULT, the mask being (1 << 16) - 1 = 0xFFFF;
                    // for example 0x80070027 masks to 0x27.
                    var code = Marshal.GetHRForException(ioEx) & ((1 << 16) - 1);
                    // These two codes are treated as a full local disk and reported with the
                    // destination's container path instead of being retried.
                    if (code == 0x27 || code == 0x70)
                    {
                        return new Tuple<Exception, CoreMessage>(
                            new FileSystemError(FileSystemError.ErrorKind.DiskFull), 
                            CoreMessage.Error(string.Format(Translations.DISK_FULL, (_change.Destination ?? _change.Source).Container.LocalPath),
                                 CoreMessage.WellKnownMessages.LocalDiskFull, _change.Destination ?? _change.Source));
                    }
                    else
                    {
                        Log.Main.Warn("Got IOException while processing {0} on {1}, retry operation in some time: {2}", _change.Action, _change.Source.GetFullPath(), ioEx);
                        lastError = ioEx;
                    }
                }
                catch (Exception e)
                {
                    Log.Main.Error(string.Format("Got unknown exception while processing {0} on {1}: {2}",
                        _change.Action, _change.Source.GetFullPath(), e));
                    lastError = e;
                }
            }

            // Reached only after five attempts that each ended in a retryable error; the last of
            // those errors is returned.
            Log.Main.Warn("Got too many errors while processing {0} on {1}.", _change.Action, _change.Source.GetFullPath());
            return new Tuple<Exception, CoreMessage>(lastError, null);
        }

        /// <summary>
        /// Uploads the local file at change.Source to the backend, storing its local creation and
        /// last-write times as object metadata.
        /// </summary>
        private void DoUpload(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Upload: {0} => {1} (size: {2})", change.Source.LocalPath, change.Source.GetFullPath(), change.Source.Size);

            var localInfo = PlatformManager.Instance.FileSystem.Info(change.Source.LocalPath);
            // A missing local file fails silently; a file whose size or write time no longer
            // matches the change is resynchronized, and ResyncFile throws so nothing is uploaded.
            if (!localInfo.Exists)
            {
                throw new UnrecoverableError("local file not found", null, null, true);
            }
            else if (localInfo.Size != change.Source.Size ||
                     !change.Source.LastModifiedDate.IsSameAs(localInfo.LastWriteTimeUtc))
            {
                ResyncFile(change.Source);
            }

            // Opened with ReadWrite and Delete sharing so that the upload does not lock the file
            // against other programs that keep using it.
            using (var stream =
                localInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                try
                {
                    // The dates are written with the "s" sortable format, which TrySetDate reads
                    // back when the file is later downloaded or copied.
                    _backend.Put(stream, change.Source, token, observer,
                        new Dictionary<string, string>
                        {
                            {"hubiclocalcreationdate", localInfo.CreationTimeUtc.ToString("s")},
                            {"hubiclocallastmodified", localInfo.LastWriteTimeUtc.ToString("s")}
                        });
                }
                catch (StorageError ex)
                {
                    // A cache miss means the backend's view of this path is stale; ResyncFile
                    // throws, so the rethrow only runs for other storage errors.
                    if (ex.Kind == StorageError.ErrorKind.CacheMiss)
                        ResyncFile(change.Source, ex);
                    
                    throw;
                }

                // Virtual changes and cancelled runs leave the database untouched, so only a
                // completed real upload records the new state.
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    var file = Model.Instance.PathController.GetFile(change.Source, create: true);
                    // The stored hash and size describe the content now on both sides.
                    file.Hash = change.Source.Hash;
                    file.Size = change.Source.Size;
                    // Uses the local write time read before the upload, the same value sent as
                    // hubiclocallastmodified.
                    file.LastModifiedDate = localInfo.LastWriteTimeUtc;
                    file.LastUploadDate = DateTime.UtcNow;
                    Model.Instance.DBHandler.Update(file);
                }
            }
        }

        /// <summary>
        /// Downloads change.Source into a temporary file next to its local path and moves it into
        /// place, then restores the dates stored in the remote metadata.
        /// </summary>
        private void DoDownload(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Download: {0} => {1} (size: {2})", change.Source.GetFullPath(), change.Source.LocalPath, change.Source.Size);

            // Holds the local path for the whole download; ReservePath throws instead of returning
            // when the path cannot be taken or has a case conflict.
            using (ReservePath(change.Source))
            {
                try
                {
                    var directory = change.Source.LocalPath.GetDirectoryName();
                    var fs = PlatformManager.Instance.FileSystem;
                    var localInfo = fs.Info(change.Source.LocalPath);
                    // A local write newer than the change means the user edited the file after the
                    // change was planned, so the download would overwrite that edit and the file
                    // is resynchronized instead.
                    if (localInfo.Exists && localInfo.LastWriteTimeUtc > change.CreationDate)
                    {
                        ResyncFile(change.Source);
                    }

                    // A missing parent means the file is orphaned; a LocalMkdir for the parent is
                    // queued and this download ends, so a later sync can fetch the file once the
                    // folder exists.
                    if (!fs.Exists(directory))
                    {
                        Log.Main.Warn("Parent directory does not exist for {0}, create it and retry. (probably an orphan file).", change.Source.RelativePath);
                        var file = new FrozenFile(change.Source.RelativePath.GetDirectoryName(), change.Source.Container, null, 0, true, null, DateTime.Now, DateTime.MinValue);
                        var newChange = new Change(Change.ActionType.LocalMkdir, file, null, true);
                        _buffer.Put(newChange);
                        throw new UnrecoverableError("Orphan file.", string.Format(Translations.ILLEGAL_NAME_ERROR, file.RelativePath));
                    }

                    using (var tempFile = new TempFile(change.Source.LocalPath))
                    {
                        try
                        {
                            // Presizes the temporary file to the expected size before the transfer
                            // writes into it.
                            tempFile.Stream.SetLength(change.Source.Size);
                        }
                        catch (OverflowException) {/*will never happen, just remove a warning*/}

                        var meta = _backend.Get(
                            tempFile.Stream,
                            change.Source,
                            token,
                            observer);

                        // Checked again after the transfer because the local file may have been
                        // modified while the download was running.
                        localInfo = fs.Info(change.Source.LocalPath);
                        if (localInfo.Exists && localInfo.LastWriteTimeUtc > change.CreationDate)
                        {
                            ResyncFile(change.Source);
                        }

                        // The move happens only after the second freshness check, so a concurrent
                        // local edit is never replaced by the download.
                        tempFile.MoveToDestination();

                        // FinalName is used instead of the original local path because that is
                        // where the temporary file ended up.
                        var newLocal = fs.Info(tempFile.FinalName);
                        TrySetDate(meta, "hubiclocalcreationdate", d => newLocal.CreationTimeUtc = d);
                        TrySetDate(meta, "hubiclocallastmodified", d => newLocal.LastWriteTimeUtc = d);

                        // The stored last-modified date is the one on disk after the metadata
                        // dates were applied.
                        if (!change.IsVirtual && !token.IsCancellationRequested)
                        {
                            var file = Model.Instance.PathController.GetFile(change.Source, create: true);
                            file.Hash = change.Source.Hash;
                            file.Size = change.Source.Size;
                            file.LastModifiedDate = newLocal.LastWriteTimeUtc;
                            Model.Instance.DBHandler.Update(file);
                        }
                    }

                }
                catch (FileSystemError e)
                {
                    // An existing object or a file held by another process is turned into an
                    // UnrecoverableError, so Process does not retry it; other file system errors
                    // go back to Process as they are.
                    if (e.Kind == FileSystemError.ErrorKind.ObjectAlreadyExists ||
                        e.Kind == FileSystemError.ErrorKind.FileInUse)
                    {
                        throw new UnrecoverableError(e, true);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Downloads change.Source into change.Destination without reserving the path or touching
        /// the database, creating the parent folder directly instead of queuing a LocalMkdir.
        /// </summary>
        private void DoDownloadInto(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Download: {0} => {1} (size: {2})", change.Source.GetFullPath(), change.Destination.LocalPath, change.Source.Size);

            var directory = change.Destination.LocalPath.GetDirectoryName();
            var fs = PlatformManager.Instance.FileSystem;

            if (!fs.Exists(directory))
            {
                Log.Main.Error("The parent of {0} does not exist, create it.", change.Destination.LocalPath);
                fs.Mkdir(directory);
            }

            TempFile tempFile = null;
            try
            {
                tempFile = new TempFile(change.Destination.LocalPath);
            }
            catch (FileSystemError e)
            {
                // On an illegal name only the last path element is sanitized, and the download
                // goes to that sanitized name in the same folder.
                if (e.Kind == FileSystemError.ErrorKind.IllegalFileName)
                {
                    var items = change.Destination.LocalPath.SplitLastElement();
                    tempFile = new TempFile(items.Item1.Combine(fs.SanitizeFileName(items.Item2)));
                }
                else
                {
                    throw;
                }

            }

            using (tempFile)
            {
                try
                {
                    // Presizes the temporary file to the expected size, as in DoDownload.
                    tempFile.Stream.SetLength(change.Source.Size);
                }
                catch (OverflowException) {/*will never happen, just remove a warning*/}

                var meta = _backend.Get(
                    tempFile.Stream,
                    change.Source,
                    token,
                    observer);

                // Unlike DoDownload there is no freshness check before replacing the destination.
                tempFile.MoveToDestination();

                var newLocal = fs.Info(tempFile.FinalName);
                TrySetDate(meta, "hubiclocalcreationdate", d => newLocal.CreationTimeUtc = d);
                TrySetDate(meta, "hubiclocallastmodified", d => newLocal.LastWriteTimeUtc = d);
            }
        }

        /// <summary>
        /// Creates the folder on the backend when it exists locally or the change is virtual; for a
        /// non-virtual change with no local folder an InvalidOperationException is thrown, which
        /// Process treats as a retryable unknown error.
        /// </summary>
        private void DoRemoteMkdir(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            var fs = PlatformManager.Instance.FileSystem;
            if (change.IsVirtual || fs.Exists(change.Source.LocalPath))
            {
                Log.Main.Info("Remote mkdir: {0} (for {1})", change.Source.GetFullPath(), change.Source.LocalPath);

                if (change.IsVirtual)
                {
                    //When deleted from Hubic (virtual change), it may also be because an already existing file
                    // with the same name exists where we want to create our folder...
                    var existing = _backend.Exists(change.Source, token);
                    // A file at the same remote path would be replaced by the folder, so the path
                    // is queued for resynchronization and the change ends silently.
                    if (existing != null && !existing.Folder)
                    {
                        var message = $"Cannot create {change.Source.GetFullPath()} folder on remote because it would overwrite an existing file !";
                        Model.Instance.QueueSynchronization(change.Source);
                        throw new UnrecoverableError(message, null, null, true);
                    }
                }
                _backend.Mkdir(change.Source, token);

                // Records the local folder's write time and the upload time for the created
                // folder.
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    var file = Model.Instance.PathController.GetFile(change.Source, create: true);
                    file.LastModifiedDate = fs.Info(change.Source.LocalPath).LastWriteTimeUtc;
                    file.LastUploadDate = DateTime.UtcNow;
                    Model.Instance.DBHandler.Update(file);
                }
            }
            else
            {
                throw new InvalidOperationException(string.Format("Cannot create {0} because it does not exist locally.", change.Source.GetFullPath()));
            }
        }

        /// <summary>
        /// Creates the local folder under a path reservation, so no other reserving handler works
        /// on the same path meanwhile.
        /// </summary>
        private void DoLocalMkdir(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Local mkdir: {0} (for {1})", change.Source.LocalPath, change.Source.GetFullPath());

            var fs = PlatformManager.Instance.FileSystem;
            using (ReservePath(change.Source))
            {
                fs.Mkdir(change.Source.LocalPath);
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    var file = Model.Instance.PathController.GetFile(change.Source, create: true);
                    file.LastModifiedDate = fs.Info(change.Source.LocalPath).LastWriteTimeUtc;
                    Model.Instance.DBHandler.Update(file);
                }
            }
        }

        /// <summary>
        /// Deletes change.Source on the backend and then its database record, unless a real local
        /// copy with exactly the same path still exists.
        /// </summary>
        private void DoRemoteDelete(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Remote delete: {0} (for {1}, size: {2})", change.Source.GetFullPath(), change.Source.LocalPath, change.Source.Size);

            var fs = PlatformManager.Instance.FileSystem;
            // GetPhysicalPath returning the same string means the local item matches the path
            // exactly, case included, so the remote delete is skipped and left for a later check.
            if (!change.IsVirtual && fs.Exists(change.Source.LocalPath) &&
                fs.GetPhysicalPath(change.Source.LocalPath) == change.Source.LocalPath)
            {
                // a local version exists with the same path, we delete the remote version due to case conflict.
                Log.Main.Warn("Skip delete on {0} because local file exists, need to re-check this.",
                    change.Source.GetFullPath());
                return;
            }
            _backend.Delete(change.Source, token);

            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                try
                {
                    // The lookup passes false for create, so a missing record raises
                    // HubicFileNotFoundException, which is ignored below.
                    Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(change.Source, false, true));
                }
                catch (RootPathController.HubicFileNotFoundException) { } //File must not exist in db, just ignore.
            }
        }

        /// <summary>
        /// Deletes the local item, through the recycle bin when the global option asks for it, and
        /// then its database record.
        /// </summary>
        private void DoLocalDelete(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Local delete: {0} (for {1}, size: {2})", change.Source.LocalPath, change.Source.GetFullPath(), change.Source.Size);

            var vfs = PlatformManager.Instance.FileSystem;
            try
            {
                // The first attempt is non-recursive, so a folder holding user files is not
                // removed by accident.
                vfs.Delete(change.Source.LocalPath, false, GlobalOptions.Instance.UseRecycleBin);
            }
            catch (FileSystemError e)
            {
                if (e.Kind == FileSystemError.ErrorKind.DirectoryNotEmpty)
                {
                    var content = vfs.List(change.Source.LocalPath);
                    // All is true for an empty listing, so a folder that became empty after the
                    // first attempt is deleted recursively; a folder with only system metadata
                    // files is deleted the same way.
                    if (content.All(f => PlatformManager.Instance.SystemMetaFiles.Contains(f.FullName.GetFileName(), vfs.PathComparer)))
                    {
                        vfs.Delete(change.Source.LocalPath, true, GlobalOptions.Instance.UseRecycleBin);
                    }
                    else
                    {
                        Log.Main.Info("Cannot delete {0} because it is not empty. Re-sync it.", change.Source.LocalPath);
                        // A folder with other content is kept and resynchronized so its content
                        // can be examined again.
                        Model.Instance.QueueSynchronization(change.Source);
                    }
                }
                else
                {
                    throw;
                }
            }

            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                try
                {
                    Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(change.Source, false, true));
                }
                catch (RootPathController.HubicFileNotFoundException) { } //File must not exist in db, just ignore.
            }
        }

        /// <summary>
        /// Moves change.Source to change.Destination on the backend and moves the database record
        /// to the destination path.
        /// </summary>
        private void DoRemoteRename(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Remote rename: {0} => {1} (for {2} => {3})", change.Source.GetFullPath(), change.Destination.GetFullPath(), change.Source.LocalPath, change.Destination.LocalPath);

            var localInfo = PlatformManager.Instance.FileSystem.Info(change.Destination.LocalPath);
            // The local item must already sit at the destination for a real rename; its info is
            // also reused for the stored write time.
            if (!change.IsVirtual && !localInfo.Exists)
            {
                throw new UnrecoverableError("Local file does not exists.", null, null, true);
            }

            try
            {
                _backend.Move(change.Source, change.Destination, token);
            }
            catch (StorageError e)
            {
                // A missing source or a cache miss means the remote state differs from what was
                // planned; ResyncFile throws, so the rethrow only runs for other storage errors.
                if (e.Kind == StorageError.ErrorKind.FileNotFound ||
                    e.Kind == StorageError.ErrorKind.CacheMiss)
                {
                    Log.Main.Info("Source file {0} has changed, re-sync it", change.Source.GetFullPath());
                    ResyncFile(change.Source, e);
                }

                throw;
            }

            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                try
                {
                    // The old record is removed before the destination record is inserted, so the
                    // database does not hold both paths.
                    Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(change.Source, false, true));
                }
                catch (RootPathController.HubicFileNotFoundException) { } //File must not exist in db, just ignore.

                var file = Model.Instance.PathController.GetFile(change.Destination, true);
                file.LastModifiedDate = localInfo.LastWriteTimeUtc;
                file.LastUploadDate = DateTime.Now;
                Model.Instance.DBHandler.Insert(file, true);
            }
        }

        /// <summary>
        /// Moves the local file under a reservation of the destination path, then moves its
        /// database record.
        /// </summary>
        private void DoLocalRename(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Local rename: {0} => {1} (for {2} => {3})", change.Source.LocalPath, change.Destination.LocalPath, change.Source.GetFullPath(), change.Destination.GetFullPath());

            using (ReservePath(change.Destination))
            {
                System.IO.File.Move(change.Source.LocalPath, change.Destination.LocalPath);
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    try
                    {
                        Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(change.Source, false, true));
                    }
                    catch (RootPathController.HubicFileNotFoundException) { } //File must not exist in db, just ignore.

                    var file = Model.Instance.PathController.GetFile(change.Destination, create: true);
                    file.LastModifiedDate = PlatformManager.Instance.FileSystem.Info(change.Destination.LocalPath).LastWriteTimeUtc;
                    file.LastUploadDate = DateTime.Now;
                    Model.Instance.DBHandler.Insert(file, true);
                }
            }
        }

        /// <summary>
        /// Copies change.Source to change.Destination on the backend, carrying the local
        /// destination's dates as metadata when it exists.
        /// </summary>
        private void DoRemoteCopy(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Remote copy: {0} => {1} (for {2} => {3})", change.Source.GetFullPath(), change.Destination.GetFullPath(), change.Source.LocalPath, change.Destination.LocalPath);

            var localInfo = PlatformManager.Instance.FileSystem.Info(change.Destination.LocalPath);

            var meta = new Dictionary<string, string>(2);

            // For a virtual change with no local destination, the copy is still made but with
            // empty metadata.
            if(localInfo.Exists)
            {
                meta["hubiclocalcreationdate"] = localInfo.CreationTimeUtc.ToString("s");
                meta["hubiclocallastmodified"] = localInfo.LastWriteTimeUtc.ToString("s");
            }
            else if (!change.IsVirtual)
            {
                throw new UnrecoverableError("Local file does not exists.", null, null, true);
            }

            try
            {
                _backend.Copy(change.Source, change.Destination, token, meta);
            }
            catch (StorageError e)
            {
                if (e.Kind == StorageError.ErrorKind.FileNotFound ||
                    e.Kind == StorageError.ErrorKind.CacheMiss)
                {
                    Log.Main.Info("Source file {0} has changed, re-sync it", change.Source.GetFullPath());
                    ResyncFile(change.Source, e);
                }

                throw;
            }

            if (!change.IsVirtual && !_cancelToken.IsCancellationRequested)
            {
                var file = Model.Instance.PathController.GetFile(change.Destination, create: true);
                file.LastModifiedDate = localInfo.LastWriteTimeUtc;
                file.LastUploadDate = DateTime.Now;
                Model.Instance.DBHandler.Insert(file, true);
            }
        }

        /// <summary>
        /// Copies the local file under a reservation of the destination, then applies the remote
        /// destination's stored dates to it when the remote object exists.
        /// </summary>
        private void DoLocalCopy(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Info("Local copy: {0} => {1} (for {2} => {3})", change.Source.LocalPath, change.Destination.LocalPath, change.Source.GetFullPath(), change.Destination.GetFullPath());

            using (ReservePath(change.Destination))
            {
                var fs = PlatformManager.Instance.FileSystem;
                fs.Copy(change.Source.LocalPath, change.Destination.LocalPath);

                var meta = new Dictionary<string, string>();
                // Exists fills meta with the remote object's metadata; when it returns null no
                // dates are applied and the copy keeps its own.
                if (_backend.Exists(change.Destination, token, meta) != null)
                {
                    var localInfo = fs.Info(change.Destination.LocalPath);
                    TrySetDate(meta, "hubiclocalcreationdate", d => localInfo.CreationTimeUtc = d);
                    TrySetDate(meta, "hubiclocallastmodified", d => localInfo.LastWriteTimeUtc = d);
                }

                if (!change.IsVirtual && !_cancelToken.IsCancellationRequested)
                {
                    var file = Model.Instance.PathController.GetFile(change.Destination, create: true);
                    file.LastModifiedDate = PlatformManager.Instance.FileSystem.Info(change.Destination.LocalPath).LastWriteTimeUtc;
                    file.LastUploadDate = DateTime.Now;
                    Model.Instance.DBHandler.Insert(file, true);
                }
            }
        }

        private void DoGenerateThumbs(Change change, IObserver<Progress> observer, CancellationToken token)
        {
            Log.Main.Warn("This operation is deprecated and should not be called.", change.Source.GetFullPath());
        }

        /// <summary>
        /// Writes the container-level metadata that marks a synchronization or desktop backup; the
        /// "o" format keeps the UTC offset in the stored text.
        /// </summary>
        private void DoSetSyncTag(Change c, IObserver<Progress> observer, CancellationToken cancellationToken)
        {
            Log.Main.Info("Set synchronization tag on {0}.", c.Source.IContainer.Name);
            var meta = new Dictionary<string, string>(2);
            switch (c.Source.IContainer.Kind)
            {
                case ContainerKind.Synchronization:
                    // The key is specific to this organization, so several installations can each
                    // keep their own last-sync date on a shared container.
                    meta[Interface.Constant.Backend.SYNCFOLDER_LASTSYNC_PREFIX + GlobalOptions.Instance.OrganizationUuid] = DateTime.UtcNow.ToString("o");
                    break;
                case ContainerKind.DesktopBackup:
                    meta["Hubic-DeskBackup-StartDate"] = DateTime.UtcNow.ToString("o");
                    // Stored as a null value next to the new start date.
                    meta["Hubic-DeskBackup-LastBackupDate"] = null;
                    break;
                default:
                    // Unknown container kinds are skipped.
                    return; //DeskBackupCloud root cannot be synchronized.
            }

            _backend.AddContainerMetadata(c.Source.IContainer, cancellationToken, meta);
        }

        /// <summary>
        /// Normalizes the name on the backend first, then does the same locally when the local item
        /// exists, reusing DoLocalNormalize.
        /// </summary>
        void DoNormalize(Change c, IObserver<Progress> observer, CancellationToken cancelToken)
        {
            Log.Main.Info("Normalize name of {0}.", c.Source.GetFullPath());
            _backend.Normalize(c.Source, cancelToken);

            if (PlatformManager.Instance.FileSystem.Exists(c.Source.LocalPath))
            {
                DoLocalNormalize(c, observer, cancelToken);
            }
        }

        void DoLocalNormalize(Change c, IObserver<Progress> observer, CancellationToken cancelToken)
        {
            var vfs = PlatformManager.Instance.FileSystem;
            // Nothing is done on file systems that do not need it; only a change that asked for
            // local normalization directly is logged as an error.
            if (!vfs.NeedsNormalization)
            {
                if (c.Action == Change.ActionType.LocalNormalize)
                {
                    Log.Main.Error("Asked to normalize {0} but this FS does not need normalization. Do nothing.", c.Source.GetFullPath());
                }
                return;
            }

            var localInfo = vfs.Info(c.Source.LocalPath);

            var localPath = c.Source.LocalPath;
            // FormC composes combining sequences; for example the two code points "e" plus a
            // combining acute accent become the single code point "é".
            var normalized = localPath.Normalize(NormalizationForm.FormC);
            // Folders are not moved: an NFC folder is created next to the original and the
            // original is removed only when it holds nothing but system metadata files.
            if (localInfo.Folder)
            {
                if (!vfs.Exists(normalized))
                {
                    Log.Main.Info("Create NFC equivalent folder of {0}.", c.Source.GetFullPath());
                    vfs.Mkdir(normalized);
                }

                var content = vfs.List(c.Source.LocalPath);
                if (content.All(f => PlatformManager.Instance.SystemMetaFiles.Contains(f.FullName.GetFileName(), vfs.PathComparer)))
                {
                    Log.Main.Info("Delete leftover empty folder {0} (not NFC normalized).", c.Source.LocalPath);
                    vfs.Delete(c.Source.LocalPath, true, false);
                }
                else
                {
                    // A non-empty unnormalized folder is left in place and reported with a message
                    // for the user.
                    throw new UnrecoverableError(string.Format("Folder {0} (not NFC) cannot be deleted because it is not empty.", c.Source.GetFullPath()),
                        string.Format(Translations.IGNORE_UNNORMAILZED_ITEM, c.Source.RelativePath));
                }

            }
            else
            {
                var dirname = normalized.GetDirectoryName();
                // The parent is created first because normalizing the full path can change folder
                // names as well as the file name.
                if (!vfs.Exists(dirname))
                {
                    vfs.Mkdir(dirname);
                }

                // When the NFC name is already taken, FindConflictingName picks a conflict-style
                // name that does not exist in the folder, and the user is warned of the rename.
                if (vfs.Exists(normalized))
                {
                    var normalizedName = PathUtils.FindConflictingName(Translations.CONFLICT_KIND_NAME, normalized.GetFileName(), localInfo.Folder, n => !PlatformManager.Instance.FileSystem.Exists(PathUtils.Combine(dirname, n)));
                    Log.Main.Info("Cannot normalize {0} to its NFC equivalent, rename it to {1}.", c.Source.GetFullPath(), normalizedName);
                    vfs.Move(localPath, PathUtils.Combine(dirname, normalizedName));
                    _messageDispatcher.OnNext(CoreMessage.Warning(string.Format(Translations.LOCAL_NORMALIZATION_CONFLICT, c.Source.RelativePath, normalizedName), CoreMessage.WellKnownMessages.Normalization, c.Source));
                }
                else
                {
                    Log.Main.Info("Normalize name of {0} to its NFC equivalent.", c.Source.GetFullPath());
                    vfs.Move(localPath, normalized);
                }
            }
        }

        /// <summary>
        /// Deletes the whole container and everything in it on the backend, reporting progress to
        /// the observer.
        /// </summary>
        public void DoDeleteContainer(Change c, IObserver<Progress> observer, CancellationToken cancelToken)
        {
            Log.Main.Info("Delete container {0}.", c.Source.IContainer.Name);
            _backend.DeleteContainerRecursively(c.Source.IContainer, cancelToken, observer);
        }

        /// <summary>
        /// Handles a local path that differs only in case from an existing one, keeping the same
        /// file name as the base for the conflict name.
        /// </summary>
        private void ResolveCaseConflict(FrozenFile f)
        {
            var name = f.RelativePath.GetFileName();
            ResolveConflict(f, name, Translations.CONFLICT_KIND_CASE, CoreMessage.Warning(string.Format(Translations.CASE_CONFLICT_ERROR, name), CoreMessage.WellKnownMessages.SolvedConflict, f));
        }

        /// <summary>
        /// Starts from the file system's sanitized form of the name, so the new remote name is also
        /// legal locally.
        /// </summary>
        private void ResolveIllegalName(FrozenFile f)
        {
            var name = f.RelativePath.GetFileName();
            ResolveConflict(f, PlatformManager.Instance.FileSystem.SanitizeFileName(name), Translations.CONFLICT_KIND_NAME, CoreMessage.Warning(string.Format(Translations.ILLEGAL_NAME_ERROR, name), CoreMessage.WellKnownMessages.SolvedConflict, f));
        }

        /// <summary>
        /// Picks a free name next to f, queues a virtual remote rename of f to it, and locks both
        /// paths against other changes until that rename is done or failed.
        /// </summary>
        private void ResolveConflict(FrozenFile f, string resolvedFileName, string conflictPrefix, CoreMessage message)
        {
            var relativeDirName = f.RelativePath.GetDirectoryName();
            var dirName = PathUtils.Combine(f.Container.LocalPath, relativeDirName);

            IDisposable reservation = null;

            // A candidate is accepted only if it is absent locally, absent on the backend and can
            // be reserved; the reservation of the accepted name is kept in reservation until the
            // rename ends.
            var name = PathUtils.FindConflictingName(conflictPrefix, resolvedFileName, f.Folder,
                n =>
                {
                    var local = PathUtils.Combine(dirName, n);
                    var remote = new StorableObjectDescriptor(f.IContainer, PathUtils.Combine(relativeDirName, n), false, null, -1, "application/octet-stream");
                    return !PlatformManager.Instance.FileSystem.Exists(local)
                        && _backend.Exists(remote, CancellationToken.None) == null
                        && _reservedPaths.TryReserve(local, out reservation);
                });

            // The destination copies every attribute of f except its path.
            var destination = new FrozenFile(PathUtils.Combine(relativeDirName, name), f.Container, f.Hash, f.Size, f.Folder, f.MimeType, f.LastModifiedDate);

            Log.Main.Info("Got a naming conflict on {0} => rename it remotely to {1}", f.GetFullPath(), destination.GetFullPath());
            var change = new Change(Change.ActionType.RemoteRename, f, destination, true);
            // Registered before the rename is queued, so Process drops other changes on either
            // path from this point on, while the whitelisted id lets the rename itself through.
            lock (_runningConflicts)
            {
                _runningConflicts.Add(f);
                _runningConflicts.Add(destination);
                _conflictWhiteList.Add(change.ChangeId);
            }

            // Waits for the first buffer event that marks this rename done or failed; Take(1)
            // completes the sequence so the Finally cleanup runs once.
            _buffer.BufferModifications.Where(c => (c.Item1 & (ChangeGraph.ChangeKind.Done | ChangeGraph.ChangeKind.FailureFlag)) != 0 && c.Item2 == change).Take(1).Finally(
                () =>
                {
                    // Also run when the synchronization is cancelled before the rename ends, so the
                    // paths never stay reserved and blocked; releasing the reservation lets the
                    // resync queued on completion download the renamed path under its new name.
                    reservation.Dispose();
                    lock (_runningConflicts)
                    {
                        _runningConflicts.Remove(f);
                        _runningConflicts.Remove(destination);
                        _conflictWhiteList.Remove(change.ChangeId);
                    }
                }).Subscribe(
                c =>
                {
                    // Runs only when the rename reached its done or failure event, telling the
                    // user and resynchronizing the new path.
                    _messageDispatcher.OnNext(message);
                    Model.Instance.QueueSynchronization(destination);
                }, _cancelToken);

            // Queued after subscribing, so a completion reported soon after queuing is still
            // observed.
            _buffer.Put(change);
        }

        /// <summary>
        /// Returns a disposable that holds f's local path, or throws when the path cannot be used;
        /// callers keep it in a using block for the whole operation.
        /// </summary>
        private IDisposable ReservePath(FrozenFile f)
        {
            lock (this)
            {
                var path = f.LocalPath;
                try
                {
                    var info = PlatformManager.Instance.FileSystem.Info(f.LocalPath);
                    IDisposable reservation = null;
                    // A path that does not exist yet and is not held by another operation is
                    // reserved and returned.
                    if (!info.Exists && _reservedPaths.TryReserve(path, out reservation))
                        return reservation;
                    var physicalPath = PlatformManager.Instance.FileSystem.GetPhysicalPath(info.FullName);
                    // The item exists with exactly this spelling, case included, so there is
                    // nothing to reserve and an empty disposable is returned.
                    if (physicalPath == info.FullName)
                        return Disposable.Empty;
                    // Same file name but a different physical path means the case differs in a
                    // parent folder, which is skipped silently instead of renamed.
                    if (physicalPath != null && info.GetFileName() == physicalPath.GetFileName())
                    {
                        Log.Main.Warn("Got a case conflict in a parent of {0}, skip it.", physicalPath);
                        throw new UnrecoverableError("incorrect file name", null, null, true);
                    }
                    else
                    {
                        // Otherwise the item itself clashes by case with an existing one; a
                        // conflict rename is queued and this operation ends with
                        // ConflictException.
                        ResolveCaseConflict(f);
                        throw new ConflictException("Got case conflict on " + f.GetFullPath());
                    }
                }
                catch (UnrecoverableError) { throw; }
                catch (Exception e)
                {
                    Log.Main.Error("Got unknown exception for {0}: {1}", path, e);
                }

                throw new UnrecoverableError("incorrect file name", null, null, true);
            }
        }

        /// <summary>
        /// Always throws, so callers use it to abort the current operation after discarding cached
        /// state for f and scheduling a resync five seconds later.
        /// </summary>
        private void ResyncFile(FrozenFile f, HubicException inner = null)
        {
            _backend.CacheHelper.Delete(f.IContainer, f.RelativePath);
            _localCacheHelper.Delete(f.IContainer, f.RelativePath);
            ThreadPoolScheduler.Instance.Schedule(TimeSpan.FromSeconds(5), () => Model.Instance.QueueSynchronization(f));
            // When a backend error caused the resync, it is wrapped so that Process reports it as
            // the inner exception.
            if (inner != null)
                throw new UnrecoverableError(inner, true);
            throw new UnrecoverableError("File changed, re-sync it.", null, null, true);
        }


        /// <summary>
        /// Copies one date from backend metadata through setter; a missing key or an unparseable
        /// value is logged and skipped, never thrown.
        /// </summary>
        private static void TrySetDate(IDictionary<string, string> meta, string key, Action<DateTime> setter)
        {
            string dateStr;
            if (!meta.TryGetValue(key, out dateStr))
            {
                Log.Main.Debug("Cannot set local date {0}: meta not found", key);
            }
            else
            {
                DateTime date;
                // Values written with the "s" format carry no offset, so AssumeUniversal reads
                // them as UTC and AdjustToUniversal keeps the result in UTC before it is applied.
                if (!DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out date))
                {
                    Log.Main.Error("Cannot set local date {0}: error while parsing value ({1})", key, dateStr);
                }
                else
                {
                    setter(date);
                }
            }
        }
    }
}
