using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using PeachClassFramwork.Core;
using PeachEntityFramework.Core;
using static PeachEntityFramework.Core.Helpers.DataTableHelper;

namespace PeachEntityFramework.MSSQL.Core
{
    /// <summary>
    /// Builds SQL Server DDL and JSON read-back queries for the temp-table bulk insert path.
    /// </summary>
    public class MSSQLDataTableHelper
    {
        internal static string SelectTempTableAsJson(
            DbConnection connection,
            string tempTableName,
            DbTransaction? transaction = null)
        {
            using var cmd = connection.CreateCommand();

            // The table name is interpolated unquoted, so it must already be a valid identifier
            // such as "#Orders".
            cmd.CommandText =
                $"SELECT * FROM {tempTableName} FOR JSON AUTO;";
            cmd.CommandType = CommandType.Text;

            if (transaction != null)
                cmd.Transaction = transaction;

            using var reader = cmd.ExecuteReader();

            var json = new StringBuilder();

            while (reader.Read())
            {
                // FOR JSON returns fragments; they must be concatenated
                json.Append(reader.GetString(0));
            }

            // An empty result set yields no fragments, so "[]" is returned to keep callers parsing
            // a JSON array.
            return json.Length > 0
                ? json.ToString()
                : "[]";
        }

        internal static string SelectRowsAsJson(
            DbConnection connection,
            string qualifiedTableName,
            string[] joinColumns,
            string[] selectColumns,
            string keysTableName,
            DbTransaction? transaction = null)
        {
            // Each join column must exist in both the target and keys tables; two columns give
            // "target.[A] = pk.[A] AND target.[B] = pk.[B]".
            var join = string.Join(" AND ",
                joinColumns.Select(c =>
                    $"target.[{c}] = pk.[{c}]"));

            var selectList = string.Join(", ",
                selectColumns.Select(c =>
                    $"target.[{c}]"));

            using var cmd = connection.CreateCommand();

            cmd.CommandText = $@"
SELECT {selectList}
FROM {qualifiedTableName} AS target
JOIN {keysTableName} AS pk
ON {join}
FOR JSON AUTO;
";
            cmd.CommandType = CommandType.Text;

            if (transaction is not null)
                cmd.Transaction = transaction;


            using var reader = cmd.ExecuteReader();

            var json = new StringBuilder();

            while (reader.Read())
            {
                // Long FOR JSON output is split across rows, so every row is appended in order to
                // rebuild one document.
                json.Append(reader.GetString(0));
            }

            return json.Length > 0
                ? json.ToString()
                : "[]";
        }

        public static string GenerateCreateTableSql(DataTable table, string tableName)
        {
            // The tempdb lookup drops a leftover temp table of the same name in this session
            // before recreating it.
            string sql = $@"
IF OBJECT_ID('tempdb..{tableName}') IS NOT NULL
    DROP TABLE {tableName};

CREATE TABLE {tableName}
(
";

            foreach (DataColumn col in table.Columns)
            {
                // Every column is created NULL so rows with missing values still bulk copy; a
                // PeachDataColumn adds its prefix and default expression.
                if (col is PeachDataColumn pcol)                    
                    sql += $"\t[{col.ColumnName}] {pcol.UniCode}{GetSqlType(col)} NULL {pcol.SqlDefaultExpression},\n";
                
                else
                    sql += $"\t[{col.ColumnName}] {GetSqlType(col)} NULL,\n";
                
            }

            // TrimEnd only strips a comma at the very end, but each line ends with a newline, so
            // the last column's comma stays before ")".
            sql = sql.TrimEnd(',') + ")";

            return sql;
        }
        /// <summary>
        /// Maps a DataColumn's CLR type to a SQL type, unwrapping Nullable&lt;T&gt; so int? maps
        /// like int.
        /// </summary>
        private static object GetSqlType(DataColumn col)
        {
            var t = col.DataType;
            if (Nullable.GetUnderlyingType(t) != null) t = Nullable.GetUnderlyingType(t);

            if (t == typeof(string)) return "VARCHAR(MAX)";
            if (t == typeof(int)) return "INT";
            if (t == typeof(long)) return "BIGINT";
            if (t == typeof(short)) return "SMALLINT";
            if (t == typeof(byte)) return "TINYINT";
            if (t == typeof(bool)) return "BIT";
            if (t == typeof(decimal))
            {
                // Check if custom precision/scale attributes
                if (col is PeachDataColumn pcol && pcol.PropertyInfo.Decimal != null)
                    return $"DECIMAL({pcol.PropertyInfo.Decimal.Precision},{pcol.PropertyInfo.Decimal.Scale})";
                // Without precision metadata decimals match the deployed DECIMAL(19, 4).
                return "DECIMAL(19, 4)";
            }
            if (t == typeof(float)) return "REAL";
            if (t == typeof(double)) return "FLOAT";
            if (t == typeof(DateTime)) return "DATETIME";
            if (t == typeof(DateTimeOffset)) return "DATETIMEOFFSET";
            if (t == typeof(Guid)) return "UNIQUEIDENTIFIER";
            if (t == typeof(char)) return "CHAR(1)";
            if (t == typeof(byte[])) return "VARBINARY(MAX)";
            if (t == typeof(TimeSpan)) return "TIME";
            // Any type not listed, including enums, throws instead of guessing a column type.
            throw new Exception("Type " + t.Name + " not handled.");
        }

        /// <summary>
        /// Schema-field variant of the mapping; its decimal default is DECIMAL(19, 4), as the
        /// DataColumn variant's.
        /// </summary>
        internal static string GetSqlType(SchemaField col)
        {
            var t = col.ProperType;
            if (Nullable.GetUnderlyingType(t) != null) t = Nullable.GetUnderlyingType(t);




            if (t == typeof(string)) return "VARCHAR(MAX)";
            if (t == typeof(int)) return "INT";
            if (t == typeof(long)) return "BIGINT";
            if (t == typeof(short)) return "SMALLINT";
            if (t == typeof(byte)) return "TINYINT";
            if (t == typeof(bool)) return "BIT";
            if (t == typeof(decimal))
            {
                // Check if custom precision/scale attributes
                if (col.DecimalPrecision != null)
                    return $"DECIMAL({col.DecimalPrecision}, {col.DecimalScale??0})";
                return "DECIMAL(19, 4)";
            }
            if (t == typeof(float)) return "REAL";
            if (t == typeof(double)) return "FLOAT";
            if (t == typeof(DateTime)) return "DATETIME";
            if (t == typeof(DateTimeOffset)) return "DATETIMEOFFSET";
            if (t == typeof(Guid)) return "UNIQUEIDENTIFIER";
            if (t == typeof(char)) return "CHAR(1)";
            if (t == typeof(byte[])) return "VARBINARY(MAX)";
            if (t == typeof(TimeSpan)) return "TIME";
            throw new Exception("Type " + t.Name + " not handled.");
        }
    }
}
