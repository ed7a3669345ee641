namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// A foreign key to the table of T.
    /// </summary>
    public class ForeignKeyAttribute<T> : ForeignKeyAttribute
    {
        public ForeignKeyAttribute(string field) : base(field)
        {
        }
    }
}
