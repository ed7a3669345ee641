using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Peach.Entity.Framework.MSSQL.Core;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.MSSQL;

namespace PeachShop
{
    [DbTable("Customer")]
    [DbIndex("IX_Customer_Name", "Name", IsUnique = true)]
    public class Customer
    {
        [DbColumn("Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [DbColumn("Name"), StringLength(50), Unicode]
        public string Name { get; set; }

        [DbColumn("CreditLimit"), Decimal(12, 2)]
        public decimal CreditLimit { get; set; }

        [DbColumn("Status", DefaultValue = "'new'"), StringLength(10)]
        public string Status { get; set; }

        [ChildField]
        public List<Order> Orders { get; set; }
    }

    [DbTable("Order")]
    public class Order
    {
        [DbColumn("Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [DbColumn("CustomerId"), ForeignKey<Customer>("Id")]
        public int CustomerId { get; set; }

        [DbColumn("Price")]
        public decimal Price { get; set; }
    }

    [DbView("CustomerTotals", SqlDefinition = "CREATE VIEW [dbo].[CustomerTotals] AS SELECT c.[Name], SUM(o.[Price]) AS [Total] FROM [dbo].[Customer] c JOIN [dbo].[Order] o ON o.[CustomerId] = c.[Id] GROUP BY c.[Name]")]
    public class CustomerTotal
    {
        [DbColumn("Name"), StringLength(50), Unicode]
        public string Name { get; set; }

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
    }

    public static class Program
    {
        /// <summary>
        /// Arguments: the dacpac path, then a SQL Server connection string (else PEACH_CONNECTION).
        /// </summary>
        public static void Main(string[] args)
        {
            // The package path falls back to a file in the working directory, so the schema step
            // runs with no arguments at all.
            string dacpacPath = args.Length > 0 ? args[0] : "PeachShop.dacpac";
            string connectionString = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PEACH_CONNECTION");

            // The same schema list feeds both the printout and the package, so both always
            // describe the same three types.
            var schemas = SchemaGenerator.ReadSchemaFromTypes(new[] { typeof(Customer), typeof(Order), typeof(CustomerTotal) });
            foreach (var schema in schemas)
            {
                Console.WriteLine($"{schema.TABLE_TYPE} [{schema.TABLE_SCHEMA}].[{schema.TABLE_NAME}]");
                foreach (var field in schema.Fields)
                {
                    // The length shows only when MaxLength is above zero, so Name prints as
                    // "String(50)" and Id as plain "Int32".
                    Console.WriteLine($"  {field.COLUMN_NAME} {field.ProperType.Name}{(field.MaxLength > 0 ? $"({field.MaxLength})" : "")}"
                        + $"{(field.IsPrimaryKey ? " key" : "")}{(field.IsIdentity ? " identity" : "")}{(field.ForreignKey != null ? $" -> {field.ForreignKey.TableName}.{field.ForreignKey.PropertyName}" : "")}"
                        + $"{(string.IsNullOrEmpty(field.DefaultValue) ? "" : $" default {field.DefaultValue}")}");
                }
            }
            // The package is written before any connection is looked at, so it is produced even
            // when no server is given.
            PeachDbDeployer.GenerateDacpac(schemas, dacpacPath);

            // An empty string stands in for a missing connection string, so the database name can
            // still default to PeachShop below.
            var connection = new SqlConnectionStringBuilder(connectionString ?? "");
            if (string.IsNullOrEmpty(connection.InitialCatalog)) connection.InitialCatalog = "PeachShop";
            var services = new ServiceCollection();
            services.AddSingleton<QueryProvider>(new MSSQLServer(connection.ConnectionString));
            services.AddPeachRepositories<IShopContext, ShopContext>();
            using var provider = services.BuildServiceProvider();
            var customers = provider.GetRequiredService<IRepository<Customer>>();

            // Validation runs before the connection check and needs no server.
            PrintValidation("valid customer", customers.Validate(new Customer { Name = "Ada", CreditLimit = 100m }));
            // Sixty characters break the StringLength(50) on Name.
            PrintValidation("invalid customer", customers.Validate(new Customer { Name = new string('x', 60) }));

            if (string.IsNullOrEmpty(connectionString))
            {
                Console.WriteLine("No connection string given: the deployment and the inserts need a SQL Server.");
                return;
            }

            string database = connection.InitialCatalog;
            // The deployer gets the same server with the catalog switched to master, and the
            // target database name separately.
            var master = new SqlConnectionStringBuilder(connection.ConnectionString) { InitialCatalog = "master" }.ConnectionString;
            if (PeachDbDeployer.IsDeploymentNeeded(master, database, dacpacPath))
            {
                PeachDbDeployer.DeployDacpac(master, database, dacpacPath);
            }

            // The unique index IX_Customer_Name would reject a second run's rows, so each run's
            // names end in a fresh tick count.
            var suffix = DateTime.Now.Ticks.ToString();
            // ToList keeps the returned entities, whose Id and Status the printout and the orders
            // below read.
            var added = customers.AddRange(new[]
            {
                new Customer { Name = "Ada " + suffix, CreditLimit = 1200.5m },
                new Customer { Name = "Grace " + suffix, CreditLimit = 80m, Status = "vip" }
            }).ToList();
            foreach (var customer in added)
            {
                Console.WriteLine($"Added customer {customer.Id} {customer.Name} ({customer.Status})");
            }
            // Both orders point at the first customer's Id, so they need the Id the insert wrote
            // back.
            provider.GetRequiredService<IRepository<Order>>().AddRange(new[]
            {
                new Order { CustomerId = added[0].Id, Price = 9.1234m },
                new Order { CustomerId = added[0].Id, Price = 20m }
            });

            // The suffix limits the query to this run's rows; only Ada (1200.5) passes the limit,
            // and Grace (80) does not.
            foreach (var customer in customers.Where(c => c.Name.EndsWith(suffix) && c.CreditLimit > 100m))
            {
                Console.WriteLine($"Credit over 100: {customer.Name} {customer.CreditLimit}");
            }
            Console.WriteLine($"Get({added[1].Id}): {customers.Get(added[1].Id)?.Name}");
            // Ada's Orders come back filled with the two orders added above.
            var ada = customers.GetIncluding(added[0].Id, c => c.Orders);
            Console.WriteLine($"{ada.Name} has orders: {string.Join(", ", ada.Orders.Select(o => $"{o.Id} {o.Price}"))}");
        }

        /// <summary>
        /// An empty dictionary counts as valid; otherwise each entry prints as "property: message".
        /// </summary>
        private static void PrintValidation(string label, Dictionary<string, string> errors)
        {
            Console.WriteLine(errors.Count == 0
                ? $"Validate {label}: valid"
                : $"Validate {label}: {string.Join("; ", errors.Select(e => $"{e.Key}: {e.Value}"))}");
        }
    }
}
