/*
 * Keeps static large objects in a Swift backup container deduplicated: each segment is stored in
 * the segment container under a name built from its MD5, SHA-256 and size, and a local SQLite
 * database records which segments each object's manifest uses, in order. Upload consults that
 * database to skip segments already stored, sends only new ones, writes a multipart manifest and
 * then records the object's mapping; GetHash reads the mapping or rebuilds it from the remote
 * manifest. When the container keeps versions, the previous object is copied into the version
 * container before an upload or delete, and its mappings are duplicated so its segments stay
 * referenced. Garbage collection deletes segments that no mapping refers to, and a rebuild
 * recreates all tables from the remote listings. A reader-writer lock lets uploads, deletes and
 * purges run side by side while keeping rebuild and collection exclusive, and queries run under a
 * lock on the database object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NetworkTools;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;
using PetaPoco;

namespace EvriLix.Swift.ObjectOperations
{
    /// <summary>
    /// Tables used here: Objects (container and object name), Segments (MD5, SHA-256, size) and
    /// Mapping, which ties an object to its segments with a Sequence number giving manifest order.
    /// </summary>
    internal class BackupOperations : AbstractStaticLargeObjectOperations, IDisposable
    {
        /// <summary>
        /// Passed to the schema initializer, which takes it as the target version for the create
        /// and migration scripts.
        /// </summary>
        private const int CURRENT_SCHEMA_VERSION = 1;

        private PetaPoco.Database _db;

        /// <summary>
        /// Read mode is taken by Upload, Delete and Purge; write mode by RebuildDatabase and
        /// CollectGarbage, so a rebuild or collection never sees a half-recorded upload.
        /// </summary>
        private ReaderWriterLockSlim _rwlock;

        /// <summary>
        /// One database file per backup name: the name is hashed with MD5 over its UTF-8 bytes and
        /// the hex form is embedded, giving "prefix-backup-&lt;hex&gt;.db", so any characters in
        /// the backup name stay out of the file name.
        /// </summary>
        internal static string GetDbPath(string prefix, string backupName)
        {
            using (var md5 = MD5.Create())
                return string.Format("{0}-backup-{1}.db", prefix, HexStringConverter.BytesToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(backupName))));
        }

        public BackupOperations(string prefix, string backupName)
        {
            // The last two arguments name embedded SQL resources: the create script and a
            // migration pattern whose {0} and {1} are filled with the source and target schema
            // versions.
            _db = DatabaseTools.InitializeSchema(GetDbPath(prefix, backupName), PlatformManager.Instance.DbProviderFactory, CURRENT_SCHEMA_VERSION, Assembly.GetExecutingAssembly(), "EvriLix.Resources.Sql.create.sql", "EvriLix.Resources.Sql.migrate{0}to{1}.sql");
            _rwlock = new ReaderWriterLockSlim();
        }

        public void Dispose()
        {
            _db.Dispose();

            _rwlock.Dispose();
        }

        /// <summary>
        /// Wipes all three tables and rebuilds them from the remote listings, then collects
        /// garbage. Segments are inserted first so that the GetHash calls that follow find their
        /// SegmentIds instead of adding duplicate rows.
        /// </summary>
        public void RebuildDatabase(SwiftClient c, SwiftContainer cont)
        {
            Log.Main.Info("Start complete DB rebuild on {0}...", cont.SegmentContainer.Name);

            // The lock on _db is re-entrant for the same thread, so the lock GetHash takes inside
            // this block does not block.
            using (_rwlock.Write())
                lock (_db)
                    using (var tr = _db.GetTransaction())
                    {
                        _db.Delete<BackupObjectRecord>(Sql.Builder.Where("1=1"));
                        _db.Delete<BackupSegmentRecord>(Sql.Builder.Where("1=1"));
                        _db.Delete<BackupMappingRecord>(Sql.Builder.Where("1=1"));
                        // Every segment present remotely gets a row, including orphans; those end
                        // up with no mapping and are removed by the CollectGarbage call below.
                        foreach (var segment in cont.SegmentContainer.RawList(c))
                        {
                            _db.Insert(BackupSegmentRecord.FromSegmentName(segment.RelativePath));
                        }
                        // Since the tables were cleared, GetHash finds no mapping for each large
                        // object and recreates it from the object's remote manifest; objects in
                        // the version container are handled the same way.
                        foreach (var obj in cont.RawList(c))
                            GetHash(obj, c, null);

                        foreach (var obj in cont.VersionContainer.RawList(c))
                            GetHash(obj, c, null);

                        tr.Complete();
                    }

            // Runs after the write-lock scope has ended, because CollectGarbage returns at once
            // when the write lock is held or awaited.
            CollectGarbage(c, cont);

            Log.Main.Info("Finished DB rebuild on {0}.", cont.SegmentContainer.Name);
        }

        /// <summary>
        /// Returns the segment list of a large object, cached in the database. On a miss it reads
        /// the remote segment list and records the object, any new segments and their ordered
        /// mappings in one transaction.
        /// </summary>
        public override SwiftObjectSegments GetHash(SwiftStorableObject obj, SwiftClient c, ICacheHelper cacheHelper)
        {
            // Objects that are not static large objects are never recorded in the database.
            if (!obj.IsSlo)
                return PlainObjectOperation.Instance.GetHash(obj, c, null);

            List<BackupSegmentRecord> existing = null;
            lock (_db)
                existing = _db.Fetch<BackupSegmentRecord>(@"
                    SELECT Segments.*
                    FROM Objects JOIN Mapping USING (ObjectId) JOIN Segments USING (SegmentId)
                    WHERE ContainerName=@0 AND ObjectName=@1
                    ORDER BY Sequence", obj.Container.Name, obj.RelativePath);
            // No mapping rows means the object has not been recorded yet, so the list comes from
            // the remote manifest via GetSegmentList.
            if (existing.Count == 0)
            {
                // FromSegmentName rebuilds hashes and size from the segment's name; these records
                // have not been inserted yet.
                existing = GetSegmentList(c, obj)
                    .Select(src =>
                         {
                             return BackupSegmentRecord.FromSegmentName(src.Name);
                         })
                    .ToList();

                lock (_db)
                    using (var tr = _db.GetTransaction())
                    {
                        var manifestId = (long) _db.Insert(new BackupObjectRecord()
                            {ContainerName = obj.Container.Name, ObjectName = obj.RelativePath});
                        for (var seq = 0; seq < existing.Count; ++seq)
                        {
                            // Segments are identified by the triple MD5, SHA-256 and size, so a
                            // segment shared by several objects is stored once and mapped many
                            // times.
                            var id = _db.ExecuteScalar<object>(
                                "SELECT SegmentId FROM Segments WHERE MD5Hash=@0 AND SHA256Hash=@1 AND Size=@2",
                                existing[seq].MD5Hash, existing[seq].SHA256Hash, existing[seq].Size);
                            // If no row matches, the segment is inserted and its new id used;
                            // otherwise the id of the existing row is reused.
                            var segmentId = id == null ? (long) _db.Insert(existing[seq]) : (long) id;
                            _db.Insert(new BackupMappingRecord()
                                {ObjectId = manifestId, SegmentId = segmentId, Sequence = seq});
                        }

                        tr.Complete();
                    }
            }

            // The result is built from the in-memory records, so a cached hit and a freshly
            // recorded object give the same shape.
            return new SwiftObjectSegments(existing.Select(rec => new BackupSegmentHash(rec.Size, rec.MD5Hash, rec.SHA256Hash)));
        }

        /// <summary>
        /// Uploads an object. A single-segment object goes through the plain path; otherwise each
        /// segment not yet known is uploaded, a manifest is PUT and the object's mappings are
        /// written last, so the database only references segments whose upload finished.
        /// </summary>
        public override void Upload(SwiftStorableObject obj, SwiftClient c, Stream source, IObserver<Progress> target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            // Read mode lets several uploads proceed at once while blocking rebuild and garbage
            // collection.
            using (_rwlock.Read())
            {
                // One segment or fewer counts as a simple object, even when segment hashes were
                // computed.
                var multipart = obj.Segments.Segments.Count > 1;

                // Check for versioning
                CheckVersioning(obj, c, obj.DoHead(c, null));

                // For simple upload => just use plain upload
                if (!multipart)
                {
                    // A plain upload replaces any previous manifest, so a stale database row for
                    // the same name is removed right after.
                    PlainObjectOperation.Instance.Upload(obj, c, source, target, metadata, null);

                    // Delete previous DB entry in case file was previously multipart but no longer is
                    lock (_db)
                        _db.Execute("DELETE FROM Objects WHERE ContainerName=@0 AND ObjectName=@1",
                            obj.Container.Name, obj.RelativePath);
                    return;
                }

                // Prepare segments for upload

                var segments = obj.Segments.Segments.Cast<BackupSegmentHash>().ToList();
                Log.Main.Debug("Going to upload {0} in {1} segments.", obj.GetFullPath(), segments.Count);
                var segmentIds = new List<long>(segments.Count);
                long position = 0;
                // position tracks the byte offset into source for progress reports. Example:
                // segments of 10, 20 and 30 bytes report offsets 0, 10 and 30 before each segment.
                for (var i = 0; i < segments.Count; ++i)
                {
                    var segment = segments[i];
                    // Segment names are "<segment container>/<md5 hex>-<sha256 hex>-<length>";
                    // identical content therefore always maps to the same remote name.
                    var segmentName =
                        string.Format("{0}/{1}-{2}-{3}", obj.Container.SegmentContainer.Name,
                            HexStringConverter.BytesToHexString(segment.Hash),
                            HexStringConverter.BytesToHexString(segment.SHA256Hash), segment.Length);

                    // Do we already have it?
                    BackupSegmentRecord existing;
                    lock (_db)
                        existing = _db.SingleOrDefault<BackupSegmentRecord>(
                            "SELECT * FROM Segments WHERE MD5Hash=@0 AND SHA256Hash=@1 AND Size=@2", segment.Hash,
                            segment.SHA256Hash, segment.Length);
                    // A known segment is skipped, but the source must still move past its bytes so
                    // the next segment starts at the right offset; this needs a seekable stream.
                    if (existing != null)
                    {
                        Log.Main.Debug("[{0}|{1}/{2}] Reuse existing segment at {3}.", obj.GetFullPath(), i + 1,
                            segments.Count, segmentName);
                        segmentIds.Add(existing.SegmentId);
                        source.Seek(segment.Length, SeekOrigin.Current);
                        target.OnNext(new Progress(position + segment.Length, obj.Size));
                        position += segment.Length;
                        continue;
                    }

                    // Doesn't exist => upload
                    Log.Main.Debug("[{0}|{1}/{2}] Upload new segment in {3}.", obj.GetFullPath(), i + 1, segments.Count,
                        segmentName);
                    // StreamPiece limits reading to this segment's length, and UploadObject is
                    // given position and total size so progress spans the whole object.
                    using (var sourceSegment = new StreamPiece(source, segment.Length))
                        UploadObject(c,
                            string.Format("{0}/{1}-{2}-{3}", obj.Container.SegmentContainer.Name,
                                HexStringConverter.BytesToHexString(segment.Hash),
                                HexStringConverter.BytesToHexString(segment.SHA256Hash), segment.Length),
                            sourceSegment,
                            segment.MakeUploadHeaders(), target, position, obj.Size);

                    // Remember it for manifest
                    lock (_db)
                        try
                        {
                            // Insert returns the new row id, which is kept in segment order for
                            // the manifest mappings.
                            segmentIds.Add((long) _db.Insert(new BackupSegmentRecord()
                            {
                                MD5Hash = segment.Hash,
                                SHA256Hash = segment.SHA256Hash,
                                Size = segment.Length
                            }));
                        }
                        catch (DbException) // Possible concurrent upload of multiple volumes
                        {
                            // If the insert failed because another upload recorded the same
                            // segment first, that row is reused; any other database error is
                            // rethrown.
                            existing = _db.SingleOrDefault<BackupSegmentRecord>(
                                "SELECT * FROM Segments WHERE MD5Hash=@0 AND SHA256Hash=@1 AND Size=@2", segment.Hash,
                                segment.SHA256Hash, segment.Length);
                            if (existing != null)
                            {
                                Log.Main.Warn("Got a concurrent upload for {0}. Use existing cache record.",
                                    obj.GetFullPath());
                                segmentIds.Add(existing.SegmentId);
                            }
                            else
                                throw;
                        }
                    position += segment.Length;
                }

                // Produce manifest file
                Log.Main.Debug("Finalize upload of {0}.", obj.GetFullPath(), segments.Count);
                // The manifest is a JSON array of path, etag and size_bytes entries, the format
                // Swift expects for a static large object manifest, in the same order as the
                // segments.
                using (var manifest = new MemoryStream())
                {
                    // The request is sent inside the writer's using block because disposing the
                    // writer also closes the memory stream.
                    using (var sw = new StreamWriter(manifest))
                    {
                        HubicSwiftAccount.Serializer.Serialize(sw,
                            segments.Select(s => new
                            {
                                path = string.Format("/{0}/{1}-{2}-{3}", obj.Container.SegmentContainer.Name,
                                    HexStringConverter.BytesToHexString(s.Hash),
                                    HexStringConverter.BytesToHexString(s.SHA256Hash), s.Length),
                                etag = HexStringConverter.BytesToHexString(s.Hash),
                                size_bytes = s.Length
                            })
                            );
                        sw.Flush();
                        // Flush pushes the buffered JSON into the stream, and rewinding it lets
                        // CopyTo send it from the start and makes Length the full manifest size.
                        manifest.Seek(0, SeekOrigin.Begin);

                        // The multipart-manifest=put query tells Swift that the body is a
                        // manifest, not file content; the object's metadata headers are sent along
                        // with it.
                        using (
                            var request = c.Request("PUT", obj.ResourceName,
                                new[] {new KeyValuePair<string, string>("multipart-manifest", "put")},
                                BaseUploadHeaders(obj, metadata)
                                    .Concat(new[]
                                    {
                                        new KeyValuePair<string, string>("Content-Length",
                                            manifest.Length.ToString())
                                    })))
                        {
                            using (var reqStream = request.GetRequestStream())
                                manifest.CopyTo(reqStream);
                            using (var response = request.GetResponse())
                                CheckUploadResponse(obj.ResourceName, response);
                        }

                    }
                }

                // Insert object in DB
                lock (_db)
                    using (var tr = _db.GetTransaction())
                    {
                        // Remove previous mapping
                        _db.Execute("DELETE FROM Objects WHERE ContainerName=@0 AND ObjectName=@1",
                            obj.Container.Name, obj.RelativePath);
                        // Create new one
                        _db.Execute("INSERT OR REPLACE INTO Objects(ContainerName, ObjectName) VALUES (@0, @1)",
                            obj.Container.Name, obj.RelativePath);
                        // last_insert_rowid gives the id of the Objects row just inserted on this
                        // connection, and the lock on _db keeps other inserts from running between
                        // the two statements.
                        var obj_id = _db.ExecuteScalar<long>("SELECT last_insert_rowid()");
                        // Sequence holds the manifest position, so the ORDER BY Sequence reads in
                        // GetHash return segments in upload order.
                        for (var i = 0; i < segmentIds.Count; ++i)
                        {
                            _db.Execute(
                                "INSERT OR REPLACE INTO Mapping(ObjectId, SegmentId, Sequence) VALUES (@0, @1, @2)",
                                obj_id, segmentIds[i], i);
                        }
                        tr.Complete();
                    }
            }
        }

        /// <summary>
        /// Returns true only when a version copy was made. Null headers mean no previous object
        /// exists, and a container keeping zero versions skips versioning entirely.
        /// </summary>
        private bool CheckVersioning(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> existingHeaders)
        {
            // No versioning, quick exit !
            if (obj.Container.GetKeptVersions(c) == 0)
                return false;

            var movemultipart = false;
            // With no headers there is no previous object to keep.
            if (existingHeaders == null)
                return false;
            {
                // The header check decides between copying the manifest itself (for a large
                // object) and copying the object's data on the server.
                movemultipart = StringComparer.InvariantCultureIgnoreCase.Equals(existingHeaders.GetHeaderOrDefault("X-Static-Large-Object"), "True");
                
                // If Last-Modified cannot be parsed, the current time is used so versioning still
                // goes ahead.
                var time = HttpFactory.TryDecodeRFC1123Date(existingHeaders.GetHeader("Last-Modified"), "Last-Modified");
                if (!time.HasValue)
                {
                    Log.Main.Error("Failed to parse date from previous version for {0} ({1}). Use current time.", obj.GetFullPath(), existingHeaders.GetHeader("Last-Modified"));
                    time = DateTime.UtcNow;
                }
                // The stamp is seconds since SwiftConstants.EPOCH and becomes the last part of the
                // version's name.
                var stamp = (time.Value - SwiftConstants.EPOCH).TotalSeconds;
                // The version name is the path length in at least three hex digits, the path, a
                // slash and the stamp; for "a/b.txt" (length 7) this gives "007a/b.txt/<stamp>".
                var destination = string.Format("{0:x03}{1}/{2}", obj.RelativePath.Length, obj.RelativePath, stamp);
                var dest = obj.Container.VersionContainer.Name + "/" + destination;

                Log.Main.Debug("Going to version {0} into {1}.", obj.GetFullPath(), dest);
                // For a large object a new manifest pointing to the same segments is written,
                // built from the database mapping; the segment data is not copied.
                if (movemultipart)
                {
                    // The lock on _db is held across the whole manifest PUT, so other database
                    // users wait until the request completes.
                    lock (_db)
                        using (var s = new MemoryStream())
                        {
                            using (var sw = new StreamWriter(s))
                            {
                                HubicSwiftAccount.Serializer.Serialize(sw,
                                    _db.Query<BackupSegmentRecord>(
                                        @"
                            SELECT Segments.*
                            FROM Segments JOIN Mapping USING (SegmentId) JOIN Objects USING (ObjectId)
                            WHERE ContainerName=@0 AND ObjectName=@1
                            ORDER BY Sequence", obj.Container.Name, obj.RelativePath)
                                        .Select(seg => new
                                        {
                                            path =
                                                string.Format("/{0}/{1}-{2}-{3}",
                                                    obj.Container.SegmentContainer.Name,
                                                    HexStringConverter.BytesToHexString(seg.MD5Hash),
                                                    HexStringConverter.BytesToHexString(seg.SHA256Hash), seg.Size),
                                            etag = HexStringConverter.BytesToHexString(seg.MD5Hash),
                                            size_bytes = seg.Size
                                        })
                                    );
                                sw.Flush();
                                s.Seek(0, SeekOrigin.Begin);

                                using (
                                    var request = c.Request("PUT", dest,
                                        new[] {new KeyValuePair<string, string>("multipart-manifest", "put")},
                                        BaseUploadHeaders(obj, SwiftUtils.ExtractMetadata(existingHeaders))
                                            .Concat(new[]
                                            {
                                                new KeyValuePair<string, string>("Content-Length", s.Length.ToString())
                                            })))
                                {
                                    using (var reqStream = request.GetRequestStream())
                                        s.CopyTo(reqStream);
                                    using (var response = request.GetResponse())
                                        CheckUploadResponse(obj.ResourceName, response);
                                }
                            }
                        }
                }
                else
                {
                    // Plain objects are copied on the server with X-Copy-From and an empty body.
                    using (var response = c.RequestResponse("PUT", dest, null,
                            new[]
                            {
                                new KeyValuePair<string, string>("X-Copy-From", "/" + HttpFactory.UrlEscape(obj.ResourceName, HttpFactory.EscapeRegularAndSpace)),
                                new KeyValuePair<string, string>("Content-Length", "0")
                            }))
                        CheckUploadResponse(obj.ResourceName, response);
                }

                // The version manifest gets its own Objects row with the current object's mappings
                // copied over, so its segments stay referenced after the current object's mapping
                // is replaced or deleted.
                if (movemultipart)
                    lock (_db)
                        using (var tr = _db.GetTransaction())
                        {
                            _db.Execute("INSERT OR REPLACE INTO Objects(ContainerName, ObjectName) VALUES (@0, @1)",
                                obj.Container.VersionContainer.Name, destination);
                            var manifest_id = _db.ExecuteScalar<long>("SELECT last_insert_rowid()");
                            // The INSERT ... SELECT copies every mapping of the current object
                            // under the new ObjectId, keeping the same Sequence values.
                            _db.Execute(@"
                            INSERT INTO Mapping(ObjectId, SegmentId, Sequence)
                            SELECT @0, SegmentId, Sequence
                            FROM Mapping
                            JOIN Objects USING (ObjectId)
                            WHERE ContainerName=@1 AND ObjectName=@2", manifest_id, obj.Container.Name, obj.RelativePath);
                            tr.Complete();
                        }
            }
            return true;
        }

        /// <summary>
        /// With versioning, the previous object has already been copied by CheckVersioning and is
        /// overwritten by an empty "hubic/deleted" marker instead of being removed, and its
        /// database row is left in place. Without versioning, the object and its row are both
        /// removed.
        /// </summary>
        public override void Delete(SwiftStorableObject obj, SwiftClient c, IEnumerable<KeyValuePair<string, string>> headers)
        {
            using (_rwlock.Read())
            {
                if (CheckVersioning(obj, c, headers))
                {
                    var deleteMarker = new[]
                    {
                        new KeyValuePair<string, string>("Content-Type", "hubic/deleted"),
                        new KeyValuePair<string, string>("Content-Length", "0")
                    };
                    using (var empty = new MemoryStream(0))
                        AbstractObjectOperation.UploadObject(c, obj.ResourceName, empty, deleteMarker, null, 0, 0);
                }
                else
                {
                    PlainObjectOperation.Instance.Delete(obj, c, headers);
                    lock (_db)
                        _db.Execute("DELETE FROM Objects WHERE ContainerName=@0 AND ObjectName=@1",
                            obj.Container.Name, obj.RelativePath);
                }
            }
        }

        /// <summary>
        /// Consumes objects from the queue until it is marked complete and empty, deleting each one
        /// and then its Objects row. The read lock is held for the whole loop, so a rebuild or
        /// garbage collection waits until the purge finishes.
        /// </summary>
        internal void Purge(BlockingCollection<SwiftStorableObject> objects, SwiftClient c, CancellationToken token)
        {
            // Don't allow expurge during rebuild
            using (_rwlock.Read())
                for (; ; )
                {
                    SwiftStorableObject obj;
                    try
                    {
                        // Take throws InvalidOperationException once the collection is complete
                        // and drained, which ends the loop; cancelling token throws
                        // OperationCanceledException, which is not caught here.
                        obj = objects.Take(token);
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    Log.Main.Info("Purge leftover versionned file {0}.", obj.GetFullPath());
                    // The record is removed only after the remote delete, so a failed purge keeps
                    // the segments of the version referenced.
                    try
                    {
                        PlainObjectOperation.Instance.Delete(obj, c, Enumerable.Empty<KeyValuePair<string, string>>());
                        lock (_db)
                            _db.Execute("DELETE FROM Objects WHERE ContainerName=@0 AND ObjectName=@1",
                                obj.Container.Name, obj.RelativePath);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the loop moves on to the next object.
                        Log.Main.Error("Unable to purge {0}. If object still exists, it may be corrupted: {1}", obj.GetFullPath(), ex);
                    }
                }
        }

        /// <summary>
        /// Server-side copy is not offered by these operations; every call throws.
        /// </summary>
        public override void Copy(SwiftStorableObject source, SwiftStorableObject destination, SwiftClient c, IDictionary<string, string> metadata
            , ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A full cleanup rebuilds the database, and the rebuild ends with a garbage collection;
        /// otherwise only the garbage collection runs.
        /// </summary>
        public void Cleanup(SwiftClient c, SwiftContainer cont, bool fullCleanup)
        {
            if (fullCleanup)
            {
                RebuildDatabase(c, cont);
            }
            else
            {
                CollectGarbage(c, cont);
            }
        }

        /// <summary>
        /// Deletes remote segments that no mapping references, then their rows, in batches of 100.
        /// </summary>
        private void CollectGarbage(SwiftClient c, SwiftContainer cont, bool force = false)
        {
            // Skips the collection when this thread holds the write lock or another thread is
            // waiting for it, instead of queueing behind that writer.
            if (_rwlock.WaitingWriteCount > 0 || _rwlock.IsWriteLockHeld)
                return;
            using (_rwlock.Write())
                lock (_db)
                {
                    List<BackupSegmentRecord> list = null;
                    int total = 0;
                    int deletedThisPass;
                    long size = 0;
                    Log.Main.Info("Start GC on {0}...", cont.SegmentContainer.Name);
                    do
                    {
                        // Picks up to 100 segment rows that no mapping references. Rows deleted in
                        // this pass drop out of the next query; the loop ends once a batch comes
                        // back with fewer than 100, or when none of a batch could be deleted.
                        deletedThisPass = 0;
                        list =
                            _db.Fetch<BackupSegmentRecord>(@"SELECT * FROM Segments
                        WHERE NOT EXISTS (SELECT * FROM Mapping WHERE Mapping.SegmentId = Segments.SegmentId)
                        LIMIT 100");

                        foreach (var segment in list)
                        {
                            var path = string.Format("{0}/{1}-{2}-{3}", cont.SegmentContainer.Name,
                                HexStringConverter.BytesToHexString(segment.MD5Hash),
                                HexStringConverter.BytesToHexString(segment.SHA256Hash), segment.Size);
                            // A segment's row is removed only when the remote delete succeeds; a
                            // failed delete keeps the row, so the segment can be picked again
                            // later.
                            using (var response = c.RequestResponse("DELETE", path))
                                if (CheckDeleteResponse(path, response, false))
                                {
                                    _db.Execute("DELETE FROM Segments WHERE SegmentId=@0", segment.SegmentId);
                                    Log.Main.Debug("Deleted unused segment {0}.", path);
                                    ++total;
                                    ++deletedThisPass;
                                    size += segment.Size;
                                }
                                else
                                    Log.Main.Warn("Failed to delete {0}. Consider it still exists.", path);
                        }
                    } while (list.Count >= 100 && deletedThisPass > 0);
                    // Example: 250 deletable orphans are handled in batches of 100, 100 and 50;
                    // the short last batch ends the loop, with total 250 and size the sum of their
                    // byte sizes.
                    Log.Main.Info("Finished GC on {0}. Deleted {1} unused segments, freed {2} bytes.", cont.SegmentContainer.Name, total, size);
                }
        }
    }
}
