/*
 * Composes and starts the web host. It reads the brand and --license arguments, registers the
 * services, binds JWT validation to a persisted key, optionally wires ClickHouse analytics and a
 * self-signed certificate, runs start-up checks on the built app, then sets up the middleware
 * pipeline and blocks in app.Run. The local function Hosted<T> registers a single instance that is
 * both injectable and run as a hosted service. The local function ConnectionString picks the
 * database connection string from the project settings.
 */
using System.Text;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Middleware;
using Agent.Services;
using Agent.Services.Build;
using Agent.Services.Build.Validators;
using Agent.Services.Deploy;
using Agent.Services.License;
using Agent.Services.Proxy;
using Agent.Services.SpeechRecognition;
using Agent.Services.Tasks;
using Agent.Services.Telegram;
using Agent.Services.TelegramBots;
using Agent.Services.YandexDisk;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.Tokens;

var brand = BrandService.Initialize(args);
// The loop stops one short of the end, so args[i + 1] always exists. A trailing --license with no
// value is ignored, and if the flag is given twice the later value wins.
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--license") Environment.SetEnvironmentVariable("AGENT_LICENSE_ARG", args[i + 1]);
}

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// The same rule as DatabaseInitializerService: a PostgreSQL DSN as it stands, else a SQLite file.
string ConnectionString(ProjectSettingsService projectSettings)
{
    var db = projectSettings.GetDatabasePath();
    // For example, "Host=db;Database=agent" is kept as it is, while "agent.db" becomes "Data
    // Source=agent.db;Cache=Shared;Mode=ReadWriteCreate;foreign keys=true". These checks are
    // case-sensitive.
    return db.StartsWith("Host=") || db.StartsWith("Server=") || db.Contains("postgresql")
        ? db
        : "Data Source=" + db + ";Cache=Shared;Mode=ReadWriteCreate;foreign keys=true";
}

void Hosted<T>() where T : class, IHostedService
{
    // The hosted service is resolved from the T singleton, so both share one instance.
    // AddHostedService<T>() alone would create a second, separate object.
    services.AddSingleton<T>();
    services.AddHostedService(sp => sp.GetRequiredService<T>());
}

services.AddSingleton(brand);
services.AddSingleton<ProjectSettingsService>();
// This is the same single-instance pattern as Hosted<T>, written out for ProjectSettingsService.
services.AddHostedService(sp => sp.GetRequiredService<ProjectSettingsService>());
services.AddSingleton<ConfigFilesMigrationService>();
// The config folder's .gitignore and bundled defaults are put in place first, then the one-time
// config migrations run (before any reader of models.yml starts).
services.AddHostedService(sp =>
{
    // These file steps run as side effects when the host resolves its hosted services, which
    // happens in registration order before any of them is started.
    var gitIgnore = sp.GetRequiredService<GitIgnoreService>();
    gitIgnore.EnsureGitIgnoreExists();
    gitIgnore.EnsureClaudeWorktreesIgnored();
    DefaultParsersService.EnsureDefaultParsers(BrandService.GetConfigDirectory(BrandService.GetEnv("PROJECT_PATH")),
        sp.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DefaultParsersService)));
    return sp.GetRequiredService<ConfigFilesMigrationService>();
});
services.AddSingleton<ISessionProvider>(sp =>
{
    // The logging bridge is installed before NHibernateSessionProvider is created, so it is
    // already in place while the provider is built.
    NHibernateLoggingBridge.Install(sp.GetRequiredService<ILoggerFactory>());
    return new NHibernateSessionProvider(ConnectionString(sp.GetRequiredService<ProjectSettingsService>()));
});
// This is scoped, giving one CodeDbContext per request scope over the singleton session provider.
services.AddScoped<CodeDbContext>();
services.AddSingleton<IJwtPersistenceService, JwtPersistenceService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<IndexHtmlBasePathService>();
// Keys are kept on disk, so data protected before a restart can still be read after it.
services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(AgentPaths.DataProtectionRoot));
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
// Configuring through options resolves IJwtPersistenceService only when the JWT options are first
// built, not at registration.
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IJwtPersistenceService>((options, jwt) =>
{
    // The signing key is the persisted JWT key's ASCII bytes, so changing that key invalidates
    // every issued token. The audience must be "/", a token without an expiry is refused, and
    // ClockSkew of zero refuses a token the moment it expires.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwt.GetOrCreateJwtKey())),
        ValidateIssuer = false,
        ValidateAudience = true,
        ValidAudiences = new[] { "/" },
        ClockSkew = TimeSpan.Zero,
        RequireExpirationTime = true
    };
    options.Events = new JwtBearerEvents
    {
        OnMessageReceived = context =>
        {
            // SignalR clients send the token as the access_token query value because browsers
            // cannot set headers on WebSocket or SSE connections. It is accepted only on
            // /svelteChatHub paths, and all other requests must carry the header.
            var token = context.Request.Query["access_token"];
            if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/svelteChatHub"))
                context.Token = token;
            return Task.CompletedTask;
        }
    };
});
services.AddAuthorization();
services.AddControllers();
services.AddSignalR();
services.AddHttpClient();
Hosted<DatabaseInitializerService>();

services.AddSingleton<EventBroadcastService>();
services.AddSingleton<ITotalTimeTracker, TotalTimeTracker>();
services.AddSingleton<WorkspaceService>();
services.AddSingleton<ModelService>();
services.AddSingleton<MiniAgentSettingsService>();
services.AddSingleton<ChatService>();
services.AddSingleton<Agent.Services.AgentBackends.AgentBackendManager>();
services.AddSingleton<AgentButtonAutoclickService>();
services.AddSingleton<AgentButtonExecutionService>();
services.AddSingleton<AgentButtonAutocommitService>();
services.AddSingleton<ChatLabelsService>();
services.AddSingleton<ChatAutoLabelService>();
services.AddSingleton<TagService>();
services.AddSingleton<CommitService>();
services.AddSingleton<PermissionService>();
services.AddSingleton<KanbanService>();
Hosted<PromptsDispatchService>();
Hosted<HooksService>();
services.AddSingleton<MessageQueueProcessingService>();
// Once the host has started (database ready): ChatService moves legacy transcripts, and KanbanService,
// which nothing injects, is built so its queue monitor runs.
services.AddHostedService(sp =>
{
    // Registering on ApplicationStarted defers both steps until every hosted service's StartAsync
    // has returned.
    sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() =>
    {
        sp.GetRequiredService<ChatService>().Initialize();
        sp.GetRequiredService<KanbanService>();
    });
    // The factory returns the MessageQueueProcessingService singleton itself, so the injected and
    // hosted objects are the same one.
    return sp.GetRequiredService<MessageQueueProcessingService>();
});

services.AddSingleton<Agent.Services.AgentBackends.BackendInstaller>();
services.AddSingleton<ClaudeAuthStore>();
services.AddSingleton<CodexAuthStore>();
services.AddSingleton<ClaudeLoginService>();
services.AddSingleton<CodexLoginService>();
services.AddSingleton<ClaudeLocalSettingsService>();
services.AddSingleton<ModelQuotaResolver>();
services.AddSingleton<ZaiQuotaService>();
services.AddSingleton<CodexQuotaService>();
services.AddSingleton<OpenCodeGoQuotaService>();
services.AddSingleton<CommandCodeQuotaService>();

// A missing ClickHouse section yields default settings. An empty ConnectionString then selects the
// null implementation.
var clickHouseSettings = builder.Configuration.GetSection("ClickHouse").Get<Agent.Settings.ClickHouseSettings>() ?? new Agent.Settings.ClickHouseSettings();
if (string.IsNullOrEmpty(clickHouseSettings.ConnectionString))
{
    services.AddSingleton<IClickHouseAnalyticsService, NullClickHouseAnalyticsService>();
}
else
{
    services.AddSingleton(clickHouseSettings);
    services.AddSingleton<IClickHouseAnalyticsService>(sp =>
    {
        // Initialization runs inside the factory on first resolution and blocks through
        // GetAwaiter().GetResult() until the database call ends.
        var clickHouse = ActivatorUtilities.CreateInstance<ClickHouseAnalyticsService>(sp);
        // Creates the analytics database and table before the first push; a failure is logged by
        // the service and the pushes report it.
        try { clickHouse.InitializeDatabaseAsync().GetAwaiter().GetResult(); } catch { }
        return clickHouse;
    });
}
services.AddSingleton<PricingService>();
services.AddSingleton<SubagentImportService>();
services.AddSingleton<DatabaseMigrationService>();
services.AddSingleton<SourceCodeStatsService>();
Hosted<SubagentFileWatcherService>();
Hosted<ChatLogStatsWatcherService>();
Hosted<ServerMemoryMonitor>();
Hosted<ClientDebugLogService>();

// ProjectRoot is written into configuration before Build, so services reading IConfiguration see
// it.
builder.Configuration["ProjectRoot"] = BrandService.GetEnv("PROJECT_PATH");
services.AddSingleton<SettingsService>();
services.AddSingleton<GitService>();
services.AddSingleton<GitIgnoreService>();
services.AddSingleton<IFilesService, FilesService>();
services.AddSingleton<ITokenCounterService, TokenCounterService>();
services.AddSingleton<SkillsService>();
services.AddSingleton<SkillsSettingsService>();
services.AddSingleton<ProvidersService>();
services.AddSingleton<BotsSettingsService>();
services.AddSingleton<IconsService>();
Hosted<McpService>();
Hosted<FileWatcherService>();

// Every validator shares the IConfigValidator service type, so asking for
// IEnumerable<IConfigValidator> returns all of them in this registration order.
services.AddSingleton<IConfigValidator, BuildYmlValidator>();
services.AddSingleton<IConfigValidator, DeployYmlValidator>();
services.AddSingleton<IConfigValidator, ProjectYmlValidator>();
services.AddSingleton<IConfigValidator, HooksYmlValidator>();
services.AddSingleton<IConfigValidator, McpYmlValidator>();
services.AddSingleton<IConfigValidator, SkillsYmlValidator>();
services.AddSingleton<IConfigValidator, ModelsYmlValidator>();
services.AddSingleton<IConfigValidator, Agent.Services.Build.Validators.ProvidersYmlValidator>();
services.AddSingleton<IConfigValidator, TelegramYmlValidator>();
services.AddSingleton<IConfigValidator, TasksYmlValidator>();
services.AddSingleton<IConfigValidator, BotsYmlValidator>();
services.AddSingleton<IConfigValidator, MiniAgentYmlValidator>();
services.AddSingleton<IConfigValidator, ParserValidator>();
services.AddSingleton<ConfigValidationService>();
services.AddSingleton<BuildSettingsService>();
services.AddSingleton<BuildParser>();
services.AddSingleton<BuildSignalRService>();
services.AddSingleton<ChatBuildService>();
services.AddSingleton<BuildService>();
Hosted<ChatBuildWatcher>();
services.AddSingleton<DeploySettingsService>();
services.AddSingleton<DeployStateStore>();
services.AddSingleton<DeployService>();
services.AddSingleton<DeploySignalRService>();
services.AddSingleton<TasksSettingsService>();
services.AddSingleton<TaskScriptRunner>();
services.AddSingleton<TaskRunLogStore>();
services.AddSingleton<TaskExecutionService>();
Hosted<TaskSchedulerService>();
Hosted<AutoFixService>();
services.AddSingleton<SslService>();
// AGENT_SSL=auto: a self-signed certificate for every https:// URL Kestrel listens on (--urls / ASPNETCORE_URLS).
var selfSignedSsl = new SelfSignedCertificateService(LoggerFactory.Create(b => b.AddConsole()).CreateLogger<SelfSignedCertificateService>());
// The certificate service is built outside dependency injection with its own console logger,
// because the certificate must exist before the host is built. The same instance is then
// registered for later use.
services.AddSingleton(selfSignedSsl);
if (SelfSignedCertificateService.IsAutoEnabled())
{
    var certificate = selfSignedSsl.ProvisionCertificate();
    selfSignedSsl.HttpsPort = (builder.Configuration["urls"] ?? "").Split(';', StringSplitOptions.TrimEntries)
        .Where(u => u.StartsWith("https://")).Select(u => (int?)new Uri(u.Replace("://*", "://localhost").Replace("://+", "://localhost")).Port).FirstOrDefault();
    builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
}

services.AddSingleton<TelegramTranscriptService>();
Hosted<TelegramService>();
Hosted<TelegramBotsService>();
// IBotsNotifier resolves to the same TelegramBotsService instance that runs as a hosted service.
services.AddSingleton<IBotsNotifier>(sp => sp.GetRequiredService<TelegramBotsService>());

services.AddHttpClient(TranscriptionHttp.HttpClientName);
services.AddHttpClient("ProxyClient");
services.AddHttpClient<YandexDiskService>();
services.AddSingleton<SpeechRecognitionService>();
services.AddSingleton<FfmpegAudioConverter>();
services.AddSingleton<FasterWhisperTranscriber>();
services.AddSingleton<SpeechStreamService>();
services.AddSingleton<OpenAiCompatibleTranscriptionEngine>();
services.AddSingleton<DeepgramTranscriptionEngine>();
services.AddSingleton<ElevenLabsTranscriptionEngine>();
services.AddSingleton<TranscriptionEngineResolver>();
services.AddSingleton<ProxyDatabase>();
services.AddSingleton<IProxyStatsService, ProxyStatsService>();
Hosted<ProxyServer>();
// IProxyPortProvider likewise resolves to the running ProxyServer instance.
services.AddSingleton<IProxyPortProvider>(sp => sp.GetRequiredService<ProxyServer>());
Hosted<YandexDiskMonitorService>();

var app = builder.Build();

// These calls run after Build and before Run, so the JWT key, licence and restored CLI auth are in
// place before the first request is served.
app.Services.GetRequiredService<IJwtPersistenceService>().EnsureJwtKeyExists();
app.Services.GetRequiredService<LicenseService>().LoadLicense(BrandService.GetEnv("PROJECT_PATH"));
app.Services.GetRequiredService<IndexHtmlBasePathService>().ValidateRewrite(BasePathMiddleware.GetConfiguredBase());
app.Services.GetRequiredService<ClaudeAuthStore>().RestoreAuthFromMirror();
app.Services.GetRequiredService<CodexAuthStore>().RestoreAuthFromMirror();

app.UseMiddleware<BasePathMiddleware>();
app.UseMiddleware<DisableHotReloadMiddleware>();
// Static files are served before routing and authentication, so they need no token.
app.UseStaticFiles();
app.UseRouting();
// UseRouting precedes both authentication steps, and authentication precedes UseAuthorization, so
// the endpoint is known and the user is set before [Authorize] on SvelteChatHub and the
// controllers is checked.
app.UseMiddleware<ApiKeyAuthenticationMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<AnalyticsLoggingMiddleware>();
app.MapControllers();
app.MapHub<SvelteChatHub>("/svelteChatHub");
// This answers the ACME HTTP-01 challenge. A token SslService knows is returned as plain text, and
// any other token gets a 404.
app.MapGet("/.well-known/acme-challenge/{token}", (string token, SslService ssl) =>
    ssl.GetChallengeResponse(token) is { } answer ? Results.Text(answer) : Results.NotFound());
// Any path that nothing else matched gets index.html, rendered with the request's PathBase.
app.MapFallback((HttpContext context, IndexHtmlBasePathService index) =>
    Results.Content(index.GetHtml(context.Request.PathBase), "text/html; charset=utf-8"));

app.Run();

public partial class Program;
