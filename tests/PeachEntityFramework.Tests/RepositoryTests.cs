using Microsoft.Extensions.DependencyInjection;
using PeachEntityFramework.Core;
using PeachEntityFramework.MSSQL;

namespace PeachEntityFramework.Tests
{
    public class RepositoryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file and seed rows.
        /// </summary>
        private readonly SqliteServer server = new SqliteServer();
        private readonly ServiceProvider services;

        public RepositoryTests()
        {
            // Money columns are stored as TEXT, yet the tests read them back as decimals, such as
            // '3' as 3m.
            server.Run(@"
CREATE TABLE dbo.[Customer] (Id INTEGER PRIMARY KEY, Name TEXT, Status TEXT, Credit TEXT, Balance TEXT);
CREATE TABLE dbo.[Order] (OrderId INTEGER PRIMARY KEY, CustomerId INTEGER, Total TEXT);
INSERT INTO dbo.[Customer] VALUES (1, 'Ada', 'new', '12.50', NULL), (2, 'Grace', 'vip', '3', '1.25'), (3, 'Linus', 'new', '40', NULL);
INSERT INTO dbo.[Order] VALUES (10, 1, '5.5'), (11, 2, '7'), (12, 1, '8.25');");
            services = ShopContext.Services(server);
        }

        public void Dispose()
        {
            services.Dispose();
            // The file is deleted after the provider is disposed.
            File.Delete(server.File);
        }

        private IRepository<T> Repository<T>() => services.GetRequiredService<IRepository<T>>();

        [Fact]
        public void AddPeachRepositories_ServesARepositoryForEachTableProperty()
        {
            Assert.IsType<Repository<Customer, IShopContext>>(Repository<Customer>());
            Assert.IsType<Repository<Order, IShopContext>>(Repository<Order>());
            Assert.IsType<ShopContext>(services.GetRequiredService<IShopContext>());
        }

        [Fact]
        public void Query_Get_AndGetIncluding_ReadTheRows()
        {
            var customers = Repository<Customer>();

            // Only Ada (12.50) and Linus (40) pass 10, and the descending order puts Linus first.
            Assert.Equal(new[] { "Linus", "Ada" }, customers.Where(c => c.Credit > 10m).OrderByDescending(c => c.Credit).Select(c => c.Name));
            Assert.Equal(3, customers.Count());

            var grace = customers.Get(2);
            Assert.Equal(("Grace", "vip", 3m, 1.25m), (grace.Name, grace.Status, grace.Credit, grace.Balance));
            Assert.Null(customers.Get(1).Balance);
            // A key with no row gives null, not an exception.
            Assert.Null(customers.Get(99));

            var ada = customers.GetIncluding(1, c => c.Orders);
            // Customer 1 has orders 10 and 12, and 5.5 + 8.25 = 13.75.
            Assert.Equal(new[] { 10, 12 }, ada.Orders.Select(o => o.OrderId).OrderBy(id => id));
            Assert.Equal(13.75m, ada.Orders.Sum(o => o.Total));
            // A customer without orders gets an empty list, not null.
            Assert.Empty(customers.GetIncluding(3, c => c.Orders).Orders);
            Assert.Null(customers.GetIncluding(99, c => c.Orders));
        }

        [Fact]
        public void Update_AndRemove_ChangeRowsByKey()
        {
            var customers = Repository<Customer>();
            var ada = customers.Get(1);
            ada.Name = "Ada L";
            ada.Balance = 9m;

            customers.Update(ada);

            var read = customers.Get(1);
            Assert.Equal(("Ada L", 9m), (read.Name, read.Balance));
            // Update changes only the row with Ada's key.
            Assert.Equal("Grace", customers.Get(2).Name);

            Assert.True(customers.Remove(ada));
            Assert.Null(customers.Get(1));
            // Ada is already gone, so this returns false, yet Grace is still removed.
            Assert.False(customers.Remove(ada, customers.Get(2)));
            Assert.Null(customers.Get(2));
        }

        [Fact]
        public void Validate_ReportsTooLongAndMissingValues()
        {
            var customers = Repository<Customer>();

            Assert.Empty(customers.Validate(new Customer { Name = "Ada" }));
            // 21 characters break the StringLength(20), and only Name is reported.
            Assert.Equal(new[] { "Name" }, customers.Validate(new Customer { Name = new string('x', 21) }).Keys);
            var missing = customers.Validate(new Customer());
            // Status is also null here, yet only Name is reported.
            Assert.Equal("Name is required.", Assert.Single(missing).Value);
        }
    }
}
