namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Marks a column as NULL; columns are NOT NULL without it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbNullableAttribute : Attribute
    {
    }
}
