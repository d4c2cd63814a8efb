using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using PetaPoco;
using Xunit;

namespace Base.Tests
{
    /// <summary>DatabaseTools.InitializeSchema on a temporary SQLite file.</summary>
    public class SchemaTests : IDisposable
    {
        const string Create = "Base.Tests.Sql.create.sql";
        /// <summary>
        /// {0} is the version to migrate from and {1} the version to migrate to, as in migrate1to2.
        /// </summary>
        const string MigrationScripts = "Base.Tests.Sql.migrate{0}to{1}.sql";
        readonly string _path = Path.Combine(Path.GetTempPath(), "base-tests-" + Guid.NewGuid() + ".db");

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>
        /// Method patterns are looked up on SchemaTests, so the default pattern resolves to
        /// Migrate2to3 for the step from 2 to 3.
        /// </summary>
        Database Open(string methodPattern = "Migrate{0}to{1}", string scriptPattern = MigrationScripts)
        {
            return DatabaseTools.InitializeSchema(_path, SQLiteFactory.Instance, 3, typeof(SchemaTests).Assembly, Create, scriptPattern, typeof(SchemaTests), methodPattern);
        }

        /// <summary>A version-1 database holding one row, as an older program left it.</summary>
        void MakeOldDatabase(int version)
        {
            // The version is set inside the same batch as the table and its row.
            using (var db = new Database("Data Source=" + _path, SQLiteFactory.Instance))
                db.Execute("CREATE TABLE items (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL); INSERT INTO items (Name) VALUES ('old'); PRAGMA user_version = " + version);
        }

        /// <summary>
        /// Runs on the open connection and records the new version itself by setting user_version
        /// to 3 in the same command as the column change.
        /// </summary>
        public static void Migrate2to3(IDbConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "ALTER TABLE items ADD COLUMN Done BOOLEAN NOT NULL DEFAULT 0; PRAGMA user_version = 3;";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws so the test can check that a migration step that fails leads to a rebuild.
        /// </summary>
        public static void Broken1to2(IDbConnection connection)
        {
            throw new InvalidOperationException("broken step");
        }

        [Fact]
        public void NewFileIsCreatedFromTheScriptAndKeepsItsRowsWhenReopened()
        {
            using (var db = Open())
            {
                Assert.Equal(3, db.ExecuteScalar<int>("PRAGMA user_version"));
                db.Execute("INSERT INTO items (Name) VALUES (@0)", "kept");
            }
            // Reopening a file already at version 3 keeps its rows untouched.
            using (var db = Open())
                Assert.Equal("kept", db.ExecuteScalar<string>("SELECT Name FROM items"));
        }

        [Fact]
        public void OldSchemaIsMigratedByScriptThenByMethod()
        {
            // The file starts at version 1. Done comes from Migrate2to3, so the Note column used
            // below must come from the script step from 1 to 2.
            MakeOldDatabase(1);
            using (var db = Open())
            {
                Assert.Equal(3, db.ExecuteScalar<int>("PRAGMA user_version"));
                Assert.Equal(1, db.Execute("UPDATE items SET Note = 'n', Done = 1 WHERE Name = 'old'"));
                // The per-connection settings hold because the connection is kept alive.
                Assert.Equal(1, db.ExecuteScalar<int>("PRAGMA foreign_keys"));
            }
        }

        [Theory]
        [InlineData(9, "Migrate{0}to{1}")]
        [InlineData(1, "Broken{0}to{1}")]
        public void NewerOrUnmigratableSchemaIsDroppedAndCreatedAgain(int version, string methodPattern)
        {
            // Version 9 is newer than 3. Version 1, given no script pattern, must use Broken1to2,
            // which throws. In both cases the old row is gone afterwards.
            MakeOldDatabase(version);
            using (var db = Open(methodPattern, version == 1 ? null : MigrationScripts))
            {
                Assert.Equal(3, db.ExecuteScalar<int>("PRAGMA user_version"));
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM items"));
            }
        }
    }
}
