using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System.Reflection;

namespace PeachEntityFramework.ContextGenerator
{
    /// <summary>
    /// One mapped property with its attributes; an attribute the property lacks is null.
    /// </summary>
    public class EntityPropertyInfo
    {
        /// <summary>
        /// Each attribute is read once here; a missing one stays null.
        /// </summary>
        public EntityPropertyInfo(PropertyInfo property)
        {
            Property = property;
            Column = property.GetCustomAttribute<DbColumnAttribute>();
            PrimaryKey = property.GetCustomAttribute<PrimaryKeyAttribute>();
            Identity = property.GetCustomAttribute<IdentityAttribute>();
            Decimal = property.GetCustomAttribute<DecimalAttribute>();
            StringLength = property.GetCustomAttribute<StringLengthAttribute>();
            // Nullable and Unicode come from the presence of their attributes alone.
            IsNullable = property.IsDefined(typeof(DbNullableAttribute));
            IsUnicode = property.IsDefined(typeof(Unicode));
        }

        /// <summary>The [DbColumn] name.</summary>
        public string Name => Column.Name;
        public PropertyInfo Property { get; }
        /// <summary>
        /// Name reads through Column, so it needs a property that carries [DbColumn].
        /// </summary>
        public DbColumnAttribute Column { get; }
        public PrimaryKeyAttribute PrimaryKey { get; }
        public IdentityAttribute Identity { get; }
        public DecimalAttribute Decimal { get; }
        public StringLengthAttribute StringLength { get; }
        public bool IsNullable { get; }
        public bool IsUnicode { get; }
    }
}
