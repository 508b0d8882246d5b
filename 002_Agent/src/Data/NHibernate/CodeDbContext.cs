using NHibernate;
using NHibernate.Linq;

namespace Agent.Data.NHibernate;

/// <summary>
/// The database context of one DI scope: one NHibernate session, opened on first use and closed
/// with the scope. The plain sets use the query cache; the NoCache sets always read the database.
/// </summary>
public class CodeDbContext : IDisposable
{
    private readonly ISessionProvider _sessionProvider;
    private ISession? _session;

    public CodeDbContext(ISessionProvider sessionProvider)
    {
        _sessionProvider = sessionProvider;
    }

    public ISession Session => _session ??= _sessionProvider.OpenSession();

    public IQueryable<Chat> Chats => Session.Query<Chat>().WithCaching();
    public IQueryable<Chat> ChatsNoCache => Session.Query<Chat>();
    public IQueryable<ChatMessage> ChatMessages => Session.Query<ChatMessage>().WithCaching();
    public IQueryable<ChatMessage> ChatMessagesNoCache => Session.Query<ChatMessage>();
    public IQueryable<Commit> Commits => Session.Query<Commit>().WithCaching();
    public IQueryable<Commit> CommitsNoCache => Session.Query<Commit>();
    public IQueryable<MessageQueue> MessageQueues => Session.Query<MessageQueue>().WithCaching();
    public IQueryable<MessageQueue> MessageQueuesNoCache => Session.Query<MessageQueue>();
    public IQueryable<Permission> Permissions => Session.Query<Permission>().WithCaching();
    public IQueryable<DatabaseSetting> Settings => Session.Query<DatabaseSetting>().WithCaching();
    public IQueryable<KanbanBoard> KanbanBoards => Session.Query<KanbanBoard>();
    public IQueryable<KanbanColumn> KanbanColumns => Session.Query<KanbanColumn>();
    public IQueryable<KanbanCard> KanbanCards => Session.Query<KanbanCard>();

    public void Add(object entity) => Session.SaveOrUpdate(entity);

    /// <summary>
    /// Attaches an entity, possibly loaded in another scope, so its changes are saved.
    /// </summary>
    public void Update(object entity) => Session.Merge(entity);

    public void Remove(object entity) => Session.Delete(entity);

    public void RemoveRange(System.Collections.IEnumerable entities)
    {
        foreach (var entity in entities)
            Session.Delete(entity);
    }

    public T Find<T>(object id) => Session.Get<T>(id);

    public Task<T> FindAsync<T>(object id) => Session.GetAsync<T>(id);

    /// <summary>
    /// Flushes the pending changes: inside the caller's open transaction when there is one,
    /// else in a transaction of its own. Returns the number of entities that were pending.
    /// </summary>
    public int SaveChanges() => SaveChangesAsync().GetAwaiter().GetResult();

    public async Task<int> SaveChangesAsync()
    {
        var session = Session;
        var pending = session.GetSessionImplementation().PersistenceContext.EntityEntries.Count;
        var transaction = session.GetCurrentTransaction();
        if (transaction != null && transaction.IsActive)
        {
            await session.FlushAsync();
            return pending;
        }

        using var ownTransaction = session.BeginTransaction();
        await session.FlushAsync();
        await ownTransaction.CommitAsync();
        return pending;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }
}
