using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using EvriLix.Swift.ObjectOperations;
using Newtonsoft.Json;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    /// <summary>
    /// A Swift container as the account listing gives it ({"name","count","bytes"}), with its
    /// companions: "name_segments" for large object segments and, for backups, "name_versions"
    /// for older versions. Its kind follows from its name.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class SwiftContainer : IContainer
    {
        private readonly string _displayName;

        [JsonConstructor]
        public SwiftContainer(string name)
            : this(name, KindFromName(name), null)
        {
        }

        public SwiftContainer(string name, ContainerKind kind, string displayName)
        {
            Name = name;
            Kind = kind;
            _displayName = displayName;
        }

        private static ContainerKind KindFromName(string name)
        {
            if (name.EndsWith(SwiftConstants.SEGMENT_SUFFIX))
                return ContainerKind.Segment;
            if (name.EndsWith(SwiftConstants.VERSION_SUFFIX))
                return ContainerKind.Unknown;
            if (name.StartsWith(Backend.BACKUP_CONTAINER_PREFIX))
                return ContainerKind.DesktopBackup;
            return ContainerKind.Synchronization;
        }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("count")]
        public long Count { get; private set; }

        [JsonProperty("bytes")]
        public long Bytes { get; private set; }

        public ContainerKind Kind { get; set; }

        /// <summary>
        /// For "HubiC-DeskBackup_Photos" this is "Photos".
        /// </summary>
        public string DisplayName => _displayName
            ?? (Kind == ContainerKind.DesktopBackup && Name.StartsWith(Backend.BACKUP_CONTAINER_PREFIX) ? Name.Substring(Backend.BACKUP_CONTAINER_PREFIX.Length) : Name);

        public SwiftContainer SegmentContainer { get; set; }

        public SwiftContainer ParentContainer { get; set; }

        public SwiftContainer VersionContainer { get; set; }

        public ContainerState Validity { get; private set; }

        /// <summary>
        /// Container metadata without the "X-Container-Meta-" prefix, keys in any case; null until
        /// read.
        /// </summary>
        public IDictionary<string, string> Metadata { get; private set; }

        private KeyValuePair<string, int> VersionMeta =>
            Kind == ContainerKind.DesktopBackup
                ? new KeyValuePair<string, int>(Backend.BACKUP_VERSION_META, Backend.BACKUP_VERSION)
                : new KeyValuePair<string, int>(Backend.SYNC_VERSION_META, Backend.SYNC_VERSION);

        public IDictionary<string, string> RefreshMetadata(SwiftClient c)
        {
            using (var r = c.RequestResponse("HEAD", Name))
            {
                CheckContainerResponse(r, "metadata");
                var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in r.Headers.Where(h => h.Key.StartsWith(SwiftConstants.CONTAINER_META, StringComparison.OrdinalIgnoreCase)))
                    meta[h.Key.Substring(SwiftConstants.CONTAINER_META.Length)] = h.Value;
                long count, bytes;
                if (long.TryParse(r.Headers.GetHeaderOrDefault(SwiftConstants.HEADER_OBJECT_COUNT), out count))
                    Count = count;
                if (long.TryParse(r.Headers.GetHeaderOrDefault(SwiftConstants.HEADER_BYTES_USED), out bytes))
                    Bytes = bytes;
                Metadata = meta;
            }
            UpdateValidity();
            return Metadata;
        }

        /// <summary>
        /// Synchronized and backup containers carry the format version they were written with;
        /// one written by a newer version is not valid here.
        /// </summary>
        private void UpdateValidity()
        {
            if (Kind != ContainerKind.Synchronization && Kind != ContainerKind.DesktopBackup)
            {
                Validity = ContainerState.Valid;
                return;
            }
            string value;
            int version;
            Validity = Metadata.TryGetValue(VersionMeta.Key, out value) && int.TryParse(value, out version) && version == VersionMeta.Value
                ? ContainerState.Valid
                : ContainerState.Invalid;
        }

        /// <summary>
        /// A container without a version (or with an older one) is marked with the current one; a
        /// newer version stays invalid.
        /// </summary>
        public void AttemptMigration(SwiftClient c)
        {
            string value;
            int version;
            if (Metadata.TryGetValue(VersionMeta.Key, out value) && int.TryParse(value, out version) && version > VersionMeta.Value)
            {
                Log.Main.Error("Container {0} has version {1}, newer than {2}.", Name, version, VersionMeta.Value);
                return;
            }
            Log.Main.Info("Migrate container {0} to version {1}.", Name, VersionMeta.Value);
            AddMetadata(c, new Dictionary<string, string> { { VersionMeta.Key, VersionMeta.Value.ToString(CultureInfo.InvariantCulture) } });
            RefreshMetadata(c);
        }

        private void CheckContainerResponse(IHttpResponse r, string what)
        {
            if (r.StatusCode == (int)HttpStatusCode.NotFound)
                throw new StorageError(StorageError.ErrorKind.ContainerMissing, "Container " + Name + " does not exist");
            if (r.StatusCode == (int)HttpStatusCode.RequestEntityTooLarge || r.StatusCode == 507)
                throw new StorageError(StorageError.ErrorKind.QuotaExceeded, "No space left to create " + Name);
            if (r.StatusCode / 100 != 2)
            {
                r.LogError(what + " of container " + Name);
                throw new StorageError(StorageError.ErrorKind.Unknown, $"Got unexpected HTTP status {r.StatusCode} for container {Name}");
            }
        }

        private static IEnumerable<KeyValuePair<string, string>> MetadataHeaders(IDictionary<string, string> metadata)
        {
            if (metadata == null)
                return Enumerable.Empty<KeyValuePair<string, string>>();
            // A null value removes the key.
            return metadata.Select(m => m.Value == null
                ? new KeyValuePair<string, string>("X-Remove-Container-Meta-" + m.Key, "x")
                : new KeyValuePair<string, string>(SwiftConstants.CONTAINER_META + m.Key, m.Value)).ToList();
        }

        public void Create(SwiftClient c, IDictionary<string, string> metadata)
        {
            var meta = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            if (Kind == ContainerKind.Synchronization || Kind == ContainerKind.DesktopBackup)
                meta[VersionMeta.Key] = VersionMeta.Value.ToString(CultureInfo.InvariantCulture);
            using (var r = c.RequestResponse("PUT", Name, null, MetadataHeaders(meta)))
                CheckContainerResponse(r, "creation");
            Metadata = null;
            Validity = ContainerState.Unknown;
        }

        private SwiftContainer CreateCompanion(SwiftClient c, string suffix)
        {
            var companion = new SwiftContainer(Name + suffix) { ParentContainer = this };
            companion.Create(c, null);
            return companion;
        }

        public void CreateSegmentContainer(SwiftClient c)
        {
            SegmentContainer = CreateCompanion(c, SwiftConstants.SEGMENT_SUFFIX);
        }

        public void CreateVersionContainer(SwiftClient c)
        {
            VersionContainer = CreateCompanion(c, SwiftConstants.VERSION_SUFFIX);
        }

        public void AddMetadata(SwiftClient c, IDictionary<string, string> metadata)
        {
            using (var r = c.RequestResponse("POST", Name, null, MetadataHeaders(metadata)))
                CheckContainerResponse(r, "metadata update");
            if (Metadata != null)
                foreach (var m in metadata)
                    if (m.Value == null)
                        Metadata.Remove(m.Key);
                    else
                        Metadata[m.Key] = m.Value;
        }

        public void Delete(SwiftClient c)
        {
            using (var r = c.RequestResponse("DELETE", Name))
            {
                if (r.StatusCode == (int)HttpStatusCode.Conflict)
                    throw new StorageError(StorageError.ErrorKind.ContainerNotEmpty, "Container " + Name + " is not empty");
                CheckContainerResponse(r, "deletion");
            }
        }

        /// <summary>
        /// Deletes every object, then the container; the companions go the same way.
        /// </summary>
        public void DeleteRecursively(SwiftClient c, IObserver<Progress> target)
        {
            var all = new List<SwiftContainer> { this };
            if (VersionContainer != null)
                all.Add(VersionContainer);
            if (SegmentContainer != null)
                all.Add(SegmentContainer);
            var objects = all.SelectMany(cont => cont.RawList(c)).ToList();
            long done = 0;
            foreach (var obj in objects)
            {
                c.CancelToken.ThrowIfCancellationRequested();
                using (var r = c.RequestResponse("DELETE", obj.ResourceName))
                    if (r.StatusCode / 100 != 2 && r.StatusCode != (int)HttpStatusCode.NotFound)
                        r.LogError("deletion of " + obj.ResourceName);
                if (target != null)
                    target.OnNext(new Progress(++done, objects.Count));
            }
            foreach (var cont in all)
                try
                {
                    cont.Delete(c);
                }
                catch (StorageError e)
                {
                    if (e.Kind != StorageError.ErrorKind.ContainerMissing)
                        throw;
                }
        }

        public void Cleanup(SwiftClient c, bool fullCleanup)
        {
            if (Kind == ContainerKind.DesktopBackup)
                c.Credentials.Account.GetBackupOperations(this).Cleanup(c, this, fullCleanup);
        }

        public ContainerStatistics GetStatistics(SwiftClient c)
        {
            RefreshMetadata(c);
            return new ContainerStatistics(Count, Bytes);
        }

        /// <summary>
        /// Number of older versions a backup keeps (0: none).
        /// </summary>
        public int GetKeptVersions(SwiftClient c)
        {
            var owner = ParentContainer ?? this;
            var meta = owner.Metadata ?? owner.RefreshMetadata(c);
            string value;
            int kept;
            return meta.TryGetValue(Backend.BACKUP_VERSIONS_KEPT_META, out value) && int.TryParse(value, out kept) ? kept : 0;
        }

        public SwiftStorableObject GetSingle(SwiftClient c, string relativePath, ICacheHelper h)
        {
            return SwiftStorableObject.FromHead(this, relativePath, c, h);
        }

        private class ListingEntry
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("subdir")] public string Subdir { get; set; }
            [JsonProperty("hash")] public string Hash { get; set; }
            [JsonProperty("bytes")] public long Bytes { get; set; }
            [JsonProperty("content_type")] public string ContentType { get; set; }
            [JsonProperty("last_modified")] public string LastModified { get; set; }
        }

        /// <summary>
        /// Every listing page under the prefix, LIST_COUNT_PER_CALL names at a time.
        /// </summary>
        private IEnumerable<ListingEntry> ListEntries(SwiftClient c, string prefix, bool recursive)
        {
            string marker = null;
            while (true)
            {
                var query = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("format", "json") };
                if (!string.IsNullOrEmpty(prefix))
                    query.Add(new KeyValuePair<string, string>("prefix", prefix));
                if (!recursive)
                    query.Add(new KeyValuePair<string, string>("delimiter", "/"));
                if (marker != null)
                    query.Add(new KeyValuePair<string, string>("marker", marker));
                query.Add(new KeyValuePair<string, string>("limit", SwiftConstants.LIST_COUNT_PER_CALL.ToString(CultureInfo.InvariantCulture)));
                List<ListingEntry> page;
                IHttpResponse r;
                try
                {
                    r = SwiftClient.CheckListingResponse(c.RequestResponse("GET", Name, query));
                }
                catch (StorageError e)
                {
                    if (e.Kind == StorageError.ErrorKind.FileNotFound)
                        throw new StorageError(StorageError.ErrorKind.ContainerMissing, "Container " + Name + " does not exist", null, e);
                    throw;
                }
                using (r)
                using (var reader = new JsonTextReader(new StreamReader(r.ResponseStream)))
                    page = HubicSwiftAccount.Serializer.Deserialize<List<ListingEntry>>(reader) ?? new List<ListingEntry>();
                foreach (var e in page)
                    yield return e;
                if (page.Count < SwiftConstants.LIST_COUNT_PER_CALL)
                    yield break;
                marker = page[page.Count - 1].Name ?? page[page.Count - 1].Subdir;
            }
        }

        private SwiftStorableObject FromEntry(ListingEntry e, SwiftClient c, ICacheHelper h)
        {
            DateTime lm;
            if (!DateTime.TryParse(e.LastModified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out lm))
                lm = DateTime.MinValue;
            return new SwiftStorableObject(this, e.Name, e.Bytes, e.ContentType,
                string.IsNullOrEmpty(e.Hash) ? null : HexStringConverter.HexStringToBytes(e.Hash), lm, c, h);
        }

        /// <summary>
        /// Objects under the prefix folder (all of the container for null), in name order, the
        /// prefix itself left out. Subtrees whose path the filter excludes are skipped, as are
        /// deletion markers.
        /// </summary>
        public IEnumerable<SwiftStorableObject> List(SwiftClient c, string prefix, bool recursive, ICacheHelper h, Func<string, bool> excludeFilter = null)
        {
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                prefix += "/";
            var excluded = new Dictionary<string, bool>();
            Func<string, bool> isExcluded = path =>
            {
                if (excludeFilter == null)
                    return false;
                // The path and each of its parents below the prefix are tested once.
                for (int i = (prefix ?? "").Length; i <= path.Length; ++i)
                {
                    if (i < path.Length && path[i] != '/')
                        continue;
                    var p = path.Substring(0, i);
                    if (p.Length == 0 || p.Length < (prefix ?? "").Length)
                        continue;
                    bool ex;
                    if (!excluded.TryGetValue(p, out ex))
                        excluded[p] = ex = excludeFilter(p);
                    if (ex)
                        return true;
                }
                return false;
            };
            string lastFolder = null;
            foreach (var e in ListEntries(c, prefix, recursive))
            {
                if (e.Subdir != null)
                {
                    // Without a delimiter folders are explicit objects; a bare subdir is listed as
                    // a folder unless its object came just before.
                    var dir = e.Subdir.TrimEnd('/');
                    if (dir != lastFolder && !isExcluded(dir))
                        yield return new SwiftStorableObject(this, dir, 0, SwiftConstants.FOLDER_TYPE, null, DateTime.MinValue, c, h);
                    continue;
                }
                if (e.ContentType == SwiftConstants.TYPE_DELETED || isExcluded(e.Name))
                    continue;
                if (e.ContentType == SwiftConstants.FOLDER_TYPE)
                    lastFolder = e.Name;
                yield return FromEntry(e, c, h);
            }
        }

        /// <summary>
        /// Every object of the container, as stored.
        /// </summary>
        public IEnumerable<SwiftStorableObject> RawList(SwiftClient c)
        {
            return ListEntries(c, null, true).Select(e => FromEntry(e, c, null));
        }

        /// <summary>
        /// Older versions grouped by the path of the file they belong to, newest first. Versions
        /// beyond the number the backup keeps are purged.
        /// </summary>
        public IEnumerable<KeyValuePair<string, IEnumerable<VersionDescriptor>>> VersionList(SwiftClient c, CancellationToken t)
        {
            var groups = new SortedDictionary<string, List<VersionDescriptor>>(StringComparer.Ordinal);
            foreach (var obj in RawList(c).Where(o => o.MimeType != SwiftConstants.TYPE_DELETED))
            {
                t.ThrowIfCancellationRequested();
                // "<length of path, 3+ hex digits><path>/<seconds since the epoch>"
                var name = obj.RelativePath;
                int slash = name.LastIndexOf('/');
                int digits = 3;
                while (digits < name.Length && slash > 0)
                {
                    int len;
                    if (int.TryParse(name.Substring(0, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out len) && digits + len == slash)
                        break;
                    ++digits;
                }
                double secs;
                if (slash <= digits || !double.TryParse(name.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out secs))
                {
                    Log.Main.Warn("Ignore unexpected version name {0}.", obj.GetFullPath());
                    continue;
                }
                var path = name.Substring(digits, slash - digits);
                List<VersionDescriptor> list;
                if (!groups.TryGetValue(path, out list))
                    groups[path] = list = new List<VersionDescriptor>();
                list.Add(new VersionDescriptor(obj, SwiftConstants.EPOCH.AddSeconds(secs)));
            }
            int kept = GetKeptVersions(c);
            var purge = new BlockingCollection<SwiftStorableObject>();
            var result = new List<KeyValuePair<string, IEnumerable<VersionDescriptor>>>();
            foreach (var g in groups)
            {
                var sorted = g.Value.OrderByDescending(v => v.ValidFrom).ToList();
                if (kept > 0 && sorted.Count > kept)
                {
                    foreach (var v in sorted.Skip(kept))
                        purge.Add((SwiftStorableObject)v.VersionHandle);
                    sorted = sorted.Take(kept).ToList();
                }
                result.Add(new KeyValuePair<string, IEnumerable<VersionDescriptor>>(g.Key, sorted));
            }
            purge.CompleteAdding();
            if (purge.Count > 0 && ParentContainer != null)
                c.Credentials.Account.GetBackupOperations(this).Purge(purge, c, t);
            return result;
        }
    }
}
