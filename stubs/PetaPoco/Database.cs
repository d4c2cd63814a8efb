// Stand-in for PetaPoco's Database, PocoData and TableInfo (PetaPoco, a single-file micro-ORM, is
// not served by the package registry); written from the callers in Telmeria.Hubic.Sync,
// Telmeria.EvriLix and DatabaseTools, called members only, over plain ADO.NET.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PetaPoco
{
    /// <summary>Table name and primary key of a mapped class.</summary>
    public class TableInfo
    {
        public string TableName { get; set; }
        public string PrimaryKey { get; set; }
        public bool AutoIncrement { get; set; }
    }

    /// <summary>
    /// Runs SQL with positional arguments (@0, @1, ...) on one provider connection and maps rows
    /// to objects by column name. SQL that does not start with SELECT is completed with the
    /// mapped columns and the table of the class ("auto-select").
    /// </summary>
    public class Database : IDisposable
    {
        readonly string _connectionString;
        readonly DbProviderFactory _factory;
        IDbConnection _sharedConnection;
        int _sharedConnectionDepth;
        IDbTransaction _transaction;
        int _transactionDepth;
        bool _transactionCancelled;

        public Database(string connectionString, DbProviderFactory provider)
        {
            _connectionString = connectionString;
            _factory = provider;
        }

        /// <summary>Keeps the connection open once it has been opened, until Dispose.</summary>
        public bool KeepConnectionAlive { get; set; }

        /// <summary>DateTime values read back are marked as UTC.</summary>
        public bool ForceDateTimesToUtc { get; set; }

        /// <summary>The open connection, opened on demand.</summary>
        public IDbConnection Connection
        {
            get
            {
                if (_sharedConnection == null) OpenSharedConnection();
                return _sharedConnection;
            }
        }

        public void Dispose()
        {
            if (_transaction != null) _transaction.Dispose();
            _transaction = null;
            _transactionDepth = 0;
            if (_sharedConnection != null) _sharedConnection.Dispose();
            _sharedConnection = null;
            _sharedConnectionDepth = 0;
        }

        void OpenSharedConnection()
        {
            if (_sharedConnection == null)
            {
                _sharedConnection = _factory.CreateConnection();
                _sharedConnection.ConnectionString = _connectionString;
                _sharedConnection.Open();
                if (KeepConnectionAlive) _sharedConnectionDepth++;
            }
            _sharedConnectionDepth++;
        }

        void CloseSharedConnection()
        {
            if (_sharedConnectionDepth > 0 && --_sharedConnectionDepth == 0)
            {
                _sharedConnection.Dispose();
                _sharedConnection = null;
            }
        }

        #region Transactions

        public Transaction GetTransaction()
        {
            return new Transaction(this);
        }

        internal void BeginTransaction()
        {
            if (_transactionDepth++ == 0)
            {
                OpenSharedConnection();
                _transaction = _sharedConnection.BeginTransaction();
                _transactionCancelled = false;
            }
        }

        internal void CompleteTransaction()
        {
            if (--_transactionDepth == 0) EndTransaction();
        }

        internal void AbortTransaction()
        {
            _transactionCancelled = true;
            if (--_transactionDepth == 0) EndTransaction();
        }

        void EndTransaction()
        {
            try
            {
                if (_transactionCancelled) _transaction.Rollback();
                else _transaction.Commit();
            }
            finally
            {
                _transaction.Dispose();
                _transaction = null;
                CloseSharedConnection();
            }
        }

        #endregion

        #region Commands

        public virtual void OnExecutingCommand(IDbCommand cmd) { }

        public virtual void OnException(Exception x) { }

        /// <summary>The command text followed by its parameter values, for logs.</summary>
        public string FormatCommand(IDbCommand cmd)
        {
            var sb = new StringBuilder(cmd.CommandText);
            foreach (IDbDataParameter p in cmd.Parameters)
                sb.AppendFormat("\n\t -> {0} [{1}] = \"{2}\"", p.ParameterName, p.Value == null ? "null" : p.Value.GetType().Name, p.Value);
            return sb.ToString();
        }

        public string EscapeTableName(string tableName)
        {
            return tableName.IndexOf('.') >= 0 || tableName.StartsWith("[") ? tableName : "[" + tableName + "]";
        }

        IDbCommand CreateCommand(string sql, object[] args)
        {
            var cmd = _sharedConnection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = _transaction;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@" + i;
                p.Value = ToDbValue(args[i]);
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        static object ToDbValue(object value)
        {
            if (value == null) return DBNull.Value;
            if (value.GetType().IsEnum) return Convert.ToInt64(value);
            return value;
        }

        /// <summary>Opens the connection, runs the action on a new command, and reports errors to
        /// OnException before letting them through unchanged.</summary>
        T Run<T>(string sql, object[] args, Func<IDbCommand, T> action)
        {
            OpenSharedConnection();
            try
            {
                using (var cmd = CreateCommand(sql, args))
                {
                    OnExecutingCommand(cmd);
                    return action(cmd);
                }
            }
            catch (Exception x)
            {
                OnException(x);
                throw;
            }
            finally
            {
                CloseSharedConnection();
            }
        }

        public int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            return (T) ConvertValue(Run(sql, args, cmd => cmd.ExecuteScalar()), typeof(T));
        }

        public T ExecuteScalar<T>(Sql sql)
        {
            return ExecuteScalar<T>(sql.SQL, sql.Arguments);
        }

        /// <summary>Reads every row before mapping, so that property setters may use the database
        /// again, and the caller may enumerate outside any lock.</summary>
        public List<T> Fetch<T>(string sql, params object[] args)
        {
            var pd = PocoData.ForType(typeof(T));
            var rows = new List<object[]>();
            string[] names = null;
            Run(pd.AutoSelect(sql), args, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return 0;
            });
            var result = new List<T>(rows.Count);
            foreach (var row in rows)
            {
                var poco = (T) Activator.CreateInstance(typeof(T), true);
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo pi;
                    if (pd.Columns.TryGetValue(names[i], out pi))
                    {
                        var value = ConvertValue(row[i], pi.PropertyType);
                        if (ForceDateTimesToUtc && value is DateTime)
                            value = DateTime.SpecifyKind((DateTime) value, DateTimeKind.Utc);
                        pi.SetValue(poco, value, null);
                    }
                }
                result.Add(poco);
            }
            return result;
        }

        public IEnumerable<T> Query<T>(string sql, params object[] args)
        {
            // Rows are read and mapped before this returns, so the caller gets a full list;
            // PetaPoco's Query instead yields each row as the caller enumerates, with the reader
            // and connection held open until the enumeration ends.
            return Fetch<T>(sql, args);
        }

        public IEnumerable<T> Query<T>(Sql sql)
        {
            return Fetch<T>(sql.SQL, sql.Arguments);
        }

        /// <summary>Null when no row matches; more than one row is an error.</summary>
        public T SingleOrDefault<T>(string sql, params object[] args)
        {
            return Fetch<T>(sql, args).SingleOrDefault();
        }

        public T SingleOrDefault<T>(Sql sql)
        {
            return SingleOrDefault<T>(sql.SQL, sql.Arguments);
        }

        /// <summary>Inserts every mapped column but an auto-increment key, which receives the new
        /// row id. Returns that id as a boxed long.</summary>
        public object Insert(object poco)
        {
            var pd = PocoData.ForType(poco.GetType());
            var ti = pd.TableInfo;
            var cols = pd.Columns.Where(c => !(ti.AutoIncrement && string.Equals(c.Key, ti.PrimaryKey, StringComparison.OrdinalIgnoreCase))).ToList();
            var sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", EscapeTableName(ti.TableName),
                string.Join(", ", cols.Select(c => "[" + c.Key + "]")),
                string.Join(", ", cols.Select((c, i) => "@" + i)));
            if (cols.Count == 0)
                sql = string.Format("INSERT INTO {0} DEFAULT VALUES", EscapeTableName(ti.TableName));
            var args = cols.Select(c => c.Value.GetValue(poco, null)).ToArray();
            OpenSharedConnection();
            try
            {
                Execute(sql, args);
                // The new id is always read with SQLite's last_insert_rowid(), whatever provider
                // the Database was built with; PetaPoco instead chooses how to fetch the inserted
                // id from the database type it detects for the provider.
                object id = ExecuteScalar<long>("SELECT last_insert_rowid()");
                PropertyInfo pk;
                if (ti.AutoIncrement && ti.PrimaryKey != null && pd.Columns.TryGetValue(ti.PrimaryKey, out pk))
                    pk.SetValue(poco, ConvertValue(id, pk.PropertyType), null);
                return id;
            }
            finally
            {
                CloseSharedConnection();
            }
        }

        /// <summary>Writes every mapped column but the key of the row whose key the object holds.</summary>
        public int Update(object poco)
        {
            var pd = PocoData.ForType(poco.GetType());
            var pk = pd.PrimaryKeyProperty;
            var cols = pd.Columns.Where(c => c.Value != pk).ToList();
            var sql = string.Format("UPDATE {0} SET {1} WHERE [{2}] = @{3}", EscapeTableName(pd.TableInfo.TableName),
                string.Join(", ", cols.Select((c, i) => "[" + c.Key + "] = @" + i)), pd.TableInfo.PrimaryKey, cols.Count);
            var args = cols.Select(c => c.Value.GetValue(poco, null)).Concat(new[] { pk.GetValue(poco, null) }).ToArray();
            return Execute(sql, args);
        }

        public int Delete(object poco)
        {
            var pd = PocoData.ForType(poco.GetType());
            return Execute(string.Format("DELETE FROM {0} WHERE [{1}] = @0", EscapeTableName(pd.TableInfo.TableName), pd.TableInfo.PrimaryKey),
                pd.PrimaryKeyProperty.GetValue(poco, null));
        }

        public int Delete<T>(Sql sql)
        {
            var pd = PocoData.ForType(typeof(T));
            return Execute("DELETE FROM " + EscapeTableName(pd.TableInfo.TableName) + " " + sql.SQL, sql.Arguments);
        }

        /// <summary>A database value as the given type: null or DBNull is the type's default;
        /// numbers, booleans, enums, dates and strings are converted.</summary>
        static object ConvertValue(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return value is string ? Enum.Parse(target, (string) value) : Enum.ToObject(target, Convert.ToInt64(value));
            if (target == typeof(DateTime) && value is string)
                return DateTime.Parse((string) value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>How a class maps to its table: the table info and the mapped properties by
        /// column name (case-insensitive).</summary>
        public class PocoData
        {
            static readonly ConcurrentDictionary<Type, PocoData> _cache = new ConcurrentDictionary<Type, PocoData>();

            public static PocoData ForType(Type t)
            {
                return _cache.GetOrAdd(t, type => new PocoData(type));
            }

            PocoData(Type t)
            {
                var tn = (TableNameAttribute) Attribute.GetCustomAttribute(t, typeof(TableNameAttribute), true);
                var pk = (PrimaryKeyAttribute) Attribute.GetCustomAttribute(t, typeof(PrimaryKeyAttribute), true);
                TableInfo = new TableInfo
                {
                    TableName = tn == null ? t.Name : tn.Value,
                    PrimaryKey = pk == null ? null : pk.Value,
                    AutoIncrement = pk != null && pk.autoIncrement,
                };
                bool explicitColumns = Attribute.IsDefined(t, typeof(ExplicitColumnsAttribute), true);
                Columns = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var pi in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Attributes of an overridden property are not looked up on the base property.
                    var col = pi.GetCustomAttributes(typeof(ColumnAttribute), false).Cast<ColumnAttribute>().FirstOrDefault();
                    if ((col == null && explicitColumns) || !pi.CanRead || !pi.CanWrite || pi.GetIndexParameters().Length > 0)
                        continue;
                    var name = col == null || col.Name == null ? pi.Name : col.Name;
                    if (!Columns.ContainsKey(name))
                        Columns.Add(name, pi);
                }
                PropertyInfo key;
                if (TableInfo.PrimaryKey != null && Columns.TryGetValue(TableInfo.PrimaryKey, out key))
                    PrimaryKeyProperty = key;
            }

            public TableInfo TableInfo { get; private set; }

            internal Dictionary<string, PropertyInfo> Columns { get; private set; }

            internal PropertyInfo PrimaryKeyProperty { get; private set; }

            /// <summary>Completes SQL that does not start with SELECT into a SELECT of the mapped
            /// columns from this table.</summary>
            internal string AutoSelect(string sql)
            {
                var trimmed = (sql ?? "").TrimStart();
                if (trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                    return sql;
                var select = "SELECT " + string.Join(", ", Columns.Keys.Select(c => "[" + c + "]"));
                if (trimmed.StartsWith("FROM", StringComparison.OrdinalIgnoreCase))
                    return select + " " + trimmed;
                return select + " FROM [" + TableInfo.TableName + "] " + trimmed;
            }
        }
    }
}
