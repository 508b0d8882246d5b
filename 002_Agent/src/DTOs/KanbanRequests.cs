namespace Agent.DTOs;

/// <summary>
/// A tag's colours; the defaults are stored as a JSON list in the KanbanDefaultTags setting.
/// </summary>
public class TagDto
{
    public string Name { get; set; } = string.Empty;
    public string BackgroundColor { get; set; } = string.Empty;
    public string TextColor { get; set; } = string.Empty;
}

public class TagListDto
{
    public List<TagDto> Tags { get; set; } = new();
}

public class CreateBoardRequest
{
    /// <summary>
    /// A missing Name binds as "" rather than null. The board and column names are not-null
    /// columns, 200 and 100 long.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class UpdateBoardRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class CreateColumnRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class UpdateColumnRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class CreateCardRequest
{
    public string? Description { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Card tags are one string, stored as unbounded text in the card table, not a list of TagDto.
    /// </summary>
    public string? Tags { get; set; }
}

public class UpdateCardRequest
{
    public string? Description { get; set; }
    public string? Color { get; set; }
    public string? Tags { get; set; }
}

public class MoveCardRequest
{
    /// <summary>
    /// The move request names the target column and position together.
    /// </summary>
    public int ColumnId { get; set; }
    public int Position { get; set; }
}

public class ColumnPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}

public class BoardPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}

public class CardPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}
