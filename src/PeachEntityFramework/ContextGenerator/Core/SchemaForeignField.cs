namespace PeachEntityFramework.ContextGenerator.Core
{
    /// <summary>
    /// The table and column that a foreign key column references.
    /// </summary>
    public class SchemaForeignField
    {
        public string TableName { get; set; }
        public string TableSchema { get; set; }
        public string PropertyName { get; set; }
    }
}
