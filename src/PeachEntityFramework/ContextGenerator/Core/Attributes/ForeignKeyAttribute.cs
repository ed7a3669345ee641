namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Field is the referenced column of the other table; ForeignKeyAttribute&lt;T&gt; names that table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(string field)
        {
            Field = field;
        }

        public string Field { get; }
    }
}
