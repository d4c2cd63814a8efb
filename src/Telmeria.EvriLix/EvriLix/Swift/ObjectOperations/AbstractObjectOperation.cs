using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace EvriLix.Swift.ObjectOperations
{
    /// <summary>
    /// How one kind of stored object (plain, dynamic or static large object, backup) is hashed,
    /// uploaded, copied, moved and deleted.
    /// </summary>
    internal abstract class AbstractObjectOperation
    {
        public abstract SwiftObjectSegments GetHash(SwiftStorableObject obj, SwiftClient c, ICacheHelper cacheHelper);

        public abstract void Upload(SwiftStorableObject obj, SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper);

        public abstract void Delete(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers);

        public abstract void Copy(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders);

        /// <summary>
        /// A server-side copy with the source's metadata, then the source is deleted.
        /// </summary>
        public virtual void Move(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            Copy(source, destination, c, sourceHeaders.ExtractMetadata(), cacheHelper, sourceHeaders);
            Delete(source, c, sourceHeaders);
            if (cacheHelper != null)
                cacheHelper.Delete(source.IContainer, source.RelativePath);
        }

        protected static IEnumerable<KeyValuePair<string, string>> BaseUploadHeaders(SwiftStorableObject obj, IDictionary<string, string> metadata)
        {
            var headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(SwiftConstants.HEADER_CONTENT_TYPE, obj.MimeType ?? SwiftConstants.FILE_TYPE)
            };
            if (metadata != null)
                headers.AddRange(metadata.Where(m => m.Value != null).Select(m => new KeyValuePair<string, string>(SwiftConstants.OBJECT_META + m.Key, m.Value)));
            return headers;
        }

        /// <summary>
        /// PUTs the stream as one object; the response is checked and returned.
        /// </summary>
        protected internal static IHttpResponse UploadObject(SwiftClient c, string resourceName, Stream source, IEnumerable<KeyValuePair<string, string>> headers, IObserver<Progress> target, long progressOffset, long progressTotal)
        {
            using (var req = c.Request("PUT", resourceName, null, headers))
            {
                try
                {
                    using (var body = req.GetRequestStream())
                    {
                        var buf = new byte[SwiftConstants.CHUNK_SIZE];
                        long done = 0;
                        int n;
                        while ((n = source.Read(buf, 0, buf.Length)) > 0)
                        {
                            c.CancelToken.ThrowIfCancellationRequested();
                            try
                            {
                                body.Write(buf, 0, n);
                            }
                            catch (Exception e) when (e is IOException || e is WebException)
                            {
                                throw HttpFactory.MapTransferException(e, c.CancelToken);
                            }
                            done += n;
                            if (target != null)
                                target.OnNext(new Progress(progressOffset + done, progressTotal));
                        }
                    }
                }
                catch (IOException e) when (c.CancelToken.IsCancellationRequested)
                {
                    // Closing the body of an aborted request.
                    throw new OperationCanceledException(e.Message, e, c.CancelToken);
                }
                var r = req.GetResponse();
                CheckUploadResponse(resourceName, r);
                // Callers keep the answer without disposing it: its connection is released here.
                return HttpFactory.Buffer(r);
            }
        }

        protected static void CheckUploadResponse(string resourceName, IHttpResponse r)
        {
            switch (r.StatusCode)
            {
                case (int)HttpStatusCode.Created:
                case (int)HttpStatusCode.Accepted:
                case (int)HttpStatusCode.OK:
                    return;
                case (int)HttpStatusCode.NotFound:
                    r.Dispose();
                    throw new StorageError(StorageError.ErrorKind.FileNotFound, "Cannot write " + resourceName);
                case (int)HttpStatusCode.RequestEntityTooLarge: // Request Entity Too Large: over quota
                case 507: // Insufficient Storage
                    r.Dispose();
                    throw new StorageError(StorageError.ErrorKind.QuotaExceeded, "No space left for " + resourceName);
                case 422: // Unprocessable Entity: the ETag did not match the data
                    r.Dispose();
                    throw new StorageError(StorageError.ErrorKind.HashCheckFailed, "Hash mismatch for " + resourceName);
                default:
                    r.LogError("upload of " + resourceName);
                    r.Dispose();
                    throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} for {resourceName}");
            }
        }

        /// <summary>
        /// True when the object is gone (deleted now or already absent). Other statuses throw when
        /// throwOnError is set, else give false.
        /// </summary>
        protected static bool CheckDeleteResponse(string resourceName, IHttpResponse r, bool throwOnError = false)
        {
            switch (r.StatusCode)
            {
                case (int)HttpStatusCode.NoContent:
                case (int)HttpStatusCode.OK:
                    return true;
                case (int)HttpStatusCode.NotFound:
                    if (throwOnError)
                        throw new StorageError(StorageError.ErrorKind.FileNotFound, "Cannot delete " + resourceName + ": not found");
                    return true;
                default:
                    r.LogError("delete of " + resourceName);
                    if (throwOnError)
                        throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} deleting {resourceName}");
                    return false;
            }
        }
    }
}
