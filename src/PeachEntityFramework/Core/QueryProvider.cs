using System.Data.Common;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// A database server: its connections and its insert path.
    /// </summary>
    public abstract class QueryProvider
    {
        /// <summary>
        /// A new connection, already open.
        /// </summary>
        public abstract DbConnection OpenConnection();

        public virtual void CloseConnection(DbConnection connection)
        {
            connection.Dispose();
        }

        /// <summary>
        /// How a Table's Add and AddRange reach this server.
        /// </summary>
        public abstract IInsertHelper<T> GetInsertHelper<T>();
    }
}
