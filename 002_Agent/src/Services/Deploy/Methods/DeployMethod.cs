/*
 * Base class for one named deploy: it holds the shared services and owns a DeployIssueTracker that
 * subclasses feed with output text, and it pushes each changed snapshot out through
 * EventBroadcastService when that service is registered. Subclasses supply the start, stop and
 * restart logic, the output and timing queries, and the watch settings. OnBuildCompleted and
 * OnChatCompleted use those watch settings to schedule a delayed RestartDeploy, but only while the
 * deploy is running.
 */
using Agent.Services.Deploy.Configurations;
using Agent.Services.Deploy.Issues;
using YamlDotNet.Serialization;

namespace Agent.Services.Deploy.Methods;

public abstract class DeployMethod : IDisposable
{
	protected readonly string _name;
	protected readonly ILogger _logger;
	protected readonly Action<string, DeployMethod, string> _onStatusUpdated;
	protected readonly IServiceProvider _serviceProvider;
	protected readonly DeploySettingsService _deploySettingsService;
	public string CurrentOutput { get; protected set; } = string.Empty;

	/// <summary>Error/warning counter and live issue store for this deploy.</summary>
	protected readonly DeployIssueTracker IssueTracker;

	protected DeployMethod(
		string name,
		string projectRoot,
		ILogger logger,
		Action<string, DeployMethod, string> onStatusUpdated,
		IServiceProvider serviceProvider,
		DeploySettingsService deploySettingsService)
	{
		_name = name;
		_logger = logger;
		_onStatusUpdated = onStatusUpdated;
		_serviceProvider = serviceProvider;
		_deploySettingsService = deploySettingsService;

		var deployDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
		// The deploy name gives the issues file name, so a deploy named "web" stores its issues in
		// "web.issues.json" inside the folder returned for "deploy".
		var issuesFile = Path.Combine(deployDir, name + ".issues.json");
		var parserFile = BrandService.GetConfigFilePath(projectRoot, "deploy.parser");
		// GetService returns null when no EventBroadcastService is registered, and the snapshot
		// callback below then returns without doing anything.
		var broadcastService = serviceProvider.GetService<EventBroadcastService>();
		IssueTracker = new DeployIssueTracker(
			name,
			issuesFile,
			parserFile,
			logger,
			onSnapshotChanged: snapshot =>
			{
				if (broadcastService is null) return;
				// The DTO is built here, before the background task starts, so it reflects the
				// snapshot passed to this callback and not a later state.
				var dto = DTOs.DeployIssuesDto.FromSnapshot(snapshot);
				// The broadcast runs fire-and-forget, so the tracker's caller does not wait on it,
				// and a failed broadcast is only logged as a warning.
				_ = Task.Run(async () =>
				{
					try { await broadcastService.BroadcastDeployIssuesAsync(name, dto); }
					catch (Exception ex) { logger.LogWarning(ex, "Failed to broadcast deploy issues for {DeployName}", name); }
				});
			});
	}

	/// <summary>
	/// Returns the latest issue snapshot as a DTO, or null when no errors or warnings have been seen.
	/// </summary>
	public DTOs.DeployIssuesDto? GetIssuesDto()
	{
		var snapshot = IssueTracker.Snapshot();
		// Only the error and warning counts decide emptiness, so a snapshot with zero counts
		// yields null even if its Issues list has entries.
		return snapshot.IsEmpty ? null : DTOs.DeployIssuesDto.FromSnapshot(snapshot);
	}
	
	public string Name => _name;
	public bool IsRunning { get; protected set; }
	public DateTime LastTrigger { get; protected set; }

	/// <summary>
	/// Feed new output text (potentially multi-line) into the issue tracker.
	/// </summary>
	protected void FeedIssueLines(string? text)
	{
		if (string.IsNullOrEmpty(text)) return;
		// Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, and text ending in a
		// newline gives an empty last element.
		IssueTracker.FeedLines(text.Split('\n'));
	}
	/// <summary>
	/// Null here means the deploy has no process id to report.
	/// </summary>
	public virtual int? ProcessId => null;
	
	public abstract string InstanceId { get; }

	public virtual void OnBuildCompleted(string buildName, string eventType)
	{
		_logger.LogInformation("OnBuildCompleted called for {DeployName}: build={BuildName}, eventType={EventType}, running={IsRunning}",
			_name, buildName, eventType, IsRunning);

		// Only respond to build completion if we have parent builds in our watch list
		if (!HasParentBuildInWatch())
		{
			_logger.LogInformation("Deploy {DeployName} not watching builds, skipping", _name);
			return;
		}

		var parentBuildNames = GetParentBuildNames();
		_logger.LogInformation("Deploy {DeployName} watching builds: [{BuildNames}]", _name, string.Join(", ", parentBuildNames));
		
		// Check if this completed build is in our watch list
		if (!parentBuildNames.Contains(buildName))
		{
			_logger.LogInformation("Deploy {DeployName} not watching build {BuildName}, skipping", _name, buildName);
			return;
		}

		_logger.LogInformation("Deploy {DeployName} watched build {BuildName} completed, running: {IsRunning}",
			_name, buildName, IsRunning);

		// If deploy is running, restart it after watch build completes
		if (IsRunning)
		{
			var delay = GetBuildWatchDelay();
			_logger.LogInformation("Restarting deploy {DeployName} after {Delay}s delay from build {BuildName} completion", _name, delay, buildName);
			// The delay is in seconds, so the default of 3 waits 3000 ms before the continuation
			// runs.
			_ = Task.Delay(delay * 1000).ContinueWith(_ =>
			{
				_logger.LogInformation("Delayed restart executing for deploy {DeployName}, IsRunning={IsRunning}", _name, IsRunning);
				// IsRunning is checked again after the wait, so a deploy stopped during the delay
				// is not restarted.
				if (IsRunning)
				{
					_logger.LogInformation("Delayed restart executing for deploy {DeployName}", _name);
					RestartDeploy();
				}
				else
				{
					_logger.LogDebug("Deploy {DeployName} stopped before restart", _name);
				}
			});
		}
		else
		{
			_logger.LogInformation("Deploy {DeployName} stopped, not auto-starting", _name);
		}
	}

	public virtual bool IsChatWatch() => false;

	public virtual void OnChatCompleted()
	{
		if (!IsChatWatch())
		{
			_logger.LogInformation("Deploy {DeployName} not watching chat, skipping", _name);
			return;
		}

		_logger.LogInformation("Deploy {DeployName} watched chat completed, running: {IsRunning}", _name, IsRunning);

		if (IsRunning)
		{
			// Chat-triggered restarts reuse the build watch delay rather than a separate setting.
			var delay = GetBuildWatchDelay();
			_logger.LogInformation("Restarting deploy {DeployName} after {Delay}s delay from chat completion", _name, delay);
			_ = Task.Delay(delay * 1000).ContinueWith(_ =>
			{
				if (IsRunning)
				{
					_logger.LogInformation("Delayed restart executing for deploy {DeployName} after chat", _name);
					RestartDeploy();
				}
			});
		}
		else
		{
			_logger.LogInformation("Deploy {DeployName} stopped, not auto-starting after chat", _name);
		}
	}

	public virtual bool HasParentBuildInWatch() => false;
	public virtual List<string> GetParentBuildNames() => new();
	/// <summary>
	/// Seconds to wait between a watched completion and the restart; subclasses may override it.
	/// </summary>
	public virtual int GetBuildWatchDelay() => 3; // Default 3 seconds

	public abstract void StartDeploy();
	public abstract void StopDeploy(); 
	public abstract void RestartDeploy();
	public abstract Task<string> GetCurrentOutputFromFileAsync();
	public abstract DateTime? GetDeployTime();
	public abstract void Dispose();
}
