using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.MSSQL;
using System.Data.Common;

namespace PeachEntityFramework.Tests
{
    [DbTable("Customer")]
    [DbIndex("IX_Customer_Name", "name", IsUnique = true, Include = new[] { "status" })]
    public class Customer
    {
        [DbColumn("Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [DbColumn("Name"), StringLength(20), Unicode]
        public string Name { get; set; }

        // Status has no StringLength, so the insert's temp table types it VARCHAR(MAX); the
        // default is a SQL literal with its quotes.
        [DbColumn("Status", DefaultValue = "'new'")]
        public string Status { get; set; }

        [DbColumn("Credit"), Decimal(12, 2)]
        public decimal Credit { get; set; }

        // Balance is the only nullable column; the schema tests read Name as not nullable.
        [DbColumn("Balance"), DbNullable]
        public decimal? Balance { get; set; }

        [ChildField]
        public List<Order> Orders { get; set; }
    }

    [DbTable("Order")]
    public class Order
    {
        [DbColumn("OrderId"), PrimaryKey, Identity]
        public int OrderId { get; set; }

        [DbColumn("CustomerId"), ForeignKey<Customer>("Id")]
        public int CustomerId { get; set; }

        [DbColumn("Total")]
        public decimal Total { get; set; }
    }

    /// <summary>
    /// DbSchema moves this table to sales, while the others stay in dbo.
    /// </summary>
    [DbTable("Invoice"), DbSchema("sales")]
    public class Invoice
    {
        /// <summary>
        /// The insert tests write this seed to the package as IdentitySeed 1000.
        /// </summary>
        [DbColumn("InvoiceId"), PrimaryKey, Identity(Seed = "1000", Increment = "10")]
        public int InvoiceId { get; set; }

        [DbColumn("CustomerId"), ForeignKey<Customer>("Id")]
        public int CustomerId { get; set; }
    }

    [DbView("CustomerNames", SqlDefinition = "CREATE VIEW [dbo].[CustomerNames] AS SELECT [Name] FROM [dbo].[Customer]")]
    public class CustomerName
    {
        [DbColumn("Name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// This view has no SQL definition, yet the package still gets an element for it.
    /// </summary>
    [DbView("OrderTotals")]
    public class OrderTotal
    {
        [DbColumn("Total")]
        public decimal Total { get; set; }
    }

    public interface IShopContext : IDBContextProvider
    {
        Table<Customer> Customers { get; }
        Table<Order> Orders { get; }
    }

    public class ShopContext : IShopContext
    {
        public ShopContext(QueryProvider server)
        {
            Server = server;
        }

        public QueryProvider Server { get; }
        public Table<Customer> Customers => new Table<Customer>(this);
        public Table<Order> Orders => new Table<Order>(this);

        /// <summary>
        /// The caller owns the returned provider and disposes it.
        /// </summary>
        public static ServiceProvider Services(QueryProvider server)
        {
            var services = new ServiceCollection();
            services.AddSingleton(server);
            services.AddPeachRepositories<IShopContext, ShopContext>();
            return services.BuildServiceProvider();
        }
    }

    /// <summary>
    /// Each connection is a SQLite memory database with one temp file attached as dbo.
    /// </summary>
    public class SqliteServer : QueryProvider
    {
        /// <summary>
        /// Every connection attaches this one file, so rows written on one connection are seen by
        /// the next.
        /// </summary>
        public string File { get; } = Path.GetTempFileName();

        public override DbConnection OpenConnection()
        {
            var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
            connection.Open();
            using var attach = connection.CreateCommand();
            // Attaching as dbo lets names like dbo.[Customer] resolve in SQLite.
            attach.CommandText = "ATTACH DATABASE @file AS dbo";
            attach.Parameters.AddWithValue("@file", File);
            attach.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Inserts have no SQLite path; the insert tests use MSSQLServer instead.
        /// </summary>
        public override IInsertHelper<T> GetInsertHelper<T>() => throw new NotSupportedException();

        /// <summary>
        /// Each call opens and closes its own connection.
        /// </summary>
        public void Run(string sql)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
