using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using Newtonsoft.Json;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;

namespace EvriLix.Swift.ObjectOperations
{
    /// <summary>
    /// One entry of a static large object manifest as "?multipart-manifest=get" gives it.
    /// </summary>
    internal class SloSegment
    {
        /// <summary>"/container/object", with a leading slash.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("bytes")]
        public long Size { get; set; }

        [JsonProperty("hash"), JsonConverter(typeof(HexStringConverter))]
        public byte[] Hash { get; set; }
    }

    /// <summary>
    /// Base of the operations on static large objects (a manifest listing its segments).
    /// </summary>
    internal abstract class AbstractStaticLargeObjectOperations : AbstractObjectOperation
    {
        protected IEnumerable<SloSegment> GetSegmentList(SwiftClient c, SwiftStorableObject obj, ICacheHelper cacheHelper = null)
        {
            using (var r = c.RequestResponse("GET", obj.ResourceName, new[] { new KeyValuePair<string, string>("multipart-manifest", "get") }, null, false))
            {
                if (r.StatusCode == (int)HttpStatusCode.NotFound)
                    throw new StorageError(StorageError.ErrorKind.FileNotFound, "No manifest for " + obj.ResourceName);
                if (r.StatusCode != (int)HttpStatusCode.OK)
                {
                    r.LogError("manifest of " + obj.ResourceName);
                    throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} reading the manifest of {obj.ResourceName}");
                }
                using (var reader = new JsonTextReader(new StreamReader(r.ResponseStream)))
                    return HubicSwiftAccount.Serializer.Deserialize<List<SloSegment>>(reader);
            }
        }

        /// <summary>
        /// Objects of one segment are written whole; larger ones as segments and a dynamic
        /// manifest, the way the synchronized containers store them.
        /// </summary>
        public override void Upload(SwiftStorableObject obj, SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            if (obj.Segments.Segments.Count > 1)
                DynamicLargeObjectOperation.Instance.Upload(obj, c, source, target, metadata, cacheHelper);
            else
                PlainObjectOperation.Instance.Upload(obj, c, source, target, metadata, cacheHelper);
        }
    }
}
