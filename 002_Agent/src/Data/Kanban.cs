/*
 * Stored board, column and card records, each child holding both a foreign-key id and a navigation
 * property to its parent. Members are virtual, as NHibernate needs for lazy-loading proxies.
 * KanbanService finds columns by the names "Queue", "Sent" and "Finished", takes queue cards
 * lowest Position first, and treats a set ChatId as the sign a card was already dispatched.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NHibernate.Mapping.ByCode.Conformist;

namespace Agent.Data;

public class KanbanBoard
{
    public virtual int Id { get; set; }
    
    [Required]
    [StringLength(200)]
    public virtual string Name { get; set; } = string.Empty;
    
    public virtual string? Description { get; set; }
    
    /// <summary>
    /// New cards and columns are appended by KanbanService at the highest Position plus one, or at
    /// 1 when the column or board is empty.
    /// </summary>
    public virtual int Position { get; set; } = 0;
    
    /// <summary>
    /// Set when the object is constructed; KanbanService writes UpdatedAt itself on each move.
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    
    public virtual IList<KanbanColumn> Columns { get; set; } = new List<KanbanColumn>();
}

public class KanbanColumn
{
    public virtual int Id { get; set; }
    
    [Required]
    [StringLength(100)]
    public virtual string Name { get; set; } = string.Empty;
    
    public virtual string? Description { get; set; }
    
    public virtual int BoardId { get; set; }
    
    public virtual int Position { get; set; } = 0;
    
    [ForeignKey("BoardId")]
    public virtual KanbanBoard Board { get; set; } = null!;
    
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    
    public virtual IList<KanbanCard> Cards { get; set; } = new List<KanbanCard>();
}

public class KanbanCard
{
    public virtual int Id { get; set; }
    
    /// <summary>
    /// Used as the chat's first message and as its title, cut to 97 characters plus "..." when
    /// longer than 100.
    /// </summary>
    public virtual string Description { get; set; }
    
    public virtual int ColumnId { get; set; }
    
    public virtual int Position { get; set; } = 0;
    
    public virtual string? Color { get; set; }
    
    public virtual string? Tags { get; set; }
    
    /// <summary>
    /// Null while queued; a queue card that already has a value is left in place, and a Sent card
    /// with a value moves to Finished once its chat is idle.
    /// </summary>
    public virtual int? ChatId { get; set; }
    
    [ForeignKey("ColumnId")]
    public virtual KanbanColumn Column { get; set; } = null!;
    
    [ForeignKey("ChatId")]
    public virtual Chat? Chat { get; set; }
    
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
