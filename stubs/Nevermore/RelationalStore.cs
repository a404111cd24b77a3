// Replacement of the document store library over SQLite: the store, its transactions and the document/column conversions.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;

namespace Nevermore
{
    /// <summary>
    /// A document store in one SQLite file: one table per DocumentMap (named by its TableName) with an
    /// [Id] column, a column for each of the map's Columns and the document's [JSON]. Text compares
    /// without regard to case, as the original database server's default collation does.
    /// </summary>
    public class RelationalStore
    {
        const int BusyTimeoutSeconds = 30;

        readonly string connectionString;
        readonly List<DocumentMap> maps;
        readonly JsonSerializerSettings serializerSettings;
        readonly ConcurrentDictionary<Type, DocumentMap> mapsByType = new ConcurrentDictionary<Type, DocumentMap>();

        public RelationalStore(string filePath, IEnumerable<DocumentMap> maps, JsonSerializerSettings serializerSettings)
        {
            this.maps = maps.ToList();
            this.serializerSettings = serializerSettings;

            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
                DefaultTimeout = BusyTimeoutSeconds
            }.ToString();

            // Creates any missing table when the store is built; Nevermore creates no tables and
            // expects the schema to exist.
            CreateTables();
        }

        public IRelationalTransaction BeginTransaction(RetriableOperation retriableOperation = RetriableOperation.None)
        {
            // The retriableOperation argument is ignored, so nothing is retried, unlike Nevermore,
            // which retries the chosen kinds of operation on transient SQL errors.
            return new RelationalTransaction(this, OpenConnection());
        }

        internal JsonSerializerSettings SerializerSettings => serializerSettings;

        internal SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = " + BusyTimeoutSeconds * 1000 + ";";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>The map whose Type is the most derived type assignable from the given type.</summary>
        internal DocumentMap GetMap(Type documentType)
        {
            return mapsByType.GetOrAdd(documentType, type =>
            {
                var candidates = maps.Where(m => m.Type != null && m.Type.IsAssignableFrom(type)).ToList();
                var best = candidates.FirstOrDefault(c => candidates.All(o => o == c || o.Type.IsAssignableFrom(c.Type)));
                if (best == null)
                    throw new InvalidOperationException("No document map is registered for the type " + type.FullName);
                return best;
            });
        }

        void CreateTables()
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS [IdAllocation] ([Prefix] TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, [LastId] INTEGER NOT NULL)");
                foreach (var table in maps.GroupBy(m => m.TableName, StringComparer.OrdinalIgnoreCase))
                {
                    var columns = table.SelectMany(DataColumns).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var definitions = new[] { "[Id] TEXT NOT NULL PRIMARY KEY COLLATE NOCASE" }
                        .Concat(columns.Select(c => "[" + c + "] TEXT COLLATE NOCASE"))
                        .Concat(new[] { "[JSON] TEXT NOT NULL" });
                    Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS [" + table.Key + "] (" + string.Join(", ", definitions) + ")");
                }
                transaction.Commit();
            }
        }

        static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The map's columns other than [Id] and [JSON], which every table has.</summary>
        internal static IEnumerable<string> DataColumns(DocumentMap map)
        {
            return map.Columns.Where(c => !string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase) && !string.Equals(c, "JSON", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    class RelationalTransaction : IRelationalTransaction
    {
        readonly RelationalStore store;
        readonly SqliteConnection connection;
        readonly SqliteTransaction transaction;
        readonly object sync = new object();
        bool completed;
        bool disposed;

        public RelationalTransaction(RelationalStore store, SqliteConnection connection)
        {
            this.store = store;
            this.connection = connection;
            transaction = connection.BeginTransaction();
        }

        public IQueryBuilder<T> Query<T>() where T : class, IId
        {
            return new QueryBuilder<T>(this, store.GetMap(typeof(T)));
        }

        public T Load<T>(string id) where T : class, IId
        {
            if (id == null)
                return null;
            return Load<T>(new[] { id }).FirstOrDefault();
        }

        public IEnumerable<T> Load<T>(string[] ids) where T : class, IId
        {
            var wanted = ids.Where(i => i != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (wanted.Count == 0)
                return new List<T>();
            return Query<T>().Where("Id", ArraySqlOperand.In, wanted).ToList();
        }

        public T LoadRequired<T>(string id) where T : class, IId
        {
            var document = Load<T>(id);
            if (document == null)
                throw new InvalidOperationException("The " + typeof(T).Name + " document with the id '" + id + "' does not exist");
            return document;
        }

        public void Insert<T>(T document) where T : class, IId
        {
            Insert(document, null);
        }

        public void Insert<T>(T document, string customAssignedId) where T : class, IId
        {
            var map = store.GetMap(document.GetType());
            lock (sync)
            {
                if (!string.IsNullOrEmpty(customAssignedId))
                    DocumentReflection.SetId(document, customAssignedId);
                else if (string.IsNullOrEmpty(document.Id))
                    DocumentReflection.SetId(document, AllocateId(document.GetType()));

                var columns = RelationalStore.DataColumns(map).ToList();
                var sql = "INSERT INTO [" + map.TableName + "] ([Id], " + string.Concat(columns.Select(c => "[" + c + "], ")) + "[JSON]) VALUES (@Id, "
                          + string.Concat(columns.Select((c, i) => "@c" + i + ", ")) + "@JSON)";
                try
                {
                    ExecuteNonQuery(sql, BindDocument(document, columns));
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
                {
                    throw new UniqueConstraintViolationException("A " + map.TableName + " document with the id '" + document.Id + "' already exists: " + ex.Message, ex);
                }
                NoteUsedId(map, document.Id);
            }
        }

        public void Update<T>(T document) where T : class, IId
        {
            var map = store.GetMap(document.GetType());
            var columns = RelationalStore.DataColumns(map).ToList();
            var sql = "UPDATE [" + map.TableName + "] SET " + string.Concat(columns.Select((c, i) => "[" + c + "] = @c" + i + ", ")) + "[JSON] = @JSON WHERE [Id] = @Id";
            lock (sync)
            {
                try
                {
                    ExecuteNonQuery(sql, BindDocument(document, columns));
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
                {
                    throw new UniqueConstraintViolationException("Updating the " + map.TableName + " document '" + document.Id + "' violates a constraint: " + ex.Message, ex);
                }
            }
        }

        /// <summary>"&lt;IdPrefix&gt;-&lt;n&gt;", n one more than the highest number allocated or inserted so far for the prefix.</summary>
        public string AllocateId(Type documentType)
        {
            var map = store.GetMap(documentType);
            lock (sync)
            {
                var next = LastUsedNumber(map) + 1;
                SetLastUsedNumber(map.IdPrefix, next);
                return map.IdPrefix + "-" + next;
            }
        }

        public void Commit()
        {
            lock (sync)
            {
                transaction.Commit();
                completed = true;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                if (!completed)
                    transaction.Rollback();
                transaction.Dispose();
                connection.Dispose();
            }
        }

        internal JsonSerializerSettings SerializerSettings => store.SerializerSettings;

        /// <summary>The rows' [Id] and [JSON] (the first two columns selected).</summary>
        internal List<(string Id, string Json)> ReadRows(string sql, IDictionary<string, object> parameters)
        {
            lock (sync)
            {
                using (var command = CreateCommand(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    var result = new List<(string, string)>();
                    while (reader.Read())
                        result.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
                    return result;
                }
            }
        }

        internal object ExecuteScalar(string sql, IDictionary<string, object> parameters)
        {
            lock (sync)
            {
                using (var command = CreateCommand(sql, parameters))
                {
                    return command.ExecuteScalar();
                }
            }
        }

        void ExecuteNonQuery(string sql, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        SqliteCommand CreateCommand(string sql, IDictionary<string, object> parameters)
        {
            if (disposed || completed)
                throw new InvalidOperationException("The transaction has already been committed or disposed");
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
            return command;
        }

        Dictionary<string, object> BindDocument(IId document, List<string> columns)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Id"] = document.Id,
                ["JSON"] = JsonConvert.SerializeObject(document, typeof(object), store.SerializerSettings)
            };
            for (var i = 0; i < columns.Count; i++)
                parameters["c" + i] = DocumentReflection.ToDbValue(DocumentReflection.GetPropertyValue(document, columns[i]));
            return parameters;
        }

        long LastUsedNumber(DocumentMap map)
        {
            var recorded = ExecuteScalarLocked("SELECT [LastId] FROM [IdAllocation] WHERE [Prefix] = @prefix", new Dictionary<string, object> { ["prefix"] = map.IdPrefix });
            if (recorded != null && recorded != DBNull.Value)
                return Convert.ToInt64(recorded, CultureInfo.InvariantCulture);

            // First allocation for the prefix: start above the ids already in the table.
            var sql = "SELECT MAX(CAST(SUBSTR([Id], @start) AS INTEGER)) FROM [" + map.TableName + "] WHERE SUBSTR([Id], 1, @length) = @prefix COLLATE NOCASE";
            var existing = ExecuteScalarLocked(sql, new Dictionary<string, object>
            {
                ["start"] = map.IdPrefix.Length + 2,
                ["length"] = map.IdPrefix.Length + 1,
                ["prefix"] = map.IdPrefix + "-"
            });
            return existing == null || existing == DBNull.Value ? 0 : Convert.ToInt64(existing, CultureInfo.InvariantCulture);
        }

        void SetLastUsedNumber(string prefix, long number)
        {
            ExecuteNonQuery("INSERT INTO [IdAllocation] ([Prefix], [LastId]) VALUES (@prefix, @number) ON CONFLICT([Prefix]) DO UPDATE SET [LastId] = MAX([LastId], excluded.[LastId])",
                new Dictionary<string, object> { ["prefix"] = prefix, ["number"] = number });
        }

        /// <summary>An inserted id of the form "&lt;IdPrefix&gt;-&lt;n&gt;" moves the prefix's allocation past n.</summary>
        void NoteUsedId(DocumentMap map, string id)
        {
            var prefix = map.IdPrefix + "-";
            if (id == null || !id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return;
            if (long.TryParse(id.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                SetLastUsedNumber(map.IdPrefix, Math.Max(number, LastUsedNumber(map)));
        }

        object ExecuteScalarLocked(string sql, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }
    }

    static class DocumentReflection
    {
        static readonly ConcurrentDictionary<(Type, string), PropertyInfo> Properties = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        /// <summary>The public instance property of the name declared nearest the runtime type (a `new` property hides its base).</summary>
        public static object GetPropertyValue(object document, string name)
        {
            var property = Properties.GetOrAdd((document.GetType(), name), key =>
            {
                for (var type = key.Item1; type != null; type = type.BaseType)
                {
                    var found = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(p => p.Name == key.Item2 && p.GetIndexParameters().Length == 0);
                    if (found != null)
                        return found;
                }
                return null;
            });
            if (property == null)
                throw new InvalidOperationException("The " + document.GetType().Name + " document has no public property " + name + " for its column");
            return property.GetValue(document);
        }

        /// <summary>Sets Id through its setter whatever its access, or through the auto-property's backing field.</summary>
        public static void SetId(object document, string id)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (var type = document.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty("Id", flags);
                var setter = property?.GetSetMethod(true);
                if (setter != null)
                {
                    setter.Invoke(document, new object[] { id });
                    return;
                }
                var field = type.GetField("<Id>k__BackingField", flags) ?? type.GetField("id", flags) ?? type.GetField("_id", flags);
                if (field != null && field.FieldType == typeof(string))
                {
                    field.SetValue(document, id);
                    return;
                }
            }
            throw new InvalidOperationException("The Id of a " + document.GetType().Name + " document cannot be set");
        }

        /// <summary>The value stored in a column or bound to a parameter: enums by name, bools as 1/0, dates as ISO 8601.</summary>
        public static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case string s:
                    return s;
                case Enum e:
                    return e.ToString();
                case bool b:
                    return b ? 1L : 0L;
                case DateTimeOffset dto:
                    return dto.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                case DateTime dt:
                    return dt.ToString("o", CultureInfo.InvariantCulture);
                case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _: case long _: case double _: case float _:
                    return value;
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        public static bool IsList(object value)
        {
            return value is IEnumerable && !(value is string) && !(value is byte[]);
        }
    }
}
