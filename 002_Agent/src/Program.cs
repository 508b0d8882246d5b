using System.Text;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Middleware;
using Agent.Services;
using Agent.Services.License;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.Tokens;

var brand = BrandService.Initialize(args);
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
    return db.StartsWith("Host=") || db.StartsWith("Server=") || db.Contains("postgresql")
        ? db
        : "Data Source=" + db + ";Cache=Shared;Mode=ReadWriteCreate;foreign keys=true";
}

void Hosted<T>() where T : class, IHostedService
{
    services.AddSingleton<T>();
    services.AddHostedService(sp => sp.GetRequiredService<T>());
}

// area: core
services.AddSingleton(brand);
services.AddSingleton<ProjectSettingsService>();
services.AddHostedService(sp => sp.GetRequiredService<ProjectSettingsService>());
services.AddSingleton<ISessionProvider>(sp =>
{
    NHibernateLoggingBridge.Install(sp.GetRequiredService<ILoggerFactory>());
    return new NHibernateSessionProvider(ConnectionString(sp.GetRequiredService<ProjectSettingsService>()));
});
services.AddScoped<CodeDbContext>();
services.AddSingleton<IJwtPersistenceService, JwtPersistenceService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<IndexHtmlBasePathService>();
services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(AgentPaths.DataProtectionRoot));
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IJwtPersistenceService>((options, jwt) =>
{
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

// area: chat

// area: backends-1

// area: backends-2

// area: analytics

// area: workspace

// area: tasks

// area: telegram

// area: integrations

var app = builder.Build();

app.Services.GetRequiredService<IJwtPersistenceService>().EnsureJwtKeyExists();
app.Services.GetRequiredService<LicenseService>().LoadLicense(BrandService.GetEnv("PROJECT_PATH"));
app.Services.GetRequiredService<IndexHtmlBasePathService>().ValidateRewrite(BasePathMiddleware.GetConfiguredBase());

app.UseMiddleware<BasePathMiddleware>();
app.UseMiddleware<DisableHotReloadMiddleware>();
app.UseStaticFiles();
app.UseRouting();
app.UseMiddleware<ApiKeyAuthenticationMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<AnalyticsLoggingMiddleware>();
app.MapControllers();
app.MapHub<SvelteChatHub>("/svelteChatHub");
app.MapFallback((HttpContext context, IndexHtmlBasePathService index) =>
    Results.Content(index.GetHtml(context.Request.PathBase), "text/html; charset=utf-8"));

app.Run();

public partial class Program;
