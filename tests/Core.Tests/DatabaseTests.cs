/*
 * Checks that DBHandler creates its SQLite schema on first open and that rows survive into a
 * second handler. The constructor installs the test platform first, because that platform supplies
 * the SQLite provider factory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using PetaPoco;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Database;
using Xunit;

namespace Core.Tests
{
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            TestPlatform.Install();
        }

        [Fact]
        public void DatabaseIsCreatedThenReopenedWithItsRows()
        {
            // Removing any earlier file forces DBHandler through the creation path instead of
            // opening a database left by an earlier run.
            if (System.IO.File.Exists(DBHandler.DB_PATH))
                System.IO.File.Delete(DBHandler.DB_PATH);

            var modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var db = new DBHandler())
            {
                var entry = new LocalCacheEntry { ContainerName = "default", RelativePath = "a/b.txt", LastModified = modified, Hash = new byte[] { 1, 2, 3 } };
                db.Insert(entry);
                // Insert fills in the entity's Id, which is null before the insert.
                Assert.NotNull(entry.Id);
            }

            // Opens the file directly with SQLite, outside DBHandler, to check that the schema
            // version is 11 and that exactly these seven tables exist, listed in name order.
            using (var connection = new SQLiteConnection("Data Source=" + DBHandler.DB_PATH))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "PRAGMA user_version";
                Assert.Equal(11L, Convert.ToInt64(command.ExecuteScalar()));
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name";
                var tables = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
                Assert.Equal(new[] { "backupDirs", "backupFiles", "backupVersions", "files", "localCache", "remoteCache", "synchronizedDirs" }, tables);
            }

            using (var db = new DBHandler())
            {
                // A new handler reopens the same file. The UTC DateTime and the byte array must
                // come back equal to what was inserted.
                LocalCacheEntry read = db.SelectOne<LocalCacheEntry>(Sql.Builder.Where("ContainerName = @0 AND RelativePath = @1", "default", "a/b.txt"));
                Assert.NotNull(read);
                Assert.Equal(modified, read.LastModified);
                Assert.Equal(new byte[] { 1, 2, 3 }, read.Hash);
                // Clean removes every LocalCacheEntry row, so SelectAll then returns an empty
                // sequence.
                db.Clean<LocalCacheEntry>();
                Assert.Empty(db.SelectAll<LocalCacheEntry>());
            }
        }
    }
}
