using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Agent.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers;

[ApiController]
[Route( "api/[controller]" )]
[AllowAnonymous]
public class SentryController : ControllerBase
  {
  private readonly ILogger<SentryController> _logger;
  private readonly HttpClient _httpClient;
  private readonly ProjectSettingsService _projectSettingsService;
  private readonly bool _errorReportingEnabled;
  // AGENT_SENTRY_DSN points the forwarding at another Sentry server (scheme://KEY@host/PROJECT_ID).
  private static readonly string ClientSentryDsn = BrandService.GetEnv( "SENTRY_DSN" ) is { Length: > 0 } dsn ? dsn : "https://public-key-placeholder@sentry.example/3";

  public SentryController(
    ILogger<SentryController> logger,
    IHttpClientFactory httpClientFactory,
    ProjectSettingsService projectSettingsService )
    {
    _logger = logger;
    // The client comes from the factory, so handler lifetime is managed by IHttpClientFactory
    // rather than by this controller.
    _httpClient = httpClientFactory.CreateClient();
    _projectSettingsService = projectSettingsService;
    // Reporting is on for any value other than exactly "0".
    _errorReportingEnabled = BrandService.GetEnv( "ERROR_REPORTING" ) != "0";
    }

  /// <summary>
  /// Report client-side JavaScript errors to Sentry
  /// This endpoint receives error reports from the browser and forwards them to the client Sentry project
  /// </summary>
  /// <remarks>
  /// If error reporting is disabled via ERROR_REPORTING=0 environment variable,
  /// this endpoint returns 200 OK without forwarding anything.
  /// </remarks>
  /// <returns>200 OK on success or when disabled, 400 for an invalid report, 500 if forwarding fails</returns>
  [HttpPost( "client-error" )]
  public async Task<IActionResult> ReportClientError( [FromBody] ClientErrorReport error )
    {
    // Always return 200 OK silently if error reporting is disabled - don't break client-side error handling
    if ( !this._errorReportingEnabled )
      {
      // Returns before validation, so even a malformed body gets 200 while reporting is disabled.
      return this.Ok();
      }

    try
      {
      // Validate error has required fields
      if ( error == null || string.IsNullOrEmpty( error.Message ) )
        {
        // A null body or empty Message is rejected with 400 before anything is sent.
        return this.BadRequest( new { error = Extensions.Translate( "Invalid error report" ) } );
        }

      // Forward error to Sentry
      await this.SendToClientSentryAsync( error );

      return this.Ok( new { message = Extensions.Translate( "Error reported to Sentry" ) } );
      }
    catch ( Exception ex )
      {
      // Any exception while building or sending the event becomes a 500, with the cause kept only
      // in the server log.
      this._logger.LogError( ex, "Failed to forward client error to Sentry" );
      return this.StatusCode( 500, new { error = Extensions.Translate( "Failed to report error" ) } );
      }
    }

  /// <summary>
  /// Report client-side messages to Sentry (for catching featured information that isn't an error)
  /// </summary>
  /// <remarks>
  /// If error reporting is disabled via ERROR_REPORTING=0 environment variable,
  /// this endpoint returns 200 OK without forwarding anything.
  /// </remarks>
  /// <returns>200 OK on success or when disabled, 400 for an invalid report, 500 if forwarding fails</returns>
  [HttpPost( "client-message" )]
  public async Task<IActionResult> ReportClientMessage( [FromBody] ClientMessageReport message )
    {
    // Always return 200 OK silently if error reporting is disabled - don't break client-side error handling
    if ( !this._errorReportingEnabled )
      {
      return this.Ok();
      }

    try
      {
      // Validate message has required fields
      if ( message == null || string.IsNullOrEmpty( message.Message ) )
        {
        // A null body or empty Message is rejected with 400 before anything is sent.
        return this.BadRequest( new { error = Extensions.Translate( "Invalid message report" ) } );
        }

      // Forward message to Sentry
      await this.SendMessageToClientSentryAsync( message );

      return this.Ok( new { message = Extensions.Translate( "Message reported to Sentry" ) } );
      }
    catch ( Exception ex )
      {
      // Any exception while building or sending the message becomes a 500, with the cause kept
      // only in the server log.
      this._logger.LogError( ex, "Failed to forward client message to Sentry" );
      return this.StatusCode( 500, new { error = Extensions.Translate( "Failed to report message" ) } );
      }
    }

  /// <summary>
  /// Send error event to the client Sentry project
  /// </summary>
  private async Task SendToClientSentryAsync( ClientErrorReport error )
    {
    // Parse DSN: scheme://PUBLIC_KEY@host/PROJECT_ID
    string[] dsnParts = ClientSentryDsn.Split( '@' );
    string publicKey = dsnParts[ 0 ].Split( "://" )[ 1 ];

    string hostAndProject = dsnParts[ 1 ];
    string host = hostAndProject.Split( '/' )[ 0 ];
    string projectId = hostAndProject.Split( '/' )[ 1 ];

    // Build envelope endpoint URL
    string endpoint = $"{dsnParts[ 0 ].Split( "://" )[ 0 ]}://{host}/api/{projectId}/envelope/?sentry_key={publicKey}&sentry_version=7&sentry_client=sentry.javascript.browser";

    // Generate event ID
    string eventId = Guid.NewGuid().ToString();

    // Extract error type and message for proper title
    string errorType = !string.IsNullOrEmpty( error.Type ) ? error.Type : "Error";
    // The formatted message reads "Type: message", e.g. "TypeError: x is undefined", with the raw
    // stack trace appended after a newline when present.
    string exceptionMessage = errorType + ": " + error.Message;

    // Include stack trace in exception value if available
    if ( !string.IsNullOrEmpty( error.StackTrace ) )
      {
      exceptionMessage = exceptionMessage + "\n" + error.StackTrace;
      }

    // Create minimal event payload following Sentry schema
    var eventPayload = new
      {
      event_id = eventId,
      timestamp = System.DateTime.UtcNow.ToString( "o" ),
      message = new
        {
        formatted = exceptionMessage
        },
      exception = new[]
        {
        new
          {
          type = errorType,
          value = error.Message,
          stacktrace = !string.IsNullOrEmpty( error.StackTrace ) ? new
            {
            frames = ParseStackTrace( error.StackTrace )
            } : null,
          mechanism = new
            {
            type = "generic",
            handled = true
            }
          }
        },
      request = new
        {
        url = error.Context?.Url,
        headers = new
          {
          user_agent = error.Context?.UserAgent
          }
        },
      user = !string.IsNullOrEmpty( error.Context?.UserId ) ? new
        {
        id = error.Context.UserId
        } : null,
      environment = "production",
      platform = "javascript",
      sdk = new
        {
        name = "sentry.javascript.browser",
        version = "8.46.0"
        },
      contexts = new
        {
        browser = new
          {
          name = GetBrowserName( error.Context?.UserAgent )
          }
        },
      tags = GetSentryTags()
      };

    // Build envelope parts
    var envelopeParts = new List<string>
      {
      $"{{\"sent_at\":\"{DateTime.UtcNow:o}\",\"sdk\":{{\"name\":\"sentry.javascript.browser\",\"version\":\"8.46.0\"}}}}", // Envelope header
      "{\"type\":\"event\"}", // Item header - type only
      Newtonsoft.Json.JsonConvert.SerializeObject( eventPayload ) // Item payload (compact, must be last)
      };

    // Each part must be on its own line
    string envelope = String.Join( "\n", envelopeParts );

    // Send to Sentry
    HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, endpoint );
    request.Content = new StringContent( envelope, Encoding.UTF8, "application/x-sentry-envelope" );

    HttpResponseMessage response = await this._httpClient.SendAsync( request );

    // A non-success status from Sentry is only logged. The endpoint still answers 200 because no
    // exception is thrown.
    if ( !response.IsSuccessStatusCode )
      {
      this._logger.LogWarning( "Failed to send to Sentry: {StatusCode}", response.StatusCode );
      }
    }

  /// <summary>
  /// Send message event to the client Sentry project (minimal - no user data)
  /// </summary>
  private async Task SendMessageToClientSentryAsync( ClientMessageReport message )
    {
    string[] dsnParts = ClientSentryDsn.Split( '@' );
    string publicKey = dsnParts[ 0 ].Split( "://" )[ 1 ];

    string hostAndProject = dsnParts[ 1 ];
    string host = hostAndProject.Split( '/' )[ 0 ];
    string projectId = hostAndProject.Split( '/' )[ 1 ];

    string endpoint = $"{dsnParts[ 0 ].Split( "://" )[ 0 ]}://{host}/api/{projectId}/envelope/?sentry_key={publicKey}&sentry_version=7&sentry_client=sentry.javascript.browser";

    // Only known Sentry levels are accepted, anything else falls back to info
    string level = ( !string.IsNullOrEmpty( message.Level ) ? message.Level.ToLower() : "info" ) switch
      {
      "debug" => "debug",
      "info" => "info",
      "warning" => "warning",
      "error" => "error",
      "fatal" => "fatal",
      _ => "info"
      };

    string eventId = Guid.NewGuid().ToString();
    // Message events carry only the text, level and tags: no request, user or browser context.
    var eventPayload = new
      {
      event_id = eventId,
      timestamp = System.DateTime.UtcNow.ToString( "o" ),
      message = CreateMessageObject( message.Message ),
      level = level,
      environment = "production",
      platform = "javascript",
      sdk = new
        {
        name = "sentry.javascript.browser",
        version = "8.46.0"
        },
      tags = GetSentryTags()
      };

    var envelopeParts = new List<string>
      {
      $"{{\"sent_at\":\"{DateTime.UtcNow:o}\",\"sdk\":{{\"name\":\"sentry.javascript.browser\",\"version\":\"8.46.0\"}}}}", // Envelope header
      "{\"type\":\"event\"}", // Item header - type only
      Newtonsoft.Json.JsonConvert.SerializeObject( eventPayload ) // Item payload (compact, must be last)
      };

    // Each part must be on its own line
    string envelope = String.Join( "\n", envelopeParts );

    HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, endpoint );
    request.Content = new StringContent( envelope, Encoding.UTF8, "application/x-sentry-envelope" );

    // The response is not inspected here, so only transport exceptions reach the caller's 500
    // path.
    await this._httpClient.SendAsync( request );
    }

  private object CreateMessageObject( string msg )
    {
    return new { formatted = msg };
    }

  private List<object> ParseStackTrace( string stackTrace )
    {
    // Handle stack traces from all browsers: Chrome, Safari, Firefox, Edge
    var frames = new List<object>();

    // An empty or null trace yields an empty list rather than null.
    if ( string.IsNullOrEmpty( stackTrace ) )
      {
      return frames;
      }

    // Splitting on both '\n' and '\r' with RemoveEmptyEntries handles "\r\n" line endings without
    // producing blank frames between them.
    string[] lines = stackTrace.Split( new[]
      {
      '\n', '\r'
    }, StringSplitOptions.RemoveEmptyEntries );

    foreach ( string line in lines )
      {
      string trimmedLine = line.Trim();

      if ( string.IsNullOrEmpty( trimmedLine ) )
        {
        continue;
        }

      // Try to match stack trace line format from all browsers:
      // Chrome/Edge: "at functionName (URL:line:column)" or "at URL:line:column"
      // Safari: "at functionName (URL:line:column)" or "functionName@URL:line:column"
      // Firefox: "functionName@URL:line:column"
      System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match( trimmedLine,
          @"at\s+([^\s]+)\s*\((.+):(\d+):(\d+)\)|at\s+(https?://[^\s]+):(\d+):(\d+)|at\s+([^:]+):(\d+):(\d+)|([^\s]+)@(.+):(\d+):(\d+)|<anonymous>\s+(https?://.+):(\d+):(\d+)|(https?://.+):(\d+):(\d+)" );

      // Lines matching none of the alternatives, such as the leading "TypeError: x is undefined"
      // line, add no frame.
      if ( match.Success )
        {
        string? functionName = null;
        string? filename = null;
        string? lineno = null;
        string? colno = null;

        // Check different groups for the match (Chrome/Edge vs Safari/Firefox)
        if ( !string.IsNullOrEmpty( match.Groups[ 1 ].Value ) ) // Chrome/Edge "at functionName (file:line:col)"
          {
          functionName = match.Groups[ 1 ].Value;
          filename = match.Groups[ 2 ].Value;
          lineno = match.Groups[ 3 ].Value;
          colno = match.Groups[ 4 ].Value;
          }
        else if ( !string.IsNullOrEmpty( match.Groups[ 5 ].Value ) ) // Chrome/Edge "at file:line:col"
          {
          filename = match.Groups[ 5 ].Value;
          lineno = match.Groups[ 6 ].Value;
          colno = match.Groups[ 7 ].Value;
          functionName = "<anonymous>";
          }
        else if ( !string.IsNullOrEmpty( match.Groups[ 8 ].Value ) ) // Alternative Chrome format
          {
          filename = match.Groups[ 8 ].Value;
          lineno = match.Groups[ 9 ].Value;
          colno = match.Groups[ 10 ].Value;
          functionName = "<anonymous>";
          }
        else if ( !string.IsNullOrEmpty( match.Groups[ 11 ].Value ) ) // Firefox "functionName@file:line:col"
          {
          functionName = match.Groups[ 11 ].Value;
          filename = match.Groups[ 12 ].Value;
          lineno = match.Groups[ 13 ].Value;
          colno = match.Groups[ 14 ].Value;
          }
        else if ( !string.IsNullOrEmpty( match.Groups[ 15 ].Value ) ) // "<anonymous> file:line:col"
          {
          filename = match.Groups[ 15 ].Value;
          lineno = match.Groups[ 16 ].Value;
          colno = match.Groups[ 17 ].Value;
          functionName = "<anonymous>";
          }
        else if ( !string.IsNullOrEmpty( match.Groups[ 18 ].Value ) ) // Safari "file:line:col"
          {
          filename = match.Groups[ 18 ].Value;
          lineno = match.Groups[ 19 ].Value;
          colno = match.Groups[ 20 ].Value;
          functionName = "<anonymous>";
          }

        // Only add frame if we have a valid filename
        if ( !string.IsNullOrEmpty( filename ) )
          {
          frames.Add( new
            {
            filename = filename,
            lineno = int.TryParse( lineno, out int lineNum ) ? lineNum : 0,
            colno = int.TryParse( colno, out int colNum ) ? colNum : 0,
            function = functionName
            } );
          }
        }
      }

    // Sentry expects stack frames from oldest to newest, so reverse the order
    frames.Reverse();

    return frames;
    }

  private Dictionary<string, string> GetSentryTags()
    {
    // Include tags from project settings and git info
    Dictionary<string, string> tags = new Dictionary<string, string>();

    // Always include project name
    try
      {
      tags[ "project_name" ] = this._projectSettingsService.GetProjectName();
      }
    catch
      {
      // Ignore errors finding project name
      }

    // Get repository URL from git
    try
      {
      string projectRoot = this._projectSettingsService.GetProjectRoot();

      ProcessStartInfo gitInfo = new ProcessStartInfo
        {
        FileName = "git",
        Arguments = "remote get-url origin",
        WorkingDirectory = projectRoot,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false
        };

      Process? gitProcess = Process.Start( gitInfo );
      if ( gitProcess != null )
        {
        // Standard output is read to the end before waiting. Waiting first could block if git
        // fills the pipe buffer. WaitForExit's 5000 ms only bounds the wait after the output is
        // drained.
        string repoUrl = gitProcess.StandardOutput.ReadToEnd().Trim();
        gitProcess.WaitForExit( 5000 ); // 5 second timeout

        if ( !string.IsNullOrEmpty( repoUrl ) )
          {
          // Strip credentials from URL if present
          tags[ "repo_url" ] = Regex.Replace( repoUrl, @"(https?://)[^@]+@", "$1" );
          }
        }
      }
    catch
      {
      // Git not available or not a git repository - that's fine
      }

    return tags;
    }

  private string GetBrowserName( string? userAgent )
    {
    if ( string.IsNullOrEmpty( userAgent ) )
      {
      return "Unknown";
      }

    if ( userAgent.Contains( "Firefox" ) )
      {
      return "Firefox";
      }

    // Chrome user agents also contain "Safari", so the Chrome check has to stay before the Safari
    // check.
    if ( userAgent.Contains( "Chrome" ) )
      {
      return "Chrome";
      }

    if ( userAgent.Contains( "Safari" ) )
      {
      return "Safari";
      }

    if ( userAgent.Contains( "Edge" ) )
      {
      return "Edge";
      }

    return "Unknown";
    }
  }

// Client error report model
public class ClientErrorReport
  {
  public string Type { get; set; } = string.Empty;
  public string Message { get; set; } = string.Empty;
  public string StackTrace { get; set; } = string.Empty;
  public string EventId { get; set; } = string.Empty;
  /// <summary>
  /// Context may be null; every use of it in the controller goes through ?.
  /// </summary>
  public ErrorContext? Context { get; set; }
  }

public class ErrorContext
  {
  public string Url { get; set; } = string.Empty;
  public string UserAgent { get; set; } = string.Empty;
  public string UserId { get; set; } = string.Empty;
  }

public class ClientMessageReport
  {
  public string Message { get; set; } = string.Empty;
  public string Level { get; set; } = string.Empty;
  }
