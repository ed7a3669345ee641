using PeachEntityFramework.ContextGenerator;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// One table of a context. A query reads the table's rows with one SELECT when it is
    /// enumerated and runs the rest of the LINQ in memory.
    /// </summary>
    public class Table<T> : BaseTable<T>, IQueryable<T>
    {
        private readonly EntityInfo info = TableManager.EntityTypeInfo<T>();
        private readonly IQueryable<T> rows;

        public Table(IDBContextProvider provider) : base(provider)
        {
            rows = new EnumerableQuery<T>(Read(typeof(T), "").Cast<T>());
        }

        Type IQueryable.ElementType => typeof(T);
        Expression IQueryable.Expression => rows.Expression;
        IQueryProvider IQueryable.Provider => rows.Provider;

        public IEnumerator<T> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public T Add(T entity) => AddRange(new[] { entity }).First();

        public IEnumerable<T> AddRange(IEnumerable<T> items) => Server.GetInsertHelper<T>().AddRange(this, items);

        /// <summary>
        /// The row whose primary key equals id, or default.
        /// </summary>
        public T Get<TPrimaryKey>(TPrimaryKey id)
        {
            return Read(typeof(T), KeyClause(Keys().Take(1), 0), id).Cast<T>().FirstOrDefault();
        }

        /// <summary>
        /// Get, then fills each selected [ChildField] list with the child rows whose
        /// ForeignKey&lt;T&gt; column holds the parent's value of the column it names.
        /// </summary>
        public T GetIncluding<TPrimaryKey>(TPrimaryKey id, params Expression<Func<T, object>>[] propertySelectors)
        {
            var entity = Get(id);
            if (entity == null) return entity;

            foreach (var selector in propertySelectors)
            {
                var property = (PropertyInfo)((MemberExpression)selector.Body).Member;
                if (!property.IsDefined(typeof(ChildFieldAttribute))) continue;

                var childType = property.PropertyType.GetGenericArguments()[0];
                var foreignKey = TableManager.EntityTypeInfo(childType).PropertyInformation
                    .First(p => p.Property.IsDefined(typeof(ForeignKeyAttribute<T>)));
                var field = foreignKey.Property.GetCustomAttribute<ForeignKeyAttribute<T>>().Field;
                var parentValue = info.PropertyInformation
                    .First(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase))
                    .Property.GetValue(entity);

                var children = (IList)Activator.CreateInstance(property.PropertyType);
                foreach (var child in Read(childType, $" WHERE [{foreignKey.Name}] = @p0", parentValue))
                {
                    children.Add(child);
                }
                property.SetValue(entity, children);
            }
            return entity;
        }

        /// <summary>
        /// Writes every mapped column but the key and identity ones, by primary key.
        /// </summary>
        public void Update(IEnumerable<T> items)
        {
            var columns = info.PropertyInformation.Where(p => p.PrimaryKey == null && p.Identity == null).ToList();
            var keys = Keys();
            var sql = $"UPDATE {info.QualifiedTableName} SET {string.Join(", ", columns.Select((c, i) => $"[{c.Name}] = @p{i}"))}{KeyClause(keys, columns.Count)}";
            foreach (var item in items)
            {
                Execute(sql, ValuesOf(columns.Concat(keys), item));
            }
        }

        /// <summary>
        /// Deletes by primary key; true when a row went for every item.
        /// </summary>
        public bool Remove(IEnumerable<T> items)
        {
            var keys = Keys();
            var sql = $"DELETE FROM {info.QualifiedTableName}{KeyClause(keys, 0)}";
            bool all = true;
            foreach (var item in items)
            {
                all &= Execute(sql, ValuesOf(keys, item)) > 0;
            }
            return all;
        }

        /// <summary>
        /// Property name to message, for a string longer than its [StringLength] and a missing
        /// value that the column needs. Empty when the item is valid.
        /// </summary>
        public Dictionary<string, string> Validate(T item)
        {
            var errors = new Dictionary<string, string>();
            foreach (var p in info.PropertyInformation)
            {
                var value = p.Property.GetValue(item);
                if (value is string text && p.StringLength != null && text.Length > p.StringLength.MaximumLength)
                {
                    errors[p.Property.Name] = $"{p.Name} is longer than {p.StringLength.MaximumLength} characters.";
                }
                else if (value == null && !p.IsNullable && p.Identity == null && string.IsNullOrEmpty(p.Column.DefaultValue))
                {
                    errors[p.Property.Name] = $"{p.Name} is required.";
                }
            }
            return errors;
        }

        private List<EntityPropertyInfo> Keys() => info.PropertyInformation.Where(p => p.PrimaryKey != null).ToList();

        private static string KeyClause(IEnumerable<EntityPropertyInfo> keys, int firstParameter)
        {
            return " WHERE " + string.Join(" AND ", keys.Select((k, i) => $"[{k.Name}] = @p{firstParameter + i}"));
        }

        private static object[] ValuesOf(IEnumerable<EntityPropertyInfo> properties, T item)
        {
            return properties.Select(p => p.Property.GetValue(item)).ToArray();
        }
    }
}
