using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
	internal class Indexer
	{
		private Synchronizer _synchronizer;
		private ICacheHelper _localCacheHelper;
		private IObserver<CoreMessage> _messagesDispatcher;

		private class LocalIndexRootNotFoundException : Exception {}

		private struct DirEnumerator
		{
			public FrozenFile Parent;
			public string SlashedPath;
			public LookAheadEnumerator<IFileInfo> Entries;
		}

		public Indexer(Synchronizer synchronizer, ICacheHelper cache, IObserver<CoreMessage> messagesDispatcher)
		{
			_synchronizer = synchronizer;
			_localCacheHelper = cache;
			_messagesDispatcher = messagesDispatcher;
		}

		/**
		* This method performs an index of the local FS and the remote storage to detect
		* any modification not detected by the REI. It works as follows:
		* 
		* 1. For each remote entry, we check if
		*		- there is a corresponding local file
		*		- it has the same size
		*		- is should also have the same hash, but we don't check
		*		the hash, content is considered unchanged if size and modification
		*		date are same
		*		- the last modified date of the file is the same.
		*	If at least one of these conditions isn't met, we assume the versions
		*	are not the same and try to "synchornize" them directly by
		*		- downloading remote version
		*			- is the last modified date has changed, we enqueue a
		*			synchronization event, which will fail due to date
		*			mismatch
		*			- if it hasn't, we trigger a download, forcing the rewriting
		*			of locally changed files
		*		- deleting the local file
		*		- uploading the local file
		*	For each object in the remote file list, a REI event is triggered to
		*	ensure the database is filled with remote entries.
		*
		* 2. For each entry in the database but not in the remote storage, we check that it is
		* still on the local storage. If it isn't, it has been deleted remotely and
		* must therefore be deleted locally. Otherwise, it should be uploaded to remote storage.
		*
		* 3. For each local entry not in the database, we check if how it has been added. If the
		* parent folder has been changed since last synchronization, the file has been created
		* while client was offline (or everything went wrong), and must therefore be uploaded
		* to remote storage. Otherwise, it has been deleted remotely and should therefore be deleted locally.
		*/
		public void SyncIndex(IStorableObject obj, ElementPipeline sink, CancellationToken token)
		{
			// The cast assumes the container for this name is a SynchronizedDir.
			var sync = (SynchronizedDir) Model.Instance.PathController.GetContainerByName(obj.IContainer.Name);
			Func<bool> preIndexCheck = () => {
				if (!sync.IsActive) {
					return false;
				}

				if (!sync.IsConsistent) {
					Log.Main.Warn("Synchronization {0} has never been synced. Synchronize it from scratch.", sync.Name);
					// An inconsistent sync is flushed; for a sub-path the whole sync is queued
					// instead, since a partial index cannot rebuild it.
					sync.FlushFiles();

					if (!String.IsNullOrEmpty(obj.RelativePath)) {
						_synchronizer.QueueSynchronization(sync.File);
						return false;
					}
				}

				if (!sync.CheckHealth()) {
					_messagesDispatcher.OnNext(CoreMessage.Error(String.Format(Translations.INDEX_WHOLE_FAILED, sync.LocalPath, Translations.INDEX_SYNC_NOT_FOUND), CoreMessage.WellKnownMessages.IndexationGeneralError, sync.File));
					return false;
				}
					
				return true;
			};

			try {
				InternalIndex(obj, sync, sink, token, preIndexCheck);
			}
			catch (Exception ex) {
				Log.Main.Warn("Got an error during synchonization of {0}: {1}", sync.Name, ex);
			}
		}

		public void BackupIndex(IStorableObject obj, ElementPipeline sink, CancellationToken token)
		{
			BackupDir backup;

			try {
				backup = (BackupDir) Model.Instance.PathController.GetContainerByName(obj.IContainer.Name);

				// Backups not owned by this client are skipped silently.
				if (!backup.Owned) {
					return;
				}
			}
			catch (RootPathController.SynchronizationDirNotFoundException) {
				Log.Main.Warn("Drop backup update for {0}: the backup does not exist anymore.", obj.IContainer.Name);
				return;
			}

			// Check consistency, i.e. the local backup still exists locally
			var dir = PlatformManager.Instance.FileSystem.Info(backup.LocalPath);
			if (!dir.Exists || !dir.Folder) {
				_messagesDispatcher.OnNext(CoreMessage.Error(
					String.Format(Translations.BACKUP_MISSING_FOLDER, backup.DisplayName), 
					CoreMessage.WellKnownMessages.IndexationError, 
					backup.File));

				// A missing local folder triggers a container resync instead of an index.
				Model.Instance.TriggerResyncContainers();

				return;
			}

			Func<bool> preIndexCheck = () => {
				try {
					if (!backup.CheckOwnership(token)) {
						_messagesDispatcher.OnNext(CoreMessage.Error(
							String.Format(Translations.BACKUP_DISOWNED_MSG, backup.DisplayName), 
							CoreMessage.WellKnownMessages.BackupDetached, 
							backup.File));

						return false;
					}

					// LastBackup is cleared before indexing; the SetSyncTag change is pushed
					// first, before any file change.
					backup.LastBackup = null;

					// Set SyncDir tag, but don't propagate changes... yet
					sink.PushChanges(new Change(Change.ActionType.SetSyncTag, backup.File));
					return true;
				}
				catch (StorageError ex) {
					// Only a missing container or object is handled here; other storage errors are rethrown to
					// InternalIndex.
					if (ex.Kind == StorageError.ErrorKind.ContainerMissing || ex.Kind == StorageError.ErrorKind.FileNotFound) {
						Model.Instance.TriggerResyncContainers();

						_messagesDispatcher.OnNext(CoreMessage.Error(
							String.Format(Translations.BACKUP_MISSING_CONTAINER, backup.DisplayName), 
							CoreMessage.WellKnownMessages.IndexationError, 
							backup.File));
					}
					else {
						throw;
					}

					return false;
				}
			};

			try {
				InternalIndex(obj, backup, sink, token, preIndexCheck);
			}
			catch (Exception ex) {
				// Schedule a retry in 3 minutes
				var retryAt = DateTime.UtcNow.Add(TimeSpan.FromMinutes(3));
				Log.Main.Warn("Got an error during synchonization of {0}, a retry will be attempted at {1}: {2}", backup.Name, retryAt.ToLocalTime(), ex);

				// Notify user
				_messagesDispatcher.OnNext(CoreMessage.Warning(
					String.Format(Translations.BACKUP_UPDATE_FAILED, backup.DisplayName), 
					CoreMessage.WellKnownMessages.BackupFinished, 
					backup.File));

				Model.Instance.BackupScheduler.ScheduleBackup(backup, retryAt);
			}
		}

		private void InternalIndex(IStorableObject obj, LocalContainer cont, ElementPipeline sink, 
			CancellationToken token, Func<bool> preIndexCheck)
		{
			Log.Main.Debug("Index {0}", obj.GetFullPath());

			var account = Model.Instance.CurrentAccount;

			if (account == null) {
				return;
			}

			try {
				// The check runs inside the try so its network and storage errors get the same
				// reporting as the index itself.
				if (!preIndexCheck()) {
					return;
				}

				var filter = cont.Filter;
				Func<string, bool> excludeFilter = p => filter.IsMatch(p);
				var localEnumerable = EnumerateLocalFiles(cont, obj, excludeFilter);
				var dbEnumerable = EnumerateDatabaseFiles(cont, obj, excludeFilter);
				var remoteEnumerable = EnumerateRemoteFiles(account, obj, excludeFilter, token);

				foreach (var change in GetChanges(cont, localEnumerable, dbEnumerable, remoteEnumerable, account, token)) {
					sink.PushChanges(change);
				}
				// The full collection runs once the merge has finished, after all enumerators are
				// released.
				GC.Collect();
			}
			catch (UnauthorizedAccessException ex) {
				Log.Main.Warn("Got UnauthorizedAccessException, sync folder {0} may be missing: {1}", cont.LocalPath, ex);
				_messagesDispatcher.OnNext(CoreMessage.Warning(
					String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, Translations.INDEX_UNAUTHORIZED), 
					CoreMessage.WellKnownMessages.IndexationGeneralError, 
					cont.File));
			}
			catch (NetworkError ex) {
				if (ex.Kind == NetworkError.ErrorKind.ProxyError) {
					_messagesDispatcher.OnNext(CoreMessage.Warning(
						String.Format(Translations.INDEX_WHOLE_FAILED_NO_RETRY, cont.LocalPath, ex.LocalizedMessage ?? Translations.PROXY_AUTH_ERROR), 
						CoreMessage.WellKnownMessages.IndexationGeneralError, 
						cont.File));
				}
				else {
					throw;
				}
			}
			catch (FileSystemError ex) {
				// RedirectToHubic is rethrown so the caller handles it rather than showing it as
				// an index failure.
				if (ex.Kind == FileSystemError.ErrorKind.RedirectToHubic) {
					throw;
				}

				Log.Main.Error("Got FS exception during synchronization of {0}: {1}", cont.LocalPath, ex);
				_messagesDispatcher.OnNext(CoreMessage.Warning(
					String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, ex.Message), 
					CoreMessage.WellKnownMessages.IndexationGeneralError, 
					cont.File));
			}
			catch (StorageError ex) {
				// Failed to communicate with server
				if (ex.Kind == StorageError.ErrorKind.OutdatedSoftware) {
					_messagesDispatcher.OnNext(CoreMessage.Error(
						Translations.VERSION_ERROR, 
						CoreMessage.WellKnownMessages.UpgradeNeeded));
				}
				else {
					Log.Main.Error("Got exception during synchronization of {0}: {1}", cont.LocalPath, ex);
					_messagesDispatcher.OnNext(CoreMessage.Warning(
						String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, ex.Message), 
						CoreMessage.WellKnownMessages.IndexationGeneralError, 
						cont.File));
				}
			}
			catch (IOException ex) {
				// Failed to communicate with server
				_messagesDispatcher.OnNext(CoreMessage.Warning(
					String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, ex.Message), 
					CoreMessage.WellKnownMessages.IndexationGeneralError, 
					cont.File));
			}
			catch (LocalIndexRootNotFoundException) {
				if (obj.RelativePath == String.Empty) {
					// This should never happen, but if it somehow happens, we don't want to show an empty path for the user's sync root...
					_messagesDispatcher.OnNext(CoreMessage.Error(
						String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, Translations.INDEX_SYNC_NOT_FOUND), 
						CoreMessage.WellKnownMessages.IndexationError));
				}
				else {
					_synchronizer.QueueSynchronization(new StorableObjectDescriptor(obj.IContainer, PathUtils.GetDirectoryName(obj.RelativePath), true));
				}
			}
			catch (ThreadAbortException) {
			}
			catch (OperationCanceledException) {
			}
			catch (Exception ex) {
				Log.Main.Error("Got exception during synchronization of {0}: {1}", cont.LocalPath, ex);
				_messagesDispatcher.OnNext(CoreMessage.Warning(
					String.Format(Translations.INDEX_WHOLE_FAILED, cont.LocalPath, ex.Message), 
					CoreMessage.WellKnownMessages.IndexationGeneralError, 
					cont.File));
			}
		}

		private IEnumerable<FrozenFile> EnumerateLocalFiles(LocalContainer sync, IStorableObject prefix, Func<string, bool> excludeFilter)
		{
			var relativePath = prefix.RelativePath;

			if (excludeFilter(relativePath)) {
				return Enumerable.Empty<FrozenFile>();
			}

			var localRootPath = PathUtils.Combine(sync.LocalPath, relativePath);
			var fs = PlatformManager.Instance.FileSystem;
			var fi = PlatformManager.Instance.FileSystem.Info(localRootPath);

			/*
			 * Direct return if we match the local path.
			 *
			 * If paths don't match, ie. on Windows the path differs in letter case, the
			 * root is considered as not found.
			 *
			 */
			if (fi.Exists) {
				// A path that exists but differs from the physical path, such as in letter case on
				// Windows, falls through and is treated as not found.
				if (fi.FullName == PlatformManager.Instance.FileSystem.GetPhysicalPath(fi.FullName)) {
					var root = new FrozenFile(relativePath, sync.Freeze(), null, fi.Size, fi.Folder, null, fi.LastWriteTimeUtc);
					if (root.Folder) {
						return DoRecursiveListing(sync.Freeze(), root, excludeFilter, BlackListItem);
					} else {
						return new FrozenFile[] { root };
					}
				}
			} else if (!String.IsNullOrEmpty(relativePath)) {
				var split = PathUtils.SplitLastElement(relativePath);
				// A missing parent (a whole folder deleted) means the item is gone as well.
				var parentPath = PathUtils.Combine(sync.LocalPath, split.Item1);
				var items = fs.Exists(parentPath) ? fs.List(parentPath) : Enumerable.Empty<IFileInfo>();
				if (!items.Any(item => FileInfoUtils.GetFileName(item) == split.Item2)) {
					return Enumerable.Empty<FrozenFile>();
				}
			}

			// Thrown for a root that cannot be resolved; InternalIndex then queues the parent
			// folder, or reports an error for the sync root.
			throw new LocalIndexRootNotFoundException();
		}

		private void BlackListItem(FrozenFile f)
		{
			// Only either black list the root folder or individual files, but 
			// do not black list individual files living in this folder as well, that
			// makes no sense
			_synchronizer.TemporaryBlackList(f.LocalPath, f.Folder);
			_messagesDispatcher.OnNext(CoreMessage.Warning(String.Format(Translations.FILE_SKIPPED, f.RelativePath, Translations.INDEX_UNAUTHORIZED), 
					CoreMessage.WellKnownMessages.IndexationError, f));
		}

		/* Non-recursive implementation as an ordered iterator.
		 *
		 * All generated items are parented by baseDir. Items are generated in ordinal
		 * order of their full path, keeping in mind that '/' is before [A-Z] and [a-z].
		 */
		internal static IEnumerable<FrozenFile> DoRecursiveListing(FrozenLocalContainer sync, FrozenFile baseDir, Func<string, bool> excludeFilter, Action<FrozenFile> errorHandler)
		{
			var dirs = new LinkedList<DirEnumerator>();
			// The prefix is empty only for the container root; the root itself is then not
			// yielded, while a sub-folder base is yielded first.
			string prefix = PathUtils.NormalizedPath(baseDir.LocalPath.Length > sync.LocalPath.Length
				? baseDir.LocalPath.Substring(sync.LocalPath.Length)
				: "");

			/*
			 * For non-root paths, the first candidate is baseDir itself
			 */
			if (!String.IsNullOrEmpty(prefix)) {
				yield return baseDir;
			}

			var fs = PlatformManager.Instance.FileSystem;

			dirs.AddLast(new DirEnumerator() {
				Parent = baseDir,
				SlashedPath = baseDir.LocalPath + "/",
				Entries = fs.List(baseDir.LocalPath).OrderBy(i => i.FullName, StringComparer.Ordinal).GetLookAheadEnumerator()
			});
			var currentDir = dirs.First;

			while (dirs.Count > 0) {
				try {
					while (!currentDir.Value.Entries.HasNext) {
						// An exhausted enumerator is dropped and control returns to its parent
						// (Previous), or to the next node if it was the first; with none left, the
						// listing ends.
						var node = currentDir.Previous ?? currentDir.Next;
						dirs.Remove(currentDir);
						currentDir = node;

						if (currentDir == null) {
							yield break;
						}
					}

					// Switch to the sub-folder enumerator when its path comes first in ordinal order
					if (currentDir.Next != null && StringComparer.Ordinal.Compare(currentDir.Next.Value.SlashedPath, currentDir.Value.Entries.Next.FullName) < 0) {
						currentDir = currentDir.Next;
					}

					currentDir.Value.Entries.MoveNext();
				} catch (UnauthorizedAccessException) {
					Log.Main.Info("Access to {0} is forbidden, skip it.", currentDir.Value.Parent.LocalPath);
					errorHandler(currentDir.Value.Parent);
					yield break;
				}

				var current = currentDir.Value.Entries.Current;
				var path = current.FullName.Substring(sync.LocalPath.Length);

				// An entry that lists but does not exist is reported through errorHandler as a
				// folder and never entered.
				if (!current.Exists) {
					// Symbolic link, do not enter there!
					errorHandler(new FrozenFile(path, sync, null, 0, true, null, DateTime.MinValue));
				}
				else if (!excludeFilter(path)) {
					var subFile = new FrozenFile(path, sync, null, current.Size, current.Folder, null, current.LastWriteTimeUtc);
					yield return subFile;

					if (subFile.Folder) {
						try {
							var entries = fs.List(subFile.LocalPath).OrderBy(i => i.FullName, StringComparer.Ordinal).GetLookAheadEnumerator();
							// Empty folders get no enumerator, so the removal loop never has to
							// handle them.
							if (entries.HasNext) {
								dirs.AddAfter(currentDir, new DirEnumerator() { Parent = subFile, SlashedPath = subFile.LocalPath + "/", Entries = entries });
							}
						} catch (UnauthorizedAccessException) {
							Log.Main.Info("Access to {0} is forbidden, skip it.", subFile.LocalPath);
							errorHandler(subFile);
						}
					}
				}
			}
		}

		private static IEnumerable<IStorableObject> EnumerateRemoteFiles(IAccount account, IStorableObject prefix, Func<string, bool> excludeFilter, CancellationToken token)
		{
			IEnumerable<IStorableObject> ret;

			if (prefix.Folder) {
				ret = account.List(prefix, token, excludeFilter: excludeFilter);
				// For a non-root folder, the folder object itself is put first so the remote
				// stream starts at the same path as the local one.
				if (prefix.RelativePath != "") {
					var container = account.Exists(prefix, token);
					ret = (container == null ? Enumerable.Empty<IStorableObject>() : new[] { container }).Concat(ret);
				}
			}
			else {
				var container = account.Exists(prefix, token);

				if (container == null || excludeFilter(container.RelativePath)) {
					ret = Enumerable.Empty<IStorableObject>();
				}
				else if (container.Folder) {
					// Exists may return a folder for a non-folder prefix; it is then listed as a
					// folder.
					ret = EnumerateRemoteFiles(account, container, excludeFilter, token);
				}
				else {
					ret = new[] { container };
				}
			}

			return ret;
		}

		private static IEnumerable<File> EnumerateDatabaseFiles(LocalContainer sync, IStorableObject baseDir, Func<string, bool> excludeFilter)
		{
			var files = sync.ContainedFiles(baseDir.RelativePath);
			return files.Where(f => !excludeFilter(f.RelativePath));
		}

		private static string GetMinimum(string current, string newOne, StringComparer comparer)
		{
			if (current == null) {
				return newOne;
			}
			else {
				// On ties the new value is returned; both are equal, so the result is the same.
				return ((comparer.Compare(current, newOne) >= 0) ? newOne : current);
			}
		}

		/* The three inputs of the sweeping line algorithm are enumerations of FS elements ordered
		 * by ordinal comparison of their relative paths.
		 */
		private IEnumerable<Change> GetChanges(LocalContainer sync, IEnumerable<FrozenFile> localEnumerable, IEnumerable<File> dbEnumerable, IEnumerable<IStorableObject> remoteEnumerable, IAccount account, CancellationToken token)
		{
			var localEnumerator = localEnumerable.GetEnumerator();
			var dbEnumerator = dbEnumerable.GetEnumerator();
			var remoteEnumerator = remoteEnumerable.GetEnumerator();

			bool localItem = localEnumerator.MoveNext();
			bool dbItem = dbEnumerator.MoveNext();
			bool remoteItem = remoteEnumerator.MoveNext();

			string prevPath = null;

			while (true) {
				token.ThrowIfCancellationRequested();

				string current = null;

				if (localItem) current = localEnumerator.Current.RelativePath;
				// The current path is the ordinal minimum of the three heads, so each input only
				// advances when its head equals it; an input whose head is greater waits for a
				// later round.
				if (dbItem) current = GetMinimum(current, dbEnumerator.Current.RelativePath, StringComparer.Ordinal);
				if (remoteItem) current = GetMinimum(current, remoteEnumerator.Current.RelativePath, StringComparer.Ordinal);

				if (current == null) {
					break;
				}

				// prevPath starts null and ordinal comparison puts null before any string, so the
				// first path always passes; a path equal to or below the previous one means an
				// input is out of order, and the merge stops rather than pair entries wrongly.
				if (StringComparer.Ordinal.Compare(prevPath, current) >= 0) {
					Log.Main.Error("Incorrect enumeration order: '{0}' is not greater than '{1}', abort indexation", current, prevPath);
					break;
				}	

				FrozenFile fl = null;
				File fd = null;
				IStorableObject fr = null;
				IHash computedHash = null;

				// db == current
				if (dbItem && dbEnumerator.Current.RelativePath == current) {
					fd = dbEnumerator.Current;
					dbItem = dbEnumerator.MoveNext();
				}

				// remote == current
				if (remoteItem && remoteEnumerator.Current.RelativePath == current) {
					fr = remoteEnumerator.Current;
					remoteItem = remoteEnumerator.MoveNext();
				}

				// The local head is advanced only after hashing; on a hashing failure it is
				// advanced in the catch, and the continue skips CheckChange, so the database and
				// remote entries already taken for this path are dropped for this pass.
				if (localItem && localEnumerator.Current.RelativePath == current) {
					fl = localEnumerator.Current;
					
					if (!fl.Folder) {
						/*
						 * We have to sort out if the product of sha512sum on this local file is already known. If:
						 *   1. the database entry has the same size and modification date, its sum is reused
						 *   2. otherwise we look for a sum in the cache
						 *   3. if neither gives a sum of the same file size, we must re-compute the sums.
						 *
						 * We detect sum invalidation with file size only, but this effectively restricts the
						 * amount of files we need to compute a new sum from.
						 *
						 */
						IHash ret = null;

						// The database hash is reused only when size matches and the dates agree
						// within tolerance; a default date never counts as a match, because a
						// missing date cannot prove the content is unchanged.
						if (fd != null && fd.Size == fl.Size && fd.LastModifiedDate.IsSameAs(fl.LastModifiedDate, 1) && fl.LastModifiedDate != default(DateTime)) {
							ret = fd.Hash;
						}
						else {
							/* If Get() returns the cache version, we already have a freeze of the locally stored file before starting indexation.
							 * Furthermore, the sole use of DateTime is for equality checking with what is in the Get() method. */
							ret = this._localCacheHelper.Get(sync, fl.RelativePath, fl.LastModifiedDate);
						}

						// A hash whose size differs from the file on disk is stale even if the
						// date matched, so it is computed again.
						if (ret == null || ret.Size != fl.Size) {
							try {
								Log.Main.Debug("Recompute local hash for {0}", fl.LocalPath);
								var info = PlatformManager.Instance.FileSystem.Info(fl.LocalPath);

								// FileShare.ReadWrite lets the file be hashed while another
								// process still has it open for writing.
								using (var s = info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
									// When a remote object exists it is passed to ComputeHash,
									// otherwise the local container is used.
									ret = (fr == null) ? account.ComputeHash(fl.Container, s, token) : account.ComputeHash(fr, s, token);
								}

								computedHash = ret;
							}
							catch (OperationCanceledException) {
								throw;
							}
							catch (Exception ex) {
								Log.Main.Info("Got error while trying to index {0}: {1}", fl.LocalPath, ex.Message);
								var fse = ex as FileSystemError;

								string warning = null;
								if (fse != null && fse.Kind == FileSystemError.ErrorKind.IllegalFileName) {
									warning = Translations.INDEX_ILLEGAL_NAME;
								}
								// Don't report anything for deleted files
								else if (fse != null && (fse.Kind == FileSystemError.ErrorKind.ObjectNotExists || fse.Kind == FileSystemError.ErrorKind.RedirectToHubic)) {
								}
								else if (ex is UnauthorizedAccessException) {
									warning = Translations.INDEX_UNAUTHORIZED;
								}
								else if (ex is IOException) {
									warning = ex.Message;
								}
								else {
									warning = ex.Message;
									Log.Main.Error("Unknown error while indexiong {0}: {1}", fl.GetFullPath(), ex.Message);
								}

								if (warning != null) {
									this._messagesDispatcher.OnNext(CoreMessage.Warning(String.Format(Translations.FILE_SKIPPED, fl.RelativePath, warning), 
										CoreMessage.WellKnownMessages.IndexationError, 
										fl));
								}

								localItem = localEnumerator.MoveNext();
								continue;
							}
						}

						// FrozenFile is rebuilt so the hash travels with the local entry into
						// CheckChange; folders never get a hash.
						fl = new FrozenFile(fl.RelativePath, fl.Container, ret, fl.Size, fl.Folder, fl.MimeType, fl.LastModifiedDate);
					}

					localItem = localEnumerator.MoveNext();
				}

				// Compute actions and perform them
				prevPath = current;
				Change changeSet = sync.CheckChange(fl, fd == null ? null : fd.Freeze(), fr);

				if (changeSet == null) {
					// With no change the first present of local, database and remote is used to
					// clear the dirty status of the path.
					var item = (IStorableObject) fl ?? fd ?? fr;
					if (item != null) {
						Model.Instance.DirtyObjects.ClearStatus(item);
					}
				}
				else {
					// A freshly computed hash goes into the cache only when a change is emitted;
					// when nothing changed it is not stored.
					if (computedHash != null) {
						this._localCacheHelper.Put(sync, fl.RelativePath, fl.LastModifiedDate, computedHash);
					}

					Log.Main.Message(LogLevel.DEBUG2, "IndexLoop: [{0}{1}{2}] => {3}\t on {4}",
						fl == null ? '-' : 'L', fd == null ? '-' : 'D', fr == null ? '-' : 'R',
						changeSet.Action, changeSet.Source.RelativePath);

					yield return changeSet;
				}
			}
		}
	}
}
