using PeachEntityFramework.ContextGenerator;
using System.Data;
using System.Reflection;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Copies entities into a DataTable for the bulk insert.
    /// </summary>
    public static class DataTableHelper
    {
        /// <summary>
        /// A column of a mapped property, named after its [DbColumn] and typed by the property's
        /// underlying type.
        /// </summary>
        public class PeachDataColumn : DataColumn
        {
            public PeachDataColumn(EntityPropertyInfo propertyInfo)
                : base(propertyInfo.Name, Nullable.GetUnderlyingType(propertyInfo.Property.PropertyType) ?? propertyInfo.Property.PropertyType)
            {
                PropertyInfo = propertyInfo;
            }

            public EntityPropertyInfo PropertyInfo { get; }
            public string UniCode => PropertyInfo.IsUnicode ? "N" : "";
            public string SqlDefaultExpression => string.IsNullOrEmpty(PropertyInfo.Column.DefaultValue) ? "" : $"DEFAULT ({PropertyInfo.Column.DefaultValue})";
        }

        /// <summary>
        /// Item1: a "RowID" column, then one column per mapped property, one row per entity; null
        /// values, and identity values unless identityInsert, stay DBNull. Item2: RowID to entity.
        /// Item3: the properties whose values the database makes (identity and defaulted columns).
        /// </summary>
        public static (DataTable, Dictionary<int, T>, List<PropertyInfo>) ToDataTableWithMap<T>(IEnumerable<T> entities, bool identityInsert)
        {
            var properties = TableManager.EntityTypeInfo<T>().PropertyInformation;
            var table = new DataTable();
            table.Columns.Add("RowID", typeof(int));
            foreach (var property in properties)
            {
                table.Columns.Add(new PeachDataColumn(property));
            }

            var copied = properties.Where(p => identityInsert || p.Identity == null).ToList();
            var map = new Dictionary<int, T>();
            foreach (var entity in entities)
            {
                var row = table.NewRow();
                row[0] = map.Count;
                foreach (var property in copied)
                {
                    row[property.Name] = property.Property.GetValue(entity) ?? DBNull.Value;
                }
                table.Rows.Add(row);
                map.Add(map.Count, entity);
            }

            var made = properties
                .Where(p => p.Identity != null || !string.IsNullOrEmpty(p.Column.DefaultValue))
                .Select(p => p.Property)
                .ToList();
            return (table, map, made);
        }
    }
}
