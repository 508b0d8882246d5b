using NHibernate.Dialect.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Agent.Data.NHibernate
{
	public class MicrosoftDataSqliteSchema : AbstractDataBaseSchema
	{
		public MicrosoftDataSqliteSchema(DbConnection connection)
			: base(connection)
		{
		}

		/// <summary>
		/// Table lookups use the bare name, matching the empty catalog and schema that GetTables
		/// reports.
		/// </summary>
		public override bool UseDialectQualifyInsteadOfTableName => false;

		public override DataTable GetTables(string catalog, string schemaPattern, string tableNamePattern, string[] types)
		{
			DataTable tables = Table("TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME");
			using DbDataReader reader = Read("SELECT name FROM sqlite_master WHERE type IN ('table', 'view')");

			while (reader.Read())
			{
				string tableName = reader.GetString(0);
				// A null pattern keeps every table and view; otherwise only a name equal to the
				// pattern, ignoring case, is kept, with no wildcard support.
				if (tableNamePattern == null || tableName.Equals(tableNamePattern, StringComparison.InvariantCultureIgnoreCase))
				{
					tables.Rows.Add(string.Empty, string.Empty, tableName);
				}
			}

			return tables;
		}

		public override ITableMetadata GetTableMetadata(DataRow rs, bool extras)
		{
			return new SQLiteTableMetaData(rs, this, extras);
		}

		public override DataTable GetColumns(string catalog, string schemaPattern, string tableNamePattern, string columnNamePattern)
		{
			DataTable columns = Table("COLUMN_NAME", "DATA_TYPE", "IS_NULLABLE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION");
			if (string.IsNullOrEmpty(tableNamePattern))
				return columns;

			using DbDataReader reader = Read($"PRAGMA table_info(\"{Escape(tableNamePattern)}\")");
			while (reader.Read())
			{
				string columnName = reader.GetString(1);
				if (columnNamePattern == null || columnName.Equals(columnNamePattern, StringComparison.InvariantCultureIgnoreCase))
				{
					string dataType = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
					bool notNull = reader.GetInt64(3) != 0;
					columns.Rows.Add(columnName, dataType, notNull ? "NO" : "YES", DBNull.Value, DBNull.Value);
				}
			}

			return columns;
		}

		public override DataTable GetIndexInfo(string catalog, string schemaPattern, string tableName)
		{
			DataTable indexes = Table("INDEX_NAME");
			if (string.IsNullOrEmpty(tableName))
				return indexes;

			using DbDataReader reader = Read($"PRAGMA index_list(\"{Escape(tableName)}\")");
			while (reader.Read())
			{
				// Ordinal 1 of index_list is the index name; every index of the table is listed,
				// including ones SQLite creates automatically.
				indexes.Rows.Add(reader.GetString(1));
			}

			return indexes;
		}

		public override DataTable GetIndexColumns(string catalog, string schemaPattern, string tableName, string indexName)
		{
			DataTable columns = Table("COLUMN_NAME");
			if (string.IsNullOrEmpty(indexName))
				return columns;

			using DbDataReader reader = Read($"PRAGMA index_info(\"{Escape(indexName)}\")");
			while (reader.Read())
			{
				// Index_info leaves the name null for expression columns, and those are skipped.
				if (!reader.IsDBNull(2))
					columns.Rows.Add(reader.GetString(2));
			}

			return columns;
		}

		public override DataTable GetForeignKeys(string catalog, string schema, string table)
		{
			return Table("CONSTRAINT_NAME");
		}

		public override ISet<string> GetReservedWords()
		{
			return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		private DbDataReader Read(string commandText)
		{
			DbCommand command = Connection.CreateCommand();
			command.CommandText = commandText;
			return command.ExecuteReader();
		}

		private static DataTable Table(params string[] columns)
		{
			DataTable table = new DataTable();
			foreach (string column in columns)
			{
				table.Columns.Add(column, typeof(string));
			}

			return table;
		}

		private static string Escape(string identifier)
		{
			return identifier.Replace("\"", "\"\"");
		}
	}
}
