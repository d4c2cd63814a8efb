/*
 * Wraps one storage account on a Swift object store behind IAccount. Account-level data (quota,
 * web app tokens, publication links) comes from the OAuth API object, while object and container
 * work goes through a SwiftClient that SwiftCredentialsHolder builds for each call, bound to that
 * call's cancel token. The constructor loads the quota, credentials and container list, derives a
 * cache prefix for backup operation state, and starts a daily quota refresh. Storage methods
 * resolve containers through UnprotectedGetContainer, which rebuilds the shared map on a miss.
 * That map is only ever replaced whole, under _containersGate, so readers use it without locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using EvriLix.API;
using EvriLix.Swift.ObjectOperations;
using Telmeria.API.Account;
using Telmeria.API.Hubic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
	/// <summary>
	/// Disposing stops the quota timer and the backup operations pool; the constructor disposes
	/// itself when the first container listing fails.
	/// </summary>
	internal class HubicSwiftAccount : IAccount, IDisposable
	{
		internal readonly Account _account;
		private readonly OAuth _api;
		private readonly IDisposable _pingCycle;
		private readonly string _cachePrefix;
		private readonly BackupOperationsPool _backupOpsPool;

		/// <summary>
		/// Written by the daily timer callback and read by GetAccountStatistics; a failed refresh
		/// leaves the last value in place.
		/// </summary>
		private long _quota;
		/// <summary>
		/// Receives a callback that fetches credentials from the account/credentials API call.
		/// </summary>
		private SwiftCredentialsHolder _credentials;

		/// <summary>
		/// Held by a rebuild for its whole run and by the create and delete methods only while they
		/// swap in a new map.
		/// </summary>
		private readonly object _containersGate;
		/// <summary>
		/// Maps container names to containers, including the version containers of backup
		/// containers and any container added by name during a lookup.
		/// </summary>
		private Dictionary<string, SwiftContainer> _containers;

		/// <summary>
		/// Each read makes an API call for a fresh web app token, so it costs a network round trip;
		/// email and token are escaped including slashes and spaces.
		/// </summary>
		public string UpgradeUrl => string.Format("https://webapp.example/home/logcheck.php?email={0}&token={1}&action=upgrade", HttpFactory.UrlEscape(Email, HttpFactory.EscapeRegularAndSlashAndSpace), HttpFactory.UrlEscape(GetWebappToken(), HttpFactory.EscapeRegularAndSlashAndSpace));

		public string WebAppUrl => string.Format("https://webapp.example/home/logcheck.php?email={0}&token={1}", HttpFactory.UrlEscape(Email, HttpFactory.EscapeRegularAndSlashAndSpace), HttpFactory.UrlEscape(GetWebappToken(), HttpFactory.EscapeRegularAndSlashAndSpace));

		public string RefreshToken => _api.RefreshToken;

		public string Email => _account.Email;

		public bool Activated => _account.Activated;

		/// <summary>
		/// HttpFactory.UploadChannel is static, so the limit applies to every upload sent through
		/// that channel.
		/// </summary>
		public long UploadBandwidth {
			get { return HttpFactory.UploadChannel.MaxSpeedLimit; }
			set { HttpFactory.UploadChannel.MaxSpeedLimit = value; }
		}

		public long DownloadBandwidth {
			get { return HttpFactory.DownloadChannel.MaxSpeedLimit; }
			set { HttpFactory.DownloadChannel.MaxSpeedLimit = value; }
		}

		/// <summary>
		/// Both speeds are read from the same static channels that the bandwidth limits set.
		/// </summary>
		public long UploadSpeed => HttpFactory.UploadChannel.CurrentSpeed;

		public long DownloadSpeed => HttpFactory.DownloadChannel.CurrentSpeed;

		public HubicSwiftAccount(OAuth api, Account account, HubicAccountHandler accountHandler)
		{
			_api = api;
			_account = account;

			// Read before anything else is built, so a failing call ends construction before a
			// timer or pool exists.
			_quota = _api.CallApi<Usage>("GET", "account/usage").Quota;

			_containersGate = new object();
			_containers = new Dictionary<string, SwiftContainer>();

			_credentials = new SwiftCredentialsHolder(this, () => _api.CallApi<Credentials>("GET", "account/credentials"));

			// The endpoint path must end in an AUTH_ segment; for example /v1/AUTH_Ab12/ yields
			// the id Ab12. Without it the account layout is unknown, so construction stops.
			var m = System.Text.RegularExpressions.Regex.Match(_credentials.Endpoint.AbsolutePath, @"/AUTH_(\w+)/?$");
			if (!m.Success) {
				Log.Main.Error("Failed to match project_id in {0}", _credentials.Endpoint);
				throw new StorageError(StorageError.ErrorKind.OutdatedSoftware, "This version is out of date, please upgrade it.");
			}

			// The id is lower-cased into a file name prefix, e.g. Ab12 gives cache-ab12 under the
			// configuration directory; ClearCache deletes every file whose path begins with it.
			_cachePrefix = Path.Combine(Telmeria.Hubic.Sync.Library.Interface.Constant.Miscellaneous.CONF_DIRECTORY, string.Format("cache-{0}", m.Groups[1].Value.ToLowerInvariant()));

			_backupOpsPool = new BackupOperationsPool(_cachePrefix);

			// Observable.Interval fires first 24 hours after start, not immediately. The quota
			// error is caught, so the event is still reported on every tick.
			_pingCycle = Observable.Interval(TimeSpan.FromHours(24))
				.Subscribe(days =>
					{
						try {
							_quota = _api.CallApi<Usage>("GET", "account/usage").Quota;
						} catch (Exception e) {
							Log.Main.Warn("Failed to refresh quota, keep the old one: {0}", e);
						}
						accountHandler.ReportEvent("uptime");
					});

			// The container list is read once at start so Containers with the cache sees the
			// account's containers at once; if that fails, the timer and the pool stop with it.
			try {
				UnprotectedInitializeContainers(_credentials.CreateClient(CancellationToken.None));
			} catch {
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Not cached: every URL built from it makes its own API call.
		/// </summary>
		private string GetWebappToken()
		{
			return _api.CallApi<string>("GET", "account/webappToken");
		}

		/// <summary>
		/// A GET on the account root with format=json returns every container of the account; the
		/// response is disposed once the list is deserialized.
		/// </summary>
		internal List<SwiftContainer> GetRawContainerList(SwiftClient c)
		{
			using (var resp = SwiftClient.CheckListingResponse(c.RequestResponse("GET", "", new[] { JsonFormat }, null, false), true)) {
				using (var reader = new JsonTextReader(new StreamReader(resp.ResponseStream))) {
					return Serializer.Deserialize<List<SwiftContainer>>(reader);
				}
			}
		}

		/// <summary>
		/// additionalName keeps one extra container of any kind so that a lookup by name can find
		/// it.
		/// </summary>
		private void UnprotectedInitializeContainers(SwiftClient c, string additionalName = null)
		{
			// When another thread is already rebuilding, this waits for it to release the gate and
			// returns without listing again, relying on the map that thread published.
			if (!Monitor.TryEnter(_containersGate)) {
				Monitor.Enter(_containersGate);
				Monitor.Exit(_containersGate);
				return;
			}
			try {
				// The new map is built aside and swapped in only at the end, so an exception
				// midway leaves the previous map untouched.
				var newOne = new Dictionary<string, SwiftContainer>();

				var containers = GetRawContainerList(c).ToDictionary(cont => cont.Name);
				// Only synchronization and desktop backup containers are kept, plus the requested
				// one. For example, a lookup of X_segments keeps that segment container, and the
				// Segment kind check below stops a segment container being created for it.
				foreach (var container in containers.Values.Where(cont => cont.Kind == ContainerKind.Synchronization || cont.Kind == ContainerKind.DesktopBackup || cont.Name == additionalName)) {
					SwiftContainer seg;
					// Pairing is by name suffix alone, and the two containers are linked in both
					// directions.
					if (containers.TryGetValue(container.Name + "_segments", out seg)) {
						container.SegmentContainer = seg;
						seg.ParentContainer = container;
					} else if (container.Kind != ContainerKind.Segment) {
						// Only a quota error is tolerated here; the container is then kept with no
						// segment container, and any other error aborts the whole rebuild.
						try {
							container.CreateSegmentContainer(c);
						} catch (StorageError e) {
							if (e.Kind == StorageError.ErrorKind.QuotaExceeded) {
								Log.Main.Warn("Segement container for {0} is missing and cannot be created due to lack of space, continue without it.", container.Name);
							} else {
								throw;
							}
						}
					}

					// Desktop backups also need a companion container with the _versions suffix,
					// found or created under the same quota rule.
					if (container.Kind == ContainerKind.DesktopBackup) {
						SwiftContainer ver;
						if (containers.TryGetValue(container.Name + "_versions", out ver)) {
							container.VersionContainer = ver;
							ver.ParentContainer = container;
						} else {
							try {
								container.CreateVersionContainer(c);
							} catch (StorageError e) {
								if (e.Kind == StorageError.ErrorKind.QuotaExceeded) {
									Log.Main.Warn("Version container for {0} is missing and cannot be created due to lack of space, continue without it.", container.Name);
								} else {
									throw;
								}
							}
						}

						// Segment containers are not added this way, so a lookup by a segment
						// container's name misses and triggers a rebuild.
						if (container.VersionContainer != null)
							newOne[container.VersionContainer.Name] = container.VersionContainer;//prevent rebuild
					}
					newOne[container.Name] = container;
				}
				// A single reference assignment publishes the new map to readers on other threads.
				_containers = newOne;
			} finally {
				Monitor.Exit(_containersGate);
			}
		}

		/// <summary>
		/// A miss triggers one rebuild that includes the name, and a second miss throws
		/// ContainerMissing. With requiresValid, an Unknown state loads metadata, an Invalid state
		/// tries migration, and any state still not Valid throws OutdatedSoftware.
		/// </summary>
		private SwiftContainer UnprotectedGetContainer(SwiftClient c, string name, bool requiresValid = true)
		{
			SwiftContainer cont;
			if (!_containers.TryGetValue(name, out cont)) {
				UnprotectedInitializeContainers(c, name);
				if (!_containers.TryGetValue(name, out cont)) {
					throw new StorageError(StorageError.ErrorKind.ContainerMissing);
				}
			}

			if (requiresValid) {
				// Serializes metadata refresh and migration across threads, so two calls cannot
				// migrate the same container at once.
				lock (this) { //just in case
					if (cont.Validity == ContainerState.Unknown)
						cont.RefreshMetadata(c);

					if (cont.Validity == ContainerState.Invalid)
						cont.AttemptMigration(c);

					if (cont.Validity != ContainerState.Valid)
						throw new StorageError(StorageError.ErrorKind.OutdatedSoftware, "This software is not able to work on this account. Please upgrade");
				}
			}

			return cont;
		}

		private SwiftStorableObject UnprotectedAsSwiftStorableObject(SwiftClient c, IStorableObject obj)
		{
			{
				// Objects already in Swift form pass through without resolving their container
				// again.
				SwiftStorableObject ret = obj as SwiftStorableObject;
				if (ret != null) {
					return ret;
				}
			}

			// Only a segment hash is kept; a hash of any other type is logged and replaced by
			// null.
			SwiftObjectSegments hash = obj.Hash as SwiftObjectSegments;
			if (hash == null && obj.Hash != null) {
				Log.Main.Warn("Ignore hash for {0} because it is of type {1}", obj.GetFullPath(), obj.GetType());
			}

			string mimetype = obj.Folder ? "application/directory" : obj.MimeType;
			// The container is resolved with the validity check, so converting an object can
			// trigger a rebuild or a migration.
			return new SwiftStorableObject(UnprotectedGetContainer(c, obj.IContainer.Name), obj.RelativePath, obj.Size, mimetype, hash);
		}

		internal BackupOperations GetBackupOperations(SwiftContainer cont)
		{
			return _backupOpsPool.Get(cont);
		}

		public ICacheHelper CacheHelper { get; set; }

		/// <summary>
		/// The dummy hash holds an empty segment list.
		/// </summary>
		public IHash DummyHash => _dummyHash;
		private SwiftObjectSegments _dummyHash = new SwiftObjectSegments(Enumerable.Empty<SwiftSegmentHash>());

		/// <summary>
		/// A null progress observer is replaced by DummyProgressObserver.Instance, so Download
		/// always has a target.
		/// </summary>
		public IDictionary<string, string> Get(Stream stream, IStorableObject source, CancellationToken cancelToken, System.IObserver<Progress> target = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			var obj = UnprotectedAsSwiftStorableObject(c, source);
			return obj.Download(c, stream, target ?? DummyProgressObserver.Instance);
		}

		/// <summary>
		/// The account's CacheHelper goes to Upload along with the caller's metadata.
		/// </summary>
		public void Put(Stream stream, IStorableObject destination, CancellationToken cancelToken, System.IObserver<Progress> target = null, IDictionary<string, string> metadata = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			var dest = UnprotectedAsSwiftStorableObject(c, destination);
			dest.Upload(c, stream, target ?? DummyProgressObserver.Instance, metadata, CacheHelper);
		}

		/// <summary>
		/// Both objects are resolved before CopyFrom is called, so a missing or invalid container
		/// on either side fails before anything is copied.
		/// </summary>
		public void Copy(IStorableObject source, IStorableObject destination, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			var src = UnprotectedAsSwiftStorableObject(c, source);
			var dest = UnprotectedAsSwiftStorableObject(c, destination);
			dest.CopyFrom(c, src, metadata, CacheHelper);
		}

		public void Move(IStorableObject source, IStorableObject destination, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var src = UnprotectedAsSwiftStorableObject(c, source);
			var dest = UnprotectedAsSwiftStorableObject(c, destination);
			src.Move(c, dest, CacheHelper);
		}

		/// <summary>
		/// Uploads an empty object typed as a directory, then walks up the path creating missing
		/// parents. For "a/b/c" it checks "a/b"; if that is absent it creates it and checks "a",
		/// and it stops at the first parent that exists.
		/// </summary>
		public void Mkdir(IStorableObject dir, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			var container = UnprotectedGetContainer(c, dir.IContainer.Name, true);
			// The same zero-length stream serves every upload in this method.
			using (var data = new MemoryStream(0)) {
				var obj = new SwiftStorableObject(container, dir.RelativePath, 0, "application/directory", null);
				obj.Upload(c, data, DummyProgressObserver.Instance, metadata, CacheHelper);

				var parent = dir.RelativePath;
				while (true) {
					int slash = parent.LastIndexOf('/');
					// A path with no slash has no parent object to check.
					if (slash < 0) {
						return;
					}
					parent = parent.Substring(0, slash);
					if (container.GetSingle(c, parent, CacheHelper) != null) {
						return;
					}
					Log.Main.Info("Create missing parent directory {0} for {1}.", parent, dir.GetFullPath());
					// Parents created here get no caller metadata.
					new SwiftStorableObject(container, parent, 0, "application/directory", null).Upload(c, data, DummyProgressObserver.Instance, null, CacheHelper);
				}
			}
		}

		public void Delete(IStorableObject obj, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var swft = UnprotectedAsSwiftStorableObject(c, obj);
			swft.Delete(c, CacheHelper, true);
		}

		public IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, ICacheHelper helper, bool recursive = true, Func<string, bool> excludeFilter = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			var container = UnprotectedGetContainer(c, prefix.IContainer.Name, true);
			// An empty relative path becomes null, so the whole container is listed.
			var pref = string.IsNullOrEmpty(prefix.RelativePath) ? null : prefix.RelativePath;
			return container.List(c, pref, recursive, helper, excludeFilter);
		}

		/// <summary>
		/// Uses the account's own CacheHelper.
		/// </summary>
		public IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, bool recursive = true, Func<string, bool> excludeFilter = null)
		{
			return List(prefix, cancelToken, CacheHelper, recursive, excludeFilter);
		}

		public IEnumerable<KeyValuePair<string, IEnumerable<VersionDescriptor>>> ListVersions(IContainer container, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var cont = UnprotectedGetContainer(c, container.Name, true);
			// A container without a version container (any non-backup, or a backup whose version
			// container could not be created) yields an empty sequence.
			if (cont.VersionContainer == null)
				return Enumerable.Empty<KeyValuePair<string, IEnumerable<VersionDescriptor>>>();
			return cont.VersionContainer.VersionList(c, cancelToken);
		}

		public IStorableObject Exists(IStorableObject obj, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			// With no metadata dictionary a single listing lookup answers; otherwise the object's
			// metadata is fetched and copied into the caller's dictionary, overwriting equal keys.
			if (metadata == null) {
				var container = UnprotectedGetContainer(c, obj.IContainer.Name, true);
				return container.GetSingle(c, obj.RelativePath, CacheHelper);
			}

			var swft = UnprotectedAsSwiftStorableObject(c, obj);
			try {
				foreach (var kv in swft.GetMetadata(c, CacheHelper)) {
					metadata[kv.Key] = kv.Value;
				}
			} catch (StorageError e) {
				// A missing object returns null rather than throwing; other storage errors
				// propagate.
				if (e.Kind == StorageError.ErrorKind.FileNotFound) {
					return null;
				}

				throw;
			}

			return swft;
		}

		public IEnumerable<IContainer> Containers(CancellationToken cancelToken, bool useCache = true)
		{
			// useCache false forces a rebuild first. The result is a copied list without segment
			// containers, but version containers are included.
			if (!useCache) {
				UnprotectedInitializeContainers(_credentials.CreateClient(cancelToken));
			}

			return (from p in _containers where p.Value.Kind != ContainerKind.Segment select p.Value).ToList();
		}

		public void CreateContainer(IContainer cont, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
		{
			// Name rules are checked before any network call.
			ValidateContainerName(cont);

			var c = _credentials.CreateClient(cancelToken);
			// A name already taken in the account, by this computer or another, is refused before
			// anything changes: Swift would accept the PUT and overwrite the existing metadata.
			if (GetRawContainerList(c).Any(existing => existing.Name == cont.Name)) {
				throw new StorageError(StorageError.ErrorKind.AlreadyExists, "Container " + cont.Name + " already exists");
			}
			var container = new SwiftContainer(cont.Name, cont.Kind, null);
			// Segment and version containers are created before the main one, so a failure here
			// leaves no main container behind.
			container.CreateSegmentContainer(c);
			if (cont.Kind == ContainerKind.DesktopBackup) {
				container.CreateVersionContainer(c);
			}

			container.Create(c, metadata);
			// As a refresh does, the map is replaced under the gate and never edited, so readers
			// see either the old or the new map, and a refresh under way cannot drop this entry.
			lock (_containersGate)
				_containers = new Dictionary<string, SwiftContainer>(_containers) { [container.Name] = container };

			// Drops whatever the backup pool holds for this container.
			if (cont.Kind == ContainerKind.DesktopBackup) {
				_backupOpsPool.DeleteFor(container);
			}
		}

		/// <summary>
		/// A container that is already missing is not an error, and its map entry is removed in
		/// both cases.
		/// </summary>
		public void DeleteContainer(IContainer cont, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			try {
				var container = UnprotectedGetContainer(c, cont.Name);
				container.Delete(c);
				if (cont.Kind == ContainerKind.DesktopBackup) {
					_backupOpsPool.DeleteFor(container);
				}
			} catch (StorageError e) {
				if (e.Kind != StorageError.ErrorKind.ContainerMissing) {
					throw;
				}
			}

			lock (_containersGate)
				_containers = _containers.Where(p => p.Key != cont.Name).ToDictionary(p => p.Key, p => p.Value);
		}

		/// <summary>
		/// Removes the version container's map entry as well as the main one.
		/// </summary>
		public void DeleteContainerRecursively(IContainer cont, CancellationToken cancelToken, IObserver<Progress> target = null)
		{
			var c = _credentials.CreateClient(cancelToken);
			try {
				var container = UnprotectedGetContainer(c, cont.Name);
				container.DeleteRecursively(c, target);
				if (container.VersionContainer != null)
					lock (_containersGate)
						_containers = _containers.Where(p => p.Key != container.VersionContainer.Name).ToDictionary(p => p.Key, p => p.Value);
				if (cont.Kind == ContainerKind.DesktopBackup) {
					_backupOpsPool.DeleteFor(container);
				}
			} catch (StorageError e) {
				if (e.Kind != StorageError.ErrorKind.ContainerMissing) {
					throw;
				}
			}

			lock (_containersGate)
				_containers = _containers.Where(p => p.Key != cont.Name).ToDictionary(p => p.Key, p => p.Value);
		}

		/// <summary>
		/// Resolved with the validity check, so cleanup runs only on containers in the Valid state.
		/// </summary>
		public void CleanupContainer(IContainer cont, bool fullCleanup, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var container = UnprotectedGetContainer(c, cont.Name);
			container.Cleanup(c, fullCleanup);
		}

		public ContainerStatistics GetContainerStatistics(IContainer container, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			// Skips the validity check, so statistics work on containers whose state is not Valid.
			return UnprotectedGetContainer(c, container.Name, false).GetStatistics(c);
		}

		public IDictionary<string, string> Metadata(IContainer container, CancellationToken cancelToken, bool useCache = true)
		{
			var c = _credentials.CreateClient(cancelToken);
			var cont = UnprotectedGetContainer(c, container.Name, false);
			// The cached metadata is used unless useCache is false or nothing is cached yet;
			// otherwise it is loaded from the server.
			IDictionary<string, string> meta = useCache ? cont.Metadata : null;
			if (meta == null) {
				meta = cont.RefreshMetadata(c);
			}

			return meta;
		}

		public void AddContainerMetadata(IContainer container, CancellationToken cancelToken, IDictionary<string, string> metadata)
		{
			var c = _credentials.CreateClient(cancelToken);
			UnprotectedGetContainer(c, container.Name).AddMetadata(c, metadata);
		}

		/// <summary>
		/// Resolves the reference object and passes the lengths of its hash segments into the
		/// private overload.
		/// </summary>
		public IHash ComputeHash(IStorableObject reference, Stream input, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var obj = UnprotectedAsSwiftStorableObject(c, reference);
			return ComputeHash(reference.IContainer, input, cancelToken, obj.Segments.Segments.Select(s => s.Length));
		}

		public IHash ComputeHash(IContainer owner, Stream input, CancellationToken cancelToken)
		{
			return ComputeHash(owner, input, cancelToken, Enumerable.Empty<long>());
		}

		/// <summary>
		/// Backup containers use BackupSegmentHash and all other kinds SwiftSegmentHash; the input
		/// is wrapped so that reads observe the cancel token.
		/// </summary>
		private IHash ComputeHash(IContainer owner, Stream input, CancellationToken cancelToken, IEnumerable<long> internalRef)
		{
			switch (owner.Kind) {
				case ContainerKind.DesktopBackup:
					return new SwiftObjectSegments(BackupSegmentHash.GenerateFromStream(new NetworkTools.CancellableStream(input, cancelToken), internalRef));

				default:
					return new SwiftObjectSegments(SwiftSegmentHash.GenerateFromStream(new NetworkTools.CancellableStream(input, cancelToken), internalRef));
			}
		}

		public IHash DeserializeHash(byte[] serialized)
		{
			// The first byte is a type tag: 0 is a Swift segment hash and 1 a backup segment hash,
			// and the sequence is read from offset 1. An empty array has no tag and is rejected.
			if (serialized.Length <= 0) {
				throw new ArgumentException("incorrect hash size", "serialized");
			}

			switch (serialized[0]) {
				case 0:
					return new SwiftObjectSegments(SwiftSegmentHash.DeserializeSequence(serialized, 1));

				case 1:
					return new SwiftObjectSegments(BackupSegmentHash.DeserializeSequence(serialized, 1));

				default:
					throw new ArgumentException("invalid hash (unknown type)", "serialized");
			}
		}

		public void Normalize(IStorableObject obj, CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			var swft = UnprotectedAsSwiftStorableObject(c, obj);
			swft.Normalize(c, CacheHelper);
		}

		public IEnumerable<API.Account.Link> GetAllPublications()
		{
			return _api.CallApi<API.Account.Link[]>("GET", "account/getAllLinks");
		}

		/// <summary>
		/// Splits "container/path" at the last slash; for container docs and a/b.txt, the file is
		/// b.txt and the dir is docs/a. Escaping uses the variant without Slash in its name, unlike
		/// the other URLs.
		/// </summary>
		public string WebPublish(IStorableObject obj)
		{
			var file = obj.IContainer.Name + '/' + obj.RelativePath;
			var fileName = file.Substring(file.LastIndexOf('/') + 1);
			var path = file.Substring(0, file.LastIndexOf('/'));

			return string.Format("https://webapp.example/home/logcheck.php?email={0}&token={1}&action=publication&file={2}&dir={3}#{3}",
								 HttpFactory.UrlEscape(Email, HttpFactory.EscapeRegularAndSpace),
								 HttpFactory.UrlEscape(GetWebappToken(), HttpFactory.EscapeRegularAndSpace),
								 HttpFactory.UrlEscape(fileName, HttpFactory.EscapeRegularAndSpace),
								 HttpFactory.UrlEscape(path, HttpFactory.EscapeRegularAndSpace)
							   );
		}

		/// <summary>
		/// The uri is the relative path with outer slashes trimmed and one leading slash added, so
		/// a/b/ becomes /a/b. A NOT_UNIQUE error becomes AlreadyExists.
		/// </summary>
		public API.Account.Link Publish(IStorableObject obj, string comment, PublicationTtlEnum duration)
		{
			try {
				return _api.CallApi<API.Account.Link>("POST", "account/links", new {
					comment = comment,
					ttl = duration,
					mode = PublicationModeEnum.Ro,
					type = obj.Folder ? PublicationTypeEnum.Dir : PublicationTypeEnum.File,
					container = obj.IContainer.Name,
					uri = '/' + obj.RelativePath.Trim('/')
				});
			} catch (API.OAuth.APIException e) {
				if (e.ErrorCode == ErrorCode.NOT_UNIQUE) {
					throw new StorageError(StorageError.ErrorKind.AlreadyExists, e.Message, null, e);
				}
				throw;
			}
		}

		/// <summary>
		/// The uri has the same form as in Publish and is escaped whole, slashes included; a 404
		/// becomes FileNotFound.
		/// </summary>
		public void Unpublish(IStorableObject obj)
		{
			try {
				_api.CallApi<object>("DELETE", "account/links/" + HttpFactory.UrlEscape('/' + obj.RelativePath.Trim('/'), HttpFactory.EscapeRegularAndSlashAndSpace));
			} catch (API.OAuth.APIException e) {
				if (e.ResponseCode == (int)HttpStatusCode.NotFound) {
					throw new StorageError(StorageError.ErrorKind.FileNotFound, e.Message);
				}
				throw;
			}
		}

		/// <summary>
		/// A HEAD on the account root gives the used bytes from X-Account-Bytes-Used, matched
		/// without case; the quota is the cached value.
		/// </summary>
		public AccountStatistics GetAccountStatistics(CancellationToken cancelToken)
		{
			var c = _credentials.CreateClient(cancelToken);
			using (var response = SwiftClient.CheckListingResponse(c.RequestResponse("HEAD", "", null, null, false), true)) {
				var used = long.Parse(response.Headers.First(h => h.Key.Equals("X-Account-Bytes-Used", StringComparison.OrdinalIgnoreCase)).Value);
				return new AccountStatistics(used, _quota);
			}
		}

		public void ResendActivationEmail()
		{
			Log.Main.Info("Asking for a new activation email for {0}.", _account.Email);

			_api.CallApi<object>("POST", "account/activate", new object());
		}

		public void RefreshCredentials()
		{
			_credentials.RefreshCredentials();
		}

		/// <summary>
		/// Subscriptions go straight to the OAuth object, which raises the event.
		/// </summary>
		public event EventHandler OnDisconnected {
			add { _api.OnDisconnected += value; }
			remove { _api.OnDisconnected -= value; }
		}

		public void Dispose()
		{
			_pingCycle.Dispose();
			_backupOpsPool.Dispose();
		}

		/// <summary>
		/// Clears the pool first, then deletes every file in the cache directory whose full path
		/// begins with the prefix. A file that cannot be deleted is logged and skipped.
		/// </summary>
		internal void ClearCache()
		{
			_backupOpsPool.Clear();
			foreach (var f in Directory.GetFiles(Path.GetDirectoryName(_cachePrefix)).Where(f => f.StartsWith(_cachePrefix))) {
				try {
					Log.Main.Debug("Delete cache file {0}...", f);
					File.Delete(f);
				} catch (Exception e) {
					Log.Main.Warn("Cannot delete cache file {0}: {1}", f, e);
				}
			}
		}

		/// <summary>
		/// Appended as format=json to listing requests so the response can be read as JSON.
		/// </summary>
		private static readonly KeyValuePair<string, string> JsonFormat = new KeyValuePair<string, string>("format", "json");
		internal static readonly JsonSerializer Serializer = new JsonSerializer();

		/// <summary>
		/// Rejects empty names, slashes and the reserved _segments and _versions suffixes. Backup
		/// names must carry the fixed backup prefix with something after it, and the length limits
		/// apply only to the part after that prefix.
		/// </summary>
		internal static void ValidateContainerName(IContainer cont)
		{
			if (cont.Name == string.Empty || cont.Name.Contains('/') || cont.Name.EndsWith("_segments")|| cont.Name.EndsWith("_versions")){
				throw new StorageError(StorageError.ErrorKind.IllegalName, "Container name is invalid: illegal chars or reserved words");
			}

			var disp = cont.Name;
			if (cont.Kind == ContainerKind.DesktopBackup) {
				if (!cont.Name.StartsWith("HubiC-DeskBackup_")) {
					// A wrong prefix is treated as a caller error, so it raises ArgumentException
					// rather than StorageError.
					throw new ArgumentException("Illegal container name", "cont");
				}
				if (cont.Name == "HubiC-DeskBackup_") {
					throw new StorageError(StorageError.ErrorKind.IllegalName, "Container name is invalid: empty display name");
				}

				disp = cont.Name.Substring("HubiC-DeskBackup_".Length);
			}

			// Both limits apply: a name of two-byte UTF-8 characters can fit the character limit
			// yet exceed the byte limit.
			if (disp.Length > SwiftConstants.MAX_CONTAINER_NAME_CHARS || Encoding.UTF8.GetByteCount(disp) > SwiftConstants.MAX_CONTAINER_NAME_BYTES) {
				throw new StorageError(StorageError.ErrorKind.IllegalName, "Container name is invalid: too long");
			}
		}
	}
}
