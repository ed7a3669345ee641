namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// Marks a column as IDENTITY(Seed, Increment).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IdentityAttribute : Attribute
    {
        public string Seed { get; set; } = "1";
        public string Increment { get; set; } = "1";
    }
}
