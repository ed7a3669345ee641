namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// The most characters a string column holds; without it the column is (MAX).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class StringLengthAttribute : Attribute
    {
        public StringLengthAttribute(int maximumLength)
        {
            MaximumLength = maximumLength;
        }

        public int MaximumLength { get; }
    }
}
