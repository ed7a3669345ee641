/*
 * Exposes a Table<T>, built from a context provider, as an IRepository<T> by passing every query
 * and write straight through to that table. The queryable members return the table's own
 * expression and provider, so LINQ written against the repository is translated and run by the
 * table. The two-parameter subclass adds the public constructor that dependency injection resolves
 * by context type.
 */
using PeachEntityFramework.Core;
using System.Linq.Expressions;

namespace PeachEntityFramework.MSSQL
{
    public class Repository<T> : IRepository<T>
    {
        protected Table<T> Table { get; }

        /// <summary>
        /// Protected, so only subclasses create repositories; each repository instance builds its
        /// own table over the given provider.
        /// </summary>
        protected Repository(IDBContextProvider provider)
        {
            Table = new Table<T>(provider);
        }

        /// <summary>
        /// Returning the table's expression and provider means operators composed on the repository
        /// become table queries, not in-memory ones.
        /// </summary>
        Type IQueryable.ElementType => ((IQueryable)Table).ElementType;
        Expression IQueryable.Expression => ((IQueryable)Table).Expression;
        IQueryProvider IQueryable.Provider => ((IQueryable)Table).Provider;

        public IEnumerator<T> GetEnumerator() => Table.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => ((System.Collections.IEnumerable)Table).GetEnumerator();

        public T Add(T entity) => Table.Add(entity);
        public IEnumerable<T> AddRange(IEnumerable<T> items) => Table.AddRange(items);
        public bool Remove(params T[] items) => Table.Remove(items);
        public bool Remove(IEnumerable<T> items) => Table.Remove(items);
        public Dictionary<string, string> Validate(T item) => Table.Validate(item);
        public void Update(params T[] items) => Table.Update(items);
        public void Update(IEnumerable<T> items) => Table.Update(items);

        public T Get<TPrimaryKey>(TPrimaryKey id) => Table.Get<TPrimaryKey>(id);
        public T GetIncluding<TPrimaryKey>(TPrimaryKey id,
            params Expression<Func<T, object>>[] propertySelectors)
            => Table.GetIncluding(id, propertySelectors);
    }

    public class Repository<T, TContext> : Repository<T>
        where TContext : class, IDBContextProvider
    {
        /// <summary>
        /// Typing the parameter as TContext lets the container inject whatever service is
        /// registered under that context type.
        /// </summary>
        public Repository(TContext context) : base(context) { }
    }
}
