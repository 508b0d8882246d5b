using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Agent.Data.NHibernate
{
    /// <summary>
    /// Mappings of the chat tables, in the style of MessageQueueMapping: lowercase columns, ids
    /// from "&lt;table&gt;_id_seq", and a writable id column beside a read-only reference.
    /// </summary>
    public class ChatMapping : ClassMapping<Chat>
    {
        public ChatMapping()
        {
            Table("chats");
            // Only changed columns are written, so saving one change keeps what another scope wrote.
            DynamicUpdate(true);
            Id(x => x.Id, map =>
            {
                map.Column("id");
                // The id is taken from chats_id_seq before the insert.
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "chats_id_seq" }));
                // An entity whose Id is 0 is treated as new and inserted, so a chat must not be
                // given an id before it is saved.
                map.UnsavedValue(0);
            });
            Property(x => x.SessionId, map => { map.Column("sessionid"); map.Length(255); });
            Property(x => x.Title, map => { map.Column("title"); map.NotNullable(true); map.Length(255); });
            Property(x => x.TotalCost, map => map.Column("totalcost"));
            Property(x => x.TotalInputCost, map => map.Column("totalinputcost"));
            Property(x => x.TotalOutputCost, map => map.Column("totaloutputcost"));
            Property(x => x.TotalCacheWriteCost, map => map.Column("totalcachewritecost"));
            Property(x => x.TotalCacheReadCost, map => map.Column("totalcachereadcost"));
            Property(x => x.TotalInputTokens, map => map.Column("totalinputtokens"));
            Property(x => x.TotalOutputTokens, map => map.Column("totaloutputtokens"));
            Property(x => x.TotalCacheWriteTokens, map => map.Column("totalcachewritetokens"));
            Property(x => x.TotalCacheReadTokens, map => map.Column("totalcachereadtokens"));
            Property(x => x.TotalProcessingTimeMs, map => map.Column("totalprocessingtimems"));
            Property(x => x.Prompts, map => map.Column("prompts"));
            Property(x => x.MessageCount, map => map.Column("messagecount"));
            Property(x => x.Commits, map => map.Column("commits"));
            Property(x => x.AgenticInputTokens, map => map.Column("agenticinputtokens"));
            Property(x => x.AgenticOutputTokens, map => map.Column("agenticoutputtokens"));
            Property(x => x.AgenticCacheWriteTokens, map => map.Column("agenticcachewritetokens"));
            Property(x => x.AgenticCacheReadTokens, map => map.Column("agenticcachereadtokens"));
            Property(x => x.AgenticTotalCost, map => map.Column("agentictotalcost"));
            Property(x => x.AgenticTotalInputCost, map => map.Column("agentictotalinputcost"));
            Property(x => x.AgenticTotalOutputCost, map => map.Column("agentictotaloutputcost"));
            Property(x => x.AgenticTotalCacheWriteCost, map => map.Column("agentictotalcachewritecost"));
            Property(x => x.AgenticTotalCacheReadCost, map => map.Column("agentictotalcachereadcost"));
            Property(x => x.AgenticTotalProcessingTimeMs, map => map.Column("agentictotalprocessingtimems"));
            Property(x => x.AgenticMessageCount, map => map.Column("agenticmessagecount"));
            // The system prompt is a CLOB, so it has no 255 limit like Model or Title.
            Property(x => x.SystemPrompt, map => { map.Column("systemprompt"); map.Type(NHibernateUtil.StringClob); });
            Property(x => x.Model, map => { map.Column("model"); map.Length(255); });
            Property(x => x.Skill, map => { map.Column("skill"); map.Length(255); });
            Property(x => x.Label, map => { map.Column("label"); map.Length(255); });
            // Only this property writes parentchatid.
            Property(x => x.ParentChatId, map => { map.Column("parentchatid"); map.Index("IX_Chats_ParentChatId"); });
            // ParentChat maps the same column but never inserts or updates it, so setting
            // ParentChat alone saves nothing.
            ManyToOne(x => x.ParentChat, map =>
            {
                map.Column("parentchatid");
                // A parentchatid with no matching row loads ParentChat as null instead of
                // throwing.
                map.NotFound(NotFoundMode.Ignore);
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Property(x => x.AgentId, map => { map.Column("agentid"); map.Length(50); });
            Property(x => x.AgentDescription, map => { map.Column("agentdescription"); map.Length(500); });
            // These values are read back with DateTimeKind.Utc.
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            Property(x => x.UpdatedAt, map => { map.Column("updatedat"); map.Type(NHibernateUtil.UtcDateTime); });
            // Messages load on first access only; a message added to a chat is saved with it, and
            // goes with it when the chat is deleted.
            Bag(x => x.Messages, map =>
            {
                map.Key(k => k.Column("chatid"));
                // Inverse: the link is written from each message's own ChatId. Adding a message to
                // Messages without setting its ChatId leaves chatid unset.
                map.Inverse(true);
                map.Cascade(Cascade.Persist | Cascade.Remove);
                map.Lazy(CollectionLazy.Lazy);
            }, r => r.OneToMany());
            // Commits have no cascade, so they are neither saved with the chat nor removed with
            // it, and their chatid stays as it was.
            Bag(x => x.CommitsList, map =>
            {
                map.Key(k => k.Column("chatid"));
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
            }, r => r.OneToMany());
            // This uses the second-level cache. Rows changed by SQL outside NHibernate can be
            // served stale from it.
            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }

    public class ChatMessageMapping : ClassMapping<ChatMessage>
    {
        public ChatMessageMapping()
        {
            Table("chatmessages");
            DynamicUpdate(true);
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "chatmessages_id_seq" }));
                map.UnsavedValue(0);
            });
            // Set ChatId before saving, because the Chat reference never writes this column.
            Property(x => x.ChatId, map => { map.Column("chatid"); map.NotNullable(true); map.Index("IX_ChatMessages_ChatId"); });
            Property(x => x.SessionId, map => { map.Column("sessionid"); map.Length(255); });
            Property(x => x.Role, map => { map.Column("role"); map.NotNullable(true); map.Length(50); });
            Property(x => x.MessageType, map => { map.Column("messagetype"); map.NotNullable(true); map.Length(50); });
            Property(x => x.Cost, map => map.Column("cost"));
            Property(x => x.InputTokens, map => map.Column("inputtokens"));
            Property(x => x.OutputTokens, map => map.Column("outputtokens"));
            Property(x => x.CacheWriteTokens, map => map.Column("cachewritetokens"));
            Property(x => x.CacheReadTokens, map => map.Column("cachereadtokens"));
            Property(x => x.ProcessingTimeMs, map => map.Column("processingtimems"));
            Property(x => x.ContentJson, map =>
            {
                map.Column("contentjson");
                map.NotNullable(true);
                map.Type(NHibernateUtil.StringClob);
                map.Length(1000000000);
            });
            // ToolCalls is capped at 4000 in the mapping, unlike ContentJson and Raw.
            Property(x => x.ToolCalls, map => { map.Column("toolcalls"); map.Length(4000); });
            Property(x => x.Raw, map => { map.Column("raw"); map.Type(NHibernateUtil.StringClob); });
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            ManyToOne(x => x.Chat, map =>
            {
                map.Column("chatid");
                // A message whose chat row is gone loads Chat as null.
                map.NotFound(NotFoundMode.Ignore);
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }

    public class CommitMapping : ClassMapping<Commit>
    {
        public CommitMapping()
        {
            Table("commits");
            // There is no DynamicUpdate here, so every update writes all of the commit's columns.
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "commits_id_seq" }));
                map.UnsavedValue(0);
            });
            Property(x => x.Hash, map => { map.Column("hash"); map.NotNullable(true); map.Length(40); map.Index("IX_Commits_Hash"); });
            Property(x => x.Date, map => { map.Column("date"); map.Type(NHibernateUtil.UtcDateTime); });
            Property(x => x.Message, map => { map.Column("message"); map.NotNullable(true); map.Length(500); });
            Property(x => x.Repo, map => { map.Column("repo"); map.NotNullable(true); map.Length(20); });
            Property(x => x.ChatId, map => { map.Column("chatid"); map.Index("IX_Commits_ChatId"); });
            Property(x => x.BranchName, map => { map.Column("branchname"); map.Length(100); });
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            ManyToOne(x => x.Chat, map =>
            {
                map.Column("chatid");
                // After its chat is deleted, a commit keeps the chat id and loads Chat as null.
                map.NotFound(NotFoundMode.Ignore);
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }
}
