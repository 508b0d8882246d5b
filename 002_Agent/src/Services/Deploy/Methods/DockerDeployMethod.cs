/*
 * Deploys a container to a remote Docker host by running ssh commands through the local shell,
 * then stopping and removing it again on request. StartDeploy marks the deploy running and hands
 * the work to a background task, ExecuteDockerDeployAsync. That task removes any old container,
 * runs the configured image, runs a health check, and streams every line to CurrentOutput, the log
 * file and the issue tracker. StopDeploy cancels that task and waits until its two container
 * commands have finished before removing the container. _lock serialises start and stop with the
 * output callbacks, which run on process event threads.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Agent.Services.Deploy.Configurations;
using Agent.Services.Deploy.Issues;

namespace Agent.Services.Deploy.Methods;

public class DockerDeployMethod : DeployMethod
{
	/// <summary>
	/// Supplies the ssh target (host, user, port, key) and the container settings used to build
	/// each remote command.
	/// </summary>
	private readonly DockerDeployConfiguration _config;
	private const int MaxOutputLength = 100000; // 100KB of output capping
	/// <summary>
	/// Fresh for every instance, so InstanceId changes each time this deploy method is constructed.
	/// </summary>
	private readonly Guid _instanceId = Guid.NewGuid();
	private readonly string _outputDir;
	/// <summary>
	/// Named after the deploy, so a deploy called "api" writes "api.log" under _outputDir; this
	/// file is read back by GetCurrentOutputFromFileAsync.
	/// </summary>
	private readonly string _outputLogFile;
	private readonly string _projectRoot;
	/// <summary>
	/// Optional service; when it is not registered, running state is simply not persisted.
	/// </summary>
	private readonly DeployStateStore? _deployStateStore;
	/// <summary>
	/// Guards IsRunning transitions in start and stop, and every append to the shared output
	/// builder made from process output callbacks.
	/// </summary>
	private readonly Lock _lock = new();
	/// <summary>
	/// Replaced on every start; StopDeploy cancels whichever source the latest run captured.
	/// </summary>
	private CancellationTokenSource _cts = new();
	/// <summary>
	/// Starts completed so that StopDeploy called before any start does not block on the wait.
	/// </summary>
	private Task _commandsDone = Task.CompletedTask;

	public DockerDeployMethod(string name, DockerDeployConfiguration config, string projectRoot,  
		ILogger logger, Action<string, DeployMethod, string> onStatusUpdated, 
		DeploySettingsService deploySettingsService, IServiceProvider serviceProvider) 
		: base(name, projectRoot, logger, onStatusUpdated, serviceProvider, deploySettingsService)
	{
		_config = config;
		_projectRoot = projectRoot;
		// The log directory is created lazily on write, not here.
		_outputDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
		_outputLogFile = Path.Combine(_outputDir, $"{name}.log");

		// GetService returns null instead of throwing when no store is registered.
		_deployStateStore = serviceProvider.GetService<DeployStateStore>();
	}

	public override string InstanceId => _instanceId.ToString();

	/// <summary>
	/// Writes a human-readable summary line to the visible output stream and feeds
	/// the issue tracker so the dashboard error/warning counter reflects it.
	/// </summary>
	private void AppendSummary(StringBuilder outputBuilder, string line)
	{
		outputBuilder.AppendLine(line);
		FeedIssueLines(line);
	}

	/// <summary>
	/// Returns at once if a deploy is already marked running; otherwise the real work runs on a
	/// thread-pool task and this method returns without waiting for it.
	/// </summary>
	public override void StartDeploy()
	{
		using (_lock.EnterScope())
		{
			if (IsRunning)
			{
				_logger.LogInformation("Docker deploy {Name} is already running", _name);
				return;
			}

			try
			{
				_logger.LogInformation("Starting docker deploy {Name} to host {Host}", _name, _config.Host);
				// Also used by GetDeployTime, and overwritten when the background run ends.
				LastTrigger = DateTime.UtcNow;
				IsRunning = true;

				// Clear issue counters for a fresh run
				IssueTracker.Reset();

				// Notify about deployment start
				_onStatusUpdated?.Invoke(_name, this, "deployStarted");

				// Persist running state so the dashboard reflects the user's intent to
				// be running, even if Agent restarts before the next status poll.
				_deployStateStore?.WriteRunning(_name);

				// Run the Docker deploy in a background task; StopDeploy cancels it and waits until its commands are done
				var cts = _cts = new CancellationTokenSource();
				var commandsDone = new TaskCompletionSource();
				_commandsDone = commandsDone.Task;
				// The task is not awaited; its exceptions are only logged here, because
				// ExecuteDockerDeployAsync reports failures itself.
				_ = Task.Run(async () =>
				{
					try
					{
						await ExecuteDockerDeployAsync(cts.Token, commandsDone);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Docker deploy task failed for {Name}", _name);
					}
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to start docker deploy {Name}", _name);
				// Only failures while setting up the background task land here, so the deploy is
				// marked not running and the failure is written out in place of normal output.
				IsRunning = false;
				// Write a start-failure marker so next status shows the real error
				var failureMessage = $"ERROR: Failed to start docker deploy '{_name}': {ex.Message}\n{ex.StackTrace}";
				CurrentOutput = failureMessage;
				try
				{
					Directory.CreateDirectory(_outputDir);
					File.WriteAllText(_outputLogFile, failureMessage);
				}
				catch (Exception logEx)
				{
					_logger.LogWarning(logEx, "Failed to write start failure to output file for docker deploy {Name}", _name);
				}

				// Run the captured output through the issue tracker so the snapshot
				// reflects the failure.
				FeedIssueLines(failureMessage);
				// Flushes buffered issue lines so the forced save below includes this failure.
				IssueTracker.FlushPending();

				try
				{
					var eventBroadcastService = _serviceProvider.GetService<EventBroadcastService>();
					if (eventBroadcastService != null)
					{
						// The broadcast runs in the background so the start call, still holding
						// the lock, does not wait on it.
						_ = Task.Run(async () =>
						{
							try
							{
								await eventBroadcastService.BroadcastDeployOutputAsync(_name, failureMessage, true, ex.Message);
							}
							catch (Exception broadcastEx)
							{
								_logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy start failure for {Name}", _name);
							}
						});
					}
				}
				catch (Exception broadcastEx)
				{
					_logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy start failure for {Name}", _name);
				}

				// Notify about failure
				_onStatusUpdated?.Invoke(_name, this, "deployFailed");
				IssueTracker.Save(force: true);
			}
		}
	}

	/// <summary>
	/// Runs the stop and run commands one after another, failing on the first non-zero exit code,
	/// then the health check, then rewrites the log with the whole run. commandsDone is completed
	/// as soon as the container commands end, or on any failure or cancellation, so StopDeploy does
	/// not wait for the health check.
	/// </summary>
	private async Task ExecuteDockerDeployAsync(CancellationToken token, TaskCompletionSource commandsDone)
	{
		var outputBuilder = new StringBuilder();

		try
		{
			CurrentOutput = string.Empty;
			
			_logger.LogInformation("Executing docker deploy for {Name}", _name);

			// Use image directly instead of building
			string imageToUse = _config.ImageName;

			// Port 22 is ssh's default, so "-p" is only added for other ports; with port 2222 and
			// a key this yields "ssh -p 2222 -i \"key\" user@host".
			var sshParts = new List<string>();
			if (_config.SshPort != 22)
			{
				sshParts.Add($"-p {_config.SshPort}");
			}
			if (!string.IsNullOrEmpty(_config.SshKeyPath))
			{
				sshParts.Add($"-i \"{_config.SshKeyPath}\"");
			}
			var sshCommand = $"ssh {string.Join(" ", sshParts)} {_config.Username}@{_config.Host}";

			// Stop and remove existing container if it exists
			var stopCommand = $"{sshCommand} \"docker stop {_config.ContainerName} 2>/dev/null || true && docker rm {_config.ContainerName} 2>/dev/null || true\"";

			// Run the new container
			var portMappingStr = string.Join(" ", _config.PortMappings.Select(p => $"-p {p.Value}:{p.Key}"));
			// Values are wrapped in escaped quotes so that spaces inside a value stay within one
			// argument on the remote shell.
			var environmentStr = string.Join(" ", _config.EnvironmentVariables.Select(e => $"-e {e.Key}=\"{e.Value}\""));
			var volumeStr = string.Join(" ", _config.VolumeMappings.Select(v => $"-v {v.Key}:{v.Value}"));
			var networkStr = string.Join(" ", _config.Networks.Select(n => $"--network {n}"));
			// An empty restart policy leaves the flag out, leaving Docker's default restart
			// behaviour.
			var restartPolicy = !string.IsNullOrEmpty(_config.RestartPolicy) ? $"--restart {_config.RestartPolicy}" : "";

			var runCommand = $"{sshCommand} \"docker run -d --name {_config.ContainerName} {portMappingStr} {environmentStr} {volumeStr} {networkStr} {restartPolicy} {imageToUse}\"";

			var commands = new List<string> { stopCommand, runCommand };
			for (int i = 0; i < commands.Count; i++)
			{
				// Cancellation is checked only between commands; a command already started is
				// awaited to its end.
				if (token.IsCancellationRequested) return;
				var command = commands[i];
				outputBuilder.AppendLine(i == 0 ? "Stopping any existing container..." : "Starting new container...");
				outputBuilder.AppendLine($"Executing: {command}");

				var localOutputBuilder = new StringBuilder();
				var errorBuilder = new StringBuilder();

				var startInfo = new ProcessStartInfo
				{
					FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/bin/bash",
					Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
						? $"/c \"{command}\"" 
						: $"-c \"{command.Replace("\"", "\\\"")}\"",
					WorkingDirectory = _projectRoot,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true,
					StandardOutputEncoding = Encoding.UTF8,
					StandardErrorEncoding = Encoding.UTF8
				};

				using var process = new Process();
				process.StartInfo = startInfo;

				process.OutputDataReceived += (sender, e) =>
				{
					if (e.Data == null) return;
					var line = e.Data;
					string logLine;
					using (_lock.EnterScope())
					{
						localOutputBuilder.AppendLine(line);
						outputBuilder.AppendLine($"STDOUT: {line}");
						// CurrentOutput is rebuilt on every line so readers always see the full
						// text up to that line.
						CurrentOutput = outputBuilder.ToString();
						logLine = "STDOUT: " + line + "\n";
					}
					try
					{
						// Written outside the lock; each line is appended as it arrives, and the
						// final write after the run replaces the file with the complete output.
						File.AppendAllText(_outputLogFile, logLine);
						IssueTracker.FeedLine("STDOUT: " + line);
					}
					catch (Exception writeEx)
					{
						_logger.LogWarning(writeEx, "Failed to write STDOUT to log file");
					}
				};

				process.ErrorDataReceived += (sender, e) =>
				{
					if (e.Data == null) return;
					var line = e.Data;
					string logLine;
					using (_lock.EnterScope())
					{
						localOutputBuilder.AppendLine($"ERROR: {line}");
						outputBuilder.AppendLine($"STDERR: {line}");
						CurrentOutput = outputBuilder.ToString();
						// Only stderr text is kept here, for the exception message if this
						// command's exit code is non-zero.
						errorBuilder.AppendLine(line);
						logLine = "STDERR: " + line + "\n";
					}
					try
					{
						File.AppendAllText(_outputLogFile, logLine);
						IssueTracker.FeedLine("STDERR: " + line);
					}
					catch (Exception writeEx)
					{
						_logger.LogWarning(writeEx, "Failed to write STDERR to log file");
					}
				};

				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// Waits until the process exits; for a redirected process this also waits for the
				// asynchronous output reads to reach end of stream.
				await process.WaitForExitAsync();

				if (process.ExitCode != 0)
				{
					// Goes to the catch below, which marks the deploy failed and stops the
					// remaining command.
					throw new InvalidOperationException($"Command failed with exit code {process.ExitCode}: {errorBuilder}");
				}
			}
			// Marks the container commands as done so a waiting StopDeploy can proceed even while
			// the health check still runs.
			commandsDone.TrySetResult();
			
			// After deployment, check container status
			await PerformFinalHealthCheck(outputBuilder);

			// Save complete output to file
			try
			{
				Directory.CreateDirectory(_outputDir);
				// Overwrites the per-line log with the full output, which also holds the step
				// headers and health check lines.
				File.WriteAllText(_outputLogFile, outputBuilder.ToString());
			}
			catch (Exception fileEx)
			{
				_logger.LogWarning(fileEx, "Failed to write docker deploy log for {Name}", _name);
			}
			IssueTracker.Save(force: true);

			_logger.LogInformation("Docker deploy {Name} completed", _name);
			_onStatusUpdated?.Invoke(_name, this, "deployCompleted");
		}
		catch (Exception ex)
		{
			// Completes here as well as in finally; TrySetResult ignores repeated calls, so
			// StopDeploy is released before the slower error handling.
			commandsDone.TrySetResult();
			_logger.LogError(ex, "Docker deploy {Name} failed", _name);
			
			// Write error summary to output
			var errorSummary = $"\n=== DEPLOYMENT FAILED ===\nError: {ex.Message}\n{ex.StackTrace}";
			outputBuilder.AppendLine(errorSummary);
			CurrentOutput = outputBuilder.ToString();
			
			// Update stored output with error
			try
			{
				Directory.CreateDirectory(_outputDir);
				await File.WriteAllTextAsync(_outputLogFile, outputBuilder.ToString());
			}
			catch (Exception logEx)
			{
				_logger.LogWarning(logEx, "Failed to write docker deploy error log for {Name}", _name);
			}

			// Fold the exception summary into the issue tracker
			FeedIssueLines(errorSummary);
			IssueTracker.FlushPending();

			// Broadcast error to dashboard
			try
			{
				var eventBroadcastService = _serviceProvider.GetService<EventBroadcastService>();
				if (eventBroadcastService != null)
				{
					_ = Task.Run(async () =>
					{
						try {
							await eventBroadcastService.BroadcastDeployOutputAsync(_name, errorSummary, isComplete: true, error: ex.Message);
						} catch (Exception broadcastEx) {
							_logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy error for {Name}", _name);
						}
					});
				}
			}
			catch (Exception broadcastEx)
			{
				_logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy error for {Name}", _name);
			}
			
			IssueTracker.Save(force: true);
			// Only failures clear IsRunning here; an early return on cancellation leaves it to
			// StopDeploy.
			IsRunning = false;
			_onStatusUpdated?.Invoke(_name, this, "deployFailed");
		}
		finally
		{
			commandsDone.TrySetResult();
			// IsRunning stays true after a successful run: the container keeps running until
			// StopDeploy, which needs it to stop the container.
			LastTrigger = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Never throws: a failed or unrunnable check only adds a summary line, so it cannot turn a
	/// finished deploy into a failed one.
	/// </summary>
	private async Task PerformFinalHealthCheck(StringBuilder outputBuilder)
	{
		try
		{
			AppendSummary(outputBuilder, "Performing final container health check...");
			
			var healthCheckParts = new List<string>();
			if (_config.SshPort != 22)
			{
				healthCheckParts.Add($"-p {_config.SshPort}");
			}
			if (!string.IsNullOrEmpty(_config.SshKeyPath))
			{
				healthCheckParts.Add($"-i \"{_config.SshKeyPath}\"");
			}
			
			var sshCommand = $"ssh {string.Join(" ", healthCheckParts)} {_config.Username}@{_config.Host}";
			
			// Create a comprehensive health check command that gathers multiple pieces of information
			var healthChecks = new List<string>
			{
				"echo '=== Container Information ==='",
				$"docker inspect {_config.ContainerName} --format '{{{{json .}}}}' 2>/dev/null || echo 'Container not found'",
				"echo '=== Container Status ==='",
				$"docker ps --filter name={_config.ContainerName} --format 'table {{{{.Names}}}}\t{{{{.Status}}}}\t{{{{.Ports}}}}\t{{{{.Status}}}}'",
				"echo '=== Recent Container Logs (last 20 lines) ==='",
				$"docker logs --tail 20 {_config.ContainerName} 2>&1 || echo 'No logs available'",
				"echo '=== Docker System Info ==='",
				"docker system df",
				"echo '=== Available Disk Space ==='",
				"df -h | grep -E '^/dev/' || echo 'No disk info available'"
			};
			
			var healthCheckCommand = $"{sshCommand} \"{string.Join(" && ", healthChecks)}\"";
			
			var startInfo = new ProcessStartInfo
			{
				FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/bin/bash",
				Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
					? $"/c \"{healthCheckCommand}\"" 
					: $"-c \"{healthCheckCommand.Replace("\"", "\\\"")}\"",
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};

			using var process = new Process();
			process.StartInfo = startInfo;

			var healthOutputBuilder = new StringBuilder();
			process.OutputDataReceived += (sender, e) =>
			{
				if (e.Data != null)
				{
					// The health check output builder is only filled here and in the stderr
					// handler and is not read afterwards.
					healthOutputBuilder.AppendLine(e.Data);
					using (_lock.EnterScope())
					{
						AppendSummary(outputBuilder, "HEALTH_CHECK: " + e.Data);
						CurrentOutput = outputBuilder.ToString();
					}
				}
			};

			process.ErrorDataReceived += (sender, e) =>
			{
				if (e.Data != null)
				{
					healthOutputBuilder.AppendLine($"HEALTH_CHECK_ERROR: {e.Data}");
					using (_lock.EnterScope())
					{
						AppendSummary(outputBuilder, "HEALTH_CHECK_ERROR: " + e.Data);
						CurrentOutput = outputBuilder.ToString();
					}
				}
			};

			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			await process.WaitForExitAsync();

			if (process.ExitCode != 0)
			{
				AppendSummary(outputBuilder, $"Health check failed with exit code {process.ExitCode}");
			}
			else
			{
				AppendSummary(outputBuilder, "Health check completed successfully");
			}
		}
		catch (Exception ex)
		{
			AppendSummary(outputBuilder, "Failed to perform health check: " + ex.Message);
		}
	}

	/// <summary>
	/// Cancels and blocks until the running deploy's container commands have ended, then removes
	/// the remote container only if the deploy is still marked running.
	/// </summary>
	public override void StopDeploy()
	{
		// Let the commands of a deploy in progress end first, so it cannot start the container after this stop
		_cts.Cancel();
		// Without this wait, a run started just before the stop could still start its container
		// after the stop command had removed the old one.
		_commandsDone.Wait();
		using (_lock.EnterScope())
		{
			if (!IsRunning) return;

			_logger.LogInformation("Stopping docker deploy {Name}", _name);
			
			try
			{
				// Stop and remove the container
				if (!string.IsNullOrEmpty(_config.ContainerName))
				{
					var sshParts = new List<string>();
					if (_config.SshPort != 22)
					{
						sshParts.Add($"-p {_config.SshPort}");
					}
					if (!string.IsNullOrEmpty(_config.SshKeyPath))
					{
						sshParts.Add($"-i \"{_config.SshKeyPath}\"");
					}
					var sshCommand = $"ssh {string.Join(" ", sshParts)} {_config.Username}@{_config.Host}";
					// Unlike the deploy's stop step this uses "&&" with no fallback, so rm runs
					// only if stop succeeds; the exit code is not checked.
					var stopCommand = $"{sshCommand} \"docker stop {_config.ContainerName} && docker rm {_config.ContainerName}\"";
					
					var startInfo = new ProcessStartInfo
					{
						FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/bin/bash",
						Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
							? $"/c \"{stopCommand}\"" 
							: $"-c \"{stopCommand.Replace("\"", "\\\"")}\"",
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						UseShellExecute = false,
						CreateNoWindow = true
					};

					using var process = new Process();
					process.StartInfo = startInfo;
					process.Start();
					// Output is redirected but not read, and the process is waited on
					// synchronously while the lock is held.
					process.WaitForExit();
				}

				// Set after the remote command finishes; if starting the process throws, the catch
				// below only logs and the deploy stays marked running.
				IsRunning = false;
				_onStatusUpdated?.Invoke(_name, this, "deployStopped");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error stopping docker deploy {Name}", _name);
			}
		}
	}

	public override void RestartDeploy()
	{
		StopDeploy();
		// Blocks the calling thread for two seconds between the stop and the new start.
		Thread.Sleep(2000); // Brief pause before restarting
		StartDeploy();
	}

	/// <summary>
	/// Returns the whole log when it is at most MaxOutputLength bytes, otherwise only its tail, and
	/// an empty string when the file is missing or cannot be read.
	/// </summary>
	public override async Task<string> GetCurrentOutputFromFileAsync()
	{
		try
		{
			if (File.Exists(_outputLogFile))
			{
				var fileInfo = new FileInfo(_outputLogFile);
				
				// For very large files, read only the last portion
				if (fileInfo.Length > MaxOutputLength)
				{
					// FileShare.ReadWrite lets the read run while the deploy is still appending
					// lines to the file.
					await using var stream = new FileStream(_outputLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					var buffer = new byte[MaxOutputLength];
					var bytesToRead = Math.Min(MaxOutputLength, (int)fileInfo.Length);
					
					// For a 250,000-byte file this seeks back 100,000 bytes and reads the last
					// 100,000, which may begin mid-line or mid-character.
					stream.Seek(-bytesToRead, SeekOrigin.End);
					var bytesRead = await stream.ReadAsync(buffer, 0, bytesToRead);
					
					var content = Encoding.UTF8.GetString(buffer, 0, bytesRead);
					
					// Skip the partial first line
					var firstNewlineIndex = content.IndexOf('\n');
					// The first line is dropped only when a newline exists after index 0 and
					// before the last character, so a tail with no usable break is returned whole.
					if (firstNewlineIndex > 0 && firstNewlineIndex < content.Length - 1)
					{
						content = content.Substring(firstNewlineIndex + 1);
					}
					
					return $"[...output truncated - showing last 100KB...]\n{content}";
				}
				else
				{
					// File is small enough, read it completely
					return await File.ReadAllTextAsync(_outputLogFile);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to read output file for docker deploy {Name}", _name);
		}

		return string.Empty;
	}

	/// <summary>
	/// Prefers the in-memory LastTrigger; after a restart of the agent, when it still holds its
	/// default, the log file's last write time is used instead.
	/// </summary>
	public override DateTime? GetDeployTime()
	{
		if (LastTrigger != default)
		{
			return LastTrigger;
		}

		// Fallback to checking output file modification time
		try
		{
			if (File.Exists(_outputLogFile))
			{
				// GetLastWriteTime returns local time, unlike the UTC value stored in LastTrigger.
				return File.GetLastWriteTime(_outputLogFile);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to get deploy time for docker deploy {Name}", _name);
		}

		return null;
	}

	/// <summary>
	/// Disposing also stops and removes the remote container through StopDeploy; any error is
	/// logged instead of thrown.
	/// </summary>
	public override void Dispose()
	{
		try
		{
			StopDeploy();
			IssueTracker.Save(force: true); // final flush so debounce-pending entries land on disk
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Error disposing docker deploy manager for {Name}", _name);
		}
	}
}
