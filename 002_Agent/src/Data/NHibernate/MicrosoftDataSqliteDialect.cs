/*
 * SQLite dialect whose schema inspection goes through MicrosoftDataSqliteSchema instead of the
 * base reader.
 */
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using System.Data.Common;

namespace Agent.Data.NHibernate
{
	public class MicrosoftDataSqliteDialect : SQLiteDialect
	{
		public override IDataBaseSchema GetDataBaseSchema(DbConnection connection)
		{
			return new MicrosoftDataSqliteSchema(connection);
		}
	}
}
