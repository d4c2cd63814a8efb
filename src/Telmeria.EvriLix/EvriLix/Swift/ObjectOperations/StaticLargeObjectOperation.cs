/*
 * Handles static large objects, whose content is a manifest listing segments stored elsewhere.
 * Hashing reads the segment list, but first checks a cache keyed on container, path and
 * last-modified time, and fills that cache after a miss. Deletion asks the server to remove the
 * manifest together with its segments. Copying turns each manifest entry into a segment object and
 * hands them to the dynamic large object copy.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;
using Newtonsoft.Json;

namespace EvriLix.Swift.ObjectOperations
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	[SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
	internal sealed class StaticLargeObjectOperation : AbstractStaticLargeObjectOperations
	{
		/// <summary>
		/// Single shared instance; the class has no other fields, so callers use this rather than
		/// building their own.
		/// </summary>
		internal static readonly StaticLargeObjectOperation Instance = new StaticLargeObjectOperation();

		public override SwiftObjectSegments GetHash (SwiftStorableObject obj, SwiftClient c, ICacheHelper cacheHelper) {
			var cachedSegmentsHash = SwiftUtils.SafeGet(cacheHelper, obj.Container, obj.RelativePath, obj.LastModified);
			if (cachedSegmentsHash != null) {
				return cachedSegmentsHash;
			}

			// On a cache miss, each manifest entry contributes its size and hash, in manifest
			// order.
			var segments = GetSegmentList(c, obj, cacheHelper).Select(s => {
				return new SwiftSegmentHash(s.Size, s.Hash);
			});

			var segmentsHash = new SwiftObjectSegments(segments);
			SwiftUtils.SafePut(cacheHelper, obj.Container, obj.RelativePath, obj.LastModified, segmentsHash);

			return segmentsHash;
		}

		public override void Delete(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers) {
			// The multipart-manifest=delete query parameter makes Swift remove the segments the
			// manifest references along with the manifest itself.
			using (var response = c.RequestResponse("DELETE", obj.ResourceName, new[] {new KeyValuePair<string, string>("multipart-manifest", "delete")}, null, false)) {
				CheckDeleteResponse(obj.ResourceName, response, true);
			}
		}

		public override void Copy (SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders) {
			var segmentList = GetSegmentList(c, source, cacheHelper);
			var segments = segmentList.Select(s => {
				// Segment names have the form /container/object. Dropping the leading slash and
				// splitting at most once keeps any slashes inside the object name:
				// "/docs_segments/a/b/00000001" gives container "docs_segments" and object
				// "a/b/00000001".
				var parts = s.Name.Substring(1).Split(new [] {'/'}, 2);
				var container = new SwiftContainer(parts[0], ContainerKind.Unknown, null);
				return new SwiftStorableObject(container, parts[1], s.Size, "application/octet-stream", new SwiftObjectSegments(new SwiftSegmentHash[] { new SwiftSegmentHash(s.Size, s.Hash) }));
			}).ToList();

			// The destination's segment list is set from the same manifest entries before the
			// copy, so it carries the source's sizes and hashes.
			destination.Segments = new SwiftObjectSegments(segmentList.Select(s => new SwiftSegmentHash(s.Size, s.Hash)));
			DynamicLargeObjectOperation.Instance.CopySegmentList(source, destination, c, metadata, cacheHelper, segments);
		}
	}
}
