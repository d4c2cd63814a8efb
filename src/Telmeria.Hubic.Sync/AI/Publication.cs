/*
 * Keeps a local map of the files published through the account's web service and reports each
 * outcome as a message on an observable stream. The constructor starts a ten-minute poll and an
 * immediate one-shot fetch of the server's publication list. Each fetch replaces the map and
 * notifies the platform file system about every file whose published state changed. Publish,
 * Unpublish and WebPublish call the service, then update the map or schedule a refresh, and turn
 * each result into an info, warning or error message. The path-based overloads resolve an absolute
 * path to its first match in a synchronization container before delegating, and one lock guards
 * the map against callers and timer threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Telmeria.API.Account;
using Telmeria.API.Hubic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using Telmeria.WS;
using JetBrains.Annotations;

namespace Telmeria.Hubic.Sync.AI
{
    public sealed class Publication : IDisposable
    {
        private IAccount _webservice;
        /// <summary>
        /// Guards every read and write of _publishedFiles, including the whole-map swap in
        /// GetPublicationList.
        /// </summary>
        private object _lockable;
        /// <summary>
        /// Local objects are keyed by MakeIdentifier (container name combined with relative path),
        /// and server results by pub.Container combined with pub.Uri. A lookup only hits when both
        /// forms produce the same string.
        /// </summary>
        private Dictionary<string, Link> _publishedFiles;

        private Subject<CoreMessage> _messagesSubject;
        /// <summary>
        /// Cancelling this token in Dispose ends the ten-minute poll and any polls started by
        /// WebPublish.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Subject delivers synchronously, so subscribers run on whichever thread raised the
        /// message: a caller's thread or a timer thread.
        /// </summary>
        internal IObservable<CoreMessage> PublicationMessages { get { return _messagesSubject; } }

        /// <summary>
        /// The first fetch is queued to the thread pool so construction does not wait on the
        /// network. The interval's first tick only comes after ten minutes.
        /// </summary>
        public Publication(IAccount webservice)
        {
            _lockable = new object();
            _webservice = webservice;
            _publishedFiles = new Dictionary<string, Link>();

            _messagesSubject = new Subject<CoreMessage>();
            _cts = new CancellationTokenSource();
            
            // refresh publication list every 10 minutes
            Observable.Interval(TimeSpan.FromMinutes(10)).Subscribe(_ => GetPublicationList(), _cts.Token);

            // also push request for a one shot
            ThreadPool.QueueUserWorkItem(_ => GetPublicationList());
        }

        /// <summary>
        /// For container "Docs" and relative path "a/b.txt", the key is PathUtils.Combine("Docs",
        /// "a/b.txt").
        /// </summary>
        private static string MakeIdentifier(IStorableObject obj)
        {
            return PathUtils.Combine(obj.IContainer.Name, obj.RelativePath);
        }

        public bool IsPublished([NotNull] IStorableObject file)
        {
            // Answers from the cached map only, so the result can lag the server until the next
            // refresh.
            lock (_lockable)
                return _publishedFiles.ContainsKey(MakeIdentifier(file));
        }

        /// <summary>
        /// Returns true only when the service returns a link, which is then cached and announced.
        /// Any WebServiceException becomes a message and false; other exceptions propagate to the
        /// caller.
        /// </summary>
        public bool Publish([NotNull] FrozenFile file, PublicationTtlEnum duration)
        {
            string localFilename = PathUtils.GetFileName(file.RelativePath);

            try
            {
                var published = _webservice.Publish(file, "", duration);

                // A null link from the service yields false with no message and no cache change.
                if (published != null)
                {
                    lock (_lockable)
                        _publishedFiles[MakeIdentifier(file)] = published;
                    _messagesSubject.OnNext(CoreMessage.Info(string.Format(Translations.PUBLISHED, localFilename), CoreMessage.WellKnownMessages.ObjectPublished, file));
                    return true;
                }
            }
            catch (WebServiceException ex)
            {
                switch (ex.Status)
                {
                    case WebServiceStatus.ALREADY_EXISTS:
                        _messagesSubject.OnNext(CoreMessage.Warning(string.Format(Translations.ALREADY_PUBLISHED, localFilename), CoreMessage.WellKnownMessages.ObjectAlreadyPublished, file));
                        // The server already holds this publication, so the list is refetched
                        // synchronously on this thread to bring the local map in line.
                        GetPublicationList();
                        break;
                    case WebServiceStatus.FUNCTION_DISABLED:
                        // This warning carries no file, unlike the other cases.
                        _messagesSubject.OnNext(CoreMessage.Warning(Translations.ACCOUNT_NOT_ACTIVATED, CoreMessage.WellKnownMessages.PublicationNotAvailable));
                        break;
                    default:
                        Log.Main.Error("When publishing {0}: {1}", file.GetFullPath(), ex);
                        _messagesSubject.OnNext(CoreMessage.Error(string.Format(Translations.PUBLISH_ERROR, localFilename), CoreMessage.WellKnownMessages.PublicationError, file));
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false with a warning when there is no synchronized match. Exceptions from the
        /// lookup or from Publish are logged and rethrown.
        /// </summary>
        public bool Publish(string absolutePath, PublicationTtlEnum duration)
        {
            try
            {
                // Only the match from a synchronized container is used. A local path may map to files
                // in several containers.
                var file = Model.Instance.PathController
                                .GetFiles(absolutePath)
                                .FirstOrDefault(f => f != null && f.Container.Kind == ContainerKind.Synchronization);
                if (file != null)
                {
                    Log.Main.Info("Going to publish `{0}` ...", file.GetFullPath());
                    return Publish(file.Freeze(), duration);
                }

                Log.Main.Info("Can't publish `{0}` because it is not (yet?) sync.", absolutePath);
                _messagesSubject.OnNext(CoreMessage.Warning(string.Format(Translations.PUB_FILE_NOT_FOUND_ERROR, PathUtils.GetFileName(absolutePath)), CoreMessage.WellKnownMessages.PublicationError, null));
            }
            catch (Exception ex)
            {
                Log.Main.Error("When publishing `{0}`: {1}", absolutePath, ex);
                throw;
            }
            return false;
        }


        /// <summary>
        /// Unlike Publish, this does not update the map or report success. It opens the string
        /// returned by the service's WebPublish with Process.Start and only logs errors, never
        /// rethrowing them.
        /// </summary>
        public void WebPublish(string absolutePath)
        {
            // Declared outside the try so the polling lambda after it can capture the resolved
            // file.
            File file = null;
            try
            {
                 file = Model.Instance.PathController
                                .GetFiles(absolutePath)
                                .FirstOrDefault(f => f != null && f.Container.Kind == ContainerKind.Synchronization);
                if (file != null)
                {
                    Log.Main.Info("Going to publish `{0}` ...", file.GetFullPath());
                    Process.Start(_webservice.WebPublish(file));
                }
                else
                {
                    Log.Main.Info("Can't publish `{0}` because it is not (yet?) sync.", absolutePath);
                    _messagesSubject.OnNext(CoreMessage.Warning(string.Format(Translations.PUB_FILE_NOT_FOUND_ERROR, PathUtils.GetFileName(absolutePath)), CoreMessage.WellKnownMessages.PublicationError, null));
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Main.Error("When publishing `{0}`: {1}", absolutePath, ex);
                return;
            }
            // The publish happens in the browser, so the list is polled every 30 seconds. Polling
            // stops after six ticks (three minutes) or as soon as the list holds this file.
            Observable.Interval(TimeSpan.FromSeconds(30)).Take(6).TakeWhile(_ => !IsPublished(file)).Subscribe(_ => GetPublicationList(), _cts.Token);
        }


        /// <summary>
        /// Passing sendMessage as false suppresses only the message. The service call, the map
        /// update and any refresh still happen.
        /// </summary>
        public void Unpublish([NotNull] FrozenFile file, bool sendMessage = true)
        {
            string localFilename = PathUtils.GetFileName(file.RelativePath);
            CoreMessage message = null;
            try
            {
                _webservice.Unpublish(file);

                // The cache entry is removed only after the service call returns, so a failed call
                // leaves the file listed as published.
                lock (_lockable)
                    _publishedFiles.Remove(MakeIdentifier(file));

                message = CoreMessage.Info(String.Format(Translations.UNPUBLISHED, localFilename), CoreMessage.WellKnownMessages.ObjectUnpublished, file);
            }
            catch (Exception ex)
            {
                var se = ex as StorageError;
                // A FileNotFound error here is treated as "was not published". The list refresh
                // is scheduled on the default scheduler so the caller does not wait for it.
                if (se != null && se.Kind == StorageError.ErrorKind.FileNotFound)
                {
                    message = CoreMessage.Warning(String.Format(Translations.NOT_PUBLISHED, localFilename), CoreMessage.WellKnownMessages.ObjectWasNotPublished, file);
                    System.Reactive.Concurrency.Scheduler.Default.Schedule(() => GetPublicationList());
                }
                else
                {
                    // The error text reuses the publish error string.
                    message = CoreMessage.Error(String.Format(Translations.PUBLISH_ERROR, localFilename), CoreMessage.WellKnownMessages.PublicationError, file);

                    Log.Main.Error("When unpublishing {0}: {1}", file.GetFullPath(), ex);
                }
            }

            if (sendMessage && message != null) _messagesSubject.OnNext(message);
        }

        /// <summary>
        /// When nothing matches, this only logs; no message is emitted. Every exception is logged
        /// and swallowed.
        /// </summary>
        public void Unpublish(string absolutePath)
        {
            try
            {
                var file = Model.Instance.PathController
                                .GetFiles(absolutePath)
                                .FirstOrDefault(f => f != null && f.Container.Kind == ContainerKind.Synchronization);

                if (file != null)
                    Unpublish(file.Freeze());
                else
                    Log.Main.Warn("Can't unpublish {0}: not in a (yet?) on server", absolutePath);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Unpublishing {0}: {1}", absolutePath, ex);
            }
        }

        /// <summary>
        /// Returns the cached link's IndirectUrl, or string.Empty when the object is not in the
        /// map.
        /// </summary>
        public string GetPublishUrl([NotNull] IStorableObject file)
        {
            Link link = null;
            lock (_lockable)
                if (!_publishedFiles.TryGetValue(MakeIdentifier(file), out link))
                    return string.Empty;

            return link.IndirectUrl;
        }

        /// <summary>
        /// Returns "" both when no synchronized file matches and when the lookup throws.
        /// </summary>
        public string GetPublishUrl(string absolutePath)
        {
            try
            {
                var file = Model.Instance.PathController
                                .GetFiles(absolutePath)
                                .FirstOrDefault(f => f != null && f.Container.Kind == ContainerKind.Synchronization);
                if (file != null)
                    return GetPublishUrl(file);

                Log.Main.Warn("Called with {0} (not in a (yet?) on server)", absolutePath);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Getting publish URL {0}: {1}", absolutePath, ex);
            }
            return "";
        }

        public ICollection<Link> GetPublishedFiles()
        {
            // Taken under the lock, since Publish and Unpublish edit the dictionary in place.
            lock (_lockable)
                return _publishedFiles.Values.ToList();
        }

        /// <summary>
        /// Fetches the server list and swaps in a fresh map. If the fetch or ToDictionary throws
        /// (for example on two links with the same key), the exception is logged and the old map is
        /// kept, because the assignment never happens.
        /// </summary>
        private void GetPublicationList()
        {
            Log.Main.Debug("Check publications.");

            IEnumerable<Link> publications;
            try
            {
                publications = _webservice.GetAllPublications();
                // A null list leaves the current map and its notifications untouched.
                if (publications == null) return; // nothing to do

                lock (_lockable)
                {
                    // Holds the previous map so it can be compared with the new one.
                    var diff = _publishedFiles;
                    _publishedFiles = publications.ToDictionary(pub => PathUtils.Combine(pub.Container, pub.Uri));

                    // Links count as the same publication when Container and Uri match, so a link
                    // whose other fields change is not treated as a change.
                    var cmp = new LinkComparer();

                    // asynchronously tell AI to refresh target file because of the change (can be remove/add)
                    foreach (var diffFile in diff.Values.Except(_publishedFiles.Values, cmp).Concat(_publishedFiles.Values.Except(diff.Values, cmp)))
                    {
                        // The loop visits the symmetric difference. With old {A, B} and new {B,
                        // C}, A (unpublished) and C (published) are notified, while B is not. This
                        // runs while holding the lock.
                        var localContainer = Model.Instance.PathController.GetContainerByName(diffFile.Container);
                        // Slashes are trimmed from the server Uri and the path is normalized
                        // before it is joined with the container's local path.
                        var relativePath = PathUtils.NormalizedPath(diffFile.Uri.Trim('/'));
                        PlatformManager.Instance.FileSystem.Notify(PathUtils.Combine(localContainer.LocalPath, relativePath), localContainer.LocalPath);
                    }
                }
            }
            catch (WebServiceException e)
            {
                // Only the status is logged; network and other failures are logged with the full
                // exception.
                Log.Main.Warn("When getting publication list: {0}", e.Status);
                return;
            }
            catch (NetworkError e)
            {
                Log.Main.Warn("Got exception: {0}", e);
                return;
            }
            catch (Exception e)
            {
                Log.Main.Error("Got exception: {0}", e);
                return;
            }
        }

        /// <summary>
        /// Completing the subject tells subscribers no more messages follow; cancelling then stops
        /// the interval polls.
        /// </summary>
        public void Dispose()
        {
            _messagesSubject.OnCompleted();
            _messagesSubject.Dispose();
            _cts.Cancel();
        }

        /// <summary>
        /// Compares links by container and Uri. The hash adds the two string hashes, so links that
        /// are Equal always get the same hash, which Except relies on.
        /// </summary>
        private class LinkComparer : IEqualityComparer<Link>
        {
            public bool Equals(Link x, Link y)
            {
                return ReferenceEquals(x, y) || (x.Container == y.Container && x.Uri == y.Uri);
            }

            public int GetHashCode(Link obj)
            {
                return obj.Container.GetHashCode() + obj.Uri.GetHashCode();
            }
        }
    }

}
