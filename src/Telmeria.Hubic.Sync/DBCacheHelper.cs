using System;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Database;
using PetaPoco;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// One known hash of an object, valid while the object keeps the same modification date.
    /// </summary>
    [PrimaryKey("Id", autoIncrement = true)]
    [ExplicitColumns]
    public abstract class CacheEntry : GenericDAO
    {
        [Column]
        public string ContainerName { get; set; }

        [Column]
        public string RelativePath { get; set; }

        [Column]
        public DateTime LastModified { get; set; }

        [Column]
        public byte[] Hash { get; set; }
    }

    /// <summary>
    /// Hashes of remote objects, used by the storage backend.
    /// </summary>
    [TableName("remoteCache")]
    public sealed class RemoteCacheEntry : CacheEntry { }

    /// <summary>
    /// Hashes of local files, used by the synchronizer.
    /// </summary>
    [TableName("localCache")]
    public sealed class LocalCacheEntry : CacheEntry { }

    /// <summary>
    /// Hash cache stored in the table of T. A hash is given back only for the modification date it
    /// was stored with.
    /// </summary>
    public class DBCacheHelper<T> : ICacheHelper where T : CacheEntry, new()
    {
        private readonly IAccount _account;

        /// <param name="account">The account that reads back the stored hashes.</param>
        public DBCacheHelper(IAccount account)
        {
            _account = account;
        }

        public IHash Get(IContainer cont, string relativePath, DateTime currentLastModified)
        {
            T entry = Find(cont, relativePath);
            if (entry == null || entry.Hash == null || entry.LastModified != ToUtc(currentLastModified))
                return null;
            return _account.DeserializeHash(entry.Hash);
        }

        public void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash)
        {
            T entry = Find(cont, relativePath) ?? new T { ContainerName = cont.Name, RelativePath = relativePath };
            entry.LastModified = ToUtc(lastModified);
            entry.Hash = hash == null ? null : hash.Serialize();
            Model.Instance.DBHandler.Update(entry);
        }

        public void Delete(IContainer cont, string relativePath)
        {
            Model.Instance.DBHandler.Delete<T>(new Sql().Where("ContainerName = @0 AND RelativePath = @1", cont.Name, relativePath));
        }

        public void Clear()
        {
            Model.Instance.DBHandler.Clean<T>();
        }

        private static T Find(IContainer cont, string relativePath)
        {
            return Model.Instance.DBHandler.SelectOne<T>(new Sql().Where("ContainerName = @0 AND RelativePath = @1", cont.Name, relativePath));
        }

        private static DateTime ToUtc(DateTime date)
        {
            return DateTime.SpecifyKind(date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date, DateTimeKind.Utc);
        }
    }
}
