using System.Collections.Concurrent;
using System.ComponentModel;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.DependencyInjection;
using NHibernate.Linq;

namespace Agent.Services;

/// <summary>
/// Polls every board on a timer and also reacts to the backend going idle; cards flow Queue -&gt;
/// Sent -&gt; Finished, matched by column name.
/// </summary>
public class KanbanService : IDisposable
{
    private readonly ChatService _chatService;
    private readonly AgentBackendManager _claudeInstanceManager;
    private readonly Timer _monitoringTimer;
    private readonly TimeSpan _monitoringInterval = TimeSpan.FromSeconds(30);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    private readonly ConcurrentDictionary<string, byte> _pendingSends = new();
    
    public KanbanService(AgentBackendManager claudeInstanceManager, ChatService chatService, IServiceScopeFactory scopeFactory)
    {
        _claudeInstanceManager = claudeInstanceManager;
        _chatService = chatService;
        _scopeFactory = scopeFactory;
        
        _claudeInstanceManager.OnClaudeCodeIdle += OnClaudeCodeIdle;
        // A due time of zero makes the first poll run at once, on a thread-pool thread, before
        // construction has necessarily returned to the caller.
        _monitoringTimer = new Timer(MonitorKanbanBoards, null, TimeSpan.Zero, _monitoringInterval);
    }

    public void Dispose()
    {
        if (_claudeInstanceManager != null)
        {
            _claudeInstanceManager.OnClaudeCodeIdle -= OnClaudeCodeIdle;
        }
        _monitoringTimer?.Dispose();
    }
    
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// async void is required by the timer callback signature, so every exception must be caught
    /// here or it would bring down the process.
    /// </summary>
    private async void MonitorKanbanBoards(object? state)
    {
        try
        {
            // Queue runs before Sent, so a card moved to Sent in this tick is checked for Finished
            // in the same tick.
            await ProcessQueueAsync();
            await ProcessSentColumn();
        }
        catch
        {
            // Don't throw to prevent timer from stopping
        }
    }
    
    public async Task ProcessQueueAsync()
    {
        await _queueLock.WaitAsync();
        try
        {
            await ProcessQueueColumn();
        }
        finally
        {
            _queueLock.Release();
        }
    }

    private async Task ProcessQueueColumn()
    {
        var (context, scope) = CreateContext();
        using var scopeHandle = scope;
        
        // Check if Claude Code is idle (no active instances)
        if (_claudeInstanceManager.GetActiveInstanceCount() > 0)
            return;


        // Get the queue column
        var queueColumn = await context.KanbanColumns
            .Fetch(c => c.Cards)
            .Fetch(c => c.Board)
            .FirstOrDefaultAsync(c => c.Name == "Queue");

        // The Queue column is found by name across all boards; only the first match is used, so
        // other boards' Queue columns are not served.
        if (queueColumn == null || !queueColumn.Cards.Any())
            return;

        // Get the first card (lowest position)
        var firstCard = queueColumn.Cards.OrderBy(card => card.Position).FirstOrDefault();
        // Only one card is started per call, and nothing is started while any backend instance is
        // active.
        if (firstCard == null)
            return;

        // Skip if card already has a chat (already being processed)
        if (firstCard.ChatId.HasValue)
            return;

        // Create new chat
        var chat = new Chat
        {
            Title = firstCard.Description.Length > 100 ? firstCard.Description.Substring(0, 97) + "..." : firstCard.Description,
            SessionId = null, // Will be set when Claude Code responds
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Create the chat using ChatService to maintain consistency
        var chatId = _chatService.CreateChat(chat);

        // Add initial user message with the card description
        var userMessage = new ChatMessage
        {
            Role = "user",
            MessageType = "userInput",
            Content = new UserInputMessageContent
            {
                Text = firstCard.Description
            },
            CreatedAt = DateTime.UtcNow,
            ProcessingTimeMs = 0
        };

        // The chat and its first message are written through ChatService, outside this context,
        // before the card is linked.
        _chatService.AddMessageToChat(userMessage, chatId);

        firstCard.UpdatedAt = DateTime.UtcNow;
        // The link is saved together with the move below so a failure before then leaves the card
        // in Queue without a ChatId, to be picked up again on a later pass.
        await context.SaveChangesAsync();

        // Move card to "Sent" column
        var sentColumn = await context.KanbanColumns
            .FirstOrDefaultAsync(c => c.BoardId == queueColumn.BoardId && c.Name == "Sent");
            
        // A missing Sent column is created at the board's end, e.g. columns at 1,2,3 give position
        // 4; a board with no columns gives 1.
        if (sentColumn == null)
        {
            // Create Sent column if it doesn't exist
            sentColumn = new KanbanColumn
            {
                Name = "Sent",
                Description = "Cards sent to Claude Code",
                BoardId = queueColumn.BoardId,
                Position = (await context.KanbanColumns.Where(c => c.BoardId == queueColumn.BoardId).MaxAsync(c => (int?)c.Position) ?? 0) + 1,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            context.Add(sentColumn);
            // Saved at once so the new column has an Id for the card move below.
            await context.SaveChangesAsync();
        }
        
        // Move the card to Sent column at the end
        var maxPositionInSentColumn = await context.KanbanCards
            .Where(c => c.ColumnId == sentColumn.Id)
            .MaxAsync(c => (int?)c.Position) ?? 0;
        
        // Link the card to the chat
        firstCard.ChatId = chatId;
        firstCard.ColumnId = sentColumn.Id;
        // Appends to the end of Sent; an empty Sent column gives position 1.
        firstCard.Position = maxPositionInSentColumn + 1;
        firstCard.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();

        // Send message to Claude Code (this will start the instance)
        _pendingSends.TryAdd(chatId.ToString(), 0);
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs detached so the poll does not wait for the assistant; the card's
                // description is captured by the closure after the scope is disposed.
                await _claudeInstanceManager.SendMessageAsync(chatId, firstCard.Description);
            }
            catch
            {
                // Don't throw - the card is already moved to Sent column
            }
            finally
            {
                _pendingSends.TryRemove(chatId.ToString(), out _);
            }
        });
    }

    /// <summary>
    /// Moves every Sent card whose chat has neither an instance nor work in progress nor a send still
    /// under way; a card whose send failed also qualifies once that send has returned.
    /// </summary>
    private async Task ProcessSentColumn()
    {
        var (context, scope) = CreateContext();
        using var _ = scope;
        
        // Get all Sent columns from all boards
        var sentColumns = await context.KanbanColumns
            .Fetch(c => c.Cards)
            .Fetch(c => c.Board)
            .Where(c => c.Name == "Sent")
            .ToListAsync();

        foreach (var sentColumn in sentColumns)
        {
            // Check each card in Sent column
            var cardsWithChats = sentColumn.Cards.Where(c => c.ChatId.HasValue).ToList();
            
            foreach (var card in cardsWithChats)
            {
                // Already filtered above; kept as a guard for the .Value reads below.
                if (!card.ChatId.HasValue) continue;
                
                // Check if Claude Code is still working on this chat
                // If the chat instance is no longer active, move it to Finished
                if (!_pendingSends.ContainsKey(card.ChatId.Value.ToString()) &&
                    !_claudeInstanceManager.HasInstance(card.ChatId.Value) && 
                    !_claudeInstanceManager.IsProcessing(card.ChatId.Value))
                {
                    // Find the "Finished" column in the same board
                    var finishedColumn = await context.KanbanColumns
                        .FirstOrDefaultAsync(c => c.BoardId == sentColumn.BoardId && c.Name == "Finished");
                    
                    if (finishedColumn == null)
                    {
                        // Create Finished column if it doesn't exist
                        finishedColumn = new KanbanColumn
                        {
                            Name = "Finished",
                            Description = "Finished cards",
                            BoardId = sentColumn.BoardId,
                            Position = (await context.KanbanColumns.Where(c => c.BoardId == sentColumn.BoardId).MaxAsync(c => (int?)c.Position) ?? 0) + 1,
                            CreatedAt = DateTime.UtcNow,
                            UpdatedAt = DateTime.UtcNow
                        };
                        context.Add(finishedColumn);
                        // Saved before the card query so the new column has an Id.
                        await context.SaveChangesAsync();
                    }

                    // Move card to Finished column at the end
                    var maxPositionInFinishedColumn = await context.KanbanCards
                        .Where(c => c.ColumnId == finishedColumn.Id)
                        .MaxAsync(c => (int?)c.Position) ?? 0;

                    card.ColumnId = finishedColumn.Id;
                    card.Position = maxPositionInFinishedColumn + 1;
                    card.UpdatedAt = DateTime.UtcNow;
                    // Saved per card, so cards moved before a failure stay moved.
                    await context.SaveChangesAsync();
                }
            }
        }
    }

    public Task<bool> IsClaudeCodeIdleAsync()
    {
        return Task.FromResult(_claudeInstanceManager.GetActiveInstanceCount() == 0);
    }
    
    /// <summary>
    /// Raised by the backend manager, possibly on its own thread; work is pushed to the pool so the
    /// event raiser is not blocked.
    /// </summary>
    private void OnClaudeCodeIdle()
    {
        // Trigger immediate queue processing when any Claude Code instance goes idle
        _ = Task.Run(async () =>
        {
            try
            {
                // Gives the manager time to drop the finished instance before the active count is
                // checked.
                await Task.Delay(100); // Small delay to ensure state is settled
                await ProcessQueueAsync();
            }
            catch
            {
                // Don't throw
            }
        });
    }
}
