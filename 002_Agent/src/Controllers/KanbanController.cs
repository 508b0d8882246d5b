/*
 * Exposes an authorized REST API for kanban boards, their columns and cards, plus a shared tag
 * list, by reading and writing through the injected CodeDbContext. Reads build nested DTOs board
 * by board, then column by column, then card by card, each level ordered by Position, and resolve
 * card tags through TagService. Creates append at max Position + 1 within their scope, reorder
 * endpoints write caller-supplied positions after checking that every id belongs to the scope, and
 * card create, move and chat changes also start a background broadcast whose errors are swallowed.
 * Several mutations answer with the refreshed board or tag list so the client can redraw from one
 * response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using NHibernate.Linq;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.DTOs;
using Agent.Services;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class KanbanController : ControllerBase
{
    /// <summary>
    /// Request-scoped data access used by every board, column and card endpoint; each change is
    /// persisted by an explicit SaveChangesAsync call.
    /// </summary>
    private readonly CodeDbContext _context;
    /// <summary>
    /// Sends card events from background tasks started after a save, so a slow or failing broadcast
    /// cannot change the HTTP result.
    /// </summary>
    private readonly EventBroadcastService _eventBroadcastService;
    /// <summary>
    /// Resolves a card's stored Tags string into TagDto objects and owns the default tag list used
    /// by the tag endpoints.
    /// </summary>
    private readonly TagService _tagService;

    /// <summary>
    /// Dependencies arrive through ASP.NET Core dependency injection, one instance per controller,
    /// so nothing here is shared across requests.
    /// </summary>
    public KanbanController(CodeDbContext context, TagService tagService, EventBroadcastService eventBroadcastService)
    {
        _context = context;
        _tagService = tagService;
        _eventBroadcastService = eventBroadcastService;
    }

    // Board endpoints
    [HttpGet("boards")]
    public async Task<ActionResult<IEnumerable<KanbanBoardDto>>> GetBoards()
    {
        // Boards load first, in Position order, and the loops below then issue one column query
        // per board and one card query per column, so the number of database round trips grows
        // with the board's size.
        var boards = await _context.KanbanBoards
            .OrderBy(b => b.Position)
            .ToListAsync();

        var boardDtos = new List<KanbanBoardDto>();
        
        foreach (var board in boards)
        {
            // Columns are filtered by BoardId and sorted so the client receives them left to right
            // in their stored Position order.
            var columns = await _context.KanbanColumns
                .Where(c => c.BoardId == board.Id)
                .OrderBy(c => c.Position)
                .ToListAsync();
            
            var columnDtos = new List<KanbanColumnDto>();
            foreach (var column in columns)
            {
                var cards = await _context.KanbanCards
                    .Where(c => c.ColumnId == column.Id)
                    .OrderBy(card => card.Position)
                    .ToListAsync();
                
                var cardDtos = new List<KanbanCardDto>();
                foreach (var card in cards)
                {
                    // A card with no tags has Tags null; it is passed to TagService as "" so a
                    // null string is never handed on.
                    var tags = await _tagService.GetTagsForCardAsync(card.Tags ?? "");
                    // The DTO carries both the raw Tags string and the resolved CardTags list,
                    // which lets a client edit the text while rendering tag objects.
                    cardDtos.Add(new KanbanCardDto
                    {
                        Id = card.Id,
                        Description = card.Description,
                        ColumnId = card.ColumnId,
                        Position = card.Position,
                        Color = card.Color,
                        Tags = card.Tags,
                        ChatId = card.ChatId,
                        CardTags = tags,
                        CreatedAt = card.CreatedAt,
                        UpdatedAt = card.UpdatedAt
                    });
                }
                
                columnDtos.Add(new KanbanColumnDto
                {
                    Id = column.Id,
                    Name = column.Name,
                    Description = column.Description,
                    BoardId = column.BoardId,
                    Position = column.Position,
                    CreatedAt = column.CreatedAt,
                    UpdatedAt = column.UpdatedAt,
                    Cards = cardDtos
                });
            }
            
            boardDtos.Add(new KanbanBoardDto
            {
                Id = board.Id,
                Name = board.Name,
                Description = board.Description,
                Position = board.Position,
                CreatedAt = board.CreatedAt,
                UpdatedAt = board.UpdatedAt,
                Columns = columnDtos
            });
        }

        // Returns every board, or an empty list when there are none, wrapped in 200 OK.
        return Ok(boardDtos);
    }

    [HttpGet("boards/{id}")]
    public async Task<ActionResult<KanbanBoardDto>> GetBoard(int id)
    {
        // Looks the board up by id and answers 404 when it is missing, before any column or card
        // query runs.
        var board = await _context.KanbanBoards.FirstOrDefaultAsync(b => b.Id == id);

        if (board == null)
        {
            return NotFound();
        }

        // Builds the same nested shape as GetBoards for a single board; UpdateBoard, CreateColumn
        // and CreateCard call it to send back the refreshed board.
        var columns = await _context.KanbanColumns
            .Where(c => c.BoardId == board.Id)
            .OrderBy(c => c.Position)
            .ToListAsync();
        
        var columnDtos = new List<KanbanColumnDto>();
        foreach (var column in columns)
        {
            var cards = await _context.KanbanCards
                .Where(c => c.ColumnId == column.Id)
                .OrderBy(card => card.Position)
                .ToListAsync();
            
            var cardDtos = new List<KanbanCardDto>();
            foreach (var card in cards)
            {
                var tags = await _tagService.GetTagsForCardAsync(card.Tags ?? "");
                cardDtos.Add(new KanbanCardDto
                {
                    Id = card.Id,
                    Description = card.Description,
                    ColumnId = card.ColumnId,
                    Position = card.Position,
                    Color = card.Color,
                    Tags = card.Tags,
                    ChatId = card.ChatId,
                    CardTags = tags,
                    CreatedAt = card.CreatedAt,
                    UpdatedAt = card.UpdatedAt
                });
            }
            
            columnDtos.Add(new KanbanColumnDto
            {
                Id = column.Id,
                Name = column.Name,
                Description = column.Description,
                BoardId = column.BoardId,
                Position = column.Position,
                CreatedAt = column.CreatedAt,
                UpdatedAt = column.UpdatedAt,
                Cards = cardDtos
            });
        }
        
        var boardDto = new KanbanBoardDto
        {
            Id = board.Id,
            Name = board.Name,
            Description = board.Description,
            Position = board.Position,
            CreatedAt = board.CreatedAt,
            UpdatedAt = board.UpdatedAt,
            Columns = columnDtos
        };

        // Relies on the implicit conversion from KanbanBoardDto to ActionResult, which yields 200
        // OK.
        return boardDto;
    }

    [HttpPost("boards")]
    public async Task<ActionResult<KanbanBoardDto>> CreateBoard([FromBody] CreateBoardRequest request)
    {
        // Casting to int? makes MaxAsync return null on an empty table instead of throwing, so the
        // first board gets position 0 + 1 = 1; with positions 1, 2 and 5 the new board gets 6.
        var maxPosition = await _context.KanbanBoards.MaxAsync(b => (int?)b.Position) ?? 0;
        
        var board = new KanbanBoard
        {
            Name = request.Name,
            Description = request.Description,
            Position = maxPosition + 1
        };

        _context.Add(board);
        // The DTO is built after the save, because board.Id is read from the entity once it has
        // been stored.
        await _context.SaveChangesAsync();

        var boardDto = new KanbanBoardDto
        {
            Id = board.Id,
            Name = board.Name,
            Description = board.Description,
            Position = board.Position,
            CreatedAt = board.CreatedAt,
            UpdatedAt = board.UpdatedAt,
            Columns = new List<KanbanColumnDto>()
        };

        // Responds 201 with a location pointing at GetBoard for the new id; Columns is empty
        // because a new board has none yet.
        return CreatedAtAction(nameof(GetBoard), new { id = board.Id }, boardDto);
    }

    [HttpPut("boards/{id}")]
    public async Task<ActionResult<KanbanBoardDto>> UpdateBoard(int id, [FromBody] UpdateBoardRequest request)
    {
        // Only Name and Description are taken from the request; Position changes go through
        // ReorderBoards instead.
        var board = await _context.FindAsync<KanbanBoard>(id);
        if (board == null)
        {
            return NotFound();
        }

        board.Name = request.Name;
        board.Description = request.Description;
        board.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        // Re-reads the board with its columns and cards, so the response shows the saved state
        // rather than echoing the request.
        return await GetBoard(id);
    }

    [HttpDelete("boards/{id}")]
    public async Task<IActionResult> DeleteBoard(int id)
    {
        var board = await _context.FindAsync<KanbanBoard>(id);
        if (board == null)
        {
            return NotFound();
        }

        // Removes only the board entity; whatever happens to its columns and cards is decided by
        // the data mapping, not here.
        _context.Remove(board);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    // Column endpoints
    [HttpPost("boards/{boardId}/columns")]
    public async Task<ActionResult<KanbanBoardDto>> CreateColumn(int boardId, [FromBody] CreateColumnRequest request)
    {
        // Checks that the board exists first, so no column can be created under an unknown
        // BoardId.
        var board = await _context.FindAsync<KanbanBoard>(boardId);
        if (board == null)
        {
            return NotFound();
        }

        // Position is computed within this board only; for a board whose columns sit at 1 and 2,
        // the new column gets 3, and an empty board starts at 1.
        var maxPosition = await _context.KanbanColumns
            .Where(c => c.BoardId == boardId)
            .MaxAsync(c => (int?)c.Position) ?? 0;

        var column = new KanbanColumn
        {
            Name = request.Name,
            Description = request.Description,
            BoardId = boardId,
            Position = maxPosition + 1
        };

        _context.Add(column);
        await _context.SaveChangesAsync();

        // Sends back the whole board so the client sees the new column in place.
        return await GetBoard(boardId);
    }

    [HttpPut("columns/{id}")]
    public async Task<IActionResult> UpdateColumn(int id, [FromBody] UpdateColumnRequest request)
    {
        // Renames a column and updates its description; BoardId and Position stay as they were.
        var column = await _context.FindAsync<KanbanColumn>(id);
        if (column == null)
        {
            return NotFound();
        }

        column.Name = request.Name;
        column.Description = request.Description;
        column.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("columns/{id}")]
    public async Task<IActionResult> DeleteColumn(int id)
    {
        var column = await _context.FindAsync<KanbanColumn>(id);
        if (column == null)
        {
            return NotFound();
        }

        // Removes only the column entity; no card rows are touched by this method.
        _context.Remove(column);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("boards/{boardId}/columns/reorder")]
    public async Task<IActionResult> ReorderColumns(int boardId, [FromBody] List<ColumnPositionUpdate> columnPositions)
    {
        var board = await _context.FindAsync<KanbanBoard>(boardId);
        if (board == null)
        {
            return NotFound();
        }

        // Positions are written exactly as sent, with no renumbering or gap checks, so the caller
        // decides the final order.
        var columnIds = columnPositions.Select(cp => cp.Id).ToList();
        var columns = await _context.KanbanColumns
            .Where(c => columnIds.Contains(c.Id) && c.BoardId == boardId)
            .ToListAsync();

        // The query returns each matching column once, so a missing id, an id from another board
        // or a repeated id all make the counts differ; ids [4, 4] load 1 column against 2 ids and
        // give 400.
        if (columns.Count != columnIds.Count)
        {
            return BadRequest(Extensions.Translate("Some columns do not exist or do not belong to this board", null, null));
        }

        foreach (var positionUpdate in columnPositions)
        {
            // First cannot fail here because the count check above has shown that every requested
            // id was loaded.
            var column = columns.First(c => c.Id == positionUpdate.Id);
            column.Position = positionUpdate.Position;
            column.UpdatedAt = DateTime.UtcNow;
        }

        // All the position changes are saved together in one SaveChangesAsync call after the loop.
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("boards/reorder")]
    public async Task<IActionResult> ReorderBoards([FromBody] List<BoardPositionUpdate> boardPositions)
    {
        // A null body turns into an empty id list, so the count check passes with 0 == 0 and the
        // request ends as 204 without changing anything.
        var boardIds = boardPositions?.Select(bp => bp.Id).ToList() ?? new List<int>();
        var boards = await _context.KanbanBoards
            .Where(b => boardIds.Contains(b.Id))
            .ToListAsync();

        // As with columns, an unknown id or an id sent twice makes the loaded count smaller than
        // the requested count and rejects the whole batch.
        if (boards.Count != boardIds.Count)
        {
            return BadRequest(Extensions.Translate("Some boards do not exist", null, null));
        }

        if (boardPositions != null)
        {
            foreach (var positionUpdate in boardPositions)
            {
                // After the count check every id has a match, so the null test only guards the
                // lookup and does not skip valid entries.
                var board = boards.FirstOrDefault(b => b.Id == positionUpdate.Id);
                if (board != null)
                {
                    board.Position = positionUpdate.Position;
                    board.UpdatedAt = DateTime.UtcNow;
                }
            }
        }

        await _context.SaveChangesAsync();
        return NoContent();
    }

    // Card endpoints
    [HttpPost("columns/{columnId}/cards")]
    public async Task<ActionResult<KanbanBoardDto>> CreateCard(int columnId, [FromBody] CreateCardRequest request)
    {
        // The column is loaded here both to confirm it exists and to supply its Name and BoardId
        // for the broadcast and the response.
        var column = await _context.FindAsync<KanbanColumn>(columnId);
        if (column == null)
        {
            return NotFound();
        }

        // New cards go to the bottom of their column: with cards at 1, 2 and 3, the new card gets
        // 4, and an empty column starts at 1.
        var maxPosition = await _context.KanbanCards
            .Where(c => c.ColumnId == columnId)
            .MaxAsync(c => (int?)c.Position) ?? 0;

        // Empty strings in the request are stored as null, so "no description", "no color" and "no
        // tags" share a single representation.
        var card = new KanbanCard
        {
            Description = string.IsNullOrEmpty(request.Description) ? null : request.Description,
            Color = string.IsNullOrEmpty(request.Color) ? null : request.Color,
            Tags = string.IsNullOrEmpty(request.Tags) ? null : request.Tags,
            ColumnId = columnId,
            Position = maxPosition + 1
        };

        _context.Add(card);
        await _context.SaveChangesAsync();

        // Broadcast kanban card created event (fire and forget)
        _ = Task.Run(async () =>
        {
            // The broadcast task starts only after SaveChangesAsync has completed, and any
            // exception is swallowed so the caller still gets the board response.
            try
            {
                await _eventBroadcastService.BroadcastKanbanCardCreatedAsync(
                    card.Id,
                    columnId,
                    column.Name,
                    column.BoardId);
            }
            catch
            {
                // Ignore broadcast errors to not affect the main operation
            }
        });

        // Responds with the full board that owns the column, not just the new card.
        return await GetBoard(column.BoardId);
    }

    [HttpPut("cards/{id}")]
    public async Task<IActionResult> UpdateCard(int id, [FromBody] UpdateCardRequest request)
    {
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        // The current ChatId is kept before the edit so it can be compared with the saved value to
        // decide whether to broadcast.
        var oldChatId = card.ChatId;
        // As in CreateCard, empty strings become null; ColumnId and Position are left untouched
        // and change only through MoveCard or a reorder.
        card.Description = string.IsNullOrEmpty(request.Description) ? null : request.Description;
        card.Color = string.IsNullOrEmpty(request.Color) ? null : request.Color;
        card.Tags = string.IsNullOrEmpty(request.Tags) ? null : request.Tags;
        card.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        // Broadcast chatId update if it changed
        if (oldChatId != card.ChatId)
        {
            // The column is fetched only when a broadcast is needed, to supply its name and board
            // id; if the column cannot be found, no event is sent and the update still succeeds.
            var column = await _context.FindAsync<KanbanColumn>(card.ColumnId);
            if (column != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _eventBroadcastService.BroadcastKanbanCardUpdatedAsync(
                            id,
                            card.ColumnId,
                            column.Name,
                            column.BoardId,
                            card.ChatId);
                    }
                    catch
                    {
                        // Ignore broadcast errors to not affect the main operation
                    }
                });
            }
        }

        return NoContent();
    }

    [HttpDelete("cards/{id}")]
    public async Task<IActionResult> DeleteCard(int id)
    {
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        _context.Remove(card);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("cards/{id}/move")]
    public async Task<IActionResult> MoveCard(int id, [FromBody] MoveCardRequest request)
    {
        // Moving needs the card and both its current and target columns; if any of them is missing
        // the answer is 404 and nothing is saved.
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        var oldColumnId = card.ColumnId;
        var oldColumn = await _context.FindAsync<KanbanColumn>(oldColumnId);
        var newColumn = await _context.FindAsync<KanbanColumn>(request.ColumnId);
        
        if (oldColumn == null || newColumn == null)
        {
            return NotFound();
        }

        // Only the moved card is changed; other cards in the source and target columns keep their
        // positions, so the client must send a reorder if it wants them renumbered.
        card.ColumnId = request.ColumnId;
        card.Position = request.Position;
        card.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        // Broadcast kanban card moved event (fire and forget)
        if (oldColumnId != request.ColumnId)
        {
            // A move within the same column is saved but not broadcast; a move across columns
            // sends the old and new column names and the target board id.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastKanbanCardMovedAsync(
                        id,
                        oldColumnId,
                        oldColumn.Name,
                        request.ColumnId,
                        newColumn.Name,
                        newColumn.BoardId);
                }
                catch
                {
                    // Ignore broadcast errors to not affect the main operation
                }
            });
        }

        return NoContent();
    }

    [HttpPut("columns/{columnId}/cards/reorder")]
    public async Task<IActionResult> ReorderCardsInColumn(int columnId, [FromBody] List<CardPositionUpdate> cardPositions)
    {
        // A column lookup that finds nothing gives 404 before any card query runs; Fetch loads the
        // column's Cards in the same query.
        var column = await _context.KanbanColumns
            .Fetch(c => c.Cards)
            .FirstOrDefaultAsync(c => c.Id == columnId);
        if (column == null)
        {
            return NotFound();
        }

        var cardIds = cardPositions.Select(cp => cp.Id).ToList();
        // Only cards already in this column are matched, so a card id from another column counts
        // as missing and the batch is rejected with 400.
        var cards = await _context.KanbanCards
            .Where(c => cardIds.Contains(c.Id) && c.ColumnId == columnId)
            .ToListAsync();

        if (cards.Count != cardIds.Count)
        {
            return BadRequest(Extensions.Translate("Some cards do not exist or do not belong to this column", null, null));
        }

        foreach (var positionUpdate in cardPositions)
        {
            // Each listed card gets the given Position; cards in the column that are not listed
            // keep their current values.
            var card = cards.First(c => c.Id == positionUpdate.Id);
            card.Position = positionUpdate.Position;
            card.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("columns/{columnId}/cards")]
    public async Task<IActionResult> DeleteAllCardsFromColumn(int columnId)
    {
        var column = await _context.FindAsync<KanbanColumn>(columnId);
        if (column == null)
        {
            return NotFound();
        }

        // Ids are read first so an empty column returns 204 right away without loading any
        // entities.
        var cardIds = await _context.KanbanCards
            .Where(c => c.ColumnId == columnId)
            .Select(c => c.Id)
            .ToListAsync();

        if (!cardIds.Any())
        {
            // No cards to delete, return success
            return NoContent();
        }

        // The cards are then loaded as entities because RemoveRange works on tracked objects; the
        // deletes are saved together in one call.
        var cards = await _context.KanbanCards
            .Where(c => cardIds.Contains(c.Id))
            .ToListAsync();

        _context.RemoveRange(cards);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // Tags endpoints
    [HttpGet("tags")]
    public async Task<ActionResult<List<TagDto>>> GetTags()
    {
        // Returns the current default tag list from TagService without touching the database
        // context here.
        return await _tagService.GetDefaultTagsAsync();
    }

    [HttpPost("tags")]
    public async Task<ActionResult<List<TagDto>>> SaveTags([FromBody] TagListDto request)
    {
        // Saves the submitted list, then reads it back so the response reflects what TagService
        // actually stored.
        await _tagService.SaveDefaultTagsAsync(request.Tags);
        return await _tagService.GetDefaultTagsAsync();
    }

    [HttpPost("tags/add")]
    public async Task<ActionResult<List<TagDto>>> AddTag([FromBody] TagDto tag)
    {
        // Adds one tag to the defaults and answers with the full updated list, not just the added
        // tag.
        await _tagService.AddNewTagToDefaultsAsync(tag);
        return await _tagService.GetDefaultTagsAsync();
    }

    [HttpDelete("tags/{tagName}")]
    public async Task<ActionResult<List<TagDto>>> DeleteTag(string tagName)
    {
        // The tag name comes from the route; the response is the list as it stands after the
        // delete.
        await _tagService.DeleteTagFromDefaultsAsync(tagName);
        return await _tagService.GetDefaultTagsAsync();
    }

    [HttpPost("tags/reset")]
    public async Task<ActionResult<List<TagDto>>> ResetTags()
    {
        // Restores the default tag list and returns it, so the client can redraw its tag picker
        // from this response alone.
        await _tagService.ResetTagsToDefaultsAsync();
        return await _tagService.GetDefaultTagsAsync();
    }

    [HttpGet("cards/{cardId}/tags")]
    public async Task<ActionResult<List<TagDto>>> GetCardTags(int cardId)
    {
        // Looks the card up first so an unknown card gives 404; a card without tags gives the
        // result of resolving "".
        var card = await _context.FindAsync<KanbanCard>(cardId);
        if (card == null)
        {
            return NotFound();
        }

        return await _tagService.GetTagsForCardAsync(card.Tags ?? "");
    }

    // Process queue if cards are waiting
    [HttpPost("process-queue")]
    public IActionResult TriggerQueueProcessing()
    {
        try
        {
            // Trigger kanban queue processing
            var kanbanService = HttpContext.RequestServices.GetRequiredService<KanbanService>();
            _ = Task.Run(async () =>
            {
                // The queue run is started in the background and the response is sent without
                // waiting for it; errors thrown inside the task never reach the catch below.
                await Task.Delay(100); // Small delay to ensure card is fully saved
                await kanbanService.ProcessQueueAsync();
            });
            
            // A 200 here means only that processing was started, not that the queue was processed.
            return Ok(new { message = Extensions.Translate("Queue processing triggered", null, null) });
        }
        catch
        {
            return StatusCode(500, new { error = Extensions.Translate("Failed to trigger queue processing", null, null) });
        }
    }
}
