/*
 * Turns backup segment file names into database rows and keeps one BackupOperations instance per
 * top-level Swift container. FromSegmentName parses a name into its MD5 hash, SHA-256 hash and
 * size. The two record classes map to the Segments and Mapping tables through PetaPoco attributes.
 * The pool keys instances by the parent container's name, so a container and its subcontainers
 * share one instance, and every pool method locks the dictionary.
 */
using System;

using System.Collections.Generic;


using System.Linq;


using System.Text.RegularExpressions;

using System.Transactions;






using Telmeria.EvriLix;

using Telmeria.EvriLix.Swift;


using Telmeria.Hubic.Interface.Exceptions;

using Telmeria.Hubic.Sync.Library;



using PetaPoco;

using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;




namespace EvriLix.Swift.ObjectOperations

{
    [PrimaryKey("SegmentId", AutoIncrement = true)]

    [TableName("Segments")]

    class BackupSegmentRecord

    {

        /// <summary>
        /// The match needs 32 hex digits, a hyphen, 64 hex digits, a hyphen and a decimal size at
        /// the end of the string. It is not anchored at the start, so a path in front of the name
        /// still matches.
        /// </summary>
        static Regex _backupSegmentPattern = new Regex(@"/?([0-9a-fA-F]{32})\-([0-9a-fA-F]{64})-(\d+)$");



        /// <summary>

        /// Create record from name of file like /a1b7fec7f3230ce19fae42f463eccd2a-0cff1785c62874f31bd243c0c1a3bbe9b34db644db39f428bb37e5211b54f374-96636257

        /// </summary>

        public static BackupSegmentRecord FromSegmentName(string name)

        {

            var matchInfos = _backupSegmentPattern.Match(name);

            if (!matchInfos.Success)

            {

                Telmeria.Utility.Log.Main.Error("Failed to parse backup segment name: '{0}'. Abort.", name);

                throw new StorageError(StorageError.ErrorKind.Unknown,

                                       "Failed to parse backup segment name");

            }

            var md5Hash = HexStringConverter.HexStringToBytes(matchInfos.Groups[1].Value);

            var sha256Hash = HexStringConverter.HexStringToBytes(matchInfos.Groups[2].Value);

            // A size with too many digits for a long makes Int64.Parse throw, and this method does
            // not catch that.
            var size = Int64.Parse(matchInfos.Groups[3].Value);



            // SegmentId is left unset because it is the auto-increment key, which the database
            // fills in on insert.
            return new BackupSegmentRecord() { MD5Hash = md5Hash, SHA256Hash = sha256Hash, Size = size };

        }



        [Column]

        public long SegmentId { get; set; }



        [Column]

        public byte[] MD5Hash { get; set; }



        [Column]

        public byte[] SHA256Hash { get; set; }



        [Column]

        public long Size { get; set; }

    }



    [TableName("Mapping")]

    class BackupMappingRecord

    {

        [Column]

        public long ObjectId { get; set; }



        [Column]

        public long SegmentId { get; set; }



        [Column]

        public int Sequence { get; set; }

    }





    class BackupOperationsPool : IDisposable

    {

        private readonly IDictionary<string, BackupOperations> _pool;

        private readonly string _cachePrefix;



        public BackupOperationsPool(string cachePrefix)

        {

            this._cachePrefix = cachePrefix;

            _pool = new Dictionary<string, BackupOperations>();

        }



        public BackupOperations Get(SwiftContainer swiftContainer)

        {

            BackupOperations result;

            lock (_pool)

            {

                result = null;

                // A container with no parent is its own key.
                var parentContainer = (swiftContainer.ParentContainer ?? swiftContainer);

                if (!_pool.TryGetValue(parentContainer.Name, out result))

                {

                    result = new BackupOperations(_cachePrefix, parentContainer.Name);

                    // The lookup and this insert run under the same lock, so two callers cannot
                    // add the same key twice.
                    _pool.Add(parentContainer.Name, result);

                }

                return result;

            }

        }



        internal void DeleteFor(SwiftContainer swiftContainer)

        {

            lock (_pool)

            {

                var parentContainer = (swiftContainer.ParentContainer ?? swiftContainer);

                BackupOperations result = null;

                if (_pool.TryGetValue(parentContainer.Name, out result))

                {

                    // The instance is disposed before the database file is deleted below.
                    result.Dispose();

                    _pool.Remove(parentContainer.Name);

                }

                // The file is deleted even when no instance for this container was pooled.
                PlatformManager.Instance.FileSystem.Delete(

                    BackupOperations.GetDbPath(_cachePrefix, parentContainer.Name),

                    false,false);

            }

        }



        public void Clear()

        {

            lock (_pool)

            {

                foreach (var itm in _pool.Values)

                    itm.Dispose();

                // Later Get calls build fresh instances after the pool is emptied.
                _pool.Clear();

            }

        }



        public void Dispose()

        {

            Clear();

        }

    }

}
