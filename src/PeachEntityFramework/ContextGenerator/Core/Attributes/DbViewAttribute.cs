namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Maps a class to a view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DbViewAttribute : Attribute
    {
        public DbViewAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The whole CREATE VIEW statement; without it the view is deployed as a stub.</summary>
        public string SqlDefinition { get; set; }
    }
}
