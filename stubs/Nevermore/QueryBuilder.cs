// Replacement of the document store library over SQLite: the query builder (WHERE clauses, parameters, terminals).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;

namespace Nevermore
{
    class QueryBuilder<T> : IQueryBuilder<T> where T : class, IId
    {
        // String literals and [bracketed names] are skipped; @name tokens are parameters, with any "IN" before them.
        static readonly Regex SqlTokens = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|(?<in>\bIN\s*)?(?<open>\(\s*)?@(?<name>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        readonly RelationalTransaction transaction;
        readonly DocumentMap map;
        readonly List<string> whereClauses = new List<string>();
        readonly List<Func<T, bool>> inMemoryFilters = new List<Func<T, bool>>();
        readonly List<string> orderBy = new List<string>();
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int generatedParameters;

        public QueryBuilder(RelationalTransaction transaction, DocumentMap map)
        {
            this.transaction = transaction;
            this.map = map;
        }

        public IQueryBuilder<T> Where(string whereClause)
        {
            whereClauses.Add("(" + whereClause + ")");
            return this;
        }

        public IQueryBuilder<T> Where(string fieldName, UnarySqlOperand operand, object value)
        {
            // The operand is ignored and always compiles to "=", whereas Nevermore builds the
            // comparison from the operand it is given.
            whereClauses.Add("(" + Quote(fieldName) + " = @" + AddGeneratedParameter(value) + ")");
            return this;
        }

        public IQueryBuilder<T> Where(string fieldName, ArraySqlOperand operand, IEnumerable values)
        {
            var items = values.Cast<object>().Where(v => v != null).ToList();
            if (items.Count == 0)
            {
                whereClauses.Add("(0 = 1)");
                return this;
            }
            var names = items.Select(item => "@" + AddGeneratedParameter(item));
            whereClauses.Add("(" + Quote(fieldName) + " IN (" + string.Join(", ", names) + "))");
            return this;
        }

        public IQueryBuilder<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The predicate is compiled and run on documents after they are read, unlike
            // Nevermore, which turns it into SQL. With such a filter, First drops its LIMIT and
            // reads every row, and Count loads every document.
            inMemoryFilters.Add(predicate.Compile());
            return this;
        }

        public IQueryBuilder<T> Parameter(string name, object value)
        {
            name = name.TrimStart('@');
            parameters[name] = DocumentReflection.IsList(value)
                ? ((IEnumerable)value).Cast<object>().Where(v => v != null).Select(DocumentReflection.ToDbValue).ToList()
                : DocumentReflection.ToDbValue(value);
            return this;
        }

        public IQueryBuilder<T> OrderByDescending(string fieldName)
        {
            orderBy.Add(Quote(fieldName) + " DESC");
            return this;
        }

        public IEnumerable<T> Stream()
        {
            // Reads every row into a list before returning, unlike Nevermore, which yields
            // documents as rows are read.
            return ToList();
        }

        public List<T> ToList()
        {
            return Read(null);
        }

        public int Count()
        {
            if (inMemoryFilters.Count > 0)
                return ToList().Count;
            var (sql, bound) = Build("COUNT(*)", false);
            return Convert.ToInt32(transaction.ExecuteScalar(sql, bound));
        }

        public T First()
        {
            return Read(1).FirstOrDefault();
        }

        List<T> Read(int? limit)
        {
            var (sql, bound) = Build("[Id], [JSON]", true);
            if (limit.HasValue && inMemoryFilters.Count == 0)
                sql += " LIMIT " + limit.Value;
            var documents = transaction.ReadRows(sql, bound)
                .Where(row => row.Json != null)
                .Select(row => Deserialize(row.Id, row.Json))
                .Where(document => document != null && inMemoryFilters.All(filter => filter(document)));
            return (limit.HasValue ? documents.Take(limit.Value) : documents).ToList();
        }

        /// <summary>The document as its JSON's "$type" says (null when that is not a T), with the row's Id when the JSON did not set it.</summary>
        T Deserialize(string id, string json)
        {
            var document = JsonConvert.DeserializeObject(json, map.Type, transaction.SerializerSettings) as T;
            if (document != null && document.Id != id)
                DocumentReflection.SetId(document, id);
            return document;
        }

        (string, Dictionary<string, object>) Build(string selection, bool ordered)
        {
            var sql = new StringBuilder("SELECT " + selection + " FROM [" + map.TableName + "]");
            if (whereClauses.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", whereClauses));
            if (ordered && orderBy.Count > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", orderBy));

            // Parameter names match without regard to case; list parameters expand to one parameter per item.
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var text = SqlTokens.Replace(sql.ToString(), match =>
            {
                if (!match.Groups["name"].Success || !parameters.TryGetValue(match.Groups["name"].Value, out var value))
                    return match.Value;
                var name = parameters.Keys.First(k => string.Equals(k, match.Groups["name"].Value, StringComparison.OrdinalIgnoreCase));
                var prefix = match.Groups["in"].Value + match.Groups["open"].Value;
                if (!(value is List<object> items))
                {
                    bound[name] = value;
                    return prefix + "@" + name;
                }
                var names = new List<string>();
                for (var i = 0; i < items.Count; i++)
                {
                    bound[name + "_" + i] = items[i];
                    names.Add("@" + name + "_" + i);
                }
                if (match.Groups["open"].Success)
                    return prefix + (names.Count == 0 ? "NULL" : string.Join(", ", names));
                return prefix + "(" + string.Join(", ", names) + ")";
            });
            return (text, bound);
        }

        string AddGeneratedParameter(object value)
        {
            var name = "__p" + generatedParameters++;
            parameters[name] = DocumentReflection.ToDbValue(value);
            return name;
        }

        static string Quote(string fieldName)
        {
            return "[" + fieldName.Trim('[', ']') + "]";
        }
    }
}
