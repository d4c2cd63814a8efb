using System;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;

namespace Telmeria.Hubic.Sync.Database
{
    /// <summary>
    /// Code migrations, found by DBHandler through the "Migrate{0}to{1}" method name pattern.
    /// </summary>
    internal static class Migration
    {
        /// <summary>
        /// Migrate from version 9 to version 10.
        ///
        /// V9 : filters field is a serialization of a list of ChangeFilter
        /// V10: filters field is a serialization of a list of string.
        ///      Each string is a REGULAR EXPRESSION of a filter.
        ///      The list items are ORed together to build the filter list.
        /// </summary>
        public static void Migrate9to10(IDbConnection db)
        {
            // Reading, rewriting and the version bump share one transaction, so a failure leaves
            // the version-9 data and version number untouched.
            using (var transaction = db.BeginTransaction())
            {
                // Step 1: Build the filters from old json format
                var filters = new List<Tuple<long, string>>(); // ID, Serialized new version
                // Every row is read into memory before any update runs, so the reader is closed
                // before writes start on the same connection.
                using (var query = db.CreateCommand())
                {
                    query.Transaction = transaction;

                    query.CommandText = "SELECT Id, Filters " +
                                        "FROM synchronizedDirs;";
                    using (var rdr = query.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Rows with NULL filters are left as they are.
                            if (!rdr.IsDBNull(1))
                            {
                                filters.Add(Tuple.Create(rdr.GetInt64(0),
                                    JsonConvert.SerializeObject(
                                        ExtractFilteredDirs(rdr.GetString(1)))
                                ));
                            }
                        }
                    }
                }

                // Step 2 : Update database with new filters
                foreach (var tuple in filters)
                {
                    using (var query = db.CreateCommand())
                    {
                        query.Transaction = transaction;

                        query.CommandText = "UPDATE synchronizedDirs " +
                                            "SET Filters = :filter " +
                                            "WHERE Id = :id;";
                        var pFilter = query.CreateParameter();
                        pFilter.ParameterName = ":filter";
                        pFilter.Value = tuple.Item2;
                        var pId = query.CreateParameter();
                        pId.ParameterName = ":id";
                        pId.Value = tuple.Item1;
                        query.Parameters.Add(pFilter);
                        query.Parameters.Add(pId);
                        query.ExecuteNonQuery();
                    }
                }

                // And last, update DB version
                using (var query = db.CreateCommand())
                {
                    query.Transaction = transaction;

                    // Set inside the transaction so the version changes only if the data
                    // conversion committed.
                    query.CommandText = "PRAGMA user_version = 10;";
                    query.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Pulls the regular expression out of each "Pattern" property found anywhere in the old
        /// JSON, skipping every other field.
        /// </summary>
        private static List<string> ExtractFilteredDirs(string serializedPatterns)
        {
            var rdr = new JsonTextReader(new StringReader(serializedPatterns));
            var patterns = new List<string>();


            while (rdr.Read())
            {
                // Scan JSON for "Pattern": "/.../..." and unserialize the regexp
                if (rdr.TokenType == JsonToken.PropertyName && (string)rdr.Value == "Pattern")
                {
                    string regexp = rdr.ReadAsString();
                    // Takes the text between the first '/' and the last '/', then removes
                    // regex-string escaping. Example: "/a\\.txt/i" gives "a\.txt". With no
                    // slashes, an empty pattern is added.
                    patterns.Add(Regex.Unescape(Regex.Match(regexp, "^.*?/(.*)/.*").Groups[1].Value));
                }
            }
            return patterns;
        }
    }
}
