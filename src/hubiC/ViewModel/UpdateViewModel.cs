/*
 * Offers a new version in a task dialog and, when accepted, runs the update while a second dialog
 * polls its progress. Apply returns a pair of a progress stream and an installer path. The
 * stream's callbacks write _progress or _message under a lock on this, and the dialog's timer
 * callback reads them under the same lock to refresh the bar or show a failure. On completion the
 * installer at that path is started and the process exits.
 */
using Telmeria.AppcastUpdater;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using System;
using System.Diagnostics;
using System.Linq;
using TaskDialogInterop;

namespace Telmeria.Hubic.Sync.WPF.ViewModel
{
    class UpdateViewModel
    {
        private readonly NewVersionDescriptor _update;
        private Progress _progress;
        private string _message;

        public UpdateViewModel(NewVersionDescriptor args)
        {
            _update = args;
            _progress = new Progress(0, 1);
        }

        public void Show()
        {
            TaskDialogResult res = TaskDialog.Show(new TaskDialogOptions
            {
                Title = Translations.APP_NAME,
                MainInstruction = string.Format(Translations.UPDATE_MESSAGE, _update.NewVersion.ToString()),
                Content = Translations.UPDATE_CONTENT,
                ExpandedInfo = string.Join("\n\n", _update.ReleaseNotes.Select((r) => string.Format(Translations.UPDATE_CHANGELOG, r.Version, r.ReleaseNotes))),
                VerificationText = Translations.UPDATE_IGNORE,
                CustomButtons = new string[] { Translations.UPDATE_NOW, Translations.UPDATE_LATER }
            });

            // CustomButtonResult indexes CustomButtons: 0 is UPDATE_NOW and 1 is UPDATE_LATER. Any
            // other result does nothing.
            switch(res.CustomButtonResult)
            {
                case 0: DoUpdate(); break;      // update
                case 1:                         // ignore
                    // The verification checkbox state is passed on, taken as false when it has no
                    // value.
                    _update.Ignore(res.VerificationChecked.GetValueOrDefault());
                    break;
            }
        }

        private void DoUpdate()
        {
            // Resets progress so a repeated update starts from zero rather than from the last
            // reported values.
            _progress = new Progress(0, 1);

            var op = _update.Apply();
            // The subscription is disposed when the modal progress dialog returns. On success
            // OnSuccess exits the process first, so the dialog never returns in that case.
            using(op.Item1.Subscribe(OnProgress, OnError, () => OnSuccess(op.Item2)))
            {
                TaskDialog.Show(new TaskDialogOptions
                {
                    Title = Translations.APP_NAME,
                    MainInstruction = Translations.UPDATE_IN_PROGRESS,
                    Content = "",
                    CustomButtons = new string[] { Translations.BTN_CANCEL },
                    ShowProgressBar = true,
                    EnableCallbackTimer = true,
                    Callback = TaskDialogCallback
                });
            }
        }

        bool TaskDialogCallback(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object dialogData)
        {
            bool isCancelled = false;

            switch(args.Notification)
            {
                case VistaTaskDialogNotification.Created:
                    // The bar runs from 0 to 32767, and the timer branch scales progress into that
                    // range.
                    dialog.SetProgressBarRange(0, 32767);
                    break;
                case VistaTaskDialogNotification.Timer:
                    long current, total;
                    string message;
                    // Copies the shared state under the lock, because OnProgress and OnError write
                    // it under the same lock.
                    lock(this)
                    {
                        current = _progress.Current;
                        total = _progress.Total;
                        message = _message;
                    }

                    if(string.IsNullOrEmpty(message))
                    {
                        dialog.SetContent(string.Format(Translations.UPDATE_DOWNLOADED, Measure.GetHumanFriendlyValue(current), Measure.GetHumanFriendlyValue(total)));
                        // Example: current 5,000 of total 20,000 gives 5000*32767/20000 = 8191
                        // after integer division. A total of zero or less is treated as 1 to avoid
                        // dividing by zero.
                        dialog.SetProgressBarPosition((int)(current * 32767/(total <= 0 ? 1 : total)));
                    }
                    else
                    {
                        // A non-empty message means OnError ran. Every later tick then keeps
                        // showing the error instead of progress.
                        dialog.UpdateMainIcon(VistaTaskDialogIcon.Error);
                        dialog.SetMainInstruction(Translations.UPDATE_FAILED);
                        dialog.SetContent(message);
                        dialog.SetProgressBarState(VistaProgressBarState.Error);
                    }
                    break;
            }

            return isCancelled;
        }

        private void OnProgress(Progress p)
        {
            lock(this)
            {
                _progress = p;
            }
        }

        private void OnSuccess(string path)
        {
            // Starts the downloaded installer with fixed arguments, then ends the application at
            // once with exit code 0.
            Process.Start(path, "/passive /norestart IsUpgrade=1");
            Environment.Exit(0);
        }

        private void OnError(Exception e)
        {
            // Signature and download failures share one message. A cancellation leaves _message
            // untouched, so no error shows. Any other exception's text goes into the
            // unknown-failure message.
            var ex = e as UpdateException;
            if(ex != null)
            {
                switch(ex.Status)
                {
                    case UpdateException.UpdateStatus.SignatureCheckFailed:
                    case UpdateException.UpdateStatus.DownloadFailed:
                        lock(this)
                        {
                            _message = Translations.UPDATE_DOWNLOAD_FAILURE;
                        }
                        return;
                    case UpdateException.UpdateStatus.Canceled:
                        return;
                }
            }

            lock(this)
            {
                _message = string.Format(Translations.UPDATE_UNKNOWN_FAILURE, e.Message);
            }
        }
    }
}
