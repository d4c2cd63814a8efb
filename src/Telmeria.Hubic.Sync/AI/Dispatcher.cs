/*
 * Pulls changes from the ChangeBuffer and runs them on three channels, each limited by its own
 * slot collection: uploads, downloads, and lightweight operations. Notifications from the buffer
 * call TryDispatchNextChange. Each dispatched change is published as an Operation whose progress
 * observable runs a ChangeProcessor on the default scheduler. When a change finishes, its slot is
 * released and the outcome is reported to the buffer. Full-disk and over-quota results set flags,
 * and while a flag is set, later changes that need that space fail at once without being
 * processed, until ResetFullState clears both flags.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
    sealed class Dispatcher : IDisposable
    {
        /// <summary>
        /// HasFlag on these masks is true when every bit of the tested action lies inside the mask.
        /// </summary>
        private const Change.ActionType LOCAL_REQUIRES_SPACE = Change.ActionType.Download | Change.ActionType.LocalMkdir | Change.ActionType.LocalRename |
                                                        Change.ActionType.LocalCopy | Change.ActionType.DownloadInto;
        private const Change.ActionType REMOTE_REQUIRES_SPACE = Change.ActionType.Upload | Change.ActionType.RemoteMkdir | Change.ActionType.RemoteRename | Change.ActionType.RemoteCopy;

        private readonly Subject<Operation> _operationsSubject;
        private readonly ChangeBuffer _buffer;

        private readonly IObserver<CoreMessage> _messageDispatcher;
        private readonly CancellationToken _token;
        private readonly ICacheHelper _localCacheHelper;
        
        /// <summary>
        /// The second argument is a third of the parallel count, using integer division, for
        /// uploads and downloads, and zero for the misc channel. For example, 6 parallel uploads
        /// give 2, and 2 give 0.
        /// </summary>
        private SlotCollection _uploadSlots;
        private SlotCollection _downloadSlots;
        private SlotCollection _miscSlots;

        /// <summary>
        /// Set from the message kinds returned by failed changes, and cleared only by
        /// ResetFullState.
        /// </summary>
        private bool _isLocalFull;
        private bool _isRemoteFull;

        private CompositeDisposable _disposables;

        public IObservable<Operation> Operations
        {
            get { return _operationsSubject; }
        }

        public Dispatcher(ChangeBuffer buffer, IObserver<CoreMessage> messageDispatcher,
            ICacheHelper localCacheHelper, CancellationToken token)
        {
            _operationsSubject = new Subject<Operation>();
            _messageDispatcher = messageDispatcher;

            _uploadSlots = new SlotCollection(GlobalOptions.Instance.ParallelUploads, GlobalOptions.Instance.ParallelUploads / 3);
            _downloadSlots = new SlotCollection(GlobalOptions.Instance.ParallelDownloads, GlobalOptions.Instance.ParallelDownloads / 3);
            _miscSlots = new SlotCollection(GlobalOptions.Instance.ParallelMisc, 0);

            _buffer = buffer;
            _token = token;
            _disposables = new CompositeDisposable();

            _isLocalFull = false;
            _isRemoteFull = false;

            _localCacheHelper = localCacheHelper;

            // Added changes wake only the channel for their own action. A removal or a completion
            // frees work or unblocks dependents, so it passes -1 (all bits set) and wakes every
            // channel.
            _disposables.Add(_buffer.BufferModifications.Where(
                c => c.Item1 == ChangeGraph.ChangeKind.Added || (c.Item1 & (ChangeGraph.ChangeKind.Removed | ChangeGraph.ChangeKind.Done)) != 0)
                    .Subscribe(c => TryDispatchNextChange(c.Item1 == ChangeGraph.ChangeKind.Added ? c.Item2.Action : (Change.ActionType) (-1))));
        }
        
        public void Dispose()
        {
            _operationsSubject.OnCompleted();
            _operationsSubject.Dispose();
            _disposables.Dispose();
        }

        /// <summary>
        /// Tries each channel whose action bits overlap kind and dispatches at most one change per
        /// channel, so it returns a value from 0 to 3. A kind of -1 tries all three channels.
        /// </summary>
        internal int TryDispatchNextChange(Change.ActionType kind)
        {
            int dispatched = 0;
            if ((kind & Change.ActionType.Upload) != 0)
                dispatched += TryDispatchOnChannel(Change.ActionType.Upload, _uploadSlots) ? 1 : 0;

            if ((kind & (Change.ActionType.Download | Change.ActionType.DownloadInto)) != 0)
                dispatched += TryDispatchOnChannel(Change.ActionType.Download | Change.ActionType.DownloadInto, _downloadSlots) ? 1 : 0;

            if ((kind & Change.ActionType.LightweightChangeMask) != 0)
                dispatched += TryDispatchOnChannel(Change.ActionType.LightweightChangeMask, _miscSlots) ? 1 : 0;

            return dispatched;
        }

        private bool TryDispatchOnChannel(Change.ActionType flags, SlotCollection slots)
        {
            Tuple<SlotCollection.SlotAttributes, IDisposable> slot;
            Change c;
            // Taking a slot and pulling a change happen under one lock so that concurrent triggers
            // cannot pull changes for slots they do not hold. When the buffer has no matching
            // change, the slot is given back at once.
            lock (this)
            {
                slot = slots.TakeSlot();
                if (slot == null) return false;

                // Whether the slot carries LargeOpSlot is passed to the buffer's selection of the
                // next change.
                c = _buffer.GetNextChange(flags, slot.Item1.HasFlag(SlotCollection.SlotAttributes.LargeOpSlot));
                if (c == null) { slot.Item2.Dispose(); return false; }
            }

            Dispatch(c, slot.Item2);

            return true;
        }

        public void Dispatch(Change c, IDisposable slotToken)
        {

            // Publish makes the sequence hot, and nothing runs until Connect. Subscribers
            // therefore receive the Operation and can subscribe before processing starts. If the
            // subject is already disposed, the method returns before Connect and the change is not
            // run.
            IConnectableObservable<Progress> operation = Observable.Create<Progress>(
                o => ProcessChange(c, o, slotToken))
                    .SubscribeOn(System.Reactive.Concurrency.DefaultScheduler.Instance)
                    .Publish();
            try
            {
                _operationsSubject.OnNext(new Operation(c, operation));
            }
            catch (ObjectDisposedException) { return; }
            operation.Connect();
        }

        public void ResetFullState()
        {
            _isLocalFull = false;
            _isRemoteFull = false;
        }

        /// <summary>
        /// Runs synchronously on the scheduler thread and returns Disposable.Empty, so
        /// unsubscribing does not stop the work. Stopping is left to the cancellation token.
        /// </summary>
        private IDisposable ProcessChange(Change c, IObserver<Progress> progressObserver, IDisposable slotToken)
        {
            bool ok = false;
            if (_isLocalFull && LOCAL_REQUIRES_SPACE.HasFlag(c.Action))
            {
                Log.Main.Debug("Drop {0} on {1} because disk is full.", c.Action, c.Source.GetFullPath());
                progressObserver.OnError(new FileSystemError(FileSystemError.ErrorKind.DiskFull));
            }
            else if (_isRemoteFull && REMOTE_REQUIRES_SPACE.HasFlag(c.Action))
            {
                Log.Main.Debug("Drop {0} on {1} because account is over quota.", c.Action, c.Source.GetFullPath());
                progressObserver.OnError(new StorageError(StorageError.ErrorKind.QuotaExceeded));
            }
            else
            {
                Tuple<Exception, CoreMessage> toNotify = null;
                var proc = new ChangeProcessor(c, _buffer, _messageDispatcher, _localCacheHelper, _token);
                try
                {
                    // Process returns null on success, or a pair holding the exception and an
                    // optional message for the user.
                    toNotify = proc.Process(progressObserver);
                }
                catch (OperationCanceledException) { /* No notification for that exception */ }
                catch (Exception ex)
                {
                    Log.Main.Error("Got unhandled exception while processing {0} on {1}: {2}", c.Action, c.Source.GetFullPath(), ex);
                    toNotify = new Tuple<Exception, CoreMessage>(ex, null);
                }

                if (toNotify == null)
                {
                    progressObserver.OnCompleted();
                }
                else
                {
                    progressObserver.OnError(toNotify.Item1);
                    CoreMessage message = toNotify.Item2;
                    if (message != null)
                    {
                        if (message.MessageKind == CoreMessage.WellKnownMessages.LocalDiskFull)
                        {
                            _isLocalFull = true;
                        }
                        else if (message.MessageKind == CoreMessage.WellKnownMessages.QuotaExceeded)
                        {
                            _isRemoteFull = true;
                        }
                    }

                    // Virtual changes and conflict exceptions do not notify the user. Otherwise a
                    // FILE_SKIPPED warning is built when the processor supplied no message.
                    if (!c.IsVirtual && !(toNotify.Item1 is ChangeProcessor.ConflictException))
                    {
                        message = message ?? CoreMessage.Warning(
                            string.Format(Translations.FILE_SKIPPED, c.Source.RelativePath, toNotify.Item1.Message),
                            CoreMessage.WellKnownMessages.SynchronizationError, c.Source);
                        _messageDispatcher.OnNext(message);
                    }
                }

                ok = toNotify == null;
            }

            // Reached on every path, including the early full-disk and over-quota drops, so the
            // slot is always freed and the buffer always learns the outcome.
            slotToken.Dispose();
            _buffer.FinishChange(c, ok);

            return Disposable.Empty;
        }
    }
}
