namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// An index on the class's table, keyed on column names (the names given to [DbColumn]).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DbIndexAttribute : Attribute
    {
        public DbIndexAttribute(string name, params string[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; }
        public string[] Columns { get; }
        public bool IsUnique { get; set; }
        public bool IsClustered { get; set; }
        /// <summary>The WHERE clause of a filtered index, as SQL.</summary>
        public string Filter { get; set; }
        public string[] Include { get; set; }
    }
}
