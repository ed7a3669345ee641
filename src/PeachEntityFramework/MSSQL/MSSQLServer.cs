using Microsoft.Data.SqlClient;
using PeachEntityFramework.Core;
using PeachEntityFramework.MSSQL.Core.Helpers;
using System.Data.Common;

namespace PeachEntityFramework.MSSQL
{
    /// <summary>
    /// A SQL Server reached by a connection string; inserts go through InsertHelper.
    /// </summary>
    public class MSSQLServer : QueryProvider
    {
        private readonly string connectionString;

        public MSSQLServer(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public TimeSpan Timout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Null means no tracing.
        /// </summary>
        public ITraceLogger Log { get; set; }

        public override DbConnection OpenConnection()
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        public override IInsertHelper<T> GetInsertHelper<T>() => new InsertHelper<T>(this, false);
    }
}
