/*
 * Prepares the configured database when the host starts. It picks PostgreSQL or SQLite from the
 * shape of the configured path and makes sure the target database or file exists. It then runs the
 * NHibernate schema update, custom indexes, data migrations and a chat cost backfill, in that
 * order. Failures while creating the database or file stop startup, while failures in the later
 * steps are only logged. Both phases read the database path from a ProjectSettingsService resolved
 * in one service scope that lives for the whole start call.
 */
using Npgsql;
using Agent.Data.NHibernate;

namespace Agent.Services;

public class DatabaseInitializerService : IHostedService
{
    private readonly ILogger<DatabaseInitializerService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Supplies PROJECT_PATH, the base for relative SQLite paths; when it returns null, the current
    /// working directory is used instead.
    /// </summary>
    private readonly BrandService _brandService;

    public DatabaseInitializerService(
        IServiceScopeFactory scopeFactory,
        ILogger<DatabaseInitializerService> logger,
        BrandService brandService)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _brandService = brandService;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed when StartAsync returns, so every service resolved from it,
        // including those used by the schema update step, is used only while the awaited calls
        // below run.
        using var scope = _scopeFactory.CreateScope();
        var projectSettings = scope.ServiceProvider.GetRequiredService<ProjectSettingsService>();
        
        var dbPath = projectSettings.GetDatabasePath();
        // A string counts as PostgreSQL if it starts with "Host=" or "Server=" or contains
        // "postgresql" anywhere; anything else is handled as a SQLite file path.
        var isPostgres = dbPath.StartsWith("Host=") || dbPath.StartsWith("Server=") || dbPath.Contains("postgresql");
        // Only the PostgreSQL form is masked, e.g. "Host=db;Password=pw" is logged with
        // Password=***.
        _logger.LogInformation("Initializing database: " + (isPostgres ? "PostgreSQL" : "SQLite") + " with path: " + (isPostgres ? MaskPasswordInConnectionString(dbPath) : dbPath));
        _logger.LogInformation("Using workspace path: " + (_brandService.GetEnvVar("PROJECT_PATH") ?? Directory.GetCurrentDirectory()));
        
        try
        {
            if (isPostgres)
            {
                await InitializePostgresDatabaseAsync(scope.ServiceProvider, dbPath, cancellationToken);
            }
            else
            {
                await InitializeSqliteDatabaseAsync(scope.ServiceProvider, dbPath, cancellationToken);
            }

            // Apply NHibernate schema updates (non-blocking, just logs warnings)
            await ApplyNHibernateSchemaUpdatesAsync(scope.ServiceProvider, cancellationToken);
            
            _logger.LogInformation("Database initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize database");
            // Rethrowing makes the host's start fail rather than let it run without a usable
            // database.
            throw;
        }
    }

    /// <summary>
    /// Nothing to release on shutdown: every connection is opened and disposed inside StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only ensures the SQLite file exists on disk. A relative dbPath is joined to PROJECT_PATH or
    /// the working directory, e.g. "data/app.db" under "/work" becomes "/work/data/app.db". Tables
    /// are created later by the NHibernate schema update.
    /// </summary>
    private async Task InitializeSqliteDatabaseAsync(IServiceProvider serviceProvider, string dbPath, CancellationToken cancellationToken)
    {
        // For SQLite, only handle file existence - no complex schema creation
        // We'll let NHibernate handle the actual schema creation
        var projectPath = Path.IsPathRooted(dbPath) 
            ? dbPath 
            : Path.Combine(_brandService.GetEnvVar("PROJECT_PATH") ?? Directory.GetCurrentDirectory(), dbPath ?? "");
        
        var dbExists = File.Exists(projectPath);
        // Length is read only when the file exists, because FileInfo.Length throws for a missing
        // file.
        var isEmpty = dbExists && new FileInfo(projectPath).Length == 0;
        
        _logger.LogInformation($"SQLite database file exists: {dbExists}, is empty: {isEmpty} at {projectPath}");
        
        // If database doesn't exist or is empty, create/recreate it
        if (!dbExists)
        {
            _logger.LogInformation("Creating SQLite database file...");
            var directory = Path.GetDirectoryName(projectPath);
            // GetDirectoryName returns null for a root path, so CreateDirectory is skipped in that
            // case.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // File.Create returns an open stream; disposing it at once releases the handle so the
            // database driver can open the file afterwards.
            await File.Create(projectPath).DisposeAsync();
        }
        else if (isEmpty)
        {
            _logger.LogInformation("SQLite database file is empty, will recreate schema with migrations");
            // For empty database, we'll delete and recreate it to ensure clean state
            File.Delete(projectPath);
            // The zero-length file is replaced by a new zero-length file, so in both branches the
            // schema update step starts from an empty database file.
            await File.Create(projectPath).DisposeAsync();
        }
        
        // Let NHibernate handle schema creation - this avoids compatibility issues
        await Task.CompletedTask;
    }

    /// <summary>
    /// Connects to the maintenance database "postgres" with the same host and credentials, and
    /// creates the target database if pg_database has no row for it. The run is flagged as new when
    /// the database was created, has no tables in the public schema, or could not be inspected.
    /// </summary>
    private async Task InitializePostgresDatabaseAsync(IServiceProvider serviceProvider, string dbPath, CancellationToken cancellationToken)
    {
        var connectionString = dbPath;
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var databaseName = builder.Database;
        
        // Connect to postgres database to check/create our target database
        builder.Database = "postgres";
        // Database was switched to "postgres" just before, so this string targets the maintenance
        // database while databaseName still holds the original target.
        var adminConnectionString = builder.ToString();
        
        var maskedConnectionString = MaskPasswordInConnectionString(adminConnectionString);
        _logger.LogInformation("Checking if PostgreSQL database '" + databaseName + "' exists using connection: " + maskedConnectionString);
        
        await using var adminConnection = new NpgsqlConnection(adminConnectionString);
        await adminConnection.OpenAsync(cancellationToken);
        
        // Check if database exists
        var checkDatabaseSql = "SELECT 1 FROM pg_database WHERE datname = @dbname";
        await using var checkCmd = adminConnection.CreateCommand();
        checkCmd.CommandText = checkDatabaseSql;
        var paramDb = checkCmd.CreateParameter();
        paramDb.ParameterName = "@dbname";
        paramDb.Value = databaseName;
        checkCmd.Parameters.Add(paramDb);
        
        // ExecuteScalarAsync yields null when the query returns no row, so any non-null result
        // means a database with that name exists.
        var databaseExists = await checkCmd.ExecuteScalarAsync(cancellationToken) != null;
        
        var wasDatabaseCreated = false;
        if (!databaseExists)
        {
            _logger.LogInformation("Creating PostgreSQL database '" + databaseName + "'...");
            // Create the database
            var quotedDatabaseName = databaseName?.Replace("\"", "\"\"");
            var createDatabaseSql = $"CREATE DATABASE \"{quotedDatabaseName}\"";
            await using var createCmd = adminConnection.CreateCommand();
            createCmd.CommandText = createDatabaseSql;
            await createCmd.ExecuteNonQueryAsync(cancellationToken);
            _logger.LogInformation("PostgreSQL database '" + databaseName + "' created successfully");
            wasDatabaseCreated = true;
        }
        else
        {
            _logger.LogInformation("PostgreSQL database '" + databaseName + "' already exists");
            
            // Check if database exists but has no tables (might have been created externally)
            try
            {
                // Connect to our specific database to check tables
                builder.Database = databaseName;
                // The builder still carries host and credentials; switching Database back to the
                // target lets the table check run inside that database.
                var dbConnectionString = builder.ToString();
                await using var testConnection = new NpgsqlConnection(dbConnectionString);
                await testConnection.OpenAsync(cancellationToken);
                
                var tableCountSql = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'public'";
                await using var tableCountCmd = testConnection.CreateCommand();
                tableCountCmd.CommandText = tableCountSql;
                var tableCount = await tableCountCmd.ExecuteScalarAsync(cancellationToken);
                
                // COUNT(*) arrives as a 64-bit integer; Convert.ToInt32 reads it, and zero tables
                // in the public schema marks the database as new.
                if (Convert.ToInt32(tableCount) == 0)
                {
                    _logger.LogInformation("PostgreSQL database '" + databaseName + "' exists but has no tables - treating as newly created");
                    wasDatabaseCreated = true;
                }
                else
                {
                    _logger.LogInformation($"PostgreSQL database '{databaseName}' exists with {tableCount} tables");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not check table count for PostgreSQL database '" + databaseName + "', assuming it's newly created");
                wasDatabaseCreated = true; // Assume it's new if we can't check
            }
        }
        
        // If database was just created, set environment variable to force migrations
        if (wasDatabaseCreated)
        {
            // The variable is set only for the current process, and nothing here clears it, so it
            // stays set for the rest of the process lifetime.
            Environment.SetEnvironmentVariable("DEV_FORCE_POSTGRES_MIGRATIONS", "true");
        }
    }
    
    /// <summary>
    /// Re-reads the path and, for SQLite, builds a full connection string, e.g. "app.db" becomes
    /// "Data Source=/work/app.db;Cache=Shared;Mode=ReadWriteCreate;foreign keys=true". An exception
    /// from any helper step skips the remaining steps and is logged without rethrowing, so startup
    /// continues.
    /// </summary>
    private async Task ApplyNHibernateSchemaUpdatesAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var projectSettings = serviceProvider.GetRequiredService<ProjectSettingsService>();
        var dbPath = projectSettings.GetDatabasePath();
        // Besides the prefixes checked in StartAsync, any "Host=" or "Port=" substring also counts
        // as PostgreSQL here.
        var isPostgres = dbPath.StartsWith("Host=") || dbPath.StartsWith("Server=") ||
                                dbPath.Contains("Host=") || dbPath.Contains("Port=") || dbPath.Contains("postgresql");
        
        // Convert relative SQLite paths to absolute paths
        if (!isPostgres)
        {
            var projectPath = _brandService.GetEnvVar("PROJECT_PATH") ?? Directory.GetCurrentDirectory();
            dbPath = Path.IsPathRooted(dbPath) ? dbPath : Path.Combine(projectPath, dbPath);
            
            // Ensure the directory exists
            var directory = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            
            dbPath = "Data Source=" + dbPath + ";Cache=Shared;Mode=ReadWriteCreate;foreign keys=true";
        }
        
        try
        {
            _logger.LogInformation("Applying NHibernate schema updates...");
            
            var configuration = SchemaUpdateHelper.CreateConfiguration(dbPath);
            // A false result only changes which message is logged below; indexes, data migrations
            // and the backfill still run.
            var schemaUpdated = await SchemaUpdateHelper.UpdateSchemaAsync(configuration, _logger, dbPath, cancellationToken);
            await SchemaUpdateHelper.CreateCustomIndexesAsync(dbPath, _logger, cancellationToken);
            await SchemaUpdateHelper.RunDataMigrationsAsync(dbPath, _logger, cancellationToken);
            // The backfill catches its own exceptions, so a failure there still reaches the
            // success or warning log below.
            await BackfillChatCostBreakdownsAsync(serviceProvider, cancellationToken);
            
            if (schemaUpdated)
            {
                _logger.LogInformation("NHibernate schema updates completed successfully");
            }
            else
            {
                _logger.LogWarning("NHibernate schema updates finished with errors - see schema update log above for details");
                // Don't throw - let the application continue with existing schema
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply NHibernate schema updates");
            // Don't throw - let the application continue with existing schema
        }
    }
    
    private async Task BackfillChatCostBreakdownsAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        try
        {
            // A nested scope gives ChatService its own lifetime, which ends once the backfill
            // finishes or fails.
            using var scope = serviceProvider.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            
            await chatService.BackfillCostBreakdownsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to backfill chat cost breakdowns");
        }
    }
    
    /// <summary>
    /// Parses the string and serializes it again, so the result is the builder's normalized form
    /// rather than the original text; an empty or absent password is left as it is.
    /// </summary>
    private static string MaskPasswordInConnectionString(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        if (!string.IsNullOrEmpty(builder.Password))
        {
            builder.Password = "***";
        }
        return builder.ToString();
    }
}
