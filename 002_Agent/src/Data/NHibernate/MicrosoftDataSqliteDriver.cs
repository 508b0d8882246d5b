using System.Data.Common;
using Microsoft.Data.Sqlite;
using NHibernate.Driver;

namespace Agent.Data.NHibernate;

/// <summary>
/// NHibernate driver for Microsoft.Data.Sqlite (NHibernate ships one only for System.Data.SQLite).
/// </summary>
public class MicrosoftDataSqliteDriver : DriverBase
{
    public override DbConnection CreateConnection() => new SqliteConnection();

    public override DbCommand CreateCommand() => new SqliteCommand();

    public override bool UseNamedPrefixInSql => true;

    public override bool UseNamedPrefixInParameter => true;

    public override string NamedPrefix => "@";

    public override bool SupportsMultipleOpenReaders => false;

    public override bool SupportsMultipleQueries => true;

    public override bool SupportsNullEnlistment => false;
}
