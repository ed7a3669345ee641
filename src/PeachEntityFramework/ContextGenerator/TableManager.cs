using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System.Reflection;

namespace PeachEntityFramework.ContextGenerator
{
    /// <summary>
    /// Reads the table name and mapped properties of an entity class.
    /// </summary>
    public static class TableManager
    {
        public static string GetTableName<T>() => GetTableName(typeof(T));

        /// <summary>
        /// The [DbTable] name, else the [DbView] name, else the class name.
        /// </summary>
        public static string GetTableName(Type type)
        {
            return type.GetCustomAttribute<DbTableAttribute>()?.Name
                ?? type.GetCustomAttribute<DbViewAttribute>()?.Name
                ?? type.Name;
        }

        /// <summary>
        /// The properties that carry [DbColumn].
        /// </summary>
        public static List<PropertyInfo> GetMappedProperties(Type type)
        {
            return type.GetProperties().Where(p => p.IsDefined(typeof(DbColumnAttribute))).ToList();
        }

        public static EntityInfo EntityTypeInfo<T>() => EntityTypeInfo(typeof(T));

        public static EntityInfo EntityTypeInfo(Type type) => new EntityInfo(type);
    }
}
