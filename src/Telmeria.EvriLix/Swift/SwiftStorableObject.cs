/*
 * Represents one object in a Swift container and holds what is known of it: size, MIME type,
 * last-modified time, raw hash and segment hashes. Objects built with a client can fill in missing
 * facts on demand. DoHead issues one HEAD, caches its headers and derives LastModified, the
 * static-large-object flag and, where allowed, an ETag hash. Segments asks an operation chosen by
 * GetOperation to compute the hash. Upload, CopyFrom, Move, Delete and Normalize hand the work to
 * backup, dynamic-large-object, static-large-object or plain operations, then drop cached headers
 * so later reads see the store's new state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using EvriLix.Swift.ObjectOperations;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    /// <summary>
    /// An object of a Swift container. What is known of it comes from the caller (an upload), a
    /// listing entry or a HEAD; its segment hashes are read from the store when first needed.
    /// </summary>
    internal class SwiftStorableObject : IStorableObject
    {
        /// <summary>
        /// Compared with the lowercase hex form of RawHash in MayBeManifest when no headers are
        /// cached yet.
        /// </summary>
        private const string EMPTY_MD5 = "d41d8cd98f00b204e9800998ecf8427e";

        /// <summary>
        /// Null until a constructor, the setter, Upload, CopyFrom or a lazy computation supplies
        /// it; once set, it is not recomputed.
        /// </summary>
        private SwiftObjectSegments _segments;
        /// <summary>
        /// Headers from the last DoHead; null means not read yet or the object was missing, and it
        /// is reset after Upload, CopyFrom, Delete and, on the destination, Move.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> _headers;
        /// <summary>
        /// Null until DoHead has run.
        /// </summary>
        private bool? _isSlo;
        // Set for objects read from the store, so their hash can be fetched when asked for.
        private SwiftClient _client;
        /// <summary>
        /// Passed on to the operations; only the client-carrying constructor sets it.
        /// </summary>
        private ICacheHelper _cacheHelper;

        /// <summary>
        /// Builds an object with no client, so MayBeManifest is false and nothing is fetched
        /// lazily.
        /// </summary>
        public SwiftStorableObject(SwiftContainer container, string relativePath, long size, string mimeType, SwiftObjectSegments segments)
        {
            Container = container;
            RelativePath = relativePath;
            _segments = segments;
            // A negative size means unknown: with segments of 3 MB in total and size -1, Size
            // becomes 3 MB; without segments the negative value stays.
            Size = size < 0 && segments != null ? segments.Size : size;
            MimeType = mimeType;
            // A single segment's hash is the whole object's hash; with several segments RawHash
            // stays null.
            if (segments != null && segments.Segments.Count == 1)
                RawHash = segments.Segments[0].Hash;
        }

        /// <summary>
        /// Passes null segments, so Size is the given value and RawHash comes only from rawHash;
        /// the client enables lazy HEAD and hash fetches.
        /// </summary>
        internal SwiftStorableObject(SwiftContainer container, string relativePath, long size, string mimeType, byte[] rawHash, DateTime lastModified, SwiftClient c, ICacheHelper cacheHelper)
            : this(container, relativePath, size, mimeType, null)
        {
            RawHash = rawHash;
            LastModified = lastModified;
            _client = c;
            _cacheHelper = cacheHelper;
        }

        public SwiftContainer Container { get; }

        public IContainer IContainer => Container;

        public string RelativePath { get; }

        public string MimeType { get; }

        /// <summary>
        /// A null MimeType is never a folder.
        /// </summary>
        public bool Folder => MimeType == SwiftConstants.FOLDER_TYPE;

        /// <summary>
        /// MD5 of the object's data as the listing or the ETag gives it.
        /// </summary>
        public byte[] RawHash { get; private set; }

        public DateTime LastModified { get; private set; }

        private long _size;

        /// <summary>
        /// A dynamic large object is listed with 0 bytes: its size is that of its segments.
        /// </summary>
        public long Size
        {
            // When the object may be a manifest, reading Size can trigger a HEAD and a hash
            // computation over the network.
            get { return MayBeManifest ? Segments.Size : _size; }
            private set { _size = value; }
        }

        public bool IsSlo
        {
            get
            {
                // Without a client no HEAD is made, and an unknown flag reads as false.
                if (!_isSlo.HasValue && _client != null)
                    DoHead(_client, _cacheHelper);
                return _isSlo ?? false;
            }
        }

        public SwiftObjectSegments Segments
        {
            get
            {
                // Computed once, and only for objects that have a client; otherwise whatever was
                // set, possibly null, is returned.
                if (_segments == null && _client != null)
                {
                    // Cached headers win; a HEAD is made only for a possible manifest, so other
                    // objects get null headers and GetOperation picks the plain or backup
                    // operation.
                    var headers = _headers ?? (MayBeManifest ? DoHead(_client, _cacheHelper) : null);
                    _segments = GetOperation(_client, headers).GetHash(this, _client, _cacheHelper);
                }
                return _segments;
            }
            set { _segments = value; }
        }

        /// <summary>
        /// Reading Hash triggers the same lazy computation as Segments.
        /// </summary>
        public IHash Hash => Segments;

        /// <summary>
        /// "container/relative/path", unescaped.
        /// </summary>
        public string ResourceName => Container.Name + "/" + RelativePath;

        // Only a listed empty object can hide a dynamic manifest (its data is in the segments).
        private bool MayBeManifest => _client != null && _size == 0 && !Folder
            && (_headers != null ? _headers.HasHeader(SwiftConstants.HEADER_MANIFEST) : RawHash != null && HexStringConverter.BytesToHexString(RawHash) == EMPTY_MD5);

        /// <summary>
        /// True when this container or its parent is a desktop backup.
        /// </summary>
        private bool IsBackup => Container.Kind == ContainerKind.DesktopBackup
            || (Container.ParentContainer != null && Container.ParentContainer.Kind == ContainerKind.DesktopBackup);

        /// <summary>
        /// The backup check comes first and ignores headers; a manifest header beats the
        /// static-large-object flag, which matches "True" in any case; null headers give the plain
        /// operation.
        /// </summary>
        private AbstractObjectOperation GetOperation(SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if (IsBackup)
                return c.Credentials.Account.GetBackupOperations(Container);
            if (headers != null)
            {
                if (headers.HasHeader(SwiftConstants.HEADER_MANIFEST))
                    return DynamicLargeObjectOperation.Instance;
                if (string.Equals(headers.GetHeaderOrDefault(SwiftConstants.HEADER_IS_SLO), "True", StringComparison.OrdinalIgnoreCase))
                    return StaticLargeObjectOperation.Instance;
            }
            return PlainObjectOperation.Instance;
        }

        /// <summary>
        /// Same computation as the Segments getter, but with the caller's client and headers, so no
        /// extra HEAD is made.
        /// </summary>
        private void EnsureSegments(SwiftClient c, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if (_segments == null)
                _segments = GetOperation(c, headers).GetHash(this, c, cacheHelper);
        }

        /// <summary>
        /// The object's headers, null when it does not exist. They are read once unless
        /// forceRefresh is set.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> DoHead(SwiftClient c, ICacheHelper cacheHelper, bool forceRefresh = false)
        {
            // Cached headers are reused unless a refresh is forced.
            if (_headers != null && !forceRefresh)
                return _headers;
            using (var r = c.RequestResponse("HEAD", ResourceName))
            {
                // A 404 also clears the cache, so the next call asks the store again.
                if (r.StatusCode == (int)HttpStatusCode.NotFound)
                {
                    _headers = null;
                    return null;
                }
                // Any other non-2xx status is logged and thrown, leaving the cached headers
                // unchanged.
                if (r.StatusCode / 100 != 2)
                {
                    r.LogError("HEAD of " + ResourceName);
                    throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} for {ResourceName}");
                }
                // Copied into a list while the response is still open.
                _headers = r.Headers.ToList();
            }
            var lm = _headers.GetHeaderOrDefault(SwiftConstants.HEADER_LAST_MODIFIED);
            if (lm != null)
                LastModified = HttpFactory.TryDecodeRFC1123Date(lm, SwiftConstants.HEADER_LAST_MODIFIED) ?? LastModified;
            _isSlo = string.Equals(_headers.GetHeaderOrDefault(SwiftConstants.HEADER_IS_SLO), "True", StringComparison.OrdinalIgnoreCase);
            var etag = _headers.GetHeaderOrDefault(SwiftConstants.HEADER_ETAG);
            // The ETag becomes the hash only when none is known and the object is neither a
            // manifest nor a static large object; surrounding quotes are stripped first.
            if (RawHash == null && etag != null && !_headers.HasHeader(SwiftConstants.HEADER_MANIFEST) && !_isSlo.Value)
                RawHash = HexStringConverter.HexStringToBytes(etag.Trim('"'));
            return _headers;
        }

        /// <summary>
        /// Builds the object from a HEAD answer, or null when it does not exist.
        /// </summary>
        internal static SwiftStorableObject FromHead(SwiftContainer container, string relativePath, SwiftClient c, ICacheHelper cacheHelper)
        {
            // A probe with size 0 and no type; its DoHead fills RawHash, LastModified and the
            // large-object flag, which are copied into the real object.
            var probe = new SwiftStorableObject(container, relativePath, 0, null, null, DateTime.MinValue, c, cacheHelper);
            var headers = probe.DoHead(c, cacheHelper);
            // A backup marks a deleted file with an empty object of its own type.
            if (headers == null || headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_TYPE) == SwiftConstants.TYPE_DELETED)
                return null;
            // A missing Content-Length counts as 0; a non-numeric one makes long.Parse throw.
            var ret = new SwiftStorableObject(container, relativePath,
                long.Parse(headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_LENGTH) ?? "0", CultureInfo.InvariantCulture),
                headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_TYPE), probe.RawHash, probe.LastModified, c, cacheHelper);
            // Handing over the headers lets Segments and MayBeManifest use them without another
            // HEAD.
            ret._headers = headers;
            ret._isSlo = probe._isSlo;
            // A dynamic manifest is sized by its segments, not by the total the HEAD gives.
            if (headers.HasHeader(SwiftConstants.HEADER_MANIFEST))
                ret._size = 0;
            return ret;
        }

        /// <summary>
        /// Streams the GET body into destination in chunks of CHUNK_SIZE and returns the metadata
        /// from the response headers; only 200 is accepted.
        /// </summary>
        public IDictionary<string, string> Download(SwiftClient c, Stream destination, IObserver<Progress> target)
        {
            using (var r = c.RequestResponse("GET", ResourceName))
            {
                if (r.StatusCode == (int)HttpStatusCode.NotFound)
                    throw new StorageError(StorageError.ErrorKind.FileNotFound, "Cannot download " + ResourceName + ": not found");
                if (r.StatusCode != (int)HttpStatusCode.OK)
                {
                    r.LogError("download of " + ResourceName);
                    throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} downloading {ResourceName}");
                }
                long total;
                // A missing or unparsable Content-Length reports a total of -1 in progress.
                if (!long.TryParse(r.Headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_LENGTH), out total))
                    total = -1;
                var buf = new byte[SwiftConstants.CHUNK_SIZE];
                long done = 0;
                int n;
                using (var s = r.ResponseStream)
                    while ((n = ReadBody(c, s, buf)) > 0)
                    {
                        // Cancellation is checked after each read and before writing, so a chunk
                        // read after cancelling is not written.
                        c.CancelToken.ThrowIfCancellationRequested();
                        destination.Write(buf, 0, n);
                        done += n;
                        target.OnNext(new Progress(done, total));
                    }
                return r.Headers.ExtractMetadata();
            }
        }

        /// <summary>
        /// IO and web failures are turned into the exception HttpFactory maps them to; other
        /// exceptions pass through.
        /// </summary>
        private static int ReadBody(SwiftClient c, Stream s, byte[] buf)
        {
            try
            {
                return s.Read(buf, 0, buf.Length);
            }
            catch (Exception e) when (e is IOException || e is System.Net.WebException)
            {
                throw HttpFactory.MapTransferException(e, c.CancelToken);
            }
        }

        public void Upload(SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            if (_segments == null)
            {
                // Without a hash from the caller, the data is hashed first and read again.
                long start = source.Position;
                // Wrapping the source lets hashing stop when the token is cancelled.
                var input = new NetworkTools.CancellableStream(source, c.CancelToken);
                _segments = IsBackup
                    ? new SwiftObjectSegments(BackupSegmentHash.GenerateFromStream(input, Enumerable.Empty<long>()))
                    : new SwiftObjectSegments(SwiftSegmentHash.GenerateFromStream(input, Enumerable.Empty<long>()));
                // Rewinds so the upload reads the data from where hashing began; the source must
                // be seekable.
                source.Seek(start, SeekOrigin.Begin);
                // A known positive size is kept; otherwise the hashed length is used.
                if (_size <= 0)
                    _size = _segments.Size;
                if (_segments.Segments.Count == 1)
                    RawHash = _segments.Segments[0].Hash;
            }
            // Backups use their account's operation; more than one segment means a dynamic large
            // object; one segment means a plain upload.
            if (IsBackup)
                c.Credentials.Account.GetBackupOperations(Container).Upload(this, c, source, target, metadata, cacheHelper);
            else if (_segments.Segments.Count > 1)
                DynamicLargeObjectOperation.Instance.Upload(this, c, source, target, metadata, cacheHelper);
            else
                PlainObjectOperation.Instance.Upload(this, c, source, target, metadata, cacheHelper);
            // The store has changed, so the next DoHead must read fresh headers.
            _headers = null;
        }

        public void CopyFrom(SwiftClient c, SwiftStorableObject source, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            // A missing source is an error; the source's segments are computed with these headers,
            // avoiding a second HEAD.
            var headers = source.DoHead(c, cacheHelper);
            if (headers == null)
                throw new StorageError(StorageError.ErrorKind.FileNotFound, "Cannot copy " + source.ResourceName + ": not found");
            source.EnsureSegments(c, cacheHelper, headers);
            // The copy holds the source's data.
            if (_segments == null)
            {
                _segments = source.Segments;
                _size = source.Size;
            }
            // The operation is chosen from the source's headers, since the copy follows the
            // source's layout.
            source.GetOperation(c, headers).Copy(source, this, c, metadata, cacheHelper, headers);
            _headers = null;
        }

        public void Move(SwiftClient c, SwiftStorableObject destination, ICacheHelper cacheHelper)
        {
            var headers = DoHead(c, cacheHelper);
            if (headers == null)
                throw new StorageError(StorageError.ErrorKind.FileNotFound, "Cannot move " + ResourceName + ": not found");
            EnsureSegments(c, cacheHelper, headers);
            GetOperation(c, headers).Move(this, destination, c, cacheHelper, headers);
            // Only the destination's cache is cleared; this object's headers still describe the
            // source before the move.
            destination._headers = null;
        }

        /// <summary>
        /// An object already gone counts as deleted. removeFromCache also forgets its cached hash.
        /// </summary>
        public void Delete(SwiftClient c, ICacheHelper cacheHelper, bool removeFromCache)
        {
            // A forced HEAD keeps a stale cache from skipping the delete or choosing the wrong
            // operation; the cache entry is still removed when the object is already gone.
            var headers = DoHead(c, cacheHelper, true);
            if (headers != null)
                GetOperation(c, headers).Delete(this, c, headers);
            if (removeFromCache && cacheHelper != null)
                cacheHelper.Delete(IContainer, RelativePath);
            _headers = null;
        }

        public IEnumerable<KeyValuePair<string, string>> GetMetadata(SwiftClient c, ICacheHelper cacheHelper)
        {
            // Forced so the metadata is current; an object marked deleted counts as missing.
            var headers = DoHead(c, cacheHelper, true);
            if (headers == null || headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_TYPE) == SwiftConstants.TYPE_DELETED)
                throw new StorageError(StorageError.ErrorKind.FileNotFound, ResourceName + " does not exist");
            return headers.ExtractMetadata();
        }

        /// <summary>
        /// Finishes or cleans what an interrupted operation left (an object marked as moving,
        /// uploading or deleting), then gives the object its NFC name.
        /// </summary>
        public void Normalize(SwiftClient c, ICacheHelper cacheHelper)
        {
            var headers = DoHead(c, cacheHelper, true);
            if (headers == null)
                return;
            var type = headers.GetHeaderOrDefault(SwiftConstants.HEADER_CONTENT_TYPE);
            // Stale means LastModified, just refreshed by the HEAD, is older than
            // FILE_CREATETAG_TIMEOUT.
            bool stale = DateTime.UtcNow - LastModified > SwiftConstants.FILE_CREATETAG_TIMEOUT;
            if (type == SwiftConstants.TYPE_MOVING && headers.HasHeader(SwiftConstants.OBJECT_META + SwiftConstants.META_MOVETO))
            {
                // Split at the first slash only: "docs/a/b.txt" gives container "docs" and path
                // "a/b.txt".
                var moveTo = headers.GetHeader(SwiftConstants.OBJECT_META + SwiftConstants.META_MOVETO).Split(new[] { '/' }, 2);
                EnsureSegments(c, cacheHelper, headers);
                // The same container instance is reused when the target is in this container.
                var dest = new SwiftStorableObject(moveTo[0] == Container.Name ? Container : new SwiftContainer(moveTo[0]), moveTo[1], Size, null, _segments);
                Log.Main.Info("Resume the move of {0} to {1}.", ResourceName, dest.ResourceName);
                DynamicLargeObjectOperation.Instance.Move(this, dest, c, cacheHelper, headers, true);
                return;
            }
            // A deleting mark is always cleaned; an uploading mark or a legacy creating or
            // deleting header only once stale.
            if (type == SwiftConstants.TYPE_DELETING || (type == SwiftConstants.TYPE_UPLOADING && stale)
                || (stale && (headers.HasHeader(SwiftConstants.HEADER_LEGACY_CREATING) || headers.HasHeader(SwiftConstants.HEADER_LEGACY_DELETING))))
            {
                Log.Main.Info("Clean up {0} left as {1}.", ResourceName, type);
                GetOperation(c, headers).Delete(this, c, headers);
                return;
            }
            // Composes decomposed characters, so "e" plus a combining acute accent becomes a
            // single "é"; an already composed path is left in place.
            var nfc = RelativePath.Normalize(NormalizationForm.FormC);
            if (nfc != RelativePath)
            {
                Log.Main.Info("Rename {0} to its normalized name.", ResourceName);
                // The renamed object keeps this object's size, type and segments.
                Move(c, new SwiftStorableObject(Container, nfc, Size, MimeType, _segments), cacheHelper);
            }
        }
    }
}
