namespace Peach.Entity.Framework.Core.Core
{
	/// <summary>
	/// An index of a table, read from [DbIndex].
	/// </summary>
	public class SchemaIndex
	{
		public string Name { get; set; }
		public string[] Columns { get; set; }
		public string[] Include { get; set; }
		public bool IsUnique { get; set; }
		public bool IsClustered { get; set; }
		/// <summary>The WHERE clause of a filtered index, as SQL.</summary>
		public string Filter { get; set; }
	}
}
