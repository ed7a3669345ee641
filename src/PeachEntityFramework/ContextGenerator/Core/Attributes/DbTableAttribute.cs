namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Maps a class to a table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DbTableAttribute : Attribute
    {
        public DbTableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
