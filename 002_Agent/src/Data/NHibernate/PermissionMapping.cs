/*
 * Maps Permission to the "permissions" table. It sets column names, lengths and nullability,
 * stores timestamps as UTC, and enables read-write second-level caching. On SQLite,
 * NHibernateSessionProvider turns the sequence generator into a table-based generator whose table
 * name is built from this sequence name.
 */
using NHibernate;
using NHibernate.Id;
using Microsoft.Data.Sqlite;
using Agent.Services;
using System.Data.Common;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Cfg.MappingSchema;

namespace Agent.Data.NHibernate;

public class PermissionMapping : global::NHibernate.Mapping.ByCode.Conformist.ClassMapping<Permission>
{
    public PermissionMapping()
    {
        Table("permissions");
        Id(x => x.Id, map =>
        {
            map.Column("id");
            // On PostgreSQL, ids come from "permissions_id_seq"; on SQLite, that name becomes the
            // table "permissions_id_seq_table".
            map.Generator(global::NHibernate.Mapping.ByCode.Generators.Sequence, g => g.Params(new { sequence = "permissions_id_seq" }));
            // An Id of 0 marks an entity as new, so saving it inserts a row and assigns a
            // generated id.
            map.UnsavedValue(0);
        });
        Property(x => x.ToolName, map => { map.Column("toolname"); map.NotNullable(true); map.Length(100); });
        Property(x => x.Command, map => { map.Column("command"); map.NotNullable(true); map.Length(500); });
        Property(x => x.Allowed, map => { map.Column("allowed"); });
        // Values are stored and loaded as UTC timestamps.
        Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
        Property(x => x.UpdatedAt, map => { map.Column("updatedat"); map.Type(NHibernateUtil.UtcDateTime); });
        // This cache takes part in the second-level cache set up by NHibernateSessionProvider and
        // is cleared by its EvictAll.
        Cache(c => c.Usage(global::NHibernate.Mapping.ByCode.CacheUsage.ReadWrite));
    }
}
