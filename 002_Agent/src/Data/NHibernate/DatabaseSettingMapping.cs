/*
 * Maps the DatabaseSetting entity onto the databasesettings table by code, giving it a
 * sequence-generated id, a unique bounded key, an unbounded text value with a short type tag, two
 * UTC timestamp columns and read-write second-level caching.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using System;

namespace Agent.Data.NHibernate
{
    public class DatabaseSettingMapping : ClassMapping<DatabaseSetting>
    {
        public DatabaseSettingMapping()
        {
            Table("databasesettings");
            Id(x => x.Id, map => 
            {
                map.Column("id");
                // New ids are drawn from the databasesettings_id_seq sequence rather than assigned
                // by the table.
                map.Generator(Generators.Sequence, g => 
                g.Params(new { sequence = "databasesettings_id_seq" }));
                // An entity whose Id is still 0 counts as transient, so saving it inserts a row
                // instead of updating one.
                map.UnsavedValue(0);
            });
            Property(x => x.Key, map => 
            {
                map.Column("key");
                map.NotNullable(true);
                map.Length(255);
                // A schema built from this mapping puts a unique constraint on key, so two
                // settings cannot share one.
                map.Unique(true);
            });
            Property(x => x.Value, map => 
            {
                map.Column("value");
                map.NotNullable(true);
                map.Type(NHibernateUtil.StringClob);
            });
            Property(x => x.ValueType, map => 
            {
                map.Column("valuetype");
                map.NotNullable(true);
                map.Length(50);
            });
            Property(x => x.CreatedAt, map => 
            {
                map.Column("createdat");
                map.Type(NHibernateUtil.UtcDateTime);
            });
            Property(x => x.UpdatedAt, map => 
            {
                map.Column("updatedat");
                map.Type(NHibernateUtil.UtcDateTime);
            });
            Cache(c => 
            {
                c.Usage(CacheUsage.ReadWrite);
            });

        }
    }
}
