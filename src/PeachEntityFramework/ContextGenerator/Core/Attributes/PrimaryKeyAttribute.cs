namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Marks a column as part of the primary key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
