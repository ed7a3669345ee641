namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    /// <summary>
    /// The precision and scale of a decimal column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DecimalAttribute : Attribute
    {
        public DecimalAttribute(int precision, int scale)
        {
            Precision = precision;
            Scale = scale;
        }

        public int Precision { get; }
        public int Scale { get; }
    }
}
