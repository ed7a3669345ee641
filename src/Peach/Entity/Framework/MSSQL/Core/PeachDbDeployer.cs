using Peach.Entity.Framework.Core.Core;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using PeachClassFramwork.Core;
using PeachEntityFramework.MSSQL.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Peach.Entity.Framework.MSSQL.Core
{
	public class PeachDbDeployer
	{
		/// <summary>
		/// With drop false, objects, indexes, constraints, statistics, triggers and extended
		/// properties that exist only in the target are left alone; with true they are dropped.
		/// Data loss never blocks the deployment.
		/// </summary>
		public static DacDeployOptions CreateDeployOptions(bool drop)
		{
			return new DacDeployOptions
			{
				BlockOnPossibleDataLoss = false,    // Do not stop if data loss is detected
				GenerateSmartDefaults = true,      // Adds default values for NOT NULL columns
				DropObjectsNotInSource = drop,      // If false, it keeps extra objects in DB but ignores them
				DropIndexesNotInSource = drop,      // If false, only updates existing indexes
				DropConstraintsNotInSource = drop,  // If false, keeps extra constraints
				DropStatisticsNotInSource = drop,   // Keeps db statistics objects
				DropDmlTriggersNotInSource = drop,  // Keeps database Triggers
				DropExtendedPropertiesNotInSource = drop
			};
		}

		// --- Deployment Methods ---
		/// <summary>
		/// Deploys a Dacpac built from a list of schema data to a target database and can create new
		/// databases if it doesnt already exist by setting the options parameter
		/// The database should be passed [master].{database name you need here}
		/// </summary>
		public static void DeployDacpac(string connectionString, string targetDatabaseName, string dacpacPath, bool drop = false)
		{
			DeployDacpac(connectionString, targetDatabaseName, dacpacPath, CreateDeployOptions(drop));
		}

		/// <summary>
		/// Deploys a Dacpac built from a list of schema data to a target database and can create new
		/// databases if it doesnt already exist by setting the options parameter
		/// The database should be passed [master].{database name you need here}
		/// </summary>
		public static void DeployDacpac(string connectionString, string targetDatabaseName, string dacpacPath, DacDeployOptions options)
		{
			Console.WriteLine($"Starting deployment to {targetDatabaseName}...");

			// Message and progress handlers are attached per call, so each call uses a new
			// DacServices instance and no handler is attached twice.
			DacServices dacServices = new DacServices(connectionString);

			// Load the package to deploy
			using (DacPackage package = DacPackage.Load(dacpacPath))
			{
				dacServices.Message += (sender, e) => Console.WriteLine($"[DAC]: {e.Message}");
				dacServices.ProgressChanged += (sender, e) => Console.WriteLine($"[Progress]: {e.Status} {e.Message}");

				try
				{
					// Perform the deployment
					dacServices.Deploy(package, targetDatabaseName, true, options);

					Console.WriteLine("Deployment Successful!");
				}
				catch (DacServicesException dacServicesException)
				{
					Console.WriteLine("Deployment Failed: " + dacServicesException.Message);
					foreach (var msg in dacServicesException.Messages)
					{
						Console.WriteLine($" - {msg.Message}");
					}
					// The error is logged first and then rethrown, so callers still see the
					// failure.
					throw; // Re-throw to allow caller to check for exception
				}
			}
		}

		/// <summary>
		/// Generates a dacpac from the PeachClassFramework  schema format. deploy options can take allot of variety because alot
		/// of db's dont use the standard Dbo and can't be deployed. 
		/// </summary>
		/// <param name="outputPath">Full file path to the Dacpac</param>
		public static void GenerateDacpac(List<PeachClassFramwork.Core.Schema> data, string outputPath)
		{
			// SSDT needs to understand the scope. Version 160 = SQL 2022 / Azure
			using (TSqlModel model = new TSqlModel(SqlServerVersion.Sql160, new TSqlModelOptions()))
			{
				// 1. Add Schemas first (e.g. "Sales", "HumanResources")
				var distinctSchemas = data
					.Select(x => x.TABLE_SCHEMA)
					.Where(x => !string.IsNullOrWhiteSpace(x) && !x.Equals("dbo", StringComparison.OrdinalIgnoreCase))
					.Distinct(StringComparer.OrdinalIgnoreCase);

				// Schemas are created before any table so that CREATE TABLE in a non-dbo schema
				// resolves; dbo already exists and is skipped.
				foreach (var schemaName in distinctSchemas)
				{
					model.AddObjects($"CREATE SCHEMA [{schemaName}];");
				}

				// 2. Add Tables and Views
				foreach (var item in data)
				{
					try
					{
						string scriptToAdd = "";

						// Determine if it is a Base Table or View based on your core schema
						if (item.TABLE_TYPE == "BASE TABLE")
						{
							scriptToAdd = GenerateCreateTableScript(item);
						}
						else if (item.TABLE_TYPE == "VIEW")
						{
							// Use definition if available, otherwise generate stub
							// Stubs are safer for initial builds to avoid "invalid object name" errors if dependencies map isn't perfect.
							scriptToAdd = !string.IsNullOrEmpty(item.Definition)
									? item.Definition
									: GenerateCreateViewScript(item);
						}

						if (!string.IsNullOrWhiteSpace(scriptToAdd))
						{
							model.AddObjects(scriptToAdd);
						}
						if (item.Triggers != null && item.Triggers.Any())
						{
							foreach (var trig in item.Triggers)
							{
								if (!string.IsNullOrWhiteSpace(trig.Definition))
								{
									model.AddObjects(trig.Definition);
									Console.WriteLine($"[Model Builder]: Added Trigger '{trig.Name}' to '{item.TABLE_NAME}'");
								}
							}
						}
					}
					catch (Exception ex)
					{
						// A table, view or trigger that fails to build is logged and fails the
						// package, so no deploy with drop removes the real object for its absence.
						Console.WriteLine($"{item.CLASS_NAME} broke {ex.Message}");
						throw;
					}
				}

				// Indexes are deliberately added after every table and view has been. A
				// nonclustered table index is independent of everything else; an indexed VIEW's
				// unique clustered index needs the view already in the model.
				foreach (var table in data)
				{
					// A table with a null index list is skipped; an empty one adds nothing.
					if (table.Indexes == null) continue;
					foreach (var index in table.Indexes)
					{
						model.AddObjects(GenerateCreateIndexScript(table, index));
						Console.WriteLine($"[Model Builder]: Added Index '{index.Name}' to '{table.TABLE_NAME}'");
					}
				}

				// 3. Build the DACPAC
				DacPackageExtensions.BuildPackage(outputPath, model, new PackageMetadata());
			}
			Console.WriteLine("Successfully created DACPAC: " + outputPath);
		}
		/// <summary>
		/// Returns true if the target database needs changing.
		/// </summary>
		public static bool IsDeploymentNeeded(string connectionString, string targetDatabase, string dacpacPath, bool drop = false)
		{
			DacServices dacServices = new DacServices(connectionString);

			// Load the package to deploy
			using (DacPackage package = DacPackage.Load(dacpacPath))
			{
				// The report uses the same options as deployment, so a database with extra objects
				// counts as up to date when drop is false.
				DacDeployOptions options = CreateDeployOptions(drop);

				try
				{
					string report = dacServices.GenerateDeployReport(package, targetDatabase, options);

					// Parse the XML Report
					// We look for specific "Operations". If the list is empty, the DB is in sync.
					XDocument doc = XDocument.Parse(report);

					// The report structure is: <DeploymentReport> -> <Operations> -> <Operation>
					// If there are no operations, there are no changes.
					bool changes = doc.Descendants().Any(x => x.Name.LocalName == "Operation");

					// Log for debugging
					if (changes)
						Console.WriteLine($"[Check]: Changes detected for {targetDatabase}.");
					else
						Console.WriteLine($"[Check]: Database is up to date.");

					return changes;
				}
				catch (DacServicesException)
				{
					// If generating the report fails (e.g., connectivity issues or schema mismatch errors), 
					// it is safer to assume deployment is needed.
					return true;
				}
			}
		}

		// --- SQL Helpers ---
		private static string GenerateCreateTableScript(PeachClassFramwork.Core.Schema table)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"CREATE TABLE [{table.TABLE_SCHEMA}].[{table.TABLE_NAME}] (");

			var pks = new List<string>();
			var defs = new List<string>();

			foreach (var col in table.Fields)
			{
				// 1. Define Name and Type
				var parts = new List<string> { $"[{col.COLUMN_NAME}]" };

				string sqlType = MSSQLDataTableHelper.GetSqlType(col);

				// Replace 'MAX' with the Max Length if one is set
				if (col.MaxLength > 0) sqlType = sqlType.Replace("MAX", col.MaxLength.ToString());

				// Handle Unicode for Strings (N)
				if (col.IsUniCode) sqlType = "N" + sqlType;

				parts.Add(sqlType);

				// 2. Nullability
				parts.Add(col.IsNullable ? "NULL" : "NOT NULL");

				// 3. Identity (Right after null/not null usually)
				if (col.IsIdentity)
				{
					// A blank seed or increment is 1.
					string seed = string.IsNullOrWhiteSpace(col.IdentitySeed) ? "1" : col.IdentitySeed;
					string increment = string.IsNullOrWhiteSpace(col.IdentityIncrement) ? "1" : col.IdentityIncrement;
					parts.Add($"IDENTITY({seed},{increment})");
				}

				// 4. Default Value
				if (!string.IsNullOrWhiteSpace(col.DefaultValue) &&
					 col.DefaultValue != "IDENTITY" &&
					 !col.IsIdentity)
				{
					string val = col.DefaultValue;
					// The paren check needs only one side, so "(a) + (b)" passes unwrapped, while
					// a bare value like 0 becomes "(0)".
					if (!val.StartsWith("(") && !val.EndsWith(")")) val = $"({val})";
					parts.Add($"DEFAULT {val}");
				}

				defs.Add(string.Join(" ", parts));
				if (col.IsPrimaryKey) pks.Add($"[{col.COLUMN_NAME}]");
			}

			sb.AppendLine(string.Join("," + Environment.NewLine, defs));

			if (pks.Any())
			{
				// Every key column goes into one composite key named after the table only, so two
				// tables with the same name in different schemas get the same constraint name.
				sb.AppendLine($", CONSTRAINT [PK_{table.TABLE_NAME}] PRIMARY KEY ({string.Join(", ", pks)})");
			}

			// Generate Foreign Keys
			foreach (var col in table.Fields.Where(x => x.ForreignKey != null))
			{
				// We construct a unique name for the constraint
				string fkName = $"FK_{table.TABLE_NAME}_{col.COLUMN_NAME}_{col.ForreignKey.TableName}";

				// A foreign key with no schema of its own falls back to this table's schema, not
				// dbo.
				sb.AppendLine($", CONSTRAINT [{fkName}] FOREIGN KEY ([{col.COLUMN_NAME}]) REFERENCES [{(string.IsNullOrEmpty(col.ForreignKey.TableSchema) ? table.TABLE_SCHEMA : col.ForreignKey.TableSchema)}].[{col.ForreignKey.TableName}] ([{col.ForreignKey.PropertyName}])");
			}

			sb.AppendLine(");");
			return sb.ToString();
		}

		/// <summary>
		/// Builds the CREATE INDEX statement for DbIndexAttribute. Key and included columns are
		/// bracket-quoted here and joined. Filter is trusted SQL text in the same sense as a
		/// class-level [DbView] definition - a compile-time constant, not row data.
		/// </summary>
		public static string GenerateCreateIndexScript(PeachClassFramwork.Core.Schema table, SchemaIndex index)
		{
			// This repeats the key-column check from schema generation so that an index built by
			// hand with no columns fails before reaching the model.
			if (index.Columns == null || index.Columns.Length == 0)
			{
				throw new ArgumentException($"Index '{index.Name}' on '{table.TABLE_NAME}' has no key columns.", nameof(index));
			}

			StringBuilder sb = new StringBuilder("CREATE ");
			if (index.IsUnique)
			{
				sb.Append("UNIQUE ");
			}
			sb.Append(index.IsClustered ? "CLUSTERED " : "NONCLUSTERED ");
			sb.Append($"INDEX [{index.Name}] ON [{table.TABLE_SCHEMA}].[{table.TABLE_NAME}] ");
			sb.Append($"({string.Join(", ", index.Columns.Select(c => $"[{c}]"))})");

			if (index.Include != null && index.Include.Length > 0)
			{
				sb.Append($" INCLUDE ({string.Join(", ", index.Include.Select(c => $"[{c}]"))})");
			}
			if (!string.IsNullOrWhiteSpace(index.Filter))
			{
				// The filter is appended as raw SQL, with no quoting or checks.
				sb.Append($" WHERE {index.Filter}");
			}

			sb.Append(";");
			return sb.ToString();
		}

		/// <summary>
		/// Builds a stub view that returns each column as a NULL cast to its SQL type.
		/// </summary>
		private static string GenerateCreateViewScript(PeachClassFramwork.Core.Schema view)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"CREATE VIEW [{view.TABLE_SCHEMA}].[{view.TABLE_NAME}] AS");

			// Safe simple SELECT
			sb.AppendLine("SELECT ");

			var columns = view.Fields.Select(col =>
			{
				string sqlType = MSSQLDataTableHelper.GetSqlType(col);
				// Each column is a typed NULL, so the view exposes the right names and types with
				// no source tables to depend on.
				return $"CAST(NULL AS {sqlType}) AS [{col.COLUMN_NAME}]";
			});

			sb.AppendLine(string.Join("," + Environment.NewLine, columns));
			// The derived table gives the SELECT a FROM clause, so the stub stays a valid view
			// with one row of NULLs until the real definition replaces it.
			sb.AppendLine("FROM (SELECT 1 as [Dummy]) as [DummyTable]");

			return sb.ToString();
		}
	}
}
