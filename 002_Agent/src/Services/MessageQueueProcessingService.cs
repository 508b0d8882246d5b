/*
 * Holds the queue service's dependencies, its shared in-memory per-chat state and the scope
 * helpers its queue operations run through. The constructor subscribes to the backend manager's
 * processing-state event, whose idle notifications schedule a drain of that chat. StopAsync and
 * Dispose remove that subscription. Timer ticks and event-triggered drains can run at the same
 * time and share the per-chat dictionaries, so those dictionaries are concurrent.
 */
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Microsoft.AspNetCore.SignalR;
using Agent.Services.AgentBackends;
using NHibernate;
using NHibernate.Linq;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Agent.Services;

public partial class MessageQueueProcessingService : IHostedService, IDisposable
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly AgentBackendManager _claudeCodeInstanceManager;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<MessageQueueProcessingService> _logger;
    private readonly IClickHouseAnalyticsService _clickHouseAnalytics;
    private readonly ProjectSettingsService _projectSettingsService;
    private System.Threading.Timer? _processingTimer;
    private readonly SemaphoreSlim _processingMutex = new(1, 1);
    /// <summary>
    /// Holds one SemaphoreSlim(1,1) per chat, added on that chat's first drain and kept until
    /// Dispose. ProcessChatQueueAsync takes it with a zero timeout, so overlapping drains skip
    /// instead of waiting.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _chatProcessingSemaphores = new();
    /// <summary>
    /// True while a drain of that chat runs, and reset in its finally block. It is checked before
    /// the semaphore.
    /// </summary>
    private readonly ConcurrentDictionary<int, bool> _chatProcessingActive = new();
    /// <summary>
    /// Time of each chat's last analytics push; another push within 10 seconds of it is skipped.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _clickHousePushedChats = new();
    
    /// <summary>
    /// Raised with the chat id and unpaused count after ProcessMessageAsync removes a row.
    /// </summary>
    public event Action<int, int>? OnQueueStatusChanged;
    
    public MessageQueueProcessingService(
        IServiceScopeFactory serviceScopeFactory,
        AgentBackendManager claudeCodeInstanceManager,
        EventBroadcastService eventBroadcastService,
        ILogger<MessageQueueProcessingService> logger,
        IClickHouseAnalyticsService clickHouseAnalytics,
        ProjectSettingsService projectSettingsService)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _eventBroadcastService = eventBroadcastService;
        _logger = logger;
        _clickHouseAnalytics = clickHouseAnalytics;
        _projectSettingsService = projectSettingsService;
        
        // Subscribe to Claude Code processing state changes to trigger queue processing
        _claudeCodeInstanceManager.OnProcessingStateChanged += OnClaudeProcessingStateChanged;
    }
    
    public void Dispose()
    {
        _processingMutex?.Dispose();
        _processingTimer?.Dispose();
        _claudeCodeInstanceManager.OnProcessingStateChanged -= OnClaudeProcessingStateChanged;
        
        // Dispose chat-specific semaphores
        foreach (var semaphore in _chatProcessingSemaphores.Values)
            semaphore.Dispose();
        _chatProcessingSemaphores.Clear();
        _chatProcessingActive.Clear();
    }
    
    /// <summary>
    /// Each call builds a new DI scope, so the operation receives a fresh CodeDbContext and
    /// ChatService, which are disposed once it finishes. Nested calls, such as
    /// GetQueuedMessagesAsync inside an operation, open a separate scope of their own.
    /// </summary>
    private async Task<T> ExecuteWithScopeAsync<T>(Func<CodeDbContext, ChatService, Task<T>> operation)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        return await operation(context, chatService);
    }
    
    private async Task ExecuteWithScopeAsync(Func<CodeDbContext, ChatService, Task> operation)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        await operation(context, chatService);
    }
}
