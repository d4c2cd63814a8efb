/*
 * Polls an appcast feed on a timer, announces newer releases, and downloads a chosen one to the
 * temp folder with optional DSA verification. Each timer tick runs DoUpdateCheck, which pushes a
 * NewVersionDescriptor when the newest release exceeds the session minimum. That descriptor calls
 * back into IgnoreUpdatesUpTo or Update. A successful download is stored as UpdateToClear, and the
 * next Updater constructed deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading;

using NetworkTools;

using Telmeria.Utility;

namespace Telmeria.AppcastUpdater
{
    public sealed class Updater
    {
        private readonly Uri _feedUrl;

        private readonly DSACryptoServiceProvider _dsaProvider;

        private readonly bool _acceptUnsigned;

        private readonly IUpdaterSettings _settings;

        internal readonly Version _currentVersion;

        /// <summary>
        /// Only a first release above this is announced. It starts as the larger of the current
        /// version and the saved ceiling, and it only rises.
        /// </summary>
        private Version _minimumVersion;

        public IObservable<NewVersionDescriptor> NewVersions;

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch (Exception e) { Log.Main.Error("Cannot delete temporary update path: {0}", e); }
        }

        public Updater(Uri feedUrl, Version currentVersion, IUpdaterSettings settings, TimeSpan checkInterval, string dsaPublicKey = null, bool acceptUnsigned = true)
        {
            if (feedUrl == null) { throw new ArgumentNullException("feedUrl"); }
            if (currentVersion == null) { throw new ArgumentNullException("currentVersion"); }
            if (!acceptUnsigned && dsaPublicKey == null) { throw new ArgumentException("you must provide a public key if you want to reject unsigned updates", "acceptUnsigned"); }
            _feedUrl = feedUrl;
            _currentVersion = currentVersion;
            _acceptUnsigned = acceptUnsigned;
            _settings = settings;
            // Example: current 1.2 with a saved ceiling of 1.5 gives 1.5; a ceiling of 1.0 or none
            // gives 1.2.
            _minimumVersion = (_settings.IgnoreUpdatesUpTo != null && _settings.IgnoreUpdatesUpTo > _currentVersion) ? _settings.IgnoreUpdatesUpTo : _currentVersion;

            if (dsaPublicKey == null)
            {
                _dsaProvider = null;
            }
            else
            {
                try
                {
                    _dsaProvider = new DSACryptoServiceProvider();
                    _dsaProvider.FromXmlString(dsaPublicKey);
                }
                catch (Exception e)
                {
                    // A bad key is logged, not thrown. Without a provider, a download passes only
                    // if unsigned updates are accepted.
                    Log.Main.Error("Cannot load public key, signatures cannot be verified: {0}", e);
                    _dsaProvider = null;
                }
            }

            // A shared stream: the first subscriber starts the timer, the first check runs 30
            // seconds later and then every checkInterval, and the timer stops when the last
            // subscriber leaves.
            NewVersions =
                Observable.Create<NewVersionDescriptor>(
                    obs =>
                        Observable.Concat(
                            Observable.Return(0L, Scheduler.Default)
                                .Delay(TimeSpan.FromSeconds(30), Scheduler.Default),
                            Observable.Interval(checkInterval, Scheduler.Default))
                        .Subscribe(i => DoUpdateCheck(obs)))
                .Publish().RefCount();

            // Removes the file from an earlier successful download and clears the setting without
            // calling Save.
            if (settings.UpdateToClear != null)
            {
                Log.Main.Info("Delete leftover update file: {0}", settings.UpdateToClear);
                TryDelete(settings.UpdateToClear);
                settings.UpdateToClear = null;
            }
        }

        /// <summary>
        /// Every exception is logged and swallowed, so a failed check neither ends NewVersions nor
        /// stops later ticks.
        /// </summary>
        public void DoUpdateCheck(IObserver<NewVersionDescriptor> obs)
        {
            Log.Main.Debug("Start update check. Will notify of update greater than {0}.", _minimumVersion);
            try
            {
                List<ReleaseDescriptor> releaseNotes;
                // Disposing the feed stream gives its connection back; a leaked one blocks later
                // requests to the same server once the connection limit is reached.
                using (var feed = new WebClient().OpenRead(_feedUrl))
                    releaseNotes = AppcastParser.ParseFeed(feed, _currentVersion).ToList();

                // The first item in feed order is treated as the newest. The descriptor still gets
                // every release newer than the current version, including ignored ones.
                if (releaseNotes.Any() && releaseNotes.First().Version > _minimumVersion)
                {
                    var alreadyNotified = _settings.LastNotifiedUpdate == releaseNotes.First().Version;

                    obs.OnNext(new NewVersionDescriptor(this, alreadyNotified, releaseNotes));

                    // Stored after OnNext, so the next announcement of the same version is flagged
                    // as already notified.
                    _settings.LastNotifiedUpdate = releaseNotes.First().Version;
                    _settings.Save();
                }
            }
            catch (Exception e) { Log.Main.Warn("Could not get updates: {0}", e); }
        }

        /// <summary>
        /// Raises the session minimum only upward; with forever it also saves v if it is above the
        /// stored ceiling. Example: with a minimum of 1.5, ignoring 1.3 changes nothing.
        /// </summary>
        internal void IgnoreUpdatesUpTo(Version v, bool forever)
        {
            if (v > _minimumVersion)
            {
                _minimumVersion = v;
            }

            if (forever)
            {
                if (_settings.IgnoreUpdatesUpTo == null || v > _settings.IgnoreUpdatesUpTo)
                {
                    _settings.IgnoreUpdatesUpTo = v;
                    _settings.Save();
                }
            }
        }

        /// <summary>
        /// Chooses a free temp name now, but the download starts only on subscription, into the
        /// returned path.
        /// </summary>
        public Tuple<IObservable<Progress>, string> Update(ReleaseDescriptor descriptor)
        {
            var updateUri = new Uri(descriptor.DownloadLink);
            var destination = Path.Combine(Path.GetTempPath(), Path.GetFileName(updateUri.LocalPath));

            // Example: if setup.exe exists, setup (2).exe, then setup (3).exe are tried until
            // neither a file nor a directory has that name.
            for (int i = 2; File.Exists(destination) || Directory.Exists(destination); i += 1)
            {
                destination = Path.Combine(Path.GetTempPath(), string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(updateUri.LocalPath), i, Path.GetExtension(updateUri.LocalPath)));
            }

            // Subscribers share one download, and disposing the last subscription cancels the
            // token given to DoUpdate.
            return Tuple.Create(
                    Observable.Create<Progress>(obs =>
                    {
                        var cts = new CancellationTokenSource();
                        Scheduler.Default.Schedule(() => DoUpdate(obs, descriptor, destination, cts.Token));
                        return new CancellationDisposable(cts);
                    })
                    .Publish().RefCount(),
                destination);
        }

        /// <summary>
        /// Streams the file through a SHA-1 hashing wrapper, reporting progress per chunk, then
        /// checks the signature. Only success keeps the file.
        /// </summary>
        private void DoUpdate(IObserver<Progress> obs, ReleaseDescriptor target, string destination, CancellationToken token)
        {
            try
            {
                byte[] hash = null;

                using (var stream = File.OpenWrite(destination))
                using (var client = new WebClient())
                using (var updateStream = client.OpenRead(target.DownloadLink))
                using (var cancellableUpdateStream = new CancellableStream(updateStream, token))
                using (var hashStream = new HashStreamWrapper(cancellableUpdateStream, new SHA1CryptoServiceProvider()))
                {
                    var buffer = new byte[0x8000];
                    int count = 0;
                    int total = 0;

                    while ((count = hashStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, count);
                        total += count;
                        obs.OnNext(new Progress(total, target.Size));
                    }

                    // Taken after the last read, so the hash covers every byte. The usings close
                    // the file before verification.
                    hash = hashStream.GetHash();

                    Log.Main.Debug("Finished downloading {0} into {1}", target.DownloadLink, destination);
                }

                // Starts as the accept-unsigned flag and is replaced only when both a key and a
                // signature exist. Example: no signature with acceptUnsigned false fails; a
                // signature without a key passes when unsigned is accepted.
                var success = _acceptUnsigned;

                if (_dsaProvider != null && target.Signature != null)
                {
                    success = _dsaProvider.VerifySignature(hash, Convert.FromBase64String(target.Signature));
                    Log.Main.Debug("Update signatrue valid: {0}", success);
                }

                if (success)
                {
                    // Lets the next Updater delete the file; the return skips the delete below.
                    _settings.UpdateToClear = destination;
                    obs.OnCompleted();
                    return;
                }
                else
                {
                    obs.OnError(new UpdateException(UpdateException.UpdateStatus.SignatureCheckFailed, null));
                }
            }
            catch (OperationCanceledException)
            {
                // Do nothing
            }
            catch (WebException e)
            {
                Log.Main.Warn("Got error while trying to download {0}: {1}", target.DownloadLink, e);
                obs.OnError(new UpdateException(UpdateException.UpdateStatus.DownloadFailed, e.Message));
            }
            catch (IOException e)
            {
                Log.Main.Warn("Got error while trying to download {0}: {1}", target.DownloadLink, e);
                obs.OnError(new UpdateException(UpdateException.UpdateStatus.DownloadFailed, e.Message));
            }
            catch (Exception e)
            {
                Log.Main.Error("Got unknown error while trying to download {0}: {1}", target.DownloadLink, e);
                obs.OnError(new UpdateException(UpdateException.UpdateStatus.UnknownError, e.Message));
            }

            // Reached after a rejected signature, a cancellation or any error, and removes the
            // partial or rejected file.
            TryDelete(destination);
        }
    }
}
