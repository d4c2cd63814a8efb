/*
 * Queues sync changes in a dependency graph and throttles producers. Put first folds a matching
 * copy and delete into a rename and drops or overwrites duplicates. It then indexes the change by
 * container and path in _byPath and links it to queued folder-creation and delete changes.
 * Consumers take leaves with GetNextChange and report back through FinishChange. Graph
 * notifications for removed or finished changes keep _byPath in step and free semaphore slots.
 * Put, GetNextChange, FinishChange, FlushPending and Clear update the graph under the instance
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
	/// <summary>
	/// Orders changes with prioritary ones first, then by ascending source size, then source
	/// container, path and action value, and for copies by destination too. For example, uploads of
	/// 100 and 300 bytes give Math.Sign(-200) = -1, so the smaller one comes first.
	/// </summary>
	internal class ChangeOrderer : IComparer<Change>
	{
		public int Compare(Change x, Change y)
		{
			if (x.IsPrioritary == y.IsPrioritary)
			{
				int sizeDiff = Math.Sign(x.Source.Size - y.Source.Size);

				if (sizeDiff != 0)
					return sizeDiff;
				sizeDiff = StringComparer.Ordinal.Compare(x.Source.IContainer.Name, y.Source.IContainer.Name); // Needed to have conflicts opened together
				if (sizeDiff != 0)
					return sizeDiff;
				sizeDiff = StringComparer.Ordinal.Compare(x.Source.RelativePath, y.Source.RelativePath); // Needed to have conflicts opened together
				if (sizeDiff != 0)
					return sizeDiff;
				sizeDiff = (int)x.Action - (int)y.Action;
				// Destinations are compared only for copies; any other action returns here, giving
				// 0 when the actions match.
				if (sizeDiff != 0 || ((x.Action != Change.ActionType.RemoteCopy) && x.Action != Change.ActionType.LocalCopy))
					return sizeDiff;
				sizeDiff = StringComparer.Ordinal.Compare(x.Destination.IContainer.Name, y.Destination.IContainer.Name);
				if (sizeDiff != 0)
					return sizeDiff;
				sizeDiff = StringComparer.Ordinal.Compare(x.Destination.RelativePath, y.Destination.RelativePath);
				if (sizeDiff != 0)
					return sizeDiff;
				return 0;
			}
			else if (x.IsPrioritary)
				return -1;
			else
				return 1;
		}
	}

	// Just used internally with LINQ methods
	internal class ChangeComparer : IEqualityComparer<Change>
	{
		/// <summary>
		/// Equal when the ids match, or when action, source path and source container match and the
		/// destinations are both null, the same object, or share path and container name.
		/// </summary>
		public bool Equals(Change x, Change y)
		{
			if (x.ChangeId == y.ChangeId) // Used only with LINQ: if references are equal, then object is equal to itself, don't compare further
				return true;

			if (x.Action == y.Action && StringComparer.Ordinal.Equals(x.Source.RelativePath, y.Source.RelativePath) && StringComparer.Ordinal.Equals(x.Source.IContainer.Name, y.Source.IContainer.Name))
			{
				if (x.Destination == y.Destination)
					return true;
				else if (StringComparer.Ordinal.Equals((x.Destination == null) ? null : x.Destination.RelativePath, (y.Destination == null) ? null : y.Destination.RelativePath))
					return StringComparer.Ordinal.Equals((x.Destination == null) ? null : x.Destination.IContainer.Name, (y.Destination == null) ? null : y.Destination.IContainer.Name);
				else
					return false;
			}
			else
				return false;
		}

		/// <summary>
		/// Hashes the fields that Equals compares field by field (action, source, and the
		/// destination when present), leaving the id out.
		/// </summary>
		public int GetHashCode(Change obj)
		{
			return 17 * 23 + ((int)obj.Action) * 23 + StringComparer.Ordinal.GetHashCode(obj.Source.RelativePath) * 23 + StringComparer.Ordinal.GetHashCode(obj.Source.IContainer.Name) * 23 + (obj.Destination == null ? 0 : StringComparer.Ordinal.GetHashCode(obj.Destination.RelativePath) * 23 + StringComparer.Ordinal.GetHashCode(obj.Destination.IContainer.Name) * 23);
		}
	}

	internal sealed class ChangeBuffer : IDisposable, IPipelineElement
	{
		public IObservable<Tuple<ChangeGraph.ChangeKind, Change>> BufferModifications { get; private set; }

		/// <summary>
		/// An action takes a semaphore slot only if it has no copy, delete or normalize flag:
		/// Upload takes one, RemoteDelete does not.
		/// </summary>
		private const Change.ActionType PROCESSABLE_MASK = ~(Change.ActionType.RemoteCopy | Change.ActionType.LocalCopy | Change.ActionType.RemoteDelete | Change.ActionType.LocalDelete | Change.ActionType.Normalize | Change.ActionType.LocalNormalize);
		/// <summary>
		/// A duplicate of one of these replaces a queued twin that is still waiting; duplicates of
		/// other actions are dropped.
		/// </summary>
		private const Change.ActionType OVERWRITEABLE_CHANGES = Change.ActionType.Download | Change.ActionType.Upload | Change.ActionType.RemoteRename | Change.ActionType.LocalRename | Change.ActionType.RemoteCopy | Change.ActionType.LocalCopy;

		/// <summary>
		/// Maps container name + '/' + relative path to the queued changes at that source path, for
		/// duplicate, move and dependency lookups.
		/// </summary>
		private Dictionary<string, List<Change>> _byPath;
		private ChangeGraph _queuedChanges;
		private IComparer<Change> _orderer;
		private IEqualityComparer<Change> _comparer;
		private SemaphoreSlim _limit;
		private readonly int _capacity;
		private bool _disposed;
		public CompositeDisposable _disposables;

		public ChangeBuffer(int capacity = Int32.MaxValue, bool asyncNotifs = true)
		{
			IObservable<Tuple<ChangeGraph.ChangeKind, Change>> removeOrders;

			if (capacity < 2)
				throw new ArgumentOutOfRangeException("capacity", "needs to be >= 2");
			_disposed = false;
			_byPath = new Dictionary<string, List<Change>>();
			_orderer = new ChangeOrderer();
			_comparer = new ChangeComparer();
			_queuedChanges = new ChangeGraph(_orderer, _comparer);
			_disposables = new CompositeDisposable();

			// Put waits only after enqueueing, so with capacity 3 the semaphore has 2 slots: the
			// third processable Put is queued and then blocks, which keeps at most 3 queued.
			_capacity = capacity - 1;
			_limit = new SemaphoreSlim(_capacity);
			removeOrders = _queuedChanges.Changes.Where(c => ((c.Item1 & (ChangeGraph.ChangeKind.Removed | ChangeGraph.ChangeKind.Done)) != 0));
			// Removed or finished changes leave the path index, except failed ones, which stay
			// until FlushPending.
			_disposables.Add(removeOrders.Where(c => !c.Item1.HasFlag(ChangeGraph.ChangeKind.FailureFlag)).Select(c => c.Item2).Subscribe(RemoveFromPathStore));
			// Each removal or completion of a processable change frees one slot, failures
			// included, so a blocked Put can resume.
			_disposables.Add(removeOrders.Where(c => PROCESSABLE_MASK.HasFlag(c.Item2.Action)).Subscribe(c => _limit.Release()));
			// With asyncNotifs, subscribers get notifications on the default scheduler instead of
			// on the thread that changed the graph.
			BufferModifications = asyncNotifs ? _queuedChanges.Changes.ObserveOn(Scheduler.Default) : _queuedChanges.Changes;
		}

		public int Count
		{
			get
			{
				return this._queuedChanges.Count;
			}
		}

		/// <summary>
		/// Returns at once after disposal. A change dropped as a move half or a duplicate takes no
		/// slot. The wait happens outside the lock, so FinishChange can free slots in the meantime.
		/// </summary>
		public void Put(Change baseChange)
		{
			string pathKey;
			bool semaphForProcess;
			Change move;
			List<Change> sameEntries;
			Change sameEntry;

			if (_disposed)
				return;
			pathKey = _makePathKey(baseChange.Source.Container, baseChange.Source.RelativePath);
			semaphForProcess = false;
			lock (this)
			{
				move = null;
				// May swap the change for a rename and return the waiting opposite half in move,
				// which is removed only after the rename is pushed. Null means a rename already
				// exists at this path.
				baseChange = DetectMove(baseChange, pathKey, out move);
				if (baseChange == null)
					return;

				semaphForProcess = PROCESSABLE_MASK.HasFlag(baseChange.Action);

				// Check if this change is already queued
				if (_byPath.TryGetValue(pathKey, out sameEntries))
				{
					sameEntry = sameEntries.FirstOrDefault(c => _comparer.Equals(c, baseChange));
					if (sameEntry != null)
					{
						// A duplicate of a non-overwritable action is dropped; an overwritable one
						// replaces a waiting twin, and it is dropped if the twin has already
						// started.
						if (!OVERWRITEABLE_CHANGES.HasFlag(baseChange.Action))
						{
							Log.Main.Debug("Change {0} on {1} already exists, drop it.", baseChange.Action, baseChange.Source.RelativePath);
							return;
						}
						else if (_queuedChanges.GetStatus(sameEntry) == ChangeGraph.ChangeStatus.Waiting) // Overwrite it if still waiting
						{
							Log.Main.Debug("Change {0} on {1} already exists, overwrite it.", baseChange.Action, baseChange.Source.RelativePath);
							_queuedChanges.RemoveWithoutDeps(sameEntry);
							// The removal can notify RemoveFromPathStore, and the reentrant lock
							// lets that handler run here. It may delete this path's list, so the
							// list is fetched again and may now be null.
							_byPath.TryGetValue(pathKey, out sameEntries);
						}
						else // Not waiting, cancel just this change
						{
							return;
						}
					}
				}
				if (sameEntries == null)
				{
					sameEntries = new List<Change>();
					_byPath[pathKey] = sameEntries;
				}
				sameEntries.Add(baseChange);
				// Dependencies are added while the push scope is open. If any link is refused, Put
				// skips the semaphore wait.
				using (this._queuedChanges.PushChange(baseChange, semaphForProcess))
					if (!this.ComputeDependencies(baseChange))
						semaphForProcess = false;
				// Remove virtual delete
				if (move != null)
					this._queuedChanges.RemoveWithoutDeps(move);
			}
			if (semaphForProcess)
				_limit.Wait();
		}

		/// <summary>
		/// Nothing runs until the result is enumerated. The FlushPending marker flushes the queue
		/// instead of being queued, and every change, the marker included, is passed on.
		/// </summary>
		public IEnumerable<Change> ProcessChange(Change ch)
		{
			if (ch.Action == Change.ActionType.FlushPending)
				this.FlushPending();
			else
				this.Put(ch);
			yield return ch;
		}

		public Change GetNextChange(Change.ActionType expectedTypes, bool reversed = false)
		{
			lock (this)
				return this._queuedChanges.GetNextLeaf(expectedTypes, reversed);
		}

		/// <summary>
		/// Success removes the change from the graph, which frees its path entry and slot through
		/// the notifications; failure marks it failed until FlushPending.
		/// </summary>
		public void FinishChange(Change ch, bool success)
		{
			lock (this)
				if (success)
					this._queuedChanges.RemoveWithoutDeps(ch);
				else
					this._queuedChanges.MarkAsFailed(ch);
		}

		public void FlushPending()
		{
			lock (this)
			{
				this._queuedChanges.FlushUnprocessableItems();
				// Failed changes are removed from the index before they are flushed, because
				// notifications flagged as failures skip RemoveFromPathStore.
				foreach (Change ch in this._queuedChanges.FailedChanges)
					this.RemoveFromPathStore(ch);
				this._queuedChanges.FlushFailedChanges();
			}
		}

		public void Clear()
		{
			lock (this)
			{
				int releaseCount;

				this._queuedChanges.Clear();
				this._byPath.Clear();
				// Refills the semaphore to its full count so any blocked Put resumes; e.g. with 9
				// slots and 2 free, 7 are released.
				releaseCount = this._capacity - this._limit.CurrentCount;
				if (releaseCount > 0)
					this._limit.Release(releaseCount);
			}
		}

		/// <summary>
		/// Links a newly pushed change to the queued changes it must follow or precede, and returns
		/// false if any link is refused. AddDependency(a, b) makes a wait for b. An upload of
		/// docs/a/b.txt waits for a queued RemoteMkdir at docs/a. A folder's own delete waits for
		/// the deletes of its children.
		/// </summary>
		private bool ComputeDependencies(Change ch)
		{
			bool ret = true;
			string parentDir = PathUtils.GetDirectoryName(ch.Source.RelativePath);
			string destParentDir;

			// A change derived from another one waits for its parent while the parent is still
			// queued.
			if (ch.Parent != null && _queuedChanges.Contains(ch.Parent))
				ret &= this._queuedChanges.AddDependency(ch, ch.Parent) ? true : false;

			// Add dependency on directories creation
			switch (ch.Action)
			{
				case Change.ActionType.Upload:
				case Change.ActionType.RemoteMkdir:
					if (!String.IsNullOrEmpty(parentDir))
						ret &= this._queuedChanges.AddDependencies(ch, this.GetByPath(ch.Source.Container, parentDir, c => c.Action == Change.ActionType.RemoteMkdir)) ? true : false;
					break;
				case Change.ActionType.Download:
				case Change.ActionType.LocalMkdir:
					if (!String.IsNullOrEmpty(parentDir))
						ret &= this._queuedChanges.AddDependencies(ch, this.GetByPath(ch.Source.Container, parentDir, c => c.Action == Change.ActionType.LocalMkdir)) ? true : false;
					break;
				case Change.ActionType.RemoteDelete:
					if (!String.IsNullOrEmpty(parentDir))
					{
						// Only the first matching parent delete is linked.
						Change virtualDeleteOp = this.GetByPath(ch.Source.Container, parentDir, c => c.Action == Change.ActionType.RemoteDelete).FirstOrDefault();

						if (virtualDeleteOp != null)
							ret &= this._queuedChanges.AddDependency(virtualDeleteOp, ch) ? true : false;
					}
					break;
				case Change.ActionType.LocalDelete:
				case Change.ActionType.Normalize:
				case Change.ActionType.LocalNormalize:
					if (!String.IsNullOrEmpty(parentDir))
					{
						Change deleteOp = this.GetByPath(ch.Source.Container, parentDir, c => (Change.ActionType.LocalDelete | Change.ActionType.Normalize | Change.ActionType.LocalNormalize).HasFlag(c.Action)).FirstOrDefault();

						if (deleteOp != null)
							ret &= this._queuedChanges.AddDependency(deleteOp, ch) ? true : false;
					}
					break;

				case Change.ActionType.RemoteRename:
				case Change.ActionType.RemoteCopy:
					// Add dependency on source's parent uploads & virtual deletes
					foreach (Change upload in this.GetByPath(ch.Source.Container, ch.Source.RelativePath, c => c != ch && (c.Action == Change.ActionType.Upload || c.Action == Change.ActionType.RemoteDelete)))
						ret &= this._queuedChanges.AddDependency(upload, ch) ? true : false;
					// Add dependency on destination parent directory creation
					destParentDir = PathUtils.GetDirectoryName(ch.Destination.RelativePath);
					// The destination folder must be created first; the lookup uses the
					// destination's container.
					if (!String.IsNullOrEmpty(destParentDir))
						ret &= this._queuedChanges.AddDependencies(ch, this.GetByPath(ch.Destination.IContainer, destParentDir, c => c.Action == Change.ActionType.RemoteMkdir)) ? true : false;
					// Source's parent virtual delete depends on this change
					if (!String.IsNullOrEmpty(parentDir))
					{
						Change parentVirtualDeleteOp = this.GetByPath(ch.Source.Container, parentDir, c => c.Action == Change.ActionType.RemoteDelete).FirstOrDefault();

						if (parentVirtualDeleteOp != null)
							ret &= this._queuedChanges.AddDependency(parentVirtualDeleteOp, ch) ? true : false;
					}
					break;

				case Change.ActionType.LocalRename:
				case Change.ActionType.LocalCopy:
					// Add dependency on source's parent downloads
					foreach (Change download in this.GetByPath(ch.Source.Container, ch.Source.RelativePath, c => c != ch && (c.Action == Change.ActionType.Download || c.Action == Change.ActionType.LocalDelete)))
						ret &= this._queuedChanges.AddDependency(download, ch) ? true : false;
					// Add dependency on destination parent directory creation
					destParentDir = PathUtils.GetDirectoryName(ch.Destination.RelativePath);
					if (!String.IsNullOrEmpty(destParentDir))
						ret &= this._queuedChanges.AddDependencies(ch, this.GetByPath(ch.Destination.IContainer, destParentDir, c => c.Action == Change.ActionType.LocalMkdir)) ? true : false;
					// Source's parent delete depends on this change
					if (!String.IsNullOrEmpty(parentDir))
					{
						Change parentDeleteOp = this.GetByPath(ch.Source.Container, parentDir, c => (Change.ActionType.LocalDelete | Change.ActionType.Normalize | Change.ActionType.LocalNormalize).HasFlag(c.Action)).FirstOrDefault();

						if (parentDeleteOp != null)
							ret &= this._queuedChanges.AddDependency(parentDeleteOp, ch) ? true : false;
					}
					break;
			}
			return ret;
		}

		/// <summary>
		/// Returns a lazy filter over the list indexed at this path, or an empty sequence when
		/// nothing is queued there.
		/// </summary>
		private IEnumerable<Change> GetByPath(IContainer cont, string relativePath, Func<Change, bool> predicate)
		{
			List<Change> ret;

			if (this._byPath.TryGetValue(_makePathKey(cont, relativePath), out ret))
				return ret.Where(predicate);
			else
				return Enumerable.Empty<Change>();
		}

		/// <summary>
		/// Drops the path's list once it empties, so a missing key means nothing is queued at that
		/// path.
		/// </summary>
		private void RemoveFromPathStore(Change ch)
		{
			List<Change> container;
			string key;

			lock (this)
			{
				key = _makePathKey(ch.Source.IContainer, ch.Source.RelativePath);
				if (this._byPath.TryGetValue(key, out container) && container.Remove(ch) && container.Count == 0)
					this._byPath.Remove(key);
			}
		}

		/// <summary>
		/// Merges a copy and a waiting delete at the same source path into one rename, but only for
		/// non-empty files in synchronization containers. For example, a RemoteDelete of docs/x
		/// that arrives while a RemoteCopy from docs/x to docs/y is waiting becomes a RemoteRename
		/// from docs/x to docs/y with a zero size delta, and the copy is returned through toRemove.
		/// </summary>
		private Change DetectMove(Change ch, string pathKey, out Change toRemove)
		{
			List<Change> entries;

			toRemove = null;
			if (!ch.Source.Folder && ch.Source.Size > 0 && ch.Source.IContainer.Kind == ContainerKind.Synchronization &&
				this._byPath.TryGetValue(pathKey, out entries))
			{
				if ((ch.Action & (Change.ActionType.RemoteCopy | Change.ActionType.RemoteDelete)) != 0)
				{
					// Test if it was already detected to be a rename & do not want to double detect it
					if (entries.Any(c => c.Action == Change.ActionType.RemoteRename))
						return null;

					Change.ActionType otherAction = ch.Action == Change.ActionType.RemoteCopy ? Change.ActionType.RemoteDelete : Change.ActionType.RemoteCopy;
					Change otherEntry = entries.FirstOrDefault(c => c.Action == otherAction && this._queuedChanges.GetStatus(c) == ChangeGraph.ChangeStatus.Waiting);

					if (otherEntry != null)
					{
						Log.Main.Info("Remote move detected from {0} to {1}", ch.Source.GetFullPath(), (ch.Destination ?? otherEntry.Destination).GetFullPath());
						Change origin = ch.Action == Change.ActionType.RemoteCopy ? ch : otherEntry;
						toRemove = otherEntry;
						return new Change(Change.ActionType.RemoteRename, origin.Source, origin.Destination, origin.IsVirtual, 0, false, null);
					}
				}
				if ((ch.Action & (Change.ActionType.LocalCopy | Change.ActionType.LocalDelete)) != 0)
				{
					// Test if it was already detected to be a rename & do not want to double detect it
					if (entries.Any(c => c.Action == Change.ActionType.LocalRename))
						return null;

					Change.ActionType otherAction = ch.Action == Change.ActionType.LocalCopy ? Change.ActionType.LocalDelete : Change.ActionType.LocalCopy;
					Change otherEntry = entries.FirstOrDefault(c => c.Action == otherAction && this._queuedChanges.GetStatus(c) == ChangeGraph.ChangeStatus.Waiting);

					if (otherEntry != null)
					{
						Log.Main.Info("Local move detected from {0} to {1}", ch.Source.GetFullPath(), (ch.Destination ?? otherEntry.Destination).GetFullPath());
						Change origin = ch.Action == Change.ActionType.LocalCopy ? ch : otherEntry;
						toRemove = otherEntry;
						return new Change(Change.ActionType.LocalRename, origin.Source, origin.Destination, origin.IsVirtual, 0, false, null);
					}
				}
			}
			return ch;
		}

		/// <summary>
		/// For example, container docs and path a/b give the key docs/a/b.
		/// </summary>
		private static string _makePathKey(IContainer sync, string relativePath)
		{
			return sync.Name + '/' + relativePath;
		}

		/// <summary>
		/// Makes later Put calls return at once, then ends the subscriptions before disposing the
		/// graph and the semaphore.
		/// </summary>
		public void Dispose()
		{
			this._disposed = true;
			this._disposables.Dispose();
			this._queuedChanges.Dispose();
			this._limit.Dispose();
		}
	}
}
