/*
 * Stores and reads per-tool always-allow grants in the database table exposed as Permissions,
 * where each row holds a tool name, an optional command and an Allowed flag.
 * HandlePermissionRequestAsync takes the tool and, for Bash, the command from an approved request,
 * turns the command into a wildcard pattern with GetCommandPattern, and upserts a row through
 * AddPermission. GetPermissions folds the allowed rows back into a PermissionSettings map, and
 * RemovePermission deletes rows. Each database method opens its own DI scope through CreateContext
 * and saves before that scope is disposed, so no context is kept between calls.
 */
using Agent.Data.NHibernate;

namespace Agent.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Models;
using Agent.Data;
using Microsoft.Extensions.DependencyInjection;
using PermissionDataEntity = Agent.Data.Permission;
using Microsoft.Extensions.Logging;

/// <summary>
/// Unified service for handling all permission-related operations
/// </summary>
public class PermissionService
{
    private readonly ILogger<PermissionService> _logger;
    /// <summary>
    /// Each database call resolves CodeDbContext from a new scope created from this factory, so the
    /// service itself holds no context.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public PermissionService(IServiceScopeFactory scopeFactory, ILogger<PermissionService> logger, WorkspaceService workspaceService)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Initialize the permission service
    /// </summary>
    public Task InitializeAsync()
    {
        _logger.LogInformation("PermissionService initialized with file writing disabled");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handle permission request with ALWAYS_ALLOW validation
    /// </summary>
    public async Task<bool> HandlePermissionRequestAsync(Agent.Data.PermissionRequestContent request)
    {
        // Save to database
        await SaveAlwaysAllowPermissionToDatabaseAsync(request);
        // An exception from the database write is thrown out of the call above, so true is only
        // reached after the row was saved. A Bash request with an empty command also reaches this
        // line without any row being written.
        return true; // Permission was granted
    }

    /// <summary>
    /// Get permissions settings from database
    /// </summary>
    public PermissionSettings GetPermissions()
    {
        // The scope is disposed at method end through scopeHandle, which also disposes the context
        // resolved from it; all rows are loaded into memory before they are folded.
        var (context, scope) = CreateContext();
        using var scopeHandle = scope;
        
        var permissions = context.Permissions.ToList();
        var settings = new PermissionSettings();
        
        foreach (var permission in permissions)
        {
            // Rows with Allowed false are skipped, so those tools do not appear in AlwaysAllow at
            // all.
            if (permission.Allowed)
            {
                // Bash rows with a command collect into a list of patterns, while a Bash row with
                // an empty command, like any other tool's row, maps the tool to true. The result
                // depends on row order: once the tool maps to true, later command rows find a
                // value that is not a list and are dropped, and a tool-wide row read after command
                // rows replaces the list with true.
                if (permission.ToolName == "Bash" && !string.IsNullOrEmpty(permission.Command))
                {
                    // For Bash commands, add command pattern to the list
                    if (!settings.AlwaysAllow.TryGetValue(permission.ToolName, out var toolSettings))
                    {
                        settings.AlwaysAllow[permission.ToolName] = toolSettings = new List<string>();
                    }
                    if (toolSettings is List<string> commandList)
                    {
                        commandList.Add(permission.Command);
                    }
                }
                else
                {
                    // For other tools, set to true
                    settings.AlwaysAllow[permission.ToolName] = true;
                }
            }
        }
        
        return settings;
    }

    /// <summary>
    /// Remove permission from database
    /// </summary>
    public void RemovePermission(string toolName, string? command)
    {
        var (context, scope) = CreateContext();
        using var scopeHandle = scope;
        
        // An empty or null command deletes every row for the tool, including its command-specific
        // rows. A non-empty command must equal the stored Command exactly, and Bash rows are
        // stored as the pattern from GetCommandPattern, so a caller passes "npm install *" rather
        // than "npm install lodash".
        if (string.IsNullOrEmpty(command))
        {
            // Remove all permissions for this tool
            var allPermissions = context.Permissions.Where(p => p.ToolName == toolName).ToList();
            foreach (var permission in allPermissions)
            {
                context.Remove(permission);
            }
        }
        else
        {
            // Remove specific command permission
            var permission = context.Permissions.FirstOrDefault(p => p.ToolName == toolName && p.Command == command);
            if (permission != null)
            {
                context.Remove(permission);
            }
        }
        
        context.SaveChanges();
    }

    /// <summary>
    /// Add permission to database
    /// </summary>
    public void AddPermission(string toolName, string? command)
    {
        var (context, scope) = CreateContext();
        using var scopeHandle = scope;
        
        // This is an upsert: the first matching row is re-enabled and stamped with UpdatedAt;
        // otherwise a new row is added with CreatedAt.
        if (string.IsNullOrEmpty(command))
        {
            // Permission for entire tool
            var existingPermission = context.Permissions.FirstOrDefault(p => p.ToolName == toolName && string.IsNullOrEmpty(p.Command));
            if (existingPermission == null)
            {
                // Tool-wide rows are looked up with a null or empty Command but are always written
                // with an empty string.
                existingPermission = new PermissionDataEntity
                {
                    ToolName = toolName,
                    Command = "",
                    Allowed = true,
                    CreatedAt = DateTime.UtcNow
                };
                context.Add(existingPermission);
            }
            else
            {
                existingPermission.Allowed = true;
                existingPermission.UpdatedAt = DateTime.UtcNow;
                context.Update(existingPermission);
            }
        }
        else
        {
            // For Bash tool, convert exact command to reusable pattern
            string commandToAdd = toolName == "Bash" ? GetCommandPattern(command) : command;

            // Permission for specific command
            var existingPermission = context.Permissions.FirstOrDefault(p => p.ToolName == toolName && p.Command == commandToAdd);
            // The pattern conversion runs before the lookup, so "git push origin main" and "git
            // push --force" both resolve to the single row "git push *". Converting a pattern that
            // it produced returns the same pattern, because the base and sub-command are
            // unchanged, so the second conversion on the HandlePermissionRequestAsync path does
            // not alter it.
            if (existingPermission == null)
            {
                existingPermission = new PermissionDataEntity
                {
                    ToolName = toolName,
                    Command = commandToAdd,
                    Allowed = true,
                    CreatedAt = DateTime.UtcNow
                };
                context.Add(existingPermission);
            }
            else
            {
                existingPermission.Allowed = true;
                existingPermission.UpdatedAt = DateTime.UtcNow;
                context.Update(existingPermission);
            }
        }
        
        context.SaveChanges();
    }

    /// <summary>
    /// Convert exact command to reusable pattern
    /// </summary>
    public string GetCommandPattern(string command)
    {
        // Splitting on spaces with empty entries removed tolerates repeated spaces; input that is
        // empty or only spaces has no parts and is returned unchanged.
        var parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return command;
        
        var baseCommand = parts[0];
        var subCommand = parts.Length > 1 ? parts[1] : "";

        // Common patterns for popular commands
        var patterns = new List<(string baseCmd, string subCmd, string pattern)>
        {
            // npm commands
            ("npm", "install", "npm install *"),
            ("npm", "i", "npm i *"),
            ("npm", "add", "npm add *"),
            ("npm", "remove", "npm remove *"),
            ("npm", "uninstall", "npm uninstall *"),
            ("npm", "update", "npm update *"),
            ("npm", "run", "npm run *"),
            
            // yarn commands  
            ("yarn", "add", "yarn add *"),
            ("yarn", "remove", "yarn remove *"),
            ("yarn", "install", "yarn install *"),
            
            // pnpm commands
            ("pnpm", "install", "pnpm install *"),
            ("pnpm", "add", "pnpm add *"),
            ("pnpm", "remove", "pnpm remove *"),
            
            // git commands
            ("git", "add", "git add *"),
            ("git", "commit", "git commit *"),
            ("git", "push", "git push *"),
            ("git", "pull", "git pull *"),
            ("git", "checkout", "git checkout *"),
            ("git", "branch", "git branch *"),
            ("git", "merge", "git merge *"),
            ("git", "clone", "git clone *"),
            ("git", "reset", "git reset *"),
            ("git", "rebase", "git rebase *"),
            ("git", "tag", "git tag *"),
            
            // docker commands
            ("docker", "run", "docker run *"),
            ("docker", "build", "docker build *"),
            ("docker", "exec", "docker exec *"),
            ("docker", "logs", "docker logs *"),
            ("docker", "stop", "docker stop *"),
            ("docker", "start", "docker start *"),
            ("docker", "rm", "docker rm *"),
            ("docker", "rmi", "docker rmi *"),
            ("docker", "pull", "docker pull *"),
            ("docker", "push", "docker push *"),
            
            // make commands
            ("make", "", "make *"),
            
            // cargo commands (Rust)
            ("cargo", "build", "cargo build *"),
            ("cargo", "run", "cargo run *"),
            ("cargo", "test", "cargo test *"),
            ("cargo", "install", "cargo install *"),
            
            // maven commands
            ("mvn", "compile", "mvn compile *"),
            ("mvn", "test", "mvn test *"),
            ("mvn", "package", "mvn package *"),
            
            // gradle commands
            ("gradle", "build", "gradle build *"),
            ("gradle", "test", "gradle test *"),
            
            // other common commands
            ("curl", "", "curl *"),
            ("wget", "", "wget *"),
            ("ssh", "", "ssh *"),
            ("scp", "", "scp *"),
            ("rsync", "", "rsync *"),
            ("tar", "", "tar *"),
            ("zip", "", "zip *"),
            ("unzip", "", "unzip *"),
            
            // node/python related
            ("node", "", "node *"),
            ("python", "", "python *"),
            ("python3", "", "python3 *"),
            ("pip", "install", "pip install *"),
            ("pip3", "install", "pip3 install *"),
            ("composer", "install", "composer install *"),
            ("composer", "require", "composer require *"),
            ("bundle", "install", "bundle install *"),
            ("gem", "install", "gem install *")
        };

        // Find matching pattern
        foreach (var (baseCmd, subCmd, pattern) in patterns)
        {
            // The list is scanned in order, and the first entry wins if its base command matches
            // case-insensitively and its sub-command is empty or also matches. For example, "NPM
            // Install react" gives "npm install *" and "make build" gives "make *", while "git
            // status" matches no git entry and falls through to return the original, untrimmed
            // command.
            if (baseCommand.Equals(baseCmd, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(subCmd) || subCommand.Equals(subCmd, StringComparison.OrdinalIgnoreCase))
                {
                    return pattern;
                }
            }
        }

        // If no pattern found, return the original command
        return command;
    }

    /// <summary>
    /// Check permission for a tool command; always grants
    /// </summary>
    public Task<bool> CheckPermissionPatternAsync(string toolName, string? command)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Save permission to database
    /// </summary>
    private Task SaveAlwaysAllowPermissionToDatabaseAsync(Agent.Data.PermissionRequestContent request)
    {
        // Parse tool name and command from request
        var toolName = request.Tool;
        string? command = null;
        
        if (toolName == "Bash")
        {
            // Only an Input that is a Dictionary<string, object> is read; any other shape, or a
            // missing "command" key, falls through to a tool-wide Bash row. Tools other than Bash
            // always get a tool-wide row.
            var inputDict = request.Input as Dictionary<string, object>;
            if (inputDict != null && inputDict.TryGetValue("command", out var cmdObj))
            {
                var cmdStr = cmdObj?.ToString();
                // A command key whose value is null or empty writes nothing and returns.
                if (!string.IsNullOrEmpty(cmdStr))
                {
                    // Convert exact command to pattern
                    command = GetCommandPattern(cmdStr);
                    AddPermission(toolName, command);
                }
                return Task.CompletedTask;
            }
        }

        // For non-specific commands or other tools
        AddPermission(toolName, "");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The caller must dispose the returned scope; the context belongs to that scope and cannot be
    /// used after it is disposed.
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }
}
