using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using System.Collections.Concurrent;

namespace Telmeria.Hubic.Sync.AI
{
	internal sealed class Synchronizer : IDisposable
	{
		// Amount of time before displaying a new notification for quota events.
		internal static readonly TimeSpan QUOTA_EVENT_INTERVAL = TimeSpan.FromMinutes(10);

		/// <summary>
		/// Only these actions count as backup activity. Changes with other actions on a backup
		/// container neither start nor finish the backup tracking.
		/// </summary>
		private const Change.ActionType BACKUP_MODIFICATION_CHANGES =
			  Change.ActionType.Upload
			| Change.ActionType.RemoteMkdir
			| Change.ActionType.RemoteRename
			| Change.ActionType.GenerateThumbs
			| Change.ActionType.RemoteCopy
			| Change.ActionType.RemoteDelete
			| Change.ActionType.SetSyncTag
			| Change.ActionType.Normalize;

		private readonly CancellationTokenSource _cts;
		private readonly CompositeDisposable _disposables;

		private readonly HubicApiProducer _producer;
		private readonly BackupPipeline _backupPipeline;
		private readonly SynchronizationQueue _synchronizationQueue;
		private readonly Dispatcher _dispatcher;

		private readonly ChangeBuffer _changeBuffer;
		private readonly Subject<CoreMessage> _messageSubject;
		private readonly PathSet _currentLocalOperations;

		private readonly ICacheHelper _localCacheHelper;

		public readonly IObservable<Operation> Operations;
		public readonly IObservable<QueueStatus> QueueUpdates;
		public readonly IObservable<CoreMessage> SynchronizationMessages;
		public readonly IObservable<BackupDir> BackupsDone;
		public readonly IObservable<bool> SynchronizationStatus;
		public readonly IObservable<bool> IndexationStatus;

		public Synchronizer()
		{
			_cts = new CancellationTokenSource();
			_disposables = new CompositeDisposable();
			
			_messageSubject = new Subject<CoreMessage>();
			var synchronizedMessages = Subject.Synchronize(_messageSubject);
			// Quota-exceeded and disk-full messages are split off and each is rate-limited on its
			// own with ReverseThrottle over QUOTA_EVENT_INTERVAL, so repeated failures don't flood
			// the user. All other kinds pass straight through. The two filters must stay
			// complementary, or a kind gets dropped or delivered twice.
			var multicastedMessages = Observable.Merge(
					synchronizedMessages.Where(m => m.MessageKind != CoreMessage.WellKnownMessages.QuotaExceeded
						&& m.MessageKind != CoreMessage.WellKnownMessages.LocalDiskFull),
					synchronizedMessages.Where(m => m.MessageKind == CoreMessage.WellKnownMessages.QuotaExceeded)
						.ReverseThrottle(QUOTA_EVENT_INTERVAL),
					synchronizedMessages.Where(m => m.MessageKind == CoreMessage.WellKnownMessages.LocalDiskFull)
						.ReverseThrottle(QUOTA_EVENT_INTERVAL)
				)
				.Publish();

			SynchronizationMessages = multicastedMessages;
			// Connecting at construction keeps messages flowing and throttle windows running even
			// before anyone subscribes. Messages produced while nobody listens are lost.
			_disposables.Add(multicastedMessages.Connect());

			_changeBuffer = new ChangeBuffer(GlobalOptions.Instance.ChangeBufferSize, true);
			_synchronizationQueue = new SynchronizationQueue();

			_producer = new HubicApiProducer(_changeBuffer, _messageSubject);
			_backupPipeline = new BackupPipeline(_changeBuffer, _messageSubject);

			_currentLocalOperations = new PathSet();

			_localCacheHelper = new DBCacheHelper<LocalCacheEntry>(Model.Instance.CurrentAccount);
			_dispatcher = new Dispatcher(_changeBuffer, _messageSubject, _localCacheHelper, _cts.Token);

			// The running totals start from all zeros. The Concat emits a zeroed status after
			// BufferModifications completes, so subscribers end on an empty queue rather than a
			// stale one.
			QueueUpdates = _changeBuffer.BufferModifications
				.Scan(new QueueStatus(0,0,0, 0, 0), UpdateQueueStatus)
				.Concat(Observable.Return(new QueueStatus(0,0,0, 0, 0)));

			// Post process operations before exposing.
			Operations = _dispatcher.Operations.Multicast(new RunningBehaviorSubject<Operation, Progress>(op => op.ProgressObservable));

			// Connected immediately so every dispatched operation passes through the
			// progress-tracking subject whether or not the UI subscribes.
			_disposables.Add(((IConnectableObservable<Operation>)Operations).Connect());

			var toIndex = _synchronizationQueue.SyncEvents.ObserveOn(Scheduler.Default);

			// IndexationStatus yields `true' whenever _synchronizationQueue.SyncEvents triggers and there
			// are changes to index. The Switch extension will make the resulting observable jump to the last observable yielded
			// to the encompassing observable, meaning it will change for every new set of files to index, "cancelling" the
			// last subscription and yielding `false' first as the subscriber is done reindexing.
			IndexationStatus = toIndex.Select(queue => 
				Observable.Create<bool>(obs => {
					// RunIndexation runs synchronously inside subscribe, so true, the whole pass,
					// then false are delivered in that order on the scheduler thread.
					obs.OnNext(true);
					RunIndexation(queue);
					obs.OnNext(false);
					return Disposable.Empty;
				})).Switch().Replay(1);

			// Connected so indexation runs as sync events arrive, independent of subscribers to
			// IndexationStatus; the last value is replayed to late subscribers such as a backup's
			// completion tracker, which would otherwise miss the end of the pass.
			_disposables.Add(((IConnectableObservable<bool>)IndexationStatus).Connect());

			_synchronizationQueue.EnablePeriodicSynchronization(GlobalOptions.Instance.TimeBetweenSynchronization);
			_disposables.Add(Observable.FromEventPattern<PropertyChangedEventArgs>(GlobalOptions.Instance, "PropertyChanged")
				.Where(e => e.EventArgs.PropertyName == "TimeBetweenSynchronization")
				.Subscribe(e => _synchronizationQueue.EnablePeriodicSynchronization(GlobalOptions.Instance.TimeBetweenSynchronization)));

			// Install change monitoring only AFTER operations are processed, or the maximum length
			// of the buffer will have to GROW.
			_disposables.Add(
				_changeBuffer.BufferModifications
				.Where(c => c.Item1 == ChangeGraph.ChangeKind.Added && !c.Item2.IsVirtual)
				.Subscribe(
					c => {
						Model.Instance.DirtyObjects.MarkAsDirty(c.Item2.Source);
						if (c.Item2.Destination != null)
							Model.Instance.DirtyObjects.MarkAsDirty(c.Item2.Destination);
					}
				)
			);
			// Track outgoing ops.
			_disposables.Add(_dispatcher.Operations.Subscribe(OnProcessingStart));

			// Only true/false transitions are emitted: true while the change buffer holds
			// anything, false once it empties.
			SynchronizationStatus = _changeBuffer.BufferModifications.Select(c => _changeBuffer.Count != 0).DistinctUntilChanged();

			_disposables.Add(
				_synchronizationQueue.SyncEvents
				.Subscribe(e => {
					// A container that can't be resolved is logged and skipped, so one missing
					// directory doesn't stop the rest of the batch from being marked in progress.
					foreach (var obj in e) {
						try {
							var container = Model.Instance.PathController.GetContainerByName(obj.IContainer.Name) as BackupDir;
							if (container != null)
								container.InProgress = true;
						} catch (RootPathController.SynchronizationDirNotFoundException) {
							Log.Main.Error("Cannot queue {0} for backup: not found.", obj.GetFullPath());
						}
					}
				})
			);

			// Track progress for destination backup dirs.
			var onBackupFinished =
				_changeBuffer.BufferModifications
				// It only mark backups as dirty if they have been created by a user action.
				.Where(c => c.Item2.Source.IContainer.Kind == ContainerKind.DesktopBackup && (BACKUP_MODIFICATION_CHANGES).HasFlag(c.Item2.Action))
				.GroupBy(c => c.Item2.Source.IContainer.Name)
				.Select(modGroup => {
					// Counter of running operations for the current backup container.
					// Counts the number of times an operation has been queued and the number of times
					// an operation has been finished.
					var runningOpsCounter = modGroup
						.Scan(0, (sum, c) => c.Item1 == ChangeGraph.ChangeKind.Added ? sum + 1 : ((c.Item1 & ChangeGraph.ChangeKind.Finished) != 0 ? sum - 1 : sum))
						.Select(sum => sum > 0)
						.DistinctUntilChanged();

					// Check both the dispatcher isn't busy and we're not indexing.
					var dispatcherBusy = Observable.CombineLatest(runningOpsCounter, IndexationStatus, 
						(isRunning, isIndexing) => new BackupStatus {
							IsRunning = isRunning, IsIndexing = isIndexing, HadPreviousOperations = false
						});
					var initialState = new BackupStatus { IsRunning = false, IsIndexing = false, HadPreviousOperations = false };

					return dispatcherBusy
						.Scan(initialState, (state, evt) => new BackupStatus { IsRunning = evt.IsRunning, IsIndexing = evt.IsIndexing, HadPreviousOperations = evt.IsIndexing && (evt.IsRunning || state.HadPreviousOperations) })
						.Select(state => state.HadPreviousOperations || state.IsRunning)
						.DistinctUntilChanged()
						// The operation is finished after the dispatcher isn't busy.
						.Where(busy => !busy)
						// Looked up when the run ends: a backup deleted and created again under the
						// same name is a new object, and one deleted meanwhile is skipped.
						.Select(_ => Model.Instance.PathController.BackupDirs.FirstOrDefault(b => b.Name == modGroup.Key))
						.Where(b => b != null);
					})
				.Merge();

			var multicastedBackups = onBackupFinished
				.Do(cont => {
					Log.Main.Debug("Finished work for container {0}", cont.Name);
					cont.LastBackup = DateTime.UtcNow;
					// The last-backup date is written in the round-trip "o" format, so the stored
					// value keeps its UTC marker and full precision.
					Model.Instance.CurrentAccount.AddContainerMetadata(cont, _cts.Token, new Dictionary<string,string>
					{
						{ "Hubic-DeskBackup-StartDate", null },
						{ "Hubic-DeskBackup-LastBackupDate", cont.LastBackup.Value.ToString("o")}
					});
					cont.InProgress = false;
				})
				.Publish();
				_disposables.Add(multicastedBackups.Connect());

			BackupsDone = multicastedBackups;

			var idleStatus = Observable.CombineLatest(SynchronizationStatus, IndexationStatus, (isRunning, isIndexing) => isRunning || isIndexing)
				.Where(s => !s);

			idleStatus
				.Subscribe(s => {
					// This is safe to do here as no operations are running nor will be started soon.
					Model.Instance.DBHandler.Clean<LocalCacheEntry>();
				}, _cts.Token);

			idleStatus.Subscribe(s => {
				// This as well is considered save to do put off while local files are being modified.
				_dispatcher.ResetFullState();
			}, _cts.Token);

			idleStatus.Subscribe(s => {
				// Normalize-and-treeview pass is finished.
				if (_producer.NormalizationHandler.Clear()) {
					Log.Main.Info("Files have been normalized, re-sync account.");
					Model.Instance.QueueEverything();
				}
			});
		}

		public void QueueSynchronization(IStorableObject file) {
			_synchronizationQueue.QueueSynchronization(file);
		}

		public void TriggerSynchronization() {
			_synchronizationQueue.FlushNow();
		}

		public void Dispose()
		{
			// The token is cancelled first so indexing and dispatch loops see the cancellation
			// before the subscriptions and components they use are torn down.
			_cts.Cancel();
			_disposables.Dispose();
			_synchronizationQueue.Dispose();
			_changeBuffer.Dispose();
			_dispatcher.Dispose();
		}

		/// Interprets the sequence of IStorableObject to synchronize as an indexing request.
		private void RunIndexation(IList<IStorableObject> toIndex) {
			var ct = _cts.Token;
			var indexer = new Indexer(this, _localCacheHelper, _messageSubject);

			foreach (var file in toIndex) {
				switch (file.IContainer.Kind) {
					case ContainerKind.Synchronization:
						indexer.SyncIndex(file, _producer._pipeline, ct);
						break;
					case ContainerKind.DesktopBackup:
						indexer.BackupIndex(file, _backupPipeline._pipeline, ct);
						break;
					default:
						Log.Main.Error("Cannot index {0}: unhandled container kind: {1}", file.GetFullPath(), file.IContainer.Kind);
						break;
				}
			}

			_producer.OnIndexFinish();
			// OnIndexFinish still runs on cancellation. Only the flush and dispatch are skipped,
			// which keeps the dispatcher from starting work after Dispose has cancelled the token.
			if (ct.IsCancellationRequested) {
				return;
			}

			// Force treeview to clear to be sure, in case the watcher has missed some changes BEFORE
			// they are handled by the indexer.
			_changeBuffer.FlushPending();

			// Run the dispatcher until there are no more available changes left.
			do {
			} while (_dispatcher.TryDispatchNextChange(Change.ActionType.AnyChangeMask) > 0);
		}

		internal void DownloadFilesFromRemote(FrozenFile prefix, string localPath) {
			// Downloads target a throwaway container rooted at localPath, so remote relative paths
			// are recreated under that folder.
			var destContainer = new FrozenLocalContainer("__temp__", localPath, default(ContainerKind));
			_backupPipeline._pipeline.PushChanges(
				Model.Instance.CurrentAccount.List(prefix, _cts.Token, true)
				.Select(obj => {
					var target = new FrozenFile(obj.RelativePath, destContainer, obj.Hash, obj.Size, obj.Folder, obj.MimeType, default(DateTime), default(DateTime));
					if (obj.Folder) {
						// Folders become local mkdir changes with zero size. Only files carry a
						// byte count for the download totals.
						return new Change(Change.ActionType.LocalMkdir, target, null, true, 0);
					} else {
						var source = new FrozenFile(obj.RelativePath, prefix.Container, obj.Hash, obj.Size, obj.Folder, obj.MimeType, default(DateTime), default(DateTime));
						return new Change(Change.ActionType.DownloadInto, source, target, true, obj.Size);
					}
				})
			);
		}

		internal void DownloadFileFromRemote(FrozenFile file, string localTarget) {
			var chunks = PathUtils.SplitLastElement(localTarget);
			var destContainer = new FrozenLocalContainer("__temp__", chunks.Item1, default(ContainerKind));
			var dest = new FrozenFile(chunks.Item2, destContainer, file.Hash, file.Size, file.Folder, file.MimeType, default(DateTime), default(DateTime));
			var change = new Change(Change.ActionType.DownloadInto, file, dest, true, file.Size);

			_backupPipeline._pipeline.PushChanges(new[] { change });
		}

		internal void DeleteBackup(BackupDir backup) {
			// Deleting a backup goes through the change buffer like any other change, so it is
			// counted and dispatched in order.
			_changeBuffer.Put(new Change(Change.ActionType.DeleteContainer, backup.File, null, true, 0, true));
		}

		private void OnProcessingStart(Operation op) {
			var action = op.Target.Action;
			// Renamed or deleted sources are blacklisted as soon as the operation starts, before
			// it completes.
			if ((Change.ActionType.RemoteRename | Change.ActionType.RemoteDelete).HasFlag(action)) {
				_producer.RecentFilter.BlacklistObject(op.Target.Source);
			}

			// Virtual changes get no local-operation tracking and no dirty-status clearing.
			if (op.Target.IsVirtual) {
				return;
			}

			var trackingObservable = op.ProgressObservable.IgnoreElements();

			if (Change.ActionType.LocalChangeMask.HasFlag(op.Target.Action)) {
				// Access to _currentLocalOperations is always under this lock, because completions
				// arrive on other threads than IsLocallySyncing callers.
				lock (_currentLocalOperations) {
					_currentLocalOperations.Add(op.Target.Source);

					if (op.Target.Destination != null) {
						_currentLocalOperations.Add(op.Target.Destination);
					}
				}

				// Operation might be too fast to generate a cancel event on unsubscribe, so delay the cancel.
				var stuffToWaitFor = trackingObservable.Delay(TimeSpan.FromMilliseconds(100));
				stuffToWaitFor.SubscribeHideErrors(p => {}, () => {
					lock(_currentLocalOperations) {
						_currentLocalOperations.Remove(op.Target.Source);
						if (op.Target.Destination != null) {
							_currentLocalOperations.Remove(op.Target.Destination);
						}
					}
				});
			}

			// Remove modification dots on items when the operation completes.
			trackingObservable.Subscribe(p => {}, e => {}, () => {
				Model.Instance.DirtyObjects.ClearStatus(op.Target.Source);
				if (op.Target.Destination != null) {
					Model.Instance.DirtyObjects.ClearStatus(op.Target.Destination);
				}

				if ((Change.ActionType.RemoteRename | Change.ActionType.RemoteDelete).HasFlag(action) && Model.Instance.Publication.IsPublished(op.Target.Source)) {
					Log.Main.Debug("Unpublish deleted file {0}", op.Target.Source.GetFullPath());
					Model.Instance.Publication.Unpublish(op.Target.Source, false);
				}
			});
		}
		
		public bool IsLocallySyncing(IStorableObject obj) {
			lock (_currentLocalOperations) {
				// A folder counts as syncing when any tracked path lies beneath it. A file must
				// match exactly.
				return obj.Folder ? _currentLocalOperations.PrefixSearch(obj).Any() : _currentLocalOperations.Contains(obj);
			}
		}

		internal void TemporaryBlackList(string absolutePath, bool isDir) {
			// Directories become a wildcard pattern covering their contents. Files are normalized
			// so the filter matches the same form the producer compares against.
			absolutePath = isDir ? PathUtils.Combine(absolutePath, "*") : PathUtils.NormalizedPath(absolutePath);

			Log.Main.Debug("Black list {0} for this sync.", absolutePath);
			_producer.TempFilter.Add(new AbsolutePathFilter(absolutePath));
		}

		public static QueueStatus UpdateQueueStatus(QueueStatus old, Tuple<ChangeGraph.ChangeKind, Change> update) {
			var change = update.Item2;

			var modifiers = 0;

			// Ignore finishing events.
			if (update.Item1.HasFlag(ChangeGraph.ChangeKind.Done)) {
				return old;
			} else if (update.Item1 == ChangeGraph.ChangeKind.Added) {
				modifiers = 1;
			} else {
				modifiers = -1;
			}

			return new QueueStatus(
				old.QueuedUploads + modifiers * (change.Action == Change.ActionType.Upload ? 1 : 0),
				old.QueuedDownloads + modifiers * ((Change.ActionType.Download | Change.ActionType.DownloadInto).HasFlag(change.Action) ? 1 : 0),
				old.QueuedMisc + modifiers * (Change.ActionType.LightweightChangeMask.HasFlag(change.Action) ? 1 : 0),
                old.QueuedBytesToUpload +  modifiers * (change.Action == Change.ActionType.Upload ? change.Source.Size : 0),
                old.QueuedBytesToDownload + modifiers * ((Change.ActionType.Download | Change.ActionType.DownloadInto).HasFlag(change.Action) ? change.Source.Size : 0)
			);
		}

		private struct BackupStatus
		{
			public bool IsRunning;
			public bool IsIndexing;
			public bool HadPreviousOperations;
		}
	}
}
