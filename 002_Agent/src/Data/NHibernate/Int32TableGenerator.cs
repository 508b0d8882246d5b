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
        public override object Generate(ISessionImplementor session, object obj)
        {
            var value = base.Generate(session, obj);

            // Convert Int64 to Int32 if needed
            if (value is long longValue)
            {
                return IdentifierGeneratorFactory.CreateNumber(longValue, typeof(int));
            }

            return value;
        }
    }
}
