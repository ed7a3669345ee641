namespace PeachEntityFramework.ContextGenerator.Core
{
    /// <summary>
    /// A [ChildField] list of a table: the child class, its table and the property that holds it.
    /// </summary>
    public class SchemaLink
    {
        public string CLASS_NAME { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_SCHEMA { get; set; }
        public string PROPERTY_NAME { get; set; }
    }
}
