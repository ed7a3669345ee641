namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Marks a List&lt;TChild&gt; property that holds the rows of a child table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ChildFieldAttribute : Attribute
    {
    }
}
