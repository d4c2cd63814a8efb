using Telmeria.API.Hubic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Telmeria.Hubic.Interface
{
    /// <summary>
    /// Container abstraction
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Container name
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Container name, possibly contains private information
        /// </summary>
        string DisplayName { get; }
        /// <summary>
        /// If this container is a system one, not supposed to be accessed by user
        /// </summary>
        ContainerKind Kind { get; }
    }

    /// <summary>
    /// Unknown is the first member, so it is the default value of an unset ContainerKind.
    /// </summary>
    public enum ContainerKind
    {
        Unknown,
        Synchronization,
        MobileBackup,
        DesktopBackup,
        Segment
    }

    /// <summary>
    /// Pairs a stored version with the time from which it applies; ListVersions returns these
    /// grouped under a string key.
    /// </summary>
    public struct VersionDescriptor
    {
        public readonly DateTime ValidFrom;
        public readonly IStorableObject VersionHandle;

        public VersionDescriptor(IStorableObject handle, DateTime validFrom)
        {
            this.VersionHandle = handle;
            this.ValidFrom = validFrom;
        }
    }

    public enum Channel { Upload, Download, Misc }

    /// <summary>
    /// Bytes is signed: positive for received bytes and negative for sent ones, so a sum over
    /// events gives the net transfer.
    /// </summary>
    public class BandwidthConsumedEventArgs : EventArgs
	{
        /// <summary>
        /// Reference of the object
        /// </summary>
        public readonly object Target;

        /// <summary>
        /// Number of bytes received (negative if sent)
        /// </summary>
        public readonly long Bytes;

        /// <summary>
        /// Channel on which the bytes were consumed
        /// </summary>
        public readonly Channel Channel;

        /// <summary>
        /// Contains informations about the number of bytes consumed by the socket
        /// </summary>
        /// <param name="target">Reference of the object</param>
        /// <param name="bytes">Number of consumed bytes</param>
        /// <param name="channel">Channel on which the bytes were consumed</param>
        public BandwidthConsumedEventArgs(object target, long bytes, Channel channel)
        {
            Target = target;
            Channel = channel;
            Bytes = bytes;
        }
	}

    /// <summary>
    /// Plain value pair of object count and bytes used, as returned by GetContainerStatistics.
    /// </summary>
    public struct ContainerStatistics
    {
        public readonly long FileCount;
        public readonly long BytesUsed;

        public ContainerStatistics(long fileCount, long bytesUsed)
        {
            FileCount = fileCount;
            BytesUsed = bytesUsed;
        }
    }

    /// <summary>
    /// BytesUsed and Quota are in the same unit, so the free space is Quota - BytesUsed; for
    /// example 100 - 30 leaves 70.
    /// </summary>
    public struct AccountStatistics
    {
        public readonly long BytesUsed;
        public readonly long Quota;

        public AccountStatistics(long bytesUsed, long quota)
        {
            BytesUsed = bytesUsed;
            Quota = quota;
        }
    }

    /// <summary>
    /// Current and Total share one unit, so the fraction done is Current / Total; for example 25 of
    /// 100 is 25%.
    /// </summary>
    public struct Progress
    {
        public readonly long Current;
        public readonly long Total;

        public Progress(long current, long total)
        {
            this.Current = current;
            this.Total = total;
        }

        /// <summary>
        /// Both fields are -1 here. Check for this value before dividing, because a Total of -1 or
        /// 0 gives no meaningful ratio.
        /// </summary>
        public static readonly Progress Unknown = new Progress(-1, -1);
    }

    /// <summary>
    /// Account logged in, manager to list and download/upload object
    /// </summary>
    public interface IAccount : IDisposable
    {
        /// <summary>
        /// Cache helper
        /// </summary>
        ICacheHelper CacheHelper { get; set; }

        /// <summary>
        /// Dummy hash, easier to use than null. Use <em>always</em> this object when comparing hashes.
        /// </summary>
        IHash DummyHash { get; }

        /// <summary>
        /// Refresh token used to reconnect without entering a password
        /// </summary>
        string RefreshToken { get; }
        
        /// <summary>
        /// Check whether or not the account has been enabled
        /// </summary>
        bool Activated { get; }

        /// <summary>
        /// Copies the object into the stream and returns its metadata. The progress observer is
        /// optional.
        /// </summary>
        System.Collections.Generic.IDictionary<string, string> Get(Stream stream, IStorableObject source, CancellationToken cancelToken, IObserver<Progress> target = null);
        /// <summary>
        /// Metadata is optional; null means no extra metadata is sent with the upload.
        /// </summary>
        void Put(Stream stream, IStorableObject destination, CancellationToken cancelToken, IObserver<Progress> target = null, System.Collections.Generic.IDictionary<string, string> metadata = null);
        void Delete(IStorableObject obj, CancellationToken cancelToken);
        void Copy(IStorableObject source, IStorableObject destination, CancellationToken cancelToken, System.Collections.Generic.IDictionary<string, string> metadata = null);
        void Move(IStorableObject source, IStorableObject destination, CancellationToken cancelToken);
        void Mkdir(IStorableObject dir, CancellationToken cancelToken, System.Collections.Generic.IDictionary<string, string> metadata = null);
        /// <summary>
        /// Recursive by default. The exclude filter receives a string and returns true for entries
        /// to leave out.
        /// </summary>
        IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, bool recursive = true, Func<string, bool> excludeFilter = null);
        IEnumerable<KeyValuePair<string, IEnumerable<VersionDescriptor>>> ListVersions(IContainer container, CancellationToken cancelToken);
        /// <summary>
        /// Same as the other List overload, but takes an explicit cache helper instead of the
        /// CacheHelper property.
        /// </summary>
        IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, ICacheHelper helper, bool recursive = true, Func<string, bool> excludeFilter = null);
        /// <summary>
        /// Returns an IStorableObject rather than a bool, so callers get back the object's stored
        /// details.
        /// </summary>
        IStorableObject Exists(IStorableObject obj, CancellationToken cancelToken, System.Collections.Generic.IDictionary<string, string> metadata = null);
        void Normalize(IStorableObject obj, CancellationToken token);

        /// <summary>
        /// useCache defaults to true; pass false to force a fresh listing.
        /// </summary>
        IEnumerable<IContainer> Containers(CancellationToken cancelToken, bool useCache = true);
        void CreateContainer(IContainer cont, CancellationToken cancelToken, IDictionary<string, string> metadata = null);
        void DeleteContainer(IContainer cont, CancellationToken cancelToken);

        /// <summary>
        /// Delete everything from the container before deleting the container itself
        /// </summary>
        void DeleteContainerRecursively(IContainer cont, CancellationToken cancelToken, IObserver<Progress> target = null);
        /// <summary>
        /// fullCleanup selects the extent of the cleanup. The ICacheHelper.Clear remark ties a full
        /// cleanup to clearing the cache.
        /// </summary>
        void CleanupContainer(IContainer cont, bool fullCleanup, CancellationToken cancelToken);
        ContainerStatistics GetContainerStatistics(IContainer container, CancellationToken cancelToken);

        IDictionary<string, string> Metadata(IContainer container, CancellationToken cancelToken, bool useCache = true);
        void AddContainerMetadata(IContainer container, CancellationToken cancelToken, IDictionary<string, string> metadata);

        /// <summary>
        /// Two overloads: one hashes in the context of an object, the other in the context of its
        /// owning container.
        /// </summary>
        IHash ComputeHash(IStorableObject reference, System.IO.Stream input, CancellationToken cancelToken);
        IHash ComputeHash(IContainer owner, System.IO.Stream input, CancellationToken cancelToken);

        /// <summary>
        /// Rebuilds a hash from the bytes produced by IHash.Serialize.
        /// </summary>
        IHash DeserializeHash(byte[] serialized);

        /// <summary>
        /// Publish an object on the web
        /// </summary>
        /// <param name="obj">Object that must be published</param>
        /// <returns>URL where it has been published</returns>
        string WebPublish(IStorableObject obj);
        /// <summary>
        /// The duration is a PublicationTtlEnum, so only its listed values can be requested.
        /// </summary>
        Telmeria.API.Account.Link Publish(IStorableObject obj, string comment, PublicationTtlEnum duration);
        void Unpublish(IStorableObject obj);
        void ResendActivationEmail();
        void RefreshCredentials();
        /// <summary>
        /// Raised when the account loses its connection.
        /// </summary>
        event EventHandler OnDisconnected;

        string UpgradeUrl { get; }
        string WebAppUrl { get; }
        string Email { get; }

        AccountStatistics GetAccountStatistics(CancellationToken cancelToken);

        /// <summary>
        /// Bandwidth limits are settable, unlike UploadSpeed and DownloadSpeed, which are read-only
        /// measurements.
        /// </summary>
        long UploadBandwidth { get; set; }
        long DownloadBandwidth { get; set; }

        IEnumerable<Telmeria.API.Account.Link> GetAllPublications();

        long UploadSpeed { get; }
        long DownloadSpeed { get; }
    }

    /// <summary>
    /// Handler used to connect to the hubic account server
    /// </summary>
    public interface IAccountHandler
    {
        bool EnableAnonymousReports { get; set; }

        /// <summary>
        /// Connects with a password; Reconnect uses the RefreshToken exposed by IAccount instead.
        /// </summary>
        IAccount Connect(string login, string password);
        IAccount Reconnect(string login, string refreshToken);

        void ReportBug(string customerUuid, string session, string reference, string reportType, string report, string customerComment);
        void ReportEvent(string eventName);

        void CreateAccount(string email, string name, string surname, string password, System.Globalization.RegionInfo country, System.Globalization.CultureInfo language);
        void RecoverPasswordFromEmail(string email);
        HubicAgreements GetHubicAgreements(System.Globalization.RegionInfo country);
        HubicGreeting GetGreetings(System.Globalization.CultureInfo culture);
        Stream GetSlideshowManifest(System.Globalization.CultureInfo culture);
        /// <summary>
        /// Timeout is given in whole seconds, and the token allows the test to be cancelled early.
        /// </summary>
        bool TestInternetConnection(int timeoutSecs, System.Threading.CancellationToken token);
    }
}
