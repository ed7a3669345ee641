using PeachClassFramwork.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Peach.Entity.Framework.Core.Core;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.MSSQL.Core;

namespace Peach.Entity.Framework.MSSQL.Core
{
	public static class SchemaGenerator
	{
		/// <summary>
		/// Generates Schema list from your PEC (Peach Entities Context) classes.
		/// </summary>
		public static List<Schema> ReadSchemaFromTypes(IEnumerable<Type> types)
		{
			// The key is schema plus name, compared without case, so classes that map to the same
			// table merge into one entry, and the first class sets the type, class name and view
			// definition.
			var schemas = new Dictionary<string, Schema>(StringComparer.OrdinalIgnoreCase);

			foreach (var type in types)
			{
				var tableAttr = type.GetCustomAttribute<DbTableAttribute>();
				var viewAttr = type.GetCustomAttribute<DbViewAttribute>();

				if (tableAttr == null && viewAttr == null) continue;

				string tableName = tableAttr?.Name ?? viewAttr?.Name;
				string tableType = (tableAttr != null) ? "BASE TABLE" : "VIEW";

				// Read the schema name from [DbSchema], defaulting to dbo.
				string tableSchema = SchemaOf(type);

				// Create Schema Entry
				string key = tableSchema + "." + tableName;
				if (!schemas.TryGetValue(key, out var tableSchemaObj))
				{
					tableSchemaObj = new Schema
					{
						TABLE_NAME = tableName,
						TABLE_SCHEMA = tableSchema,
						TABLE_TYPE = tableType,
						CLASS_NAME = type.Name,
						Fields = new List<SchemaField>(),
						ChildrenLinks = new List<PeachEntityFramework.ContextGenerator.Core.SchemaLink>()
					};

					// Capture the definition for Views
					if (tableType == "VIEW")
					{
						tableSchemaObj.Definition = viewAttr.SqlDefinition;
					}

					schemas[key] = tableSchemaObj;
				}

				// Capture Columns
				foreach (var prop in type.GetProperties())
				{
					// Columns
					var colAttr = prop.GetCustomAttribute<DbColumnAttribute>();
					if (colAttr != null)
					{
						// A column name already on the table, in any case, is skipped, so the
						// first property that declares it wins, even when it comes from another
						// class.
						if (tableSchemaObj.Fields.Any(f => f.COLUMN_NAME.Equals(colAttr.Name, StringComparison.OrdinalIgnoreCase))) continue;

						bool isPrimaryKey = prop.IsDefined(typeof(PrimaryKeyAttribute));
						bool isUnicode = prop.IsDefined(typeof(Unicode));
						var identityAttr = prop.GetCustomAttribute<IdentityAttribute>();
						var lenAttr = prop.GetCustomAttribute<StringLengthAttribute>();
						bool isNullable = prop.IsDefined(typeof(DbNullableAttribute));
						var decimalAttr = prop.GetCustomAttribute<DecimalAttribute>();
						string clean = colAttr.DefaultValue;
						// "IDENTITY" as a default is cleared in any case, since identity comes
						// from [Identity] rather than a default.
						if (string.Equals(clean, "IDENTITY", StringComparison.OrdinalIgnoreCase)) clean = "";

						var fieldMetaData = new SchemaField(tableSchemaObj)
						{
							COLUMN_NAME = colAttr.Name,
							ProperType = prop.PropertyType,
							IsNullable = isNullable, // if the attribute is there, it's NULL
							IsIdentity = identityAttr != null,
							IdentitySeed = identityAttr?.Seed ?? "",
							IdentityIncrement = identityAttr?.Increment ?? "",
							MaxLength = lenAttr?.MaximumLength ?? 0,
							IsPrimaryKey = isPrimaryKey,
							DefaultValue = clean,
							IsUniCode = isUnicode
						};

						if (decimalAttr != null)
						{
							fieldMetaData.DecimalPrecision = decimalAttr.Precision;
							fieldMetaData.DecimalScale = decimalAttr.Scale;
						}

						// Native C# Generic Check
						// We look for any attribute that is a Generic Type Definition of ForeignKeyAttribute<T>
						var foreignAttrObj = prop.GetCustomAttributes()
							 .FirstOrDefault(a => a.GetType().IsGenericType &&
															 a.GetType().GetGenericTypeDefinition() == typeof(ForeignKeyAttribute<>));

						if (foreignAttrObj != null)
						{
							// Extract 'T' from ForeignKeyAttribute<T>
							Type pointingClass = foreignAttrObj.GetType().GetGenericArguments()[0];
							// The target table falls back to the class name when it has no
							// [DbTable], the same rule used for child links.
							string targetTable = pointingClass.GetCustomAttribute<DbTableAttribute>()?.Name ?? pointingClass.Name;

							// Cast back to non-generic to access ReferenceProperty
							var baseFk = foreignAttrObj as PeachEntityFramework.ContextGenerator.Core.Attributes.ForeignKeyAttribute;

							// An attribute that does not derive from the non-generic
							// ForeignKeyAttribute adds no key, and the column is added anyway.
							if (baseFk != null)
							{
								var targetSchema = SchemaOf(pointingClass);
								fieldMetaData.ForreignKey = new PeachEntityFramework.ContextGenerator.Core.SchemaForeignField
								{
									TableName = targetTable,
									TableSchema = targetSchema,
									PropertyName = baseFk.Field
								};
							}
						}

						tableSchemaObj.Fields.Add(fieldMetaData);
					}

					// Children Attribute
					var childAttr = prop.GetCustomAttribute<ChildFieldAttribute>();
					if (childAttr != null)
					{
						Type childrenType = prop.PropertyType;

						// If List<T>, get T
						if (childrenType.IsGenericType &&
							 childrenType.GetGenericTypeDefinition() == typeof(List<>))
						{
							// Only List<T> is unwrapped; arrays and other collections keep their
							// own type as the child type.
							childrenType = childrenType.GetGenericArguments()[0];
						}

						// Get child table name
						string childTableName = childrenType.GetCustomAttribute<DbTableAttribute>()?.Name
							?? childrenType.Name;
						if (!tableSchemaObj.ChildrenLinks.Any(c => c.PROPERTY_NAME == prop.Name))
						{
							tableSchemaObj.ChildrenLinks.Add(new PeachEntityFramework.ContextGenerator.Core.SchemaLink
							{
								CLASS_NAME = childrenType.Name,
								TABLE_NAME = childTableName,
								TABLE_SCHEMA = SchemaOf(childrenType),
								PROPERTY_NAME = prop.Name
							});
						}
					}
				}

				// Capture indexes after the columns so ResolveAndValidateIndexes can validate column names against
				// the real field list.
				foreach (var indexAttr in type.GetCustomAttributes<DbIndexAttribute>())
				{
					// An index name already on the table, in any case, is skipped. Since this runs
					// for every class that maps to the table, the first declaration wins.
					if (tableSchemaObj.Indexes.Any(i => string.Equals(i.Name, indexAttr.Name, StringComparison.OrdinalIgnoreCase))) continue;
					tableSchemaObj.Indexes.Add(new SchemaIndex
					{
						Name = indexAttr.Name,
						Columns = indexAttr.Columns ?? new string[0],
						IsUnique = indexAttr.IsUnique,
						Filter = indexAttr.Filter,
						Include = indexAttr.Include,
						IsClustered = indexAttr.IsClustered
					});
				}
			}
			List<Schema> result = schemas.Values.ToList();
			// Validate [DbIndex] column names against the full schema set.
			ResolveAndValidateIndexes(result);
			return result;
		}

		/// <summary>
		/// "[DbIndex] takes COLUMN names, not property names" is the most common reason a generated index
		/// fails with "The column named 'X' does not exist in the target table." Validating here, at
		/// schema-generation time, turns that into an error naming the exact index and the exact column.
		/// A [DbIndex] on a view is rejected outright: indexed views need "WITH SCHEMABINDING" plus a
		/// unique clustered index, which [DbIndex] does not generate. Key columns that map to (MAX) are
		/// rejected too, and every column name is rewritten to its declared casing.
		/// </summary>
		private static void ResolveAndValidateIndexes(IEnumerable<Schema> schemas)
		{
			foreach (var schema in schemas)
			{
				foreach (var schemaIndex in schema.Indexes)
				{
					if (string.IsNullOrWhiteSpace(schemaIndex.Name))
					{
						throw new InvalidOperationException($"[DbIndex] on '{schema.CLASS_NAME}' has no index name.");
					}
					if (schemaIndex.Columns == null || schemaIndex.Columns.Length == 0)
					{
						throw new InvalidOperationException($"[DbIndex(\"{schemaIndex.Name}\")] on '{schema.CLASS_NAME}' names no key columns.");
					}
					// Views are rejected after the name and column checks, so a nameless or empty
					// index on a view reports that problem first.
					if (schema.TABLE_TYPE != "BASE TABLE")
					{
						throw new InvalidOperationException(
							$"[DbIndex(\"{schemaIndex.Name}\")] on '{schema.CLASS_NAME}' is not a table - indexed views need " +
							$"WITH SCHEMABINDING and a unique clustered index, which [DbIndex] does not generate.");
					}

					var unknown = schemaIndex.Columns
						.Concat(schemaIndex.Include ?? new string[0])
						.Where(c => !schema.Fields.Any(f => string.Equals(f.COLUMN_NAME, c, StringComparison.OrdinalIgnoreCase)))
						.ToList();
					if (unknown.Any())
					{
						throw new InvalidOperationException(
							$"[DbIndex(\"{schemaIndex.Name}\")] on '{schema.CLASS_NAME}' references column(s) [{string.Join(", ", unknown)}] " +
							$"that [{schema.TABLE_NAME}] does not declare. [DbIndex] takes COLUMN names (the names given to " +
							$"[DbColumn]), not property names. Declared columns: [{string.Join(", ", schema.Fields.Select(f => f.COLUMN_NAME))}].");
					}

					var tooLongForAnIndex = schemaIndex.Columns
						.Select(c => schema.Fields.First(f => string.Equals(f.COLUMN_NAME, c, StringComparison.OrdinalIgnoreCase)))
						.Where(f => f.MaxLength <= 0 && PeachEntityFramework.MSSQL.Core.MSSQLDataTableHelper.GetSqlType(f).EndsWith("(MAX)", StringComparison.OrdinalIgnoreCase))
						.Select(f => f.COLUMN_NAME)
						.ToList();
					if (tooLongForAnIndex.Any())
					{
						throw new InvalidOperationException(
							$"[DbIndex(\"{schemaIndex.Name}\")] on '{schema.CLASS_NAME}' keys on column(s) [{string.Join(", ", tooLongForAnIndex)}], " +
							$"which map to (MAX) and cannot be index key columns. Give them a [StringLength(n)].");
					}

					// Swap each name for its declared casing so the generated CREATE INDEX DDL
					// references the real column.
					schemaIndex.Columns = schemaIndex.Columns.Select(c => Declared(schema, c)).ToArray();
					if (schemaIndex.Include != null)
					{
						schemaIndex.Include = schemaIndex.Include.Select(c => Declared(schema, c)).ToArray();
					}
				}
			}
		}

		private static string Declared(Schema schema, string columnName)
		{
			// This throws if the column is not declared, so it is only called after the
			// unknown-column check.
			return schema.Fields.First(f => string.Equals(f.COLUMN_NAME, columnName, StringComparison.OrdinalIgnoreCase)).COLUMN_NAME;
		}

		/// <summary>
		/// Reads the schema name off [DbSchema] on an entity class, defaulting to dbo.
		/// </summary>
		internal static string SchemaOf(Type type)
		{
			string declared = type.GetCustomAttribute<DbSchemaAttribute>()?.Name;
			// A blank or whitespace schema name counts as missing, so it becomes dbo.
			return string.IsNullOrWhiteSpace(declared) ? "dbo" : declared;
		}

		private static bool IsNullable(Type type)
		{
			if (!type.IsValueType) return true;                // reference type → nullable
			if (Nullable.GetUnderlyingType(type) != null)
				return true;                                   // Nullable<T> → nullable
			return false;                                      // normal value type → not nullable
		}

	}
}
