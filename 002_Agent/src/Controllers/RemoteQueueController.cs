/*
 * Serves an HTTP API, marked AllowAnonymous, for reading and changing the pending prompt queue of
 * a chat. Every action first looks up the chat through ChatService and answers 404 if it is
 * missing. Actions on a single prompt then load the queue item and accept it only when its ChatId
 * matches the route's chatId. Queue reads and writes go through MessageQueueProcessingService, and
 * an exception inside an action's try block becomes a 500 ErrorResponseDto. Returned items are
 * shaped by MapQueuedPrompt into QueuedPromptDto values.
 */
using Agent.DTOs.RemoteApi;
using Agent.Data;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers;

[ApiController]
[Route("api/remote/chats/{chatId}/queue")]
[AllowAnonymous]
public class RemoteQueueController: ControllerBase
{
    readonly ChatService _chatService;
    readonly MessageQueueProcessingService _queueService;
    readonly ILogger<RemoteQueueController> _logger;

    public RemoteQueueController(
        ChatService chatService,
        MessageQueueProcessingService queueService,
        ILogger<RemoteQueueController> logger )
    {
        _chatService = chatService;
        _queueService = queueService;
        _logger = logger;
    }

    [HttpGet]
    [ProducesResponseType( typeof( QueuedPromptsResponseDto ), 200 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 401 )]
    public async Task<ActionResult<QueuedPromptsResponseDto>> GetQueuedPrompts( int chatId )
    {
        // The chat lookup runs outside the try block, so an exception here does not produce the
        // ErrorResponseDto 500 built by Failed.
        var chat = _chatService.GetChatById( chatId );

        if ( chat == null ) return ChatNotFound( chatId );

        try
        {
            var queue = await _queueService.GetQueuedMessagesAsync( chatId );

            return Ok( new QueuedPromptsResponseDto
            {
                ChatId = chatId,
                Prompts = queue.Select( MapQueuedPrompt ).ToList()
            } );
        }
        catch ( Exception ex )
        {
            return Failed( "Failed to get queued prompts", ex );
        }
    }

    [HttpPost]
    [ProducesResponseType( typeof( QueuedPromptResponseDto ), 201 )]
    [ProducesResponseType( 400 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 401 )]
    public async Task<ActionResult<QueuedPromptResponseDto>> AddQueuedPrompt(
        int chatId,
        [FromBody] AddQueuedPromptRequestDto request )
    {
        var chat = _chatService.GetChatById( chatId );

        if ( chat == null ) return ChatNotFound( chatId );

        // A null, empty or whitespace-only prompt is rejected before anything is enqueued.
        // request.Model is passed through unchecked.
        if ( string.IsNullOrWhiteSpace( request.Prompt ) )
            return BadRequestError( "Prompt cannot be empty" );

        try
        {
            var queueItem = await _queueService.EnqueueMessageAsync( chatId, request.Prompt, request.Model );

            // The Location argument is an empty string, so the client has to read the new item's
            // Id from Prompt.Id in the body.
            return Created(
                string.Empty,
                new QueuedPromptResponseDto
                {
                    ChatId = chatId,
                    Prompt = MapQueuedPrompt( queueItem )
                } );
        }
        catch ( Exception ex )
        {
            return Failed( "Failed to add prompt to queue", ex );
        }
    }

    [HttpPut( "{promptId}" )]
    [ProducesResponseType( typeof( QueuedPromptResponseDto ), 200 )]
    [ProducesResponseType( 400 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 401 )]
    public async Task<ActionResult<QueuedPromptResponseDto>> UpdateQueuedPrompt(
        int chatId,
        int promptId,
        [FromBody] UpdateQueuedPromptRequestDto request )
    {
        var chat = _chatService.GetChatById( chatId );

        if ( chat == null ) return ChatNotFound( chatId );

        // Ownership is checked before the body is validated. A prompt from another chat therefore
        // gives 404 even when the new text is blank.
        var queueItem = await FindChatPrompt( chatId, promptId );

        if ( queueItem == null ) return PromptNotFound( chatId, promptId );

        if ( string.IsNullOrWhiteSpace( request.Prompt ) )
            return BadRequestError( "Prompt cannot be empty" );

        try
        {
            await _queueService.UpdateQueuedMessageContentAsync( promptId, request.Prompt );

            // The item is read again rather than built from the request, so the response shows
            // what is stored. If the item is gone or no longer belongs to this chat when re-read,
            // the result is 404 instead of 200.
            var updatedQueueItem = await _queueService.GetQueuedMessageByIdAsync( promptId );

            if ( updatedQueueItem == null || updatedQueueItem.ChatId != chatId )
                return PromptNotFound( chatId, promptId );

            return Ok(
                new QueuedPromptResponseDto
                {
                    ChatId = chatId,
                    Prompt = MapQueuedPrompt( updatedQueueItem )
                } );
        }
        catch ( Exception ex )
        {
            return Failed( "Failed to update queued prompt", ex );
        }
    }

    [HttpDelete( "{promptId}" )]
    [ProducesResponseType( 204 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 401 )]
    public async Task<IActionResult> DeleteQueuedPrompt( int chatId, int promptId )
    {
        var chat = _chatService.GetChatById( chatId );

        if ( chat == null ) return ChatNotFound( chatId );

        // The same ownership check as in UpdateQueuedPrompt stops a delete issued under one chat's
        // route from removing another chat's item.
        var queueItem = await FindChatPrompt( chatId, promptId );

        if ( queueItem == null ) return PromptNotFound( chatId, promptId );

        try
        {
            await _queueService.RemoveQueuedMessageAsync( promptId );
            return NoContent();
        }
        catch ( Exception ex )
        {
            return Failed( "Failed to delete queued prompt", ex );
        }
    }

    [HttpPut]
    [ProducesResponseType( typeof( QueuedPromptsResponseDto ), 200 )]
    [ProducesResponseType( 400 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 401 )]
    public async Task<ActionResult<QueuedPromptsResponseDto>> ReplaceQueuedPrompts(
        int chatId,
        [FromBody] ReplaceQueuedPromptsRequestDto request )
    {
        var chat = _chatService.GetChatById( chatId );

        if ( chat == null ) return ChatNotFound( chatId );

        if ( request.Prompts == null )
            return BadRequestError( "Prompts list is required" );

        // A single blank entry rejects the whole list with 400, and the queue is left untouched.
        if ( request.Prompts.Any( p => string.IsNullOrWhiteSpace( p.Prompt ) ) )
            return BadRequestError( "Prompt cannot be empty" );

        // Only positive Ids take part in the duplicate check, so any number of entries with Id 0
        // or below are allowed. For example, Ids [3, 0, 0, 3] give a group for 3 with two members,
        // and the response is 400 with promptId 3. Ids [0, 0, 5] pass.
        var duplicateId = request.Prompts
            .Where( p => p.Id > 0 )
            .GroupBy( p => p.Id )
            .FirstOrDefault( g => g.Count() > 1 );
        if ( duplicateId != null )
            return BadRequestError( "Duplicate prompt id {promptId} in request",
                new Dictionary<string, string> { ["promptId"] = duplicateId.Key.ToString() } );

        try
        {
            // Request order is kept in the items list. Each entry carries only Id, text and
            // IsPaused, with no model.
            var items = request.Prompts
                .Select( p => new QueueReplacementItem( p.Id, p.Prompt, p.IsPaused ) )
                .ToList();
            var replaced = await _queueService.ReplaceChatQueueAsync( chatId, items );

            return Ok( new QueuedPromptsResponseDto
            {
                ChatId = chatId,
                Prompts = replaced.Select( MapQueuedPrompt ).ToList()
            } );
        }
        catch ( Exception ex )
        {
            return Failed( "Failed to replace queued prompts", ex );
        }
    }

    private async Task<MessageQueue?> FindChatPrompt( int chatId, int promptId )
    {
        // The method returns null both when the item does not exist and when it belongs to another
        // chat. Callers cannot tell these cases apart and answer 404 for both.
        var queueItem = await _queueService.GetQueuedMessageByIdAsync( promptId );
        return queueItem != null && queueItem.ChatId == chatId ? queueItem : null;
    }

    private ActionResult ChatNotFound( int chatId )
    {
        // The log uses structured placeholders, while the response text is built separately by
        // Translate with a chatId substitution.
        _logger.LogWarning( "Chat {ChatId} not found", chatId );
        return NotFound( new ErrorResponseDto
        {
            Error = "NotFound",
            Message = "Chat {chatId} not found".Translate( null, new Dictionary<string, string> { ["chatId"] = chatId.ToString() } )
        } );
    }

    private ActionResult PromptNotFound( int chatId, int promptId )
    {
        _logger.LogWarning( "Queued prompt {PromptId} not found for chat {ChatId}", promptId, chatId );
        return NotFound( new ErrorResponseDto
        {
            Error = "NotFound",
            Message = "Queued prompt {promptId} not found".Translate( null, new Dictionary<string, string> { ["promptId"] = promptId.ToString() } )
        } );
    }

    /// <summary>
    /// The message is a template passed to Translate, and the optional parameters fill placeholders
    /// such as {promptId}.
    /// </summary>
    private ActionResult BadRequestError( string message, Dictionary<string, string>? parameters = null )
    {
        return BadRequest( new ErrorResponseDto
        {
            Error = "BadRequest",
            Message = message.Translate( null, parameters )
        } );
    }

    private ActionResult Failed( string message, Exception ex )
    {
        // The full exception goes to the log. The response carries the translated message in
        // Message and the exception's message text in Details.
        _logger.LogError( ex, "{Message}", message );
        return StatusCode( 500, new ErrorResponseDto
        {
            Error = "InternalServerError",
            Message = message.Translate( null, null ),
            Details = ex.Message
        } );
    }

    static string ExtractPromptText( MessageQueue queueItem )
    {
        // The exact-type comparison means null content, other content types and subclasses of
        // UserInputMessageContent all map to an empty string.
        return queueItem.Content?.GetType() == typeof( UserInputMessageContent )
            ? ( (UserInputMessageContent)queueItem.Content ).Text
            : string.Empty;
    }

    /// <summary>
    /// Every endpoint that returns prompts uses this mapping, so list, create, update and replace
    /// responses share the same shape.
    /// </summary>
    static QueuedPromptDto MapQueuedPrompt( MessageQueue queueItem )
    {
        return new QueuedPromptDto
        {
            Id = queueItem.Id,
            Prompt = ExtractPromptText( queueItem ),
            IsPaused = queueItem.IsPaused,
            Model = queueItem.Model,
            CreatedAt = queueItem.CreatedAt
        };
    }
}
