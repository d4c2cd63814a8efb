/*
 * Handles objects stored as Swift dynamic large objects: a zero-length manifest object carries an
 * X-Object-Manifest header of the form "container/prefix", and the data lives in segment objects
 * listed under that prefix. GetHash, Copy and Delete resolve the segments from that header through
 * GetSegmentList. Upload and CopySegmentList both go through MultiSegmentCreate, which marks the
 * object as uploading, writes or reuses each numbered segment, deletes surplus remote segments and
 * then rewrites the manifest. Delete and Move first rewrite the manifest object with a marker
 * content type before touching anything else. After a successful operation, cache entries keyed by
 * container, relative path and last-modified date are filled or swapped.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;

using Telmeria.Utility;
using Telmeria.Hubic.Interface;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;

using NetworkTools;
using Telmeria.Hubic.Interface.Exceptions;

namespace EvriLix.Swift.ObjectOperations
{
    /// <summary>
    /// Handler for objects uploaded as dynamic large objects.
    /// <see href="http://docs.openstack.org/developer/swift/overview_large_objects.html#dynamic-large-objects">Documentation</see>
    /// </summary>
    sealed class DynamicLargeObjectOperation : AbstractObjectOperation
    {
        /// <summary>
        /// Shared instance used instead of constructing a new handler.
        /// </summary>
        internal static readonly DynamicLargeObjectOperation Instance = new DynamicLargeObjectOperation();

        IEnumerable<SwiftStorableObject> GetSegmentList(SwiftClient c, string manifest, ICacheHelper cacheHelper)
        {
            // Splits only at the first '/', so "segs/abc/123/" gives container "segs" and listing
            // prefix "abc/123/". A manifest with no '/' yields a single part, and reading the
            // second part then throws.
            string[] manifestParts = manifest.Split(new char[] { '/' }, 2);
            return (new SwiftContainer(manifestParts[0])).List(c, manifestParts[1], true, cacheHelper);
        }

        /// <summary>
        /// On a cache hit for the same container, path and LastModified, no request is made.
        /// Otherwise the segment hashes come from a HEAD and, for a real manifest, a segment
        /// listing, and the result is cached under that same key.
        /// </summary>
        public override SwiftObjectSegments GetHash(SwiftStorableObject obj, SwiftClient c, ICacheHelper cacheHelper)
        {
            // See if we already have cached info about this object
            var cachedSegments = cacheHelper.SafeGet(obj.Container, obj.RelativePath, obj.LastModified);
            if (cachedSegments != null)
                return cachedSegments;

            IEnumerable<KeyValuePair<string, string>> headers = obj.DoHead(c, cacheHelper);
            // A null HEAD result is reported as a missing file rather than as an empty object.
            if (headers == null)
                throw new StorageError(StorageError.ErrorKind.FileNotFound);

            string manifest = SwiftUtils.GetHeaderOrDefault(headers, "X-Object-Manifest");
            SwiftObjectSegments segments;
            // Without a manifest header, the whole object is treated as one segment using its own
            // size and raw hash.
            if (manifest == null)
            {
                // Old pseudo manifest used for sync ?
                segments = new SwiftObjectSegments(new SwiftSegmentHash(obj.Size, obj.RawHash));
            }
            else
            {
                IEnumerable<SwiftStorableObject> remoteSegments = GetSegmentList(c, manifest, cacheHelper);
                // One hash per listed segment, in listing order, which is the order the
                // D8-numbered names sort into.
                segments = new SwiftObjectSegments(remoteSegments.Select((s)=>new SwiftSegmentHash(s.Size,s.RawHash)));
            }
            cacheHelper.SafePut(obj.Container, obj.RelativePath, obj.LastModified, segments);
            return segments;
        }

        /// <summary>
        /// Segments are handled strictly in index order, so source must start at the object's first
        /// byte. It must also be seekable, because reused segments are skipped with a relative
        /// Seek.
        /// </summary>
        public override void Upload(SwiftStorableObject obj, SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            var dtUpdate = MultiSegmentCreate(obj, c,
                BaseUploadHeaders(obj, metadata),
                //Upload an individual segment
                (objectName, segment, i) =>
                {
                    // Progress base is the sum of the lengths of segments 0..i-1. For lengths 10,
                    // 10 and 5, segment 2 reports 20 of 25.
                    using (var p = new StreamPiece(source, segment.Length))
                        UploadObject(c, objectName, p, segment.MakeUploadHeaders(),
                            target, obj.Segments.Segments.Take(i).Sum((s) => s.Length), obj.Size);
                },
                // Called when we reuse an existing segment
                (_, segment, i) =>
                {
                    // Skip data
                    source.Seek(segment.Length, SeekOrigin.Current);
                    // Publish progress
                    target.OnNext(new Progress(obj.Segments.Segments.Take(i).Sum((s) => s.Length), obj.Size));
                });

            // The cache is only updated when the final manifest PUT returned a Last-Modified date
            // that could be parsed.
            if (dtUpdate.HasValue && cacheHelper != null)
                cacheHelper.Put(obj.IContainer, obj.RelativePath, dtUpdate.Value, obj.Hash);
        }

        public override void Copy(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            // The manifest is read from the headers the caller already fetched for the source, not
            // from a new HEAD.
            var sourceManifest = sourceHeaders.GetHeader("X-Object-Manifest");
            // Materialised to a list because CopySegmentList checks its count and reads segments
            // by index.
            var segments = GetSegmentList(c, sourceManifest, cacheHelper).ToList();
            CopySegmentList(source, destination, c, metadata, cacheHelper, segments);
        }

        /// <summary>
        /// Server-side copy of a segmented object: the destination gets its own manifest and
        /// segments, and each segment is PUT as a copy of the source segment with the same index.
        /// With no reuse callback, destination segments that already match are simply left in
        /// place.
        /// </summary>
        internal void CopySegmentList(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata, ICacheHelper cacheHelper, List<SwiftStorableObject> segments)
        {
            // Check hash
            {
                var expectedSegmentsHash = source.Segments.Segments;
                // Only checked when every expected hash is known. If any one is null the check is
                // skipped entirely. Otherwise the count must match, and each listed segment's
                // first hash must equal the expected hash at the same index.
                if (expectedSegmentsHash.All((s) => s.Hash != null) && (
                        segments.Count != expectedSegmentsHash.Count ||
                        Enumerable.Range(0, segments.Count).Any((i) => !segments[i].Segments.Segments[0].Equals(expectedSegmentsHash[i]))))
                {
                    Log.Main.Warn("Copy of {0}: server hash for source is different.", source.GetFullPath());
                    throw new StorageError(StorageError.ErrorKind.HashCheckFailed);
                }
            }

            var dtUpdate = MultiSegmentCreate(destination, c,
                BaseUploadHeaders(source, metadata),
                //Upload 1 segment
                (objectName, segment, i) =>
                {
                    // Relies on source segment i lining up with destination segment i, as verified
                    // by the hash check above.
                    var sourceObject = segments[i];
                    var copyHeaders = segment.MakeCopyHeaders(sourceObject.Container.Name, sourceObject.RelativePath);
                    // The PUT carries only copy headers and no body, so the server builds the
                    // segment from the source object.
                    using (var r = c.RequestResponse("PUT", objectName, null, copyHeaders))
                        CheckUploadResponse(sourceObject.ResourceName, r);
                },
                null); //no segment reuse

            // Put new manifest data in cache if already there
            if (dtUpdate.HasValue && cacheHelper != null)
                cacheHelper.Put(destination.IContainer, destination.RelativePath, dtUpdate.Value, source.Hash);
        }

        /// <summary>
        /// The order is: list the segments, rewrite the manifest object as zero-length with the
        /// deleting content type, delete every segment, then delete the manifest itself. The
        /// headers passed in must contain X-Object-Manifest.
        /// </summary>
        public override void Delete(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers)
        {
            var segmentPrefix = headers.GetHeader("X-Object-Manifest");
            IEnumerable<SwiftStorableObject> segments = GetSegmentList(c, segmentPrefix, null);

            // Mark object as a file to be deleted
            var deleteKeys = new KeyValuePair<string, string>[] {
                new KeyValuePair<string,string>("Content-Length","0"),
                new KeyValuePair<string,string>("X-Object-Manifest",segmentPrefix),//the manifest need to be set again for the update
                new KeyValuePair<string,string>("Content-Type", "hubic/deleting")
            };
            // This PUT replaces the object, so the manifest header is sent again to keep the
            // segments attached while it is marked as deleting.
            using (var r = c.RequestResponse("PUT", obj.ResourceName, null, deleteKeys))
                CheckUploadResponse(obj.ResourceName, r);
            
            // Delete all segments
            foreach (SwiftStorableObject s in segments)
                using (var r = c.RequestResponse("DELETE", s.ResourceName, null, null))
                    CheckDeleteResponse(s.ResourceName, r);

            // Delete the file
            using (var r = c.RequestResponse("DELETE", obj.ResourceName, null, null))
            {
                // The manifest object is removed last, after all its segments.
                CheckDeleteResponse(obj.ResourceName, r);
            }
        }

        /// <summary>
        /// 1) set as moving 2) create new with data from old + hubic/move-to header 3) delete old
        /// </summary>
        public override void Move(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, ICacheHelper cacheHelper,
            IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            // The public override always starts a fresh move, never a resumed one.
            Move(source, destination, c, cacheHelper, sourceHeaders, false); // !!! No resumption !!!
        }

        /// <summary>
        /// Moves only the manifest. The destination is created with the same X-Object-Manifest, so
        /// it points at the existing segments, and then the source manifest object is deleted. The
        /// segments are never copied or deleted. With resume set, the step that marks the source as
        /// moving is skipped and the steps after it run again.
        /// </summary>
        public void Move(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, ICacheHelper cacheHelper,
            IEnumerable<KeyValuePair<string, string>> sourceHeaders, bool resume)
        {
            string moveTo = destination.ResourceName;

            // Keeps the manifest header and every X-Object-Meta- header except the move-to marker,
            // then adds a zero Content-Length. For example, manifest, Meta-Mtime and the old
            // move-to marker become manifest, Meta-Mtime and Content-Length: 0.
            List<KeyValuePair<string, string>> preMoveHeaders = sourceHeaders.Where((h) => 
                h.Key.Equals("X-Object-Manifest",StringComparison.OrdinalIgnoreCase) || 
                (h.Key.StartsWith("X-Object-Meta-",StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("X-Object-Meta-Hubic-Moveto",StringComparison.OrdinalIgnoreCase))
            ).Concat(new KeyValuePair<string, string>[]{
                new KeyValuePair<string, string>("Content-Length","0")
            }).ToList();

            if (!resume)
            {
                // Marks the source with the move target and a moving content type before the
                // destination is created.
                var moveHeaders = preMoveHeaders.Concat(new KeyValuePair<string, string>[]{
                    new KeyValuePair<string, string>("X-Object-Meta-Hubic-Moveto",moveTo),
                    new KeyValuePair<string, string>("Content-Type", "hubic/moving")
                });
                using (var r = c.RequestResponse("PUT", source.ResourceName, null, moveHeaders))
                    CheckUploadResponse(source.ResourceName, r);
            }

            DateTime? result;

            // The destination gets the preserved headers without the move marker, so it is an
            // ordinary manifest sharing the source's segments.
            using (var r = c.RequestResponse("PUT", moveTo, null, preMoveHeaders))
            {
                CheckUploadResponse(moveTo, r);
                // A missing or unparsable Last-Modified leaves result null, which later skips the
                // cache swap.
                result = HttpFactory.TryDecodeRFC1123Date(SwiftUtils.GetHeader(r.Headers, "Last-Modified"), "Last-Modified");
            }

            // Only the source manifest object is deleted; its segments now belong to the
            // destination.
            using (var r2 = c.RequestResponse("DELETE", source.ResourceName, null, null))
                CheckDeleteResponse(source.ResourceName, r2, true);

            // Swap cache
            if (cacheHelper != null)
                if (source.Segments.Segments.All((s) => s.Hash != null) && result.HasValue)
                {
                    // The source entry is removed and the destination is stored with the new date
                    // but the source's hash, because the content is unchanged.
                    cacheHelper.Delete(source.IContainer, source.RelativePath);
                    cacheHelper.Put(destination.IContainer, destination.RelativePath, result.Value, source.Hash);
                }
        }

        /// <summary>
        /// Creates an object as a manifest and its segments, reusing the segments already on the remote when they match.
        /// </summary>
        /// <param name="obj">Object that will be uploaded</param>
        /// <param name="manifestHeaders">Headers sent with the manifest file.</param>
        /// <param name="segmentWriter">Action called for each segment to upload, with the segment name, its expected hash and its index</param>
        /// <param name="onSegmentReuse">Action called for each segment already on the remote, may be null</param>
        private DateTime? MultiSegmentCreate(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> manifestHeaders, Action<string, SwiftSegmentHash, int> segmentWriter, Action<string, SwiftSegmentHash, int> onSegmentReuse)
        {
            Log.Main.Debug("Going to upload {0} into {1} segments.", obj.GetFullPath(), obj.Segments.Segments.Count);
            // The cache helper is passed as null here, so the remote state is read directly. A
            // null head means there is no object at this path.
            IEnumerable<KeyValuePair<string, string>> head = obj.DoHead(c, null, true);

            // Get remote version state
            string objManifest = (head != null ? SwiftUtils.GetHeaderOrDefault(head, "X-Object-Manifest") : null);
            SwiftStorableObject[] remoteSegments = null;
            SwiftContainer segmentContainer = null;
            // When an object with a manifest already exists, its segment listing is compared
            // against the new segment hashes so matching segments can be reused.
            if (objManifest != null)
                remoteSegments = GetSegmentList(c, objManifest, null).ToArray();
            else
                remoteSegments = new SwiftStorableObject[0];

            // Reused uploads keep the existing segment container. Only a new manifest takes the
            // container from obj.Container.SegmentContainer.
            if (remoteSegments.Length > 0)
                segmentContainer = remoteSegments[0].Container;
            else
            {
                //No segments, new manifest -> new container
                segmentContainer = obj.Container.SegmentContainer;
                // A fresh prefix of the form "<segment container>/<new GUID>/<whole seconds since
                // the Unix epoch, measured against local time>/<size>/". For example, a
                // 1048576-byte object gives ".../<guid>/<seconds>/1048576/", and segment names are
                // appended after the final '/'.
                objManifest = string.Format("{0}/{1}/{2}/{3}/", segmentContainer.Name,
                       Guid.NewGuid(),
                       (long)((DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0).ToLocalTime()).TotalSeconds),
                        obj.Size);
            }

            // Indicate new manifest before uploading new files
            {
                // The manifest header and a zero Content-Length are appended to the final manifest
                // headers and also sent in the first marker PUT.
                var manifestKeyPair = new KeyValuePair<string, string>("X-Object-Manifest", objManifest);
                var preManifestHeaders = (new KeyValuePair<string, string>[] {
                    new KeyValuePair<string,string>("Content-Length","0"),manifestKeyPair
                });
                manifestHeaders = manifestHeaders.Concat(preManifestHeaders);
            
                // Mark object as a file being uploaded
                var markKeyPairs = preManifestHeaders.Where((h) => !h.Key.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase));
                // The marker PUT carries the uploading content type, so the object already names
                // its manifest before any segment is written.
                var uploadingKeys = markKeyPairs.Concat(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Content-Type", "hubic/uploading") });

                // This PUT replaces whatever object was at this path, before any segment work
                // starts.
                using (var r = c.RequestResponse("PUT", obj.ResourceName, null, uploadingKeys))
                    CheckUploadResponse(obj.ResourceName, r);
            }
            
            //Handle upload
            for (int i = 0, l = obj.Segments.Segments.Count; i < l; ++i)
            {
                // Expected hashes come from obj.Segments, so segment index i here means the same
                // thing as in segmentWriter and onSegmentReuse.
                SwiftSegmentHash expectedHash = obj.Segments.Segments[i];
                SwiftStorableObject remoteObject = (i < remoteSegments.Length) ? remoteSegments[i] : null;
                // Eight-digit zero padding keeps lexical listing order equal to numeric order.
                // Index 7 becomes "<prefix>00000007".
                string remoteObjectName = objManifest + i.ToString("D8");

                // Reuse needs all of: a remote segment at the same index, an equal hash, and the
                // exact expected name. A new manifest has an empty remote list, so nothing is
                // reused for it.
                if (remoteObject != null && expectedHash.Equals(remoteObject.Segments.Segments[0]) &&
                    remoteObjectName == remoteObject.ResourceName)
                { // reuse segment
                    Log.Main.Debug("Segment {0}/{1} for {2} is already on remote ({3}), reuse it",
                        i + 1, l, obj.GetFullPath(), remoteObject.GetFullPath());
                
                    if (onSegmentReuse != null)
                        onSegmentReuse(remoteObjectName, expectedHash, i);
                }
                else
                {
                    Log.Main.Debug("Write segment {0}/{1} for {2} as {3}", i + 1, l, obj.GetFullPath(), remoteObjectName);
                    // Any segment that is missing, different or misnamed is written through the
                    // caller's writer.
                    segmentWriter(remoteObjectName, expectedHash, i);
                }
            }

            //Delete unecessary segments (if remote object was bigger than ours)
            for (int i = obj.Segments.Segments.Count; i < remoteSegments.Length; ++i)
            {
                // Remote segments past the new count belong to a larger previous version and are
                // deleted one by one.
                SwiftStorableObject remoteObject = remoteSegments[i];
                Log.Main.Debug("Delete unneeded segment {0} for {1} ({2}).", i + 1, obj.GetFullPath(), remoteObject.GetFullPath());
                using (var r = c.RequestResponse("DELETE", remoteObject.ResourceName, null, null)) { }
            }
            {
                // Mark the new object as finished.
                using (var r = c.RequestResponse("PUT", obj.ResourceName, null, manifestHeaders))
                {
                    // This PUT replaces the uploading marker with the final manifest headers; only
                    // then does the object carry its final headers.
                    CheckUploadResponse(obj.ResourceName, r);
                    // Returns the manifest's Last-Modified date, or null if it is absent or cannot
                    // be parsed; callers only cache on a value.
                    return HttpFactory.TryDecodeRFC1123Date(SwiftUtils.GetHeader(r.Headers, "Last-Modified"), "Last-Modified");
                }
            }
        }
    }
}
