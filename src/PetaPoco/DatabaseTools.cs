using System;
using System.Reflection;
using System.Data.Common;
using System.Data;
using System.IO;

namespace PetaPoco
{
	/// <summary>
	/// Database Tools.<br />
	/// Encapsulate common method pattern used to create / migrate / and start the database layer.
	/// </summary>
	public static class DatabaseTools
	{
		/// <summary>
		/// <p>
		/// Initialize an embedded Database by getting the actual schema version of the database.<br />
		/// Update it if necessary.
		/// </p>
		/// </summary>
		/// <param name="dbPath">Path to the database.</param>
		/// <param name="factory">Connection Factory to </param>
		/// <param name="expectedVersion">Expected schema version the application expect to use.</param>
		/// <param name="sqlScriptContainer">Assembly wherefrom to get embedded schema creation and migration script. (will search for Migration.v#.sql where # is schema version number)</param>
		/// <param name="creationScript">Script name for database creation.</param>
		/// <param name="migrationScriptPattern">String.Format pattern of the file name wherefrom to get embedded scripts in order to migrate. (If null, a method will be searched instead)</param>
		/// <param name="migrationMethodContainer">Container wherefrom to find method to migrate the database if not found in sqlScriptContainer</param>
		/// <param name="migrationMethodPattern">MethodName pattern to find migration method</param>
		/// <returns>An Open-Opened PetaPoco database object.</returns>
		public static Database InitializeSchema(string dbPath, DbProviderFactory factory, int expectedVersion, Assembly sqlScriptContainer, string creationScript, string migrationScriptPattern, Type migrationMethodContainer = null, string migrationMethodPattern = null)
		{
			Database db = new Database("Data Source=" + dbPath + ";Version=3", factory);
			#region check version and migrate
			int version = db.ExecuteScalar<int>("PRAGMA user_version");
			if (version > expectedVersion)
			{
				Telmeria.Utility.Log.Main.Warn("Cannot use a schema in a future version, drop it.");
				db.Dispose();
				File.Delete(dbPath);
				// The deleted file makes the recursive call see user_version 0 and run the
				// creation script, so this recursion ends after one level.
				return InitializeSchema(dbPath, factory, expectedVersion, sqlScriptContainer, creationScript, migrationScriptPattern, migrationMethodContainer, migrationMethodPattern);
			}
			else
			{
				db.KeepConnectionAlive = true;
				// DateTime values are forced to UTC only when running on Mono.
				db.ForceDateTimesToUtc = Type.GetType("Mono.Runtime") != null;
				// SQLite reports user_version 0 for a new empty file, so this path sets
				// user_version itself for later startups to see it.
				if (version == 0) // Missing Database
				{
					using (StreamReader sr = new StreamReader(sqlScriptContainer.GetManifestResourceStream(creationScript)))
					{
						db.Execute(sr.ReadToEnd());
					}
					db.Execute("PRAGMA user_version = " + expectedVersion);
				}
				else if (version < expectedVersion) // Migrate Database
				{
					try
					{
						do
						{
							Telmeria.Utility.Log.Main.Info("Migrate local database from version {0}.", version);
							// Patterns get the current and next version, so version 2 expecting 4
							// runs the 2-to-3 step, then the 3-to-4 step.
							Migrate(db, sqlScriptContainer, string.IsNullOrEmpty(migrationScriptPattern) ? null : string.Format(migrationScriptPattern, version, version + 1), migrationMethodContainer, string.IsNullOrEmpty(migrationMethodPattern) ? null : string.Format(migrationMethodPattern, version, version + 1));
							int newversion = db.ExecuteScalar<int>("PRAGMA user_version");
							// A migration step that leaves user_version unchanged would loop
							// forever, so it counts as a failure and triggers the drop-and-rebuild
							// below.
							if (newversion <= version)
								throw new Exception("user_version not bigger after migrating from version " + version);
							version = newversion;
						}
						while (version < expectedVersion);
						db.Execute("VACUUM;");
					}
					catch (Exception ex)
					{
						Telmeria.Utility.Log.Main.Error("Cannot migrate from a schema in version {0}, dropping schema => {1}", version, ex);
						db.Dispose();
						File.Delete(dbPath);
						// The schema is rebuilt from scratch, so any data in the old file is lost.
						return InitializeSchema(dbPath, factory, expectedVersion, sqlScriptContainer, creationScript, migrationScriptPattern, migrationMethodContainer, migrationMethodPattern);
					}
				}
			}
			#endregion
			#region Set DB params
			// Foreign key enforcement is per connection in SQLite, so it relies on the connection
			// being kept alive above.
			db.Execute("PRAGMA foreign_keys = 1");
			db.Execute("PRAGMA case_sensitive_like = 1");
			db.Execute("PRAGMA synchronous = NORMAL;");
			db.Execute("PRAGMA journal_mode = PERSIST;");
			#endregion
			return db;
		}

		/// <summary>
		/// A bundled script is tried first and wins; the static method, which receives the open
		/// connection, is used only when no such resource exists.
		/// </summary>
		private static void Migrate(Database db, Assembly container, string scriptName, Type migrator, string methodName)
		{
			if (container != null && scriptName != null)
			{
				Stream stream = container.GetManifestResourceStream(scriptName); 
				if (stream != null)
				{
					using (StreamReader sr = new StreamReader(stream))
					{
						db.Execute(sr.ReadToEnd());
					}
					return;
				}
			}
			if (migrator != null && methodName != null)
			{
				MethodInfo mi = migrator.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
				if (mi != null)
				{
					mi.Invoke(null, new IDbConnection[] { db.Connection});
					return;
				}
			}
			// Throwing here makes the caller drop and rebuild the database.
			throw new Exception(string.Format("No migration script ({0}) nor method ({1}) found. Abort.", scriptName, methodName));
		}
	}
}
