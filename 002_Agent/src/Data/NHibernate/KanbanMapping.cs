using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Agent.Data.NHibernate
{
    /// <summary>
    /// Kanban mappings set no second-level cache, so each session reads these rows from the
    /// database.
    /// </summary>
    public class KanbanBoardMapping : ClassMapping<KanbanBoard>
    {
        public KanbanBoardMapping()
        {
            Table("kanbanboards");
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "kanbanboards_id_seq" }));
                map.UnsavedValue(0);
            });
            Property(x => x.Name, map => { map.Column("name"); map.NotNullable(true); map.Length(200); });
            Property(x => x.Description, map => { map.Column("description"); map.Type(NHibernateUtil.StringClob); });
            Property(x => x.Position, map => map.Column("position"));
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            Property(x => x.UpdatedAt, map => { map.Column("updatedat"); map.Type(NHibernateUtil.UtcDateTime); });
            // There is no cascade: columns are saved on their own and are not deleted with their
            // board.
            Bag(x => x.Columns, map =>
            {
                map.Key(k => k.Column("boardid"));
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
            }, r => r.OneToMany());
        }
    }

    public class KanbanColumnMapping : ClassMapping<KanbanColumn>
    {
        public KanbanColumnMapping()
        {
            Table("kanbancolumns");
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "kanbancolumns_id_seq" }));
                map.UnsavedValue(0);
            });
            Property(x => x.Name, map => { map.Column("name"); map.NotNullable(true); map.Length(100); });
            Property(x => x.Description, map => { map.Column("description"); map.Type(NHibernateUtil.StringClob); });
            // Attach or move a column by setting BoardId, because the Board reference below is
            // read-only.
            Property(x => x.BoardId, map => { map.Column("boardid"); map.NotNullable(true); });
            Property(x => x.Position, map => map.Column("position"));
            ManyToOne(x => x.Board, map =>
            {
                map.Column("boardid");
                // There is no NotFound setting, so a boardid with no board row throws when the
                // proxy is first used.
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            Property(x => x.UpdatedAt, map => { map.Column("updatedat"); map.Type(NHibernateUtil.UtcDateTime); });
            // Cards are not cascaded either. Deleting a column leaves its cards to be handled
            // separately.
            Bag(x => x.Cards, map =>
            {
                map.Key(k => k.Column("columnid"));
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
            }, r => r.OneToMany());
        }
    }

    public class KanbanCardMapping : ClassMapping<KanbanCard>
    {
        public KanbanCardMapping()
        {
            Table("kanbancards");
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "kanbancards_id_seq" }));
                map.UnsavedValue(0);
            });
            Property(x => x.Description, map => { map.Column("description"); map.Type(NHibernateUtil.StringClob); });
            // Moving a card to another column means setting ColumnId, not Column.
            Property(x => x.ColumnId, map => { map.Column("columnid"); map.NotNullable(true); });
            Property(x => x.Position, map => map.Column("position"));
            Property(x => x.Color, map => { map.Column("color"); map.Length(50); });
            Property(x => x.Tags, map => { map.Column("tags"); map.Type(NHibernateUtil.StringClob); });
            Property(x => x.ChatId, map => map.Column("chatid"));
            ManyToOne(x => x.Column, map =>
            {
                map.Column("columnid");
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            ManyToOne(x => x.Chat, map =>
            {
                map.Column("chatid");
                // A card keeps its chat id after the chat is deleted.
                map.ForeignKey("none");
                // When the chat row is gone, Chat loads as null while ChatId still holds the
                // number.
                map.NotFound(NotFoundMode.Ignore);
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });
            Property(x => x.CreatedAt, map => { map.Column("createdat"); map.Type(NHibernateUtil.UtcDateTime); });
            Property(x => x.UpdatedAt, map => { map.Column("updatedat"); map.Type(NHibernateUtil.UtcDateTime); });
        }
    }
}
