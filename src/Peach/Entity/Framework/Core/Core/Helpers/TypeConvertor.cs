using PeachClassFramwork.Core;
using PeachEntityFramework.MSSQL.Core;

namespace Peach.Entity.Framework.Core.Core.Helpers
{
	public static class TypeConvertor
	{
		/// <summary>
		/// The SQL Server type text for a CLR type, as the schema side maps it.
		/// </summary>
		public static string ToSqlDbTypeString(Type type)
		{
			return MSSQLDataTableHelper.GetSqlType(new SchemaField(null) { ProperType = type });
		}
	}
}
