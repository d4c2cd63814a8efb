/*
 * Each source is moved onto the UI dispatcher with ObserveOn before it touches RunningChanges or a
 * property, so those change only on the dispatcher thread. Start subscribes to the operation
 * stream, the queue stream and a one-second timer; OnOperation adds a row per operation plus a
 * progress subscription that removes the row again when that progress completes or fails. All
 * subscriptions, the per-operation ones included, live in _subscriptions, so Dispose ends them
 * together.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.Status
{
    /// <summary>
    /// Feeds the status dialog: the running operations (Model.SynchronizationOperations, each
    /// followed until its progress ends), the queue counts (Model.SynchronizationQueueUpdates) and
    /// the account's current speeds, read once a second. Nothing is watched before Start.
    /// </summary>
    public sealed class StatusViewModel : AViewModel, IDisposable
    {
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// The latest queue update, replaced whole each time; the five Queued properties read it.
        /// </summary>
        private QueueStatus _queue;
        private string _uploadSpeed;
        private string _downloadSpeed;

        public StatusViewModel()
        {
            RunningChanges = new ObservableCollection<OperationStatusViewModel>();
            UploadSpeed = FormatSpeed(Translations.UPLOAD_SPEED, 0);
            DownloadSpeed = FormatSpeed(Translations.DOWNLOAD_SPEED, 0);
        }

        public ObservableCollection<OperationStatusViewModel> RunningChanges { get; private set; }

        public string UploadSpeed
        {
            get { return _uploadSpeed; }
            private set { ChangeProperty("UploadSpeed", ref _uploadSpeed, value); }
        }

        public string DownloadSpeed
        {
            get { return _downloadSpeed; }
            private set { ChangeProperty("DownloadSpeed", ref _downloadSpeed, value); }
        }

        public int QueuedUploads { get { return _queue.QueuedUploads; } }
        public int QueuedDownloads { get { return _queue.QueuedDownloads; } }
        public int QueuedMisc { get { return _queue.QueuedMisc; } }
        public long QueuedBytesToUpload { get { return _queue.QueuedBytesToUpload; } }
        public long QueuedBytesToDownload { get { return _queue.QueuedBytesToDownload; } }

        public void Start()
        {
            // DispatcherScheduler.Current is the dispatcher of the thread calling Start, so Start
            // must run on the UI thread; each call adds a further set of subscriptions.
            var ui = DispatcherScheduler.Current;
            _subscriptions.Add(Model.Instance.SynchronizationOperations.ObserveOn(ui).Subscribe(OnOperation));
            _subscriptions.Add(Model.Instance.SynchronizationQueueUpdates.ObserveOn(ui).Subscribe(OnQueue));
            // Interval ticks on a pool thread; ObserveOn brings UpdateSpeeds back to the UI
            // thread.
            _subscriptions.Add(Observable.Interval(TimeSpan.FromSeconds(1)).ObserveOn(ui).Subscribe(_ => UpdateSpeeds()));
            // Read at once, so the first real speeds don't wait a full second for the first tick.
            UpdateSpeeds();
        }

        private void OnOperation(Operation operation)
        {
            if (operation.ProgressObservable == null)
                return;
            var item = new OperationStatusViewModel(operation);
            RunningChanges.Add(item);
            // The holder exists before the subscription so that remove can refer to it and it can
            // join _subscriptions first; Dispose then also ends progress streams still running.
            var progress = new SingleAssignmentDisposable();
            _subscriptions.Add(progress);
            // Runs on both error and completion: CompositeDisposable.Remove also disposes the
            // progress subscription, so a finished operation leaves neither a row nor a
            // subscription behind.
            Action remove = () =>
            {
                RunningChanges.Remove(item);
                _subscriptions.Remove(progress);
            };
            progress.Disposable = operation.ProgressObservable
                .ObserveOn(DispatcherScheduler.Current)
                .Subscribe(item.Update, e => remove(), remove);
        }

        private void OnQueue(QueueStatus queue)
        {
            _queue = queue;
            // All five are raised on every update, changed or not, because each reads the new
            // _queue.
            NotifyPropertyChanged("QueuedUploads");
            NotifyPropertyChanged("QueuedDownloads");
            NotifyPropertyChanged("QueuedMisc");
            NotifyPropertyChanged("QueuedBytesToUpload");
            NotifyPropertyChanged("QueuedBytesToDownload");
        }

        private void UpdateSpeeds()
        {
            var account = Model.Instance.CurrentAccount;
            UploadSpeed = FormatSpeed(Translations.UPLOAD_SPEED, account != null ? account.UploadSpeed : 0);
            DownloadSpeed = FormatSpeed(Translations.DOWNLOAD_SPEED, account != null ? account.DownloadSpeed : 0);
        }

        private static string FormatSpeed(string format, long bytesPerSecond)
        {
            return string.Format(format, Measure.GetHumanFriendlyValue(bytesPerSecond, 2, Translations.BYTES_PER_SECOND_UNIT));
        }

        public void Dispose()
        {
            // RunningChanges keeps the rows it had, since no remove runs after this.
            _subscriptions.Dispose();
        }
    }
}
