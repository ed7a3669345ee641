using Microsoft.Data.SqlClient;
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.ContextGenerator;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace PeachEntityFramework.MSSQL.Core.Helpers
{
    /// <summary>
    /// Inserts entities by bulk copying into a session temp table, merging into the target and
    /// copying OUTPUT values back onto the entities.
    /// </summary>
    public class InsertHelper<T> : IInsertHelper<T>
    {
        public InsertHelper(MSSQLServer server, bool identityInsert)
        {
            this.Server = server;
        }

        public MSSQLServer Server { get; }

        /// <summary>
        /// An empty input is returned as is without opening a connection.
        /// </summary>
        public IEnumerable<T> AddRange(BaseTable<T> table, IEnumerable<T> entities)
        {
            if (entities.Count() == 0)
                return entities;

            return BulkAddRange(table, entities);
        }

        private IEnumerable<T> BulkAddRange(BaseTable<T> table, IEnumerable<T> entities)
        {
            entities = entities.ToList();
            if (entities.Count() == 0)
                return entities;

            // Item1 is the data table, Item2 maps RowID to entity, Item3 lists properties read
            // back from OUTPUT.
            var mapping = DataTableHelper.ToDataTableWithMap<T>(entities, false);
            // The "#" prefix makes a session-local temp table, so create, copy, merge and
            // read-back must share this one connection.
            mapping.Item1.TableName = @"#" + TableManager.GetTableName<T>();
            // Generate Temporary Table SQL
            var createTableSql = this.GenerateCreateTableSql(mapping);

            string transactionName =
    TransactionNameBuilder.Build(
        TableManager.GetTableName<T>(),
        Server.Log?.GetSessionName<T>(),
        Server.Log?.GetSession<T>()
    );
            List<int> inserted = new List<int>();
            var connection = Server.OpenConnection();
            try
            {
                // The temp table, bulk copy and MERGE run in one transaction, so a failure at any
                // step rolls back the target insert.
                using var transaction = ((SqlConnection)connection).BeginTransaction(
    IsolationLevel.ReadCommitted,
    transactionName
);
                try
                {
                    if (Server.Log?.IsTraceEnabled<T>(TracedOperations.General) == true)
                        Server.Log.Trace<T>(Server.Log.GetSession<T>() ?? "", transactionName, TraceTag.UNDEFINED, createTableSql);

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = createTableSql;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = (int)Server.Timout.TotalSeconds;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }


                    // The bulk copy is enlisted in the same transaction; otherwise SqlBulkCopy
                    // would fail on a connection with an open transaction.
                    using (var bulkCopy = new SqlBulkCopy((SqlConnection)connection, SqlBulkCopyOptions.TableLock, transaction))
                    {
                        bulkCopy.BulkCopyTimeout = (int)Server.Timout.TotalSeconds;
                        // Configure Destination Table in the BulkCopy operation
                        bulkCopy.DestinationTableName = mapping.Item1.TableName ?? "";

                        // Perform the Bulk Copy Operation
                        bulkCopy.WriteToServer(mapping.Item1);
                    }

                    // Reading the temp table back costs an extra round trip and happens only when
                    // tracing is on.
                    if (Server.Log?.IsTraceEnabled<T>(TracedOperations.General) == true)
                    {
                        string jsonTemp = MSSQLDataTableHelper.SelectTempTableAsJson(
                            connection,
                            mapping.Item1.TableName ?? "",
                            transaction);

                        Server.Log.Trace<T>(Server.Log.GetSession<T>() ?? "", transactionName, TraceTag.EXPRESSION, jsonTemp);
                    }

                    string insertSql = InsertHelper<T>.GenerateInsertSql(mapping);


                    if (Server.Log?.IsTraceEnabled<T>(TracedOperations.General) == true)
                        Server.Log.Trace<T>(Server.Log.GetSession<T>() ?? "", transactionName, TraceTag.RESULT, insertSql);

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = insertSql;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = (int)Server.Timout.TotalSeconds;
                        cmd.Transaction = transaction;
                        using (var reader = cmd.ExecuteReader())
                        {
                            // RowID links each OUTPUT row back to its entity in Item2.
                            int ordinalRowID = reader.GetOrdinal("RowID");

                            var propOrdinals = mapping.Item3
                                .Select(item => new
                                {
                                    Property = item,
                                    Ordinal = reader.GetOrdinal(item.GetCustomAttribute<DbColumnAttribute>()?.Name)
                                })
                                .ToList();

                            while (reader.Read())
                            {
                                // An OUTPUT RowID missing from Item2 throws KeyNotFoundException
                                // and rolls back the whole batch.
                                int id = Convert.ToInt32(reader.GetValue(ordinalRowID));
                                inserted.Add(id);

                                var entity = mapping.Item2[id];

                                foreach (var prop in propOrdinals)
                                {
                                    var property = prop.Property;

                                    // Null output values leave the entity's current property value
                                    // unchanged.
                                    if (!reader.IsDBNull(prop.Ordinal))
                                    {
                                        property.SetValue(entity, reader.GetValue(prop.Ordinal));
                                    }
                                }
                            }
                        }
                    }
                    // Commit comes only after every OUTPUT row has been applied, so entities are
                    // updated only for a committed insert.
                    transaction.Commit();

                    if (Server.Log?.IsTraceEnabled<T>(TracedOperations.General) == true)
                        Server.Log.Trace<T>(Server.Log.GetSession<T>() ?? "", transactionName, TraceTag.DEBUG, $"Inserted={inserted.Count}/{mapping.Item2.Count} RowIDs=[{string.Join(",", inserted)}]");
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    if (Server.Log?.IsTraceEnabled<T>(TracedOperations.General) == true)
                        Server.Log.Trace<T>(Server.Log.GetSession<T>() ?? "", transactionName, TraceTag.ERROR, ex.GetType().Name + ": " + ex.Message);

                    throw;
                }
            }
            finally
            {
                Server.CloseConnection(connection);
            }
            return entities.ToList();
        }

        /// <summary>
        /// Produces one batch: declare the capture table, MERGE from the temp table, write keys
        /// back, drop the temp table, return the captured rows.
        /// </summary>
        public static string GenerateInsertSql((DataTable, Dictionary<int, T>, List<PropertyInfo>) mapping)
        {
            var classEntity = TableManager.EntityTypeInfo<T>();
            var columns = mapping.Item1.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]").ToList();

            // Remove identity
            List<string> columnKeyLookup = new List<string>();

            foreach (var prop in classEntity.PropertyInformation)
            {
                // Identity columns are left out of the INSERT so SQL Server generates them;
                // they are collected for the write-back UPDATE.
                if (prop.Identity is not null)
                {
                    columns.Remove("[" + prop.Name + "]");
                    columnKeyLookup.Add("[" + prop.Name + "]");
                }
            }

            // Assumes RowID is the first data table column; it exists only in the temp table and
            // must not reach the target.
            columns.RemoveAt(0); // usuwasz RowID
            var insertColumns = string.Join(", ", columns);
            var sourceColumns = string.Join(", ", columns.Select(c => "source." + c));
            var outputInserted = string.Join(", ", mapping.Item3.Select(c => "INSERTED.[" + c.GetCustomAttribute<DbColumnAttribute>()?.Name + "]"));
            var outputTarget = string.Join(", ", mapping.Item3.Select(c => "[" + c.GetCustomAttribute<DbColumnAttribute>()?.Name + "]"));

            if (outputInserted != "") outputInserted += ", ";
            // RowID is always the last capture column, matching source.RowID at the end of the
            // OUTPUT list.
            if (outputTarget != "") outputTarget += ", [RowID]"; else outputTarget = "[RowID]";

            var declareInserted = $@"
DECLARE @InsertedIDs TABLE (
{string.Join("\n", mapping.Item3.Select(x => $"[{x.GetCustomAttribute<DbColumnAttribute>()?.Name}] {(x.IsDefined(typeof(Unicode)) ? "N" : "")}{TypeConvertor.ToSqlDbTypeString(x.PropertyType)},"))}
[RowID] INT
);";
            
            var updateIdentity = $@"
UPDATE T
SET {string.Join(", ", columnKeyLookup.Select(c => "T." + c.Trim(['[', ']']) + " = I." + c.Trim(['[', ']'])))}
FROM {mapping.Item1.TableName} T
JOIN @InsertedIDs I ON T.RowID = I.RowID;
";
            // With no identity key, no UPDATE is emitted.
            if (columnKeyLookup.Count == 0)
                updateIdentity = "";

            var sql = $@"
{declareInserted}


MERGE INTO {classEntity.QualifiedTableName} AS target
USING {mapping.Item1.TableName} AS source
ON 1 = 0 -- Always insert
WHEN NOT MATCHED THEN
    INSERT ({insertColumns})
    VALUES ({sourceColumns})
OUTPUT {outputInserted} source.RowID INTO @InsertedIDs({outputTarget});
{updateIdentity}
DROP TABLE {mapping.Item1.TableName};

SELECT * FROM @InsertedIDs

";
            return sql;

        }

        private string GenerateCreateTableSql((DataTable, Dictionary<int, T>, List<PropertyInfo>) mapping)
        {
            return MSSQLDataTableHelper.GenerateCreateTableSql(mapping.Item1, mapping.Item1.TableName);
        }
        /// <summary>
        /// Builds a plain DataTable of mapped properties; null property values leave the cell as
        /// DBNull.
        /// </summary>
        public DataTable BulkInsert(BaseTable<T> table, IEnumerable<T> entities)
        {
            var mappedDataTable = new DataTable(TableManager.GetTableName(typeof(T)));

            var mappedPorperties = TableManager.GetMappedProperties(typeof(T));

            var table_columns = mappedDataTable.Columns;
            foreach (var item in mappedPorperties)
            {
                var c = table_columns.Add(item.Name);
                // DataColumn cannot hold Nullable<T>, so the underlying type is used and nulls are
                // stored as DBNull.
                Type type = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
                c.DataType = type;
            }


            foreach (var item in entities)
            {
                var data_row = mappedDataTable.NewRow();
                foreach (var item_propertie in mappedPorperties)
                {
                    var value = item_propertie.GetValue(item);
                    if (value != null)
                    {
                        data_row[item_propertie.Name] = value;
                    }
                }
                mappedDataTable.Rows.Add(data_row);
            }
            return mappedDataTable;
        }
    }
}
