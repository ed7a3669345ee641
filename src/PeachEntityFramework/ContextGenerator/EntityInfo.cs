using Peach.Entity.Framework.MSSQL.Core;

namespace PeachEntityFramework.ContextGenerator
{
    /// <summary>
    /// The qualified table name and the mapped properties of an entity class.
    /// </summary>
    public class EntityInfo
    {
        public EntityInfo(Type type)
        {
            QualifiedTableName = $"[{SchemaGenerator.SchemaOf(type)}].[{TableManager.GetTableName(type)}]";
            PropertyInformation = TableManager.GetMappedProperties(type).Select(p => new EntityPropertyInfo(p)).ToList();
        }

        /// <summary>"[schema].[table]".</summary>
        public string QualifiedTableName { get; }
        public List<EntityPropertyInfo> PropertyInformation { get; }
    }
}
