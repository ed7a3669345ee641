namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Marks a string column as NVARCHAR.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Unicode : Attribute
    {
    }
}
