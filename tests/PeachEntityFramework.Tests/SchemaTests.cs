using Peach.Entity.Framework.Core.Core;
using Peach.Entity.Framework.MSSQL.Core;
using PeachClassFramwork.Core;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System.IO.Compression;

namespace PeachEntityFramework.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// The index names a column the type does not have.
        /// </summary>
        [DbTable("BadColumn")]
        [DbIndex("IX_Unknown", "Missing")]
        private class UnknownColumnIndex
        {
            [DbColumn("Id")]
            public int Id { get; set; }
        }

        /// <summary>
        /// An index on a view is rejected.
        /// </summary>
        [DbView("BadView")]
        [DbIndex("IX_OnView", "Id")]
        private class ViewIndex
        {
            [DbColumn("Id")]
            public int Id { get; set; }
        }

        /// <summary>
        /// Text has no StringLength, which makes it a MAX column that cannot be an index key.
        /// </summary>
        [DbTable("BadMax")]
        [DbIndex("IX_OnMax", "Text")]
        private class MaxIndex
        {
            [DbColumn("Text")]
            public string Text { get; set; }
        }

        /// <summary>
        /// "SELEC" makes the view definition invalid, so building the package must fail.
        /// </summary>
        [DbView("Typo", SqlDefinition = "CREATE VIEW [dbo].[Typo] AS SELEC 1 AS [Id]")]
        private class TypoView
        {
            [DbColumn("Id")]
            public int Id { get; set; }
        }

        private static List<Schema> Read() => SchemaGenerator.ReadSchemaFromTypes(new[]
        {
            typeof(Customer), typeof(Order), typeof(Invoice), typeof(CustomerName), typeof(OrderTotal)
        });

        [Fact]
        public void ReadSchemaFromTypes_ReadsTablesViewsColumnsKeysAndIndexes()
        {
            var schemas = Read();
            var customer = schemas.Single(s => s.TABLE_NAME == "Customer");
            var invoice = schemas.Single(s => s.TABLE_NAME == "Invoice");
            var view = schemas.Single(s => s.TABLE_NAME == "CustomerNames");

            // This counts three tables and two views.
            Assert.Equal(5, schemas.Count);
            Assert.Equal(("dbo", "BASE TABLE"), (customer.TABLE_SCHEMA, customer.TABLE_TYPE));
            Assert.Equal("sales", invoice.TABLE_SCHEMA);
            Assert.Equal("VIEW", view.TABLE_TYPE);
            Assert.StartsWith("CREATE VIEW", view.Definition);

            var id = invoice.Fields.Single(f => f.COLUMN_NAME == "InvoiceId");
            Assert.True(id.IsPrimaryKey && id.IsIdentity);
            Assert.Equal(("1000", "10"), (id.IdentitySeed, id.IdentityIncrement));
            var name = customer.Fields.Single(f => f.COLUMN_NAME == "Name");
            // Name has no DbNullable, so it is not nullable.
            Assert.True(name.IsUniCode && !name.IsNullable);
            Assert.Equal(20, name.MaxLength);
            Assert.True(customer.Fields.Single(f => f.COLUMN_NAME == "Balance").IsNullable);
            var credit = customer.Fields.Single(f => f.COLUMN_NAME == "Credit");
            Assert.Equal((12, 2), (credit.DecimalPrecision.Value, credit.DecimalScale.Value));
            // The default is kept as written, quotes included.
            Assert.Equal("'new'", customer.Fields.Single(f => f.COLUMN_NAME == "Status").DefaultValue);

            var foreignKey = invoice.Fields.Single(f => f.COLUMN_NAME == "CustomerId").ForreignKey;
            // Invoice lives in sales, but its key points to Customer in dbo.
            Assert.Equal(("Customer", "dbo", "Id"), (foreignKey.TableName, foreignKey.TableSchema, foreignKey.PropertyName));
            // The Orders child field becomes one link naming the child table and the property.
            var link = Assert.Single(customer.ChildrenLinks);
            Assert.Equal(("Order", "dbo", "Orders"), (link.TABLE_NAME, link.TABLE_SCHEMA, link.PROPERTY_NAME));

            var index = Assert.Single(customer.Indexes);
            // The lower-case "name" and "status" come back as the declared column names.
            Assert.Equal(new[] { "Name" }, index.Columns);
            Assert.Equal(new[] { "Status" }, index.Include);
            Assert.True(index.IsUnique);
        }

        [Theory]
        [InlineData(typeof(UnknownColumnIndex), "IX_Unknown")]
        [InlineData(typeof(ViewIndex), "IX_OnView")]
        [InlineData(typeof(MaxIndex), "IX_OnMax")]
        public void ReadSchemaFromTypes_RejectsIndexesItCannotBuild(Type type, string index)
        {
            // The error message must name the offending index.
            var error = Assert.Throws<InvalidOperationException>(() => SchemaGenerator.ReadSchemaFromTypes(new[] { type }));
            Assert.Contains(index, error.Message);
        }

        [Fact]
        public void GenerateDacpac_WritesSchemasTablesKeysViewsTriggerAndIndex()
        {
            var schemas = Read();
            // No attribute declares triggers, so this one is set on the schema by hand.
            schemas.Single(s => s.TABLE_NAME == "Order").Triggers = new List<SchemaTrigger>
            {
                new SchemaTrigger
                {
                    Name = "TR_Order_Insert",
                    Definition = "CREATE TRIGGER [dbo].[TR_Order_Insert] ON [dbo].[Order] AFTER INSERT AS BEGIN SET NOCOUNT ON; END"
                }
            };
            // A fresh name per run keeps runs from overwriting each other's package.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dacpac");

            PeachDbDeployer.GenerateDacpac(schemas, path);

            using var package = ZipFile.OpenRead(path);
            // The package is a zip file, and its model.xml lists every element by name.
            using var reader = new StreamReader(package.GetEntry("model.xml").Open());
            var model = reader.ReadToEnd();
            foreach (var name in new[]
            {
                "Name=\"[sales]\"", "Name=\"[sales].[Invoice]\"", "Name=\"[dbo].[Customer].[Name]\"",
                "SqlPrimaryKeyConstraint", "SqlForeignKeyConstraint", "Name=\"[dbo].[CustomerNames]\"",
                "Name=\"[dbo].[OrderTotals]\"", "Name=\"[dbo].[TR_Order_Insert]\"", "Name=\"[dbo].[Customer].[IX_Customer_Name]\""
            })
            {
                Assert.Contains(name, model);
            }
            Assert.Contains("<Property Name=\"IdentitySeed\" Value=\"1000\" />", model);
            File.Delete(path);

            // A view the model rejects fails the build instead of leaving the package without it.
            Assert.ThrowsAny<Exception>(() => PeachDbDeployer.GenerateDacpac(SchemaGenerator.ReadSchemaFromTypes(new[] { typeof(TypoView) }), path));
            // The earlier file was deleted, so this proves the failed build wrote nothing at the
            // path.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void GenerateCreateIndexScript_WritesItsOptionsAndRejectsAnIndexWithoutColumns()
        {
            var table = Read().Single(s => s.TABLE_NAME == "Customer");

            var script = PeachDbDeployer.GenerateCreateIndexScript(table, new SchemaIndex
            {
                Name = "IX_A", Columns = new[] { "Name" }, Include = new[] { "Status" }, Filter = "[Balance] IS NOT NULL",
                IsUnique = true, IsClustered = true
            });
            // The order is UNIQUE, CLUSTERED, the key columns, INCLUDE, then WHERE.
            Assert.Equal("CREATE UNIQUE CLUSTERED INDEX [IX_A] ON [dbo].[Customer] ([Name]) INCLUDE ([Status]) WHERE [Balance] IS NOT NULL;", script);
            // Without options the index is non-unique and NONCLUSTERED, and its columns are joined
            // with ", ".
            Assert.Equal("CREATE NONCLUSTERED INDEX [IX_B] ON [dbo].[Customer] ([Name], [Credit]);",
                PeachDbDeployer.GenerateCreateIndexScript(table, new SchemaIndex { Name = "IX_B", Columns = new[] { "Name", "Credit" } }));
            // An index with no columns throws ArgumentException.
            Assert.Throws<ArgumentException>(() => PeachDbDeployer.GenerateCreateIndexScript(table, new SchemaIndex { Name = "IX_C", Columns = new string[0] }));
        }
    }
}
