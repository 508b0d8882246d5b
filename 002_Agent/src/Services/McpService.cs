/*
 * Keeps the project's mcp.yml settings and mirrors them into Claude Code by running the `claude`
 * CLI. The parsed config sits in `_config` and is reused for up to one minute before
 * `EnsureConfigLoadedAsync` reads the file again. `SaveConfigAsync` writes the YAML, puts the new
 * object in the cache, syncs Claude Code, then reloads from disk. Sync reads the server names from
 * `claude mcp list` and removes those that are missing or disabled in the config. It then removes
 * and re-adds every enabled server. On startup, as a hosted service, it loads the config and syncs
 * if any servers are defined.
 */
using System.Text.Json;
using Agent.Helpers;
using Agent.Models;
using Microsoft.Extensions.Hosting;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

public class McpService : IHostedService
{
	private readonly string _ymlConfigPath;
	/// <summary>
	/// Null means nothing has been loaded; `ReloadConfigAsync` sets it back to null to force a
	/// fresh read.
	/// </summary>
	private McpConfig? _config;
	private readonly string _projectRoot;
	private readonly ILogger<McpService> _logger;
	/// <summary>
	/// UTC time of the last load attempt, used for the one-minute reuse window.
	/// </summary>
	private DateTime _lastLoaded;
	private readonly IDeserializer _deserializer;
	private readonly ISerializer _serializer;

	public McpService(ProjectSettingsService projectSettingsService, ILogger<McpService> logger)
	{
		_logger = logger;
		_projectRoot = projectSettingsService.GetProjectRoot();
		_ymlConfigPath = BrandService.GetConfigFilePath(_projectRoot, "mcp.yml");
		// Maps underscored YAML keys to the model's properties, and skips unknown keys instead of
		// throwing, so extra entries in mcp.yml don't fail the whole load.
		_deserializer = new DeserializerBuilder()
			.WithNamingConvention(UnderscoredNamingConvention.Instance)
			.IgnoreUnmatchedProperties()
			.Build();
		_serializer = new SerializerBuilder()
			.WithNamingConvention(UnderscoredNamingConvention.Instance)
			.Build();
	}

	/// <summary>
	/// Returns at once if a config was loaded less than a minute ago; otherwise it rebuilds
	/// `_config` from the file.
	/// </summary>
	public async Task EnsureConfigLoadedAsync()
	{
		if (_config != null)
		{
			var timeSinceLoad = DateTime.UtcNow - _lastLoaded;
			if (timeSinceLoad.TotalMinutes < 1)
			{
				return;
			}
		}

		// The default empty config is set before the read, so a missing or unparsable file leaves
		// zero servers rather than the previous ones.
		_config = new McpConfig
		{
			Version = "1.0"
		};

		if (File.Exists(_ymlConfigPath))
		{
			_logger.LogInformation("Loading MCP configuration from: {Path}", _ymlConfigPath);
			try
			{
				var ymlContent = await File.ReadAllTextAsync(_ymlConfigPath);
				// An empty YAML file deserializes to null, hence the fallback.
				_config = _deserializer.Deserialize<McpConfig>(ymlContent) ?? new McpConfig { Version = "1.0" };
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to load mcp.yml configuration");
			}
		}
		else
		{
			_logger.LogInformation("No MCP configuration file found at {Path}", _ymlConfigPath);
		}

		// Stamped even after a failed parse, so a broken file is only retried once the minute has
		// passed.
		_lastLoaded = DateTime.UtcNow;
		_logger.LogInformation("Loaded {ServerCount} MCP servers from .cyririo/mcp.yml", _config.Servers.Count);
		foreach (var serverName in _config.Servers.Keys)
		{
			var enabled = _config.Servers[serverName].Enabled;
			_logger.LogInformation("  - {Server}: {Status}", serverName, enabled ? "enabled" : "disabled");
		}
	}

	/// <summary>
	/// Blocks the caller on the async load.
	/// </summary>
	public McpConfig GetConfig()
	{
		EnsureConfigLoadedAsync().Wait();
		return _config!;
	}

	/// <summary>
	/// Order matters: `_config` must hold the new config before the sync, which reads from
	/// `_config` rather than from the parameter.
	/// </summary>
	public async Task SaveConfigAsync(McpConfig config)
	{
		var dir = Path.GetDirectoryName(_ymlConfigPath);
		if (dir != null && !Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}

		var ymlContent = _serializer.Serialize(config);
		await File.WriteAllTextAsync(_ymlConfigPath, ymlContent);
		_logger.LogInformation("Saved MCP configuration to: {Path}", _ymlConfigPath);

		// Update cache directly now that we've saved successfully
		_config = config;

		await SyncClaudeConfigAsync();

		// Reload config to ensure settings page shows latest servers
		await ReloadConfigAsync();
	}

	/// <summary>
	/// Every error is logged here instead of thrown, so `SaveConfigAsync` still reaches its reload
	/// even when the CLI is missing.
	/// </summary>
	private async Task SyncClaudeConfigAsync()
	{
		try
		{
			_logger.LogInformation("Syncing MCP configuration to Claude Code");
			_logger.LogInformation("Config has {ServerCount} servers, {EnabledCount} enabled", _config!.Servers.Count, _config.Servers.Count(s => s.Value.Enabled));

			var currentServers = await GetCurrentClaudeServersAsync();
			_logger.LogInformation("Current Claude local servers: {Servers}", string.Join(", ", currentServers));

			// First pass: drops Claude Code servers that are unknown to mcp.yml or disabled there.
			foreach (var serverName in currentServers)
			{
				// Remove servers not in our config at all, or not enabled
				if (!_config.Servers.TryGetValue(serverName, out var serverConfig) || !serverConfig.Enabled)
				{
					_logger.LogInformation("Removing server: {Server}", serverName);
					await ExecuteClaudeMcpCommandAsync($"remove {serverName}");
				}
			}

			foreach (var (serverName, serverConfig) in _config.Servers)
			{
				_logger.LogInformation("Processing server: {Server}, Enabled: {Enabled}, Type: {Type}",
					serverName, serverConfig.Enabled, serverConfig.Type);

				if (!serverConfig.Enabled)
				{
					continue;
				}

				// An existing server is removed before it is added again, so changed settings
				// replace the old entry.
				if (currentServers.Contains(serverName))
				{
					_logger.LogInformation("Re-adding server: {Server}", serverName);
					await ExecuteClaudeMcpCommandAsync($"remove {serverName}");
				}
				else
				{
					_logger.LogInformation("Adding new server: {Server}", serverName);
				}

				var commandParts = BuildMcpAddCommandArgs(serverName, serverConfig);
				await ExecuteClaudeMcpAsync("mcp", commandParts);
			}

			_logger.LogInformation("MCP configuration synced successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to sync MCP configuration to Claude Code");
		}
	}

	/// <summary>
	/// Returns an empty set on any failure. A sync then removes nothing and issues only add
	/// commands.
	/// </summary>
	private async Task<HashSet<string>> GetCurrentClaudeServersAsync()
	{
		try
		{
			var psi = new System.Diagnostics.ProcessStartInfo
			{
				FileName = "claude",
				ArgumentList = { "mcp", "list" },
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using var process = System.Diagnostics.Process.Start(psi);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp list process");
				return new HashSet<string>();
			}

			// Both pipes are read while the child runs, so output that fills a pipe buffer does
			// not block it before it exits.
			var outputTask = process.StandardOutput.ReadToEndAsync();
			var errorTask = process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync();

			var output = await outputTask;
			var error = await errorTask;

			_logger.LogDebug("claude mcp list output: {Output}", output);

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp list failed: {Error}", error);
				return new HashSet<string>();
			}

			var servers = new HashSet<string>();
			// Each line yields the text before its first colon, so "fs: npx server" gives "fs".
			// Header lines starting with "Configured" are skipped, and so are lines with no colon
			// or a colon at position zero.
			var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				if (line.StartsWith("Configured", StringComparison.OrdinalIgnoreCase)) continue;

				var colonIndex = line.IndexOf(':');
				if (colonIndex > 0)
				{
					var serverName = line.Substring(0, colonIndex).Trim();
					servers.Add(serverName);
				}
			}

			_logger.LogDebug("Found {Count} local servers from Claude", servers.Count);
			return servers;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get current Claude servers");
			return new HashSet<string>();
		}
	}

	/// <summary>
	/// Treats a value that starts with "$" as an environment variable name. "$TOKEN" becomes the
	/// variable's value, or stays "$TOKEN" if the variable is unset. "a$b" is left unchanged.
	/// </summary>
	private string? ResolveEnvironmentVariable(string? value)
	{
		if (string.IsNullOrEmpty(value))
			return value;

		if (value.StartsWith("$"))
		{
			var envVarName = value.Substring(1);
			return Environment.GetEnvironmentVariable(envVarName) ?? value;
		}

		return value;
	}

	/// <summary>
	/// For a stdio server "fs" with env {K: "v"}, command "npx" and args ["-y","pkg"], this builds
	/// `add --transport stdio fs --env K=v -- npx -y pkg`. The "--" marks the start of the server
	/// command. A type outside stdio, http and sse yields just "add".
	/// </summary>
	private List<string> BuildMcpAddCommandArgs(string serverName, McpServerConfig config)
	{
		var args = new List<string> { "add" };

		switch (config.Type.ToLower())
		{
			case "stdio":
				args.AddRange(["--transport", "stdio", serverName]);
				if (config.Env != null && config.Env.Count > 0)
				{
					foreach (var (key, value) in config.Env)
					{
						args.Add("--env");
						args.Add($"{key}={ResolveEnvironmentVariable(value)}");
					}
				}

				args.Add("--");
				if (!string.IsNullOrEmpty(config.Command)) args.Add(ResolveEnvironmentVariable(config.Command)!);
				if (config.Args is { Length: > 0 }) args.AddRange(config.Args.Select(ResolveEnvironmentVariable)!);
				break;
			case "http":
				// The URL and each header are resolved for "$" variables; headers are passed as
				// "Key: value".
				args.AddRange(["--transport", "http", serverName, ResolveEnvironmentVariable(config.Url)!]);
				if (config.Headers != null && config.Headers.Count > 0)
				{
					foreach (var (key, value) in config.Headers)
					{
						args.Add("--header");
						args.Add($"{key}: {ResolveEnvironmentVariable(value)}");
					}
				}

				break;
			case "sse":
				args.AddRange(["--transport", "sse", serverName, ResolveEnvironmentVariable(config.Url)!]);
				if (config.Headers != null && config.Headers.Count > 0)
				{
					foreach (var (key, value) in config.Headers)
					{
						args.Add("--header");
						args.Add($"{key}: {ResolveEnvironmentVariable(value)}");
					}
				}

				break;
		}

		return args;
	}

	/// <summary>
	/// Splits on single spaces, so "remove fs" becomes two arguments.
	/// </summary>
	private async Task ExecuteClaudeMcpCommandAsync(string command)
	{
		await ExecuteClaudeMcpAsync("mcp", command.Split(' '));
	}

	/// <summary>
	/// Builds only the text for the log line. Values after --env or --header are masked, and
	/// arguments containing spaces are wrapped in quotes for display.
	/// </summary>
	private string BuildArgumentsString(string subCommand, List<string> args)
	{
		var argsList = new List<string> { subCommand };
		string? previous = null;
		foreach (var arg in args)
		{
			var shown = previous is "--env" or "--header" ? MaskArgumentValue(arg) : arg;
			argsList.Add(shown.Contains(' ') ? $"\"{shown}\"" : shown);
			previous = arg;
		}
		return string.Join(" ", argsList);
	}

	/// <summary>
	/// Keeps the key up to the first '=' or ':'. "TOKEN=abc" gives "TOKEN=***" and "Authorization:
	/// Bearer x" gives "Authorization:***". With no separator the whole value becomes "***".
	/// </summary>
	private static string MaskArgumentValue(string arg)
	{
		var separator = arg.IndexOfAny(['=', ':']);
		return separator < 0 ? "***" : arg.Substring(0, separator + 1) + "***";
	}

	/// <summary>
	/// Arguments go through `ArgumentList` one by one, so values with spaces reach the CLI intact
	/// without shell quoting. A non-zero exit or an exception is logged, never thrown.
	/// </summary>
	private async Task ExecuteClaudeMcpAsync(string subCommand, IEnumerable<string> args)
	{
		try
		{
			var argsList = args.ToList();
			var argumentsString = BuildArgumentsString(subCommand, argsList);
			_logger.LogInformation("Executing: claude {Args} (in {Dir})", argumentsString, _projectRoot);

			var psi = new System.Diagnostics.ProcessStartInfo
			{
				FileName = "claude",
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			psi.ArgumentList.Add(subCommand);
			foreach (var arg in argsList)
			{
				psi.ArgumentList.Add(arg);
			}

			using var process = System.Diagnostics.Process.Start(psi);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp process");
				return;
			}

			await process.WaitForExitAsync();

			var output = await process.StandardOutput.ReadToEndAsync();
			var error = await process.StandardError.ReadToEndAsync();

			_logger.LogInformation("Exit code: {ExitCode}", process.ExitCode);
			if (!string.IsNullOrEmpty(output)) _logger.LogInformation("Output: {Output}", output);
			if (!string.IsNullOrEmpty(error)) _logger.LogInformation("Error: {Error}", error);

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp command failed with exit code {ExitCode}", process.ExitCode);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to execute claude mcp command");
		}
	}

	/// <summary>
	/// Lists every server Claude Code reports. Each is marked enabled with type "unknown", and
	/// sourced "app" when mcp.yml has a server of that name, otherwise "external" with a null
	/// Config.
	/// </summary>
	public async Task<List<McpServerInfo>> GetAvailableServersFromClaudeAsync()
	{
		try
		{
			_logger.LogInformation("Querying Claude Code for available MCP servers");

			var psi = new System.Diagnostics.ProcessStartInfo
			{
				FileName = "claude",
				ArgumentList = { "mcp", "list" },
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using var process = System.Diagnostics.Process.Start(psi);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp list process");
				return new List<McpServerInfo>();
			}

			var outputTask = process.StandardOutput.ReadToEndAsync();
			var errorTask = process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync();

			var output = await outputTask;
			var error = await errorTask;

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp list failed: {Error}", error);
				return new List<McpServerInfo>();
			}

			// The config is loaded only after a successful listing, so the app/external tagging
			// uses the latest config.
			await EnsureConfigLoadedAsync();

			var servers = new List<McpServerInfo>();
			var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				if (line.StartsWith("Configured", StringComparison.OrdinalIgnoreCase)) continue;

				var colonIndex = line.IndexOf(':');
				if (colonIndex <= 0) continue;
				var serverName = line.Substring(0, colonIndex).Trim();
				var isInOurConfig = _config!.Servers.ContainsKey(serverName);

				servers.Add(new McpServerInfo
				{
					Name = serverName,
					Type = "unknown",
					Enabled = true,
					Source = isInOurConfig ? "app" : "external",
					Config = _config.Servers.GetValueOrDefault(serverName)
				});
			}

			_logger.LogInformation("Found {ServerCount} MCP servers", servers.Count);
			return servers;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to query Claude Code for MCP servers");
			return new List<McpServerInfo>();
		}
	}

	/// <summary>
	/// Nulling `_config` bypasses the one-minute window, so the file is always read again.
	/// </summary>
	public async Task ReloadConfigAsync()
	{
		_config = null;
		await EnsureConfigLoadedAsync();
		_logger.LogInformation("MCP configuration reloaded");
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("McpService starting - syncing Claude config");
		await EnsureConfigLoadedAsync();
		// With no servers configured, the sync is skipped and any servers Claude Code already has
		// are left in place.
		if (_config != null && _config.Servers.Any())
		{
			await SyncClaudeConfigAsync();
			_logger.LogInformation("Claude MCP config synced on startup");
		}
		else
		{
			_logger.LogInformation("No MCP configuration found, skipping sync");
		}
	}

	/// <summary>
	/// Nothing to stop: no background work or processes are held after startup.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
