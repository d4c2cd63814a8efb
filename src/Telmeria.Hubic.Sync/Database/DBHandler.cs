using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Reflection;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Library.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using PetaPoco;

namespace Telmeria.Hubic.Sync.Database
{
    /// <summary>
    /// Thread-safe wrapper around the local database: every read and write runs under one static
    /// lock (query results are read inside it), and DB errors are logged and swallowed so callers
    /// get an empty or default result instead of an exception.
    /// </summary>
    internal class DBHandler : IDisposable
    {
        // Needs to be updated when Schema is changed.
        // Should be equal to the last migrateXtoY's X + 1.
        public const int CURRENT_SCHEMA_VERSION = 11;

        internal static readonly string DB_PATH = PathUtils.Combine(Library.Interface.Constant.Miscellaneous.CONF_DIRECTORY, "hubiC.db");

        /// <summary>
        /// Static, so the lock is shared by every DBHandler instance that opens the same file, not
        /// just this one.
        /// </summary>
        private static readonly object _padlock = new object();

        private PetaPoco.Database _db;

        public DBHandler()
        {
            try
            {
                // Creates the schema from create.sql on a fresh file, or walks the migrate{X}to{Y}
                // scripts and Migration.Migrate{X}to{Y} methods up to CURRENT_SCHEMA_VERSION.
                _db = DatabaseTools.InitializeSchema(DB_PATH,
                    PlatformManager.Instance.DbProviderFactory, CURRENT_SCHEMA_VERSION,
                    Assembly.GetExecutingAssembly(), "Telmeria.Hubic.Sync.Database.sql.create.sql",
                    "Telmeria.Hubic.Sync.Database.sql.migrate{0}to{1}.sql",
                    typeof(Migration), "Migrate{0}to{1}");
            }
            catch (Exception e)
            {
                Log.Main.Fatal("Database loading error : " + e);
                // Rethrown after logging because the client cannot run without its database.
                throw;
            }
        }

        /// <summary>
        /// Checkpoints the database before closing; runs once, since _db is nulled afterwards,
        /// and closes it even when the checkpoint fails.
        /// </summary>
        public void Dispose()
        {
            if (_db != null)
            {
                try
                {
                    // Merge write cache back into main db and discard wal file
                    _db.Execute("PRAGMA journal_mode = DELETE; " +
                                "BEGIN EXCLUSIVE; COMMIT;");
                }
                finally
                {
                    _db.Dispose();
                    _db = null;
                }
            }
        }

        /// <summary>
        /// Handles an error if a DB operation fails
        /// </summary>
        private void HandleError(Exception e)
        {
            Log.Main.Error("Database error:\n{0}\n---Called from---\n{1}", e, Environment.StackTrace);
        }

        /// <summary>
        /// Starts a transaction specific to this database.
        /// </summary>
        public Transaction BeginTransaction()
        {
            // _padlock is held until the transaction is disposed, so other threads cannot
            // interleave statements on the same connection while it is open.
            System.Threading.Monitor.Enter(_padlock);
            try
            {
                return new LockedTransaction(_db);
            }
            catch
            {
                System.Threading.Monitor.Exit(_padlock);
                throw;
            }
        }

        /// <summary>
        /// A transaction that releases _padlock when disposed, on the thread that began it.
        /// </summary>
        private sealed class LockedTransaction : Transaction, IDisposable
        {
            private bool _disposed;

            public LockedTransaction(PetaPoco.Database db) : base(db) { }

            public new void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                try
                {
                    base.Dispose();
                }
                finally
                {
                    System.Threading.Monitor.Exit(_padlock);
                }
            }
        }

        /// <summary>
        /// Erases everything from specified table
        /// </summary>
        public void Clean<T>()
          where T : GenericDAO
        {
            lock (_padlock)
            {
                try
                {
                    // The table name comes from the PetaPoco mapping of T, and is escaped before being
                    // concatenated into the SQL.
                    var tableName = PetaPoco.Database.PocoData.ForType(typeof(T)).TableInfo.TableName;
                    _db.Execute("DELETE FROM " + _db.EscapeTableName(tableName));
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
        }

        private class LoggingDatabase : PetaPoco.Database
        {
            /// <summary>
            /// This logger only uses files as backend, in hope that
            /// a round trip to the DB can't happen between calling the
            /// logged method and the file write.
            /// Otherwise, the system could deadlock :
            /// SQL execute --> Log SQL command --> Log queue execute SQL
            ///   --> Log --> etc.
            /// </summary>
            private Log logger;
            /// <summary>
            /// Returns "&lt;unknown&gt;" if the frame walk runs past the end of the stack or hits a
            /// frame without a reflected type.
            /// </summary>
            private static string GetDBCaller()
            {
                try
                {
                    /** Backtrace the caller stack here
                      * we expect the first non-DBHandler
                      * caller to be the DB consumer.
                      * This will fail if we add new methods
                      * to DBHandler. Otherwise, we'll catch
                      * the stack trace */
                    var backtrace = new System.Diagnostics.StackTrace().GetFrames();
                    // Skips forward to the first DBHandler frame, then past all DBHandler frames,
                    // so the reported caller is the first method outside DBHandler.
                    var idx = 3; // 1 = here, 2 = FormatCommand, 3 = DBHandler call
                    while (backtrace[idx].GetMethod().ReflectedType != typeof(DBHandler)) idx++;
                    while (backtrace[idx].GetMethod().ReflectedType == typeof(DBHandler)) idx++;
                    var method = backtrace[idx].GetMethod();
                    return String.Format("{0}.{1}.{2}",
                        method.ReflectedType.Namespace,
                        method.ReflectedType.Name,
                        method.Name);
                }
                catch
                {
                    return "<unknown>";
                }
            }
            public LoggingDatabase(string connectionString, DbProviderFactory provider)
                : base(connectionString, provider)
            {
                // GetDBCaller is passed as a delegate, so the caller name is worked out on each
                // log call rather than once here.
                logger = new Log(GetDBCaller);
                logger.AddLogger(LogLevel.DEBUG,
                  new FileLogger(PathUtils.Combine(Library.Interface.Constant.Miscellaneous.CONF_DIRECTORY, "sql.log")));
            }

            public override void OnExecutingCommand(IDbCommand cmd)
            {
                base.OnExecutingCommand(cmd);
                logger.Info(FormatCommand(cmd));
            }

            public override void OnException(Exception x)
            {
                base.OnException(x);
                logger.Error("Got error: " + x);
            }

        }

        /// <summary>
        /// Inserts an object in database.
        /// </summary>
        /// <param name="obj">The object to insert.</param>
        /// <param name="flush">Commit changes to the disk ?</param>
        public void Insert(GenericDAO obj, bool flush = true)
        {
            // Writes under the shared lock; a null obj is ignored without error.
            lock (_padlock)
            {
                if (obj != null)
                {
                    try
                    {
                        // Objects with an Id are updated and those without are inserted, so Insert
                        // and Update behave the same way.
                        if (obj.IsSaved)
                            _db.Update(obj);
                        else
                            _db.Insert(obj);
                    }
                    catch (Exception e)
                    {
                        HandleError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Updates an object in DB
        /// </summary>
        /// <param name="obj">Object to update</param>
        /// <param name="flush">Commit changes to the disk ?</param>
        public void Update(GenericDAO obj, bool flush = true)
        {
            Insert(obj, flush);
        }

        /// <summary>
        /// Deletes an object from DB
        /// </summary>
        /// <param name="obj">Object to delete</param>
        /// <param name="flush">Commit changes to the disk ?</param>
        public void Delete(GenericDAO obj, bool flush = true)
        {
            // An unsaved object (no Id) has no row, so nothing is deleted. A null obj throws here,
            // before the lock is taken.
            if (obj.Id == null)
                return;
            lock (_padlock)
            {
                try
                {
                    _db.Delete(obj);
                    // Clearing Id makes IsSaved false, so a later Save inserts a new row.
                    obj.Id = null;
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
        }

        internal void Delete<T>(Sql sql)
          where T : GenericDAO
        {
            lock (_padlock)
            {
                try
                {
                    _db.Delete<T>(sql);
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
        }

        /// <summary>
        /// Gets every T object
        /// </summary>
        /// <returns>A list of every object</returns>
        public IEnumerable<T> SelectAll<T>() 
          where T : GenericDAO
        {
            IEnumerable<T> result = null;
            lock (_padlock)
            {
                try
                {
                    // An empty SQL string lets PetaPoco generate the full SELECT for T's table.
                    result = Loaded(_db.Query<T>("").ToList());
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
            // Never returns null; on error the caller gets an empty sequence.
            return result ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Returns all objects matched by provided SQL query
        /// </summary>
        public IEnumerable<T> Select<T>(Sql sql)
        {
            IEnumerable<T> result = null;
            lock (_padlock)
            {
                try
                {
                    result = Loaded(_db.Query<T>(sql).ToList());
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
            return result ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Returns the object matched by provided SQL query
        /// </summary>
        public T SelectOne<T>(Sql sql)
        {
            lock (_padlock)
            {
                try
                {
                    // Throws, and so logs and returns default(T), if more than one row matches.
                    return Loaded(new[] { _db.SingleOrDefault<T>(sql) })[0];
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
            // Reached only when the query failed.
            return default(T);
        }

        /// <summary>
        /// Ends the loading state of the containers just read, so their later changes raise events.
        /// </summary>
        private static IList<T> Loaded<T>(IList<T> objects)
        {
            foreach (LocalContainer container in objects.OfType<LocalContainer>())
                container.IsLoading = false;
            return objects;
        }

        /// <summary>
        /// Execute an SQL statement
        /// </summary>
        public T ExecuteScalar<T>(Sql query)
        {
            lock (_padlock)
            {
                try
                {
                    return _db.ExecuteScalar<T>(query);
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
            // Reached only when the query failed; callers cannot tell this apart from a stored
            // default value.
            return default(T);
        }
    }
}
