/*
 * Builds one NHibernate session factory per instance from a connection string and serves sessions
 * from it. The constructor picks the backend from the connection string's text.
 * CreateConfiguration then chooses the PostgreSQL or SQLite dialect and driver, turns on the
 * second-level and query caches, and loads by-code mappings from the assembly that holds
 * ChatMapping. For SQLite it also rewrites sequence id generators into table-based ones. The
 * eviction methods clear cached entities and queries, and Dispose releases the factory once.
 */
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Driver;
using NHibernate.Dialect;
using System.Reflection;

namespace Agent.Data.NHibernate;

public class NHibernateSessionProvider : ISessionProvider, IDisposable
{
    private bool _disposed;
    private readonly ISessionFactory _sessionFactory;
    private readonly string _connectionString;
    private readonly bool _usePostgres;

    public NHibernateSessionProvider(string connectionString)
    {
        _connectionString = connectionString;
        // These are case-sensitive text checks: "Host=localhost;Database=agent" or any
        // "Server=..." string selects PostgreSQL, while "Data Source=agent.db" falls through to
        // SQLite.
        _usePostgres = connectionString.StartsWith("Host=") ||
                       connectionString.StartsWith("Server=") ||
                       connectionString.Contains("postgresql");

        _sessionFactory = BuildSessionFactory();
    }

    private ISessionFactory BuildSessionFactory()
    {
        return CreateConfiguration(_connectionString, _usePostgres).BuildSessionFactory();
    }

    /// <summary>
    /// The configuration of the runtime session factory; SchemaUpdateHelper builds the schema from
    /// the same one.
    /// </summary>
    internal static Configuration CreateConfiguration(string _connectionString, bool _usePostgres)
    {
        var cfg = new Configuration();

        cfg.DataBaseIntegration(x =>
        {
            x.ConnectionString = _connectionString;

            if (_usePostgres)
            {
                x.Dialect<PostgreSQLDialect>();
                x.Driver<NpgsqlDriver>();
            }
            else
            {
                x.Dialect<MicrosoftDataSqliteDialect>();
                x.Driver<MicrosoftDataSqliteDriver>();
            }

            x.LogSqlInConsole = false;
        });

        if (!_usePostgres)
        {
            // For SQLite, turns off NHibernate's reserved-word handling for identifiers when it
            // builds the schema.
            cfg.SetProperty("hbm2ddl.keywords", "none");
        }

        // The in-box cache provider (NHibernate.Caches.CoreMemoryCache is not served by NuGet).
        cfg.SetProperty("cache.provider_class", "NHibernate.Cache.HashtableCacheProvider, NHibernate");
        // Entities are cached only if their mapping declares a cache usage, as PermissionMapping
        // does.
        cfg.SetProperty("cache.use_second_level_cache", "true");
        cfg.SetProperty("cache.use_query_cache", "true");
        cfg.SetProperty("cache.query_cache_factory", "NHibernate.Cache.StandardQueryCacheFactory, NHibernate");
        // Expiration is given in seconds, so 3600 means cached entries live for one hour.
        cfg.SetProperty("cache.default_expiration", "3600");
        cfg.SetProperty("cache.use_minimal_puts", "false");
        // With the "web" context, GetCurrentSession binds the session to the current HTTP context
        // rather than to a thread.
        cfg.SetProperty("current_session_context_class", "web");
        // The factory never creates or alters tables itself; schema changes are handled by
        // separate code that uses this same configuration.
        cfg.SetProperty("hbm2ddl.auto", "none");

        var mapper = new global::NHibernate.Mapping.ByCode.ModelMapper();
        // Every exported type in that assembly is handed to the mapper, so a new ClassMapping
        // becomes active just by being public there.
        mapper.AddMappings(typeof(ChatMapping).Assembly.GetExportedTypes());

        var hbm = mapper.CompileMappingForAllExplicitlyAddedEntities();

        if (!_usePostgres)
        {
            // The rewrite has to happen before AddMapping, because the configuration takes the
            // compiled mapping as it stands at that point.
            TransformSequenceToTableGenerator(hbm);
        }

        cfg.AddMapping(hbm);

        return cfg;
    }

    public ISession OpenSession()
    {
        return _sessionFactory.OpenSession();
    }

    public IStatelessSession OpenStatelessSession()
    {
        return _sessionFactory.OpenStatelessSession();
    }

    public void ClearQueryCache()
    {
        _sessionFactory.EvictQueries();
    }

    public void EvictAll()
    {
        // Only these entity types are evicted, so a newly cached entity must be added here or its
        // stale cache entries will survive EvictAll.
        _sessionFactory.Evict(typeof(Chat));
        _sessionFactory.Evict(typeof(ChatMessage));
        _sessionFactory.Evict(typeof(Commit));
        _sessionFactory.Evict(typeof(MessageQueue));
        _sessionFactory.Evict(typeof(Permission));
        _sessionFactory.Evict(typeof(DatabaseSetting));
        _sessionFactory.EvictQueries();
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing.
        if (_disposed) return;

        _disposed = true;

        _sessionFactory?.Dispose();
    }

    private static void TransformSequenceToTableGenerator(global::NHibernate.Cfg.MappingSchema.HbmMapping mapping)
    {
        if (mapping.RootClasses == null) return;

        foreach (var classMapping in mapping.RootClasses)
        {
            if (classMapping.Id?.generator != null)
            {
                var generatorClass = classMapping.Id.generator.@class;
                if (generatorClass == "sequence" || generatorClass.Contains("sequence"))
                {
                    // The generator type is loaded from the entry assembly's name, or from the
                    // brand's executable name when there is no entry assembly, so
                    // Int32TableGenerator must be compiled into the executable.
                    classMapping.Id.generator.@class = "Agent.Data.NHibernate.Int32TableGenerator, " +
                                                    (Assembly.GetEntryAssembly()?.GetName().Name ?? Agent.Services.BrandService.Current.CurrentBrand.ExeName);

                    // PermissionMapping's "permissions_id_seq" becomes the table
                    // "permissions_id_seq_table". A mapping on table "chats" with no sequence
                    // parameter would get "chats_id_seq_table".
                    var sequenceName = classMapping.Id.generator.param?.FirstOrDefault(p => p.name == "sequence")?.Text?.FirstOrDefault() ?? classMapping.table + "_id_seq";
                    var prefix = sequenceName;

                    // Replaces every existing parameter; the generator reads its next id from the
                    // "next_val" column of the derived table.
                    classMapping.Id.generator.param = new[]
                    {
                        new global::NHibernate.Cfg.MappingSchema.HbmParam { name = "table", Text = new[] { prefix + "_table" } },
                        new global::NHibernate.Cfg.MappingSchema.HbmParam { name = "column", Text = new[] { "next_val" } }
                    };
                }
            }
        }
    }
}
