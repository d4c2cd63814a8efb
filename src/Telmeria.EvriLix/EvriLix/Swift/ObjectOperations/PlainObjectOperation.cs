/*
 * Handles objects stored as a single Swift object with no manifest. The hash is the object's own
 * size and raw hash treated as one segment. Upload sends the whole stream in one PUT, copy is a
 * server-side PUT built from that single segment's copy headers, and delete is one DELETE. Empty
 * uploads and copies fill the cache at once from the response's Last-Modified date.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;

using Telmeria.Hubic.Interface;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;

namespace EvriLix.Swift.ObjectOperations
{
    /// <summary>
    /// Handler for objects uploaded as a single object.
    /// </summary>
    /// <see href="http://docs.openstack.org/developer/swift/overview_large_objects.html#dynamic-large-objects"/>
    sealed class PlainObjectOperation : AbstractObjectOperation
    {
        /// <summary>
        /// Shared instance used instead of constructing a new handler.
        /// </summary>
        internal static readonly PlainObjectOperation Instance = new PlainObjectOperation();

        public override SwiftObjectSegments GetHash(SwiftStorableObject obj, SwiftClient c, ICacheHelper cacheHelper)
        { // This ease a bit the algorithm if it doesn't have to handle both cases
            // No request is made and the cache is not used; the result is always exactly one
            // segment.
            return new SwiftObjectSegments(new SwiftSegmentHash(obj.Size, obj.RawHash));
        }

        public override void Upload(SwiftStorableObject obj, SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            // Assumes obj.Segments has at least one entry, whose upload headers describe the whole
            // object.
            var sendHeaders = BaseUploadHeaders(obj, metadata).Concat(obj.Segments.Segments[0].MakeUploadHeaders());
            // Progress starts at 0 and runs to obj.Size, because the whole source stream is one
            // upload.
            var response = UploadObject(c, obj.ResourceName, source, sendHeaders, target, 0, obj.Size);
            // Only non-folder objects of size zero are cached here.
            if (obj.Size == 0 && !obj.Folder && cacheHelper != null)
            { // Optimisation for empty uploaded file, we won't need to retrieve information later
                DateTime? dt = HttpFactory.TryDecodeRFC1123Date(SwiftUtils.GetHeader(response.Headers, "Last-Modified"), "Last-Modified");
                if (dt.HasValue)
                    cacheHelper.Put(obj.IContainer, obj.RelativePath, dt.Value, obj.Hash);
            }
        }

        public override void Delete(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers)
        {
            using (IHttpResponse r = c.RequestResponse("DELETE", obj.ResourceName, null, null))
                CheckDeleteResponse(obj.ResourceName, r, true);
        }

        public override void Copy(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            // The copy headers point at the source's container name and relative path.
            var copyHeaders = source.Segments.Segments[0].MakeCopyHeaders(source.IContainer.Name, source.RelativePath);

            if (metadata != null)
                copyHeaders = copyHeaders.Concat(metadata.Select((p) => new KeyValuePair<string, string>("X-Object-Meta-" + p.Key, p.Value)));

            using (IHttpResponse r = c.RequestResponse("PUT", destination.ResourceName, null, copyHeaders))
            {
                CheckUploadResponse(destination.ResourceName, r);
                // Optimisation for empty uploaded file, we won't need to retrieve information later
                if (source.Size == 0 && cacheHelper != null)
                {
                    // Only empty sources are cached, using the destination's new Last-Modified
                    // date with the source's hash.
                    DateTime? dt = HttpFactory.TryDecodeRFC1123Date(SwiftUtils.GetHeader(r.Headers, "Last-Modified"), "Last-Modified");
                    if (dt.HasValue)
                        cacheHelper.Put(destination.IContainer, destination.RelativePath,
                            dt.Value, source.Hash);
                }
            }
        }
    }
}
