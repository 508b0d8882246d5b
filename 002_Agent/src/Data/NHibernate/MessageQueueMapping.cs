/*
 * Maps the MessageQueue entity onto the messagequeues table, with a sequence-generated id, an
 * indexed chat id, role and type tags, large JSON and raw text payloads, UTC timestamps, ordering,
 * model, error and pause fields, and a lazily loaded read-only link to its Chat through the same
 * chatid column. Entities are kept in the read-write second-level cache.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using System;

namespace Agent.Data.NHibernate
{
    public class MessageQueueMapping : ClassMapping<MessageQueue>
    {
        public MessageQueueMapping()
        {
            Table("messagequeues");
            Id(x => x.Id, map => 
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "messagequeues_id_seq" }));
                map.UnsavedValue(0);
            });
            Property(x => x.ChatId, map => 
            {
                map.Column("chatid");
                map.NotNullable(true);
                // The chatid index serves lookups of queued messages by chat.
                map.Index("IX_MessageQueues_ChatId");
            });
            Property(x => x.Role, map => 
            {
                map.Column("role");
                map.NotNullable(true);
                map.Length(50);
            });
            Property(x => x.MessageType, map => 
            {
                map.Column("messagetype");
                map.NotNullable(true);
                map.Length(50);
            });
            Property(x => x.ContentJson, map => 
            {
                map.Column("contentjson");
                map.NotNullable(true);
                map.Type(NHibernateUtil.StringClob);
                map.Length(1000000000);
            });
            Property(x => x.ToolCalls, map => 
            {
                map.Column("toolcalls");
                // Unlike contentjson and raw, toolcalls is a plain string column limited to 4000
                // characters.
                map.Length(4000);
            });
            Property(x => x.Raw, map => 
            {
                map.Column("raw");
                map.Type(NHibernateUtil.StringClob);
            });
            Property(x => x.CreatedAt, map => 
            {
                map.Column("createdat");
                map.Type(NHibernateUtil.UtcDateTime);
            });
            Property(x => x.ProcessedAt, map => 
            {
                map.Column("processedat");
                map.Type(NHibernateUtil.UtcDateTime);
            });
            Property(x => x.ProcessingOrder, map => 
            {
                map.Column("processingorder");
            });
            Property(x => x.Model, map => 
            {
                map.Column("model");
                map.Length(255);
            });
            Property(x => x.ErrorMessage, map => 
            {
                map.Column("errormessage");
                map.Length(1000);
            });
            Property(x => x.IsPaused, map => 
            {
                map.Column("ispaused");
            });
            // The chatid column also backs ChatId; because Insert and Update are off here, ChatId
            // alone writes the column and Chat only reads it.
            ManyToOne(x => x.Chat, map => 
            {
                map.Column("chatid");
                // A chatid with no matching chat row yields a null Chat instead of an exception.
                map.NotFound(NotFoundMode.Ignore);
                map.Fetch(FetchKind.Select);
                // Chat is a proxy filled by a separate select on first access, not joined when the
                // message loads.
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Cache(c => 
            {
                c.Usage(CacheUsage.ReadWrite);
            });

        }
    }
}
