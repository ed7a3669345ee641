using PeachEntityFramework.ContextGenerator;
using System.Data.Common;
using System.Globalization;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Holds the context and runs plain SQL on its server, one connection a call. Values go in
    /// as the parameters @p0, @p1, ...
    /// </summary>
    public abstract class BaseTable<T>
    {
        protected BaseTable(IDBContextProvider provider)
        {
            ContextProvider = provider;
        }

        public IDBContextProvider ContextProvider { get; }
        public QueryProvider Server => ContextProvider.Server;

        /// <summary>
        /// Runs a statement and returns the number of rows it changed.
        /// </summary>
        protected int Execute(string sql, params object[] values)
        {
            var connection = Server.OpenConnection();
            try
            {
                using var command = CreateCommand(connection, sql, values);
                return command.ExecuteNonQuery();
            }
            finally
            {
                Server.CloseConnection(connection);
            }
        }

        /// <summary>
        /// Selects the mapped columns of the type's table, followed by the given clause, into new
        /// entities. The query runs each time the result is enumerated.
        /// </summary>
        protected IEnumerable<object> Read(Type type, string clause, params object[] values)
        {
            var info = TableManager.EntityTypeInfo(type);
            var columns = string.Join(", ", info.PropertyInformation.Select(p => $"[{p.Name}]"));
            var connection = Server.OpenConnection();
            try
            {
                using var command = CreateCommand(connection, $"SELECT {columns} FROM {info.QualifiedTableName}{clause}", values);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var entity = Activator.CreateInstance(type);
                    for (int i = 0; i < info.PropertyInformation.Count; i++)
                    {
                        if (reader.IsDBNull(i)) continue;
                        var property = info.PropertyInformation[i].Property;
                        var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        var value = reader.GetValue(i);
                        property.SetValue(entity, propertyType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture));
                    }
                    yield return entity;
                }
            }
            finally
            {
                Server.CloseConnection(connection);
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
