// Replacement of the document store library over SQLite: the query builder (WHERE clauses, parameters, terminals).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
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
        readonly HashSet<string> columns;
        readonly List<string> whereClauses = new List<string>();
        readonly List<Func<T, bool>> inMemoryFilters = new List<Func<T, bool>>();
        readonly List<string> orderBy = new List<string>();
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int generatedParameters;

        public QueryBuilder(RelationalTransaction transaction, DocumentMap map)
        {
            this.transaction = transaction;
            this.map = map;
            columns = new HashSet<string>(map.Columns.Concat(new[] { "Id" }), StringComparer.OrdinalIgnoreCase);
        }

        public IQueryBuilder<T> Where(string whereClause)
        {
            if (!string.IsNullOrWhiteSpace(whereClause))
                whereClauses.Add("(" + whereClause + ")");
            return this;
        }

        public IQueryBuilder<T> Where(string fieldName, UnarySqlOperand operand, object value)
        {
            whereClauses.Add("(" + Comparison(fieldName, operand, value) + ")");
            return this;
        }

        public IQueryBuilder<T> Where(string fieldName, ArraySqlOperand operand, IEnumerable values)
        {
            var items = (values ?? new object[0]).Cast<object>().Where(v => v != null).ToList();
            if (items.Count == 0)
            {
                whereClauses.Add(operand == ArraySqlOperand.In ? "(0 = 1)" : "(1 = 1)");
                return this;
            }
            var names = items.Select(item => "@" + AddGeneratedParameter(item));
            whereClauses.Add("(" + Quote(fieldName) + (operand == ArraySqlOperand.In ? " IN (" : " NOT IN (") + string.Join(", ", names) + "))");
            return this;
        }

        public IQueryBuilder<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));
            var sql = TryTranslate(predicate.Body, predicate.Parameters[0]);
            if (sql != null)
                whereClauses.Add("(" + sql + ")");
            else
                inMemoryFilters.Add(predicate.Compile());
            return this;
        }

        public IQueryBuilder<T> Parameter(string name, object value)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A parameter name is required", nameof(name));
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

        string Comparison(string fieldName, UnarySqlOperand operand, object value)
        {
            var column = Quote(fieldName);
            if (value == null && operand == UnarySqlOperand.Eq)
                return column + " IS NULL";
            if (value == null && operand == UnarySqlOperand.NotEq)
                return column + " IS NOT NULL";
            return column + " " + Operator(operand) + " @" + AddGeneratedParameter(value);
        }

        static string Operator(UnarySqlOperand operand)
        {
            switch (operand)
            {
                case UnarySqlOperand.Eq: return "=";
                case UnarySqlOperand.NotEq: return "<>";
                case UnarySqlOperand.GreaterThan: return ">";
                case UnarySqlOperand.GreaterThanOrEqual: return ">=";
                case UnarySqlOperand.LessThan: return "<";
                case UnarySqlOperand.LessThanOrEqual: return "<=";
                case UnarySqlOperand.Like: return "LIKE";
                default: throw new ArgumentOutOfRangeException(nameof(operand), operand, null);
            }
        }

        string AddGeneratedParameter(object value)
        {
            var name = "__p" + generatedParameters++;
            parameters[name] = DocumentReflection.ToDbValue(value);
            return name;
        }

        static string Quote(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
                throw new ArgumentException("A column name is required", nameof(fieldName));
            return "[" + fieldName.Trim('[', ']') + "]";
        }

        /// <summary>
        /// Translates x =&gt; x.Column == value (also !=, &lt;, &gt;, bool members, !, &amp;&amp;, ||) into SQL on the table's columns;
        /// null when the predicate has another shape, which is then applied to the loaded documents.
        /// </summary>
        string TryTranslate(Expression expression, ParameterExpression document)
        {
            expression = StripConvert(expression);
            switch (expression.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                {
                    var binary = (BinaryExpression)expression;
                    var left = TryTranslate(binary.Left, document);
                    var right = left == null ? null : TryTranslate(binary.Right, document);
                    if (right == null)
                        return null;
                    return "(" + left + ")" + (expression.NodeType == ExpressionType.AndAlso ? " AND " : " OR ") + "(" + right + ")";
                }
                case ExpressionType.Not:
                {
                    var operand = TryTranslate(((UnaryExpression)expression).Operand, document);
                    return operand == null ? null : "NOT (" + operand + ")";
                }
                case ExpressionType.MemberAccess:
                {
                    var column = ColumnOf(expression, document);
                    return column != null && (expression.Type == typeof(bool) || expression.Type == typeof(bool?)) ? Comparison(column, UnarySqlOperand.Eq, true) : null;
                }
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                {
                    var binary = (BinaryExpression)expression;
                    var operand = ToOperand(expression.NodeType);
                    var column = ColumnOf(binary.Left, document);
                    var other = binary.Right;
                    if (column == null)
                    {
                        column = ColumnOf(binary.Right, document);
                        other = binary.Left;
                        operand = Mirror(operand);
                    }
                    if (column == null || !IsConstant(other, document))
                        return null;
                    var value = Expression.Lambda(StripConvert(other)).Compile().DynamicInvoke();
                    return Comparison(column, operand, value);
                }
                default:
                    return null;
            }
        }

        string ColumnOf(Expression expression, ParameterExpression document)
        {
            return StripConvert(expression) is MemberExpression member && member.Expression == document && member.Member is PropertyInfo && columns.Contains(member.Member.Name)
                ? member.Member.Name
                : null;
        }

        static bool IsConstant(Expression expression, ParameterExpression document)
        {
            var finder = new ParameterFinder(document);
            finder.Visit(expression);
            return !finder.Found;
        }

        static Expression StripConvert(Expression expression)
        {
            while (expression is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                expression = unary.Operand;
            return expression;
        }

        static UnarySqlOperand ToOperand(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal: return UnarySqlOperand.Eq;
                case ExpressionType.NotEqual: return UnarySqlOperand.NotEq;
                case ExpressionType.GreaterThan: return UnarySqlOperand.GreaterThan;
                case ExpressionType.GreaterThanOrEqual: return UnarySqlOperand.GreaterThanOrEqual;
                case ExpressionType.LessThan: return UnarySqlOperand.LessThan;
                default: return UnarySqlOperand.LessThanOrEqual;
            }
        }

        static UnarySqlOperand Mirror(UnarySqlOperand operand)
        {
            switch (operand)
            {
                case UnarySqlOperand.GreaterThan: return UnarySqlOperand.LessThan;
                case UnarySqlOperand.GreaterThanOrEqual: return UnarySqlOperand.LessThanOrEqual;
                case UnarySqlOperand.LessThan: return UnarySqlOperand.GreaterThan;
                case UnarySqlOperand.LessThanOrEqual: return UnarySqlOperand.GreaterThanOrEqual;
                default: return operand;
            }
        }

        class ParameterFinder : ExpressionVisitor
        {
            readonly ParameterExpression parameter;

            public ParameterFinder(ParameterExpression parameter)
            {
                this.parameter = parameter;
            }

            public bool Found { get; private set; }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                if (node == parameter)
                    Found = true;
                return node;
            }
        }
    }
}
