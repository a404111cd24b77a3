// Replacement of the document store library (namespace Nevermore): the API the migrator calls.
// The working store over SQLite is RelationalStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Nevermore.Contracts
{
    public interface IId
    {
        string Id { get; }
    }

    public interface IDocument : IId
    {
        string Name { get; }
    }
}

namespace Nevermore
{
    [Flags]
    public enum RetriableOperation
    {
        None = 0,
        Delete = 1,
        Update = 2,
        Insert = 4,
        Select = 8,
        All = Delete | Update | Insert | Select
    }

    public enum UnarySqlOperand
    {
        Eq
    }

    public enum ArraySqlOperand
    {
        In
    }

    public class UniqueConstraintViolationException : Exception
    {
        public UniqueConstraintViolationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public interface IRelationalTransaction : IDisposable
    {
        IQueryBuilder<T> Query<T>() where T : class, Contracts.IId;
        T Load<T>(string id) where T : class, Contracts.IId;
        IEnumerable<T> Load<T>(string[] ids) where T : class, Contracts.IId;
        T LoadRequired<T>(string id) where T : class, Contracts.IId;
        void Insert<T>(T document) where T : class, Contracts.IId;
        void Insert<T>(T document, string customAssignedId) where T : class, Contracts.IId;
        void Update<T>(T document) where T : class, Contracts.IId;
        string AllocateId(Type documentType);
        void Commit();
    }

    public interface IQueryBuilder<T> where T : class, Contracts.IId
    {
        IQueryBuilder<T> Where(string whereClause);
        IQueryBuilder<T> Where(string fieldName, UnarySqlOperand operand, object value);
        IQueryBuilder<T> Where(string fieldName, ArraySqlOperand operand, IEnumerable values);
        IQueryBuilder<T> Where(Expression<Func<T, bool>> predicate);
        IQueryBuilder<T> Parameter(string name, object value);
        IQueryBuilder<T> OrderByDescending(string fieldName);
        IEnumerable<T> Stream();
        List<T> ToList();
        int Count();
        T First();
    }
}

namespace Nevermore.Mapping
{
    /// <summary>
    /// Maps a document type to its table: the table's name, the prefix of the ids the store
    /// allocates ("Projects" gives "Projects-1"), and the properties stored as columns so that
    /// queries can name them. Documents of a subclass go into their base class's table.
    /// </summary>
    public abstract class DocumentMap
    {
        public Type Type { get; protected set; }
        public string TableName { get; protected set; }
        public string IdPrefix { get; protected set; }
        public List<string> Columns { get; } = new List<string>();
    }

    public abstract class DocumentMap<TDocument> : DocumentMap
    {
        protected DocumentMap()
        {
            Type = typeof(TDocument);
            TableName = typeof(TDocument).Name;
            IdPrefix = TableName + "s";
        }

        protected void Column(Expression<Func<TDocument, object>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            Columns.Add(((MemberExpression)body).Member.Name);
        }
    }
}
