using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// The rows of one table, queried with LINQ and changed by entity.
    /// </summary>
    public interface IRepository<T> : IQueryable<T>
    {
        T Add(T entity);
        IEnumerable<T> AddRange(IEnumerable<T> items);
        bool Remove(params T[] items);
        bool Remove(IEnumerable<T> items);
        Dictionary<string, string> Validate(T item);
        void Update(params T[] items);
        void Update(IEnumerable<T> items);
        T Get<TPrimaryKey>(TPrimaryKey id);
        T GetIncluding<TPrimaryKey>(TPrimaryKey id, params Expression<Func<T, object>>[] propertySelectors);
    }
}
