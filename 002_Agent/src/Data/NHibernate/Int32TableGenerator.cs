using NHibernate.Engine;
using NHibernate.Id;
using System;

namespace Agent.Data.NHibernate
{
    /// <summary>
    /// Wraps the table generator so that integer identifier properties receive Int32 values.
    /// </summary>
    public class Int32TableGenerator : TableGenerator
    {
        public override Task<object> GenerateAsync(ISessionImplementor session, object obj, CancellationToken cancellationToken)
            => Task.FromResult(Generate(session, obj));

        public override object Generate(ISessionImplementor session, object obj)
        {
            // SQLite gives the generator the session's own connection, and Microsoft.Data.Sqlite
            // has no nested transactions: inside an open transaction the work joins it.
            object value;
            if (session.ConnectionManager.IsInActiveTransaction)
            {
                using var command = session.Connection.CreateCommand();
                session.ConnectionManager.CurrentTransaction.Enlist(command);
                lock (this)
                {
                    value = DoWorkInCurrentTransaction(session, session.Connection, command.Transaction);
                }
            }
            else
            {
                value = base.Generate(session, obj);
            }

            // Convert Int64 to Int32 if needed
            if (value is long longValue)
            {
                return IdentifierGeneratorFactory.CreateNumber(longValue, typeof(int));
            }

            return value;
        }
    }
}
