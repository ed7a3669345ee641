using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Helpers;
using PeachEntityFramework.MSSQL;
using PeachEntityFramework.MSSQL.Core;
using PeachEntityFramework.MSSQL.Core.Helpers;
using System.Data;
using System.Net;
using System.Net.Sockets;

namespace PeachEntityFramework.Tests
{
    public class InsertTests
    {
        /// <summary>
        /// Ada has a four-place Balance, and Grace leaves Credit and Balance unset.
        /// </summary>
        private static readonly Customer[] Customers =
        {
            new Customer { Name = "Ada", Credit = 1.5m, Balance = 2.1234m },
            new Customer { Name = "Grace", Status = "vip" }
        };

        /// <summary>
        /// The key here is no identity, while the identity is a separate non-key column.
        /// </summary>
        [DbTable("Ticket")]
        private class Ticket
        {
            [DbColumn("Code"), PrimaryKey]
            public string Code { get; set; }

            [DbColumn("Number"), Identity]
            public int Number { get; set; }

            [DbColumn("Note", DefaultValue = "N'-'"), Unicode]
            public string Note { get; set; }
        }

        private static (DataTable, Dictionary<int, Customer>, List<System.Reflection.PropertyInfo>) Map()
        {
            var mapping = DataTableHelper.ToDataTableWithMap<Customer>(Customers, false);
            // The table name becomes the MERGE source, "USING #Customer".
            mapping.Item1.TableName = "#Customer";
            return mapping;
        }

        [Fact]
        public void GenerateInsertSql_MergesWithoutTheIdentityAndCapturesTheMadeColumns()
        {
            var mapping = Map();
            // RowID comes first and is 0 for Ada; Id and Status are DBNull because they are left
            // for SQL Server to fill.
            Assert.Equal(new object[] { 0, DBNull.Value, "Ada", DBNull.Value }, mapping.Item1.Rows[0].ItemArray.Take(4));
            // Item2 maps each RowID back to its entity.
            Assert.Same(Customers[1], mapping.Item2[1]);

            var sql = InsertHelper<Customer>.GenerateInsertSql(mapping);

            Assert.Contains("[Id] INT,\n[Status] VARCHAR(MAX),\n[RowID] INT", sql);
            Assert.Contains("MERGE INTO [dbo].[Customer] AS target\nUSING #Customer AS source", sql.Replace("\r", ""));
            Assert.Contains("INSERT ([Name], [Status], [Credit], [Balance])", sql);
            Assert.Contains("VALUES (source.[Name], source.[Status], source.[Credit], source.[Balance])", sql);
            // The output pairs each made Id and Status with its RowID, so the values can go back
            // to the right entity.
            Assert.Contains("OUTPUT INSERTED.[Id], INSERTED.[Status],  source.RowID INTO @InsertedIDs([Id], [Status], [RowID]);", sql);
            Assert.Contains("SET T.Id = I.Id", sql);

            // An identity column that is not the key is left to SQL Server too, and a Unicode
            // column is captured as Unicode.
            var ticket = InsertHelper<Ticket>.GenerateInsertSql(DataTableHelper.ToDataTableWithMap(new[] { new Ticket { Code = "A" } }, false));
            // Number is an identity, so it is left out; Code is a key but no identity, so it is
            // inserted.
            Assert.Contains("INSERT ([Code], [Note])", ticket);
            Assert.Contains("[Note] NVARCHAR(MAX),", ticket);
        }

        [Fact]
        public void GenerateCreateTableSql_TypesTheTempTableColumns()
        {
            var sql = MSSQLDataTableHelper.GenerateCreateTableSql(Map().Item1, "#Customer");

            // Every temp column is NULL, and Name is NVARCHAR(MAX) despite its StringLength(20).
            Assert.Contains("\t[RowID] INT NULL,\n\t[Id] INT NULL ,\n\t[Name] NVARCHAR(MAX) NULL ,\n", sql);
            // Balance has no Decimal attribute and becomes DECIMAL(19, 4), which holds 2.1234.
            Assert.Contains("\t[Status] VARCHAR(MAX) NULL DEFAULT ('new'),\n\t[Credit] DECIMAL(12,2) NULL ,\n\t[Balance] DECIMAL(19, 4) NULL ,", sql);
        }

        [Fact]
        public void BulkInsert_CopiesTheMappedPropertiesIntoAPlainTable()
        {
            // The plain table has no RowID column, and its name has no "#".
            var table = new InsertHelper<Customer>(new MSSQLServer(""), false).BulkInsert(null, Customers);

            Assert.Equal("Customer", table.TableName);
            Assert.Equal(new[] { "Id", "Name", "Status", "Credit", "Balance" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(decimal), table.Columns["Balance"].DataType);
            // The nullable Balance becomes a decimal column holding DBNull, and the unset Credit
            // is 0.
            Assert.Equal(new object[] { 0, "Grace", "vip", 0m, DBNull.Value }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void TransactionNameBuilder_FitsThirtyTwoCharacters()
        {
            // Here 21 session characters, a dot and 10 id characters make 32, so the table name is
            // dropped.
            Assert.Equal("sessionname-of-twenty.0123456789", TransactionNameBuilder.Build("Customer", "sessionname-of-twenty", "0123456789abc"));
            Assert.Equal("S.1.Customer", TransactionNameBuilder.Build("Customer", "S", "1"));
            // Null or empty parts are left out along with their dots.
            Assert.Equal("Customer", TransactionNameBuilder.Build("Customer", null, ""));
            // A table name alone is cut to 32 characters.
            Assert.Equal(new string('t', 32), TransactionNameBuilder.Build(new string('t', 40), null, null));
        }

        [Fact]
        public void Add_ThroughARepository_ReachesTheServer()
        {
            // Port 0 takes a free port, and stopping the listener leaves it closed, so the connect
            // fails within the two-second timeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var services = ShopContext.Services(new MSSQLServer($"Data Source=tcp:127.0.0.1,{closedPort};Connect Timeout=2;Encrypt=False"));

            var customers = services.GetRequiredService<IRepository<Customer>>();

            Assert.Throws<SqlException>(() => customers.Add(new Customer { Name = "Ada" }));
        }
    }
}
