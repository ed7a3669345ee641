using PeachEntityFramework.ContextGenerator.Core;

namespace PeachClassFramwork.Core
{
	/// <summary>
	/// One column of a Schema.
	/// </summary>
	public class SchemaField
	{
		/// <summary>
		/// Each field keeps the schema it belongs to.
		/// </summary>
		public SchemaField(Schema table)
		{
			Table = table;
		}

		public Schema Table { get; }
		public string COLUMN_NAME { get; set; }
		public Type ProperType { get; set; }
		public bool IsNullable { get; set; }
		public bool IsIdentity { get; set; }
		/// <summary>
		/// Seed and increment are kept as text, such as "1000" and "10".
		/// </summary>
		public string IdentitySeed { get; set; }
		public string IdentityIncrement { get; set; }
		public bool IsPrimaryKey { get; set; }
		public bool IsUniCode { get; set; }
		public int MaxLength { get; set; }
		public int? DecimalPrecision { get; set; }
		public int? DecimalScale { get; set; }
		public string DefaultValue { get; set; }
		/// <summary>
		/// This is null when the column is no foreign key.
		/// </summary>
		public SchemaForeignField ForreignKey { get; set; }
	}
}
