namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// The database schema of a table or view; dbo when missing or blank.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DbSchemaAttribute : Attribute
    {
        public DbSchemaAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
