namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Maps a property to a column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbColumnAttribute : Attribute
    {
        public DbColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The SQL expression of the column's default.</summary>
        public string DefaultValue { get; set; }
    }
}
