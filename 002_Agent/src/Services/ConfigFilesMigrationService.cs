using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agent.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

/// <summary>
/// One-time migrations of the project's YAML config files, run at startup:
/// <list type="number">
///   <item>
///     <term>Entity rename</term>
///     <description>
///     The environment entity was renamed to <c>Model</c>, so
///     <c>environments.yml</c> is migrated to <c>models.yml</c> and deleted.
///     </description>
///   </item>
///   <item>
///     <term>FK rename</term>
///     <description>
///     Flow entries in <c>tasks.yml</c> / <c>bots.yml</c> carrying a legacy
///     <c>environment</c> key (and no <c>model</c> key) are migrated to
///     <c>model</c>.
///     </description>
///   </item>
/// </list>
/// Both renames run at application startup via <see cref="StartAsync"/>.
/// </summary>
public class ConfigFilesMigrationService : IHostedService
{
	private readonly ProjectSettingsService _projectSettingsService;
	private readonly ILogger<ConfigFilesMigrationService> _logger;

	public ConfigFilesMigrationService(
		ProjectSettingsService projectSettingsService,
		ILogger<ConfigFilesMigrationService> logger)
	{
		_projectSettingsService = projectSettingsService;
		_logger = logger;
	}

	/// <summary>
	/// Runs synchronously during host start; any failure is logged and never stops the application.
	/// </summary>
	public Task StartAsync(CancellationToken cancellationToken)
	{
		try
		{
			var projectRoot = _projectSettingsService.GetProjectRoot();
			// Must run before the entry-key migrations and any reader of models.yml so later steps
			// see the converged file.
			MigrateEnvironmentsToModels(projectRoot);
			MigrateEntryKey(projectRoot, "tasks.yml", "tasks");
			MigrateEntryKey(projectRoot, "bots.yml", "bots");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Config file migration failed");
		}

		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	/// <summary>
	/// One-time convergence of the environment entity onto the model entity:
	/// rewrites <c>environments.yml</c> (root key <c>environments</c>) as
	/// <c>models.yml</c> (root key <c>models</c>) and deletes the legacy file.
	/// Idempotent: once <c>environments.yml</c> is gone it is a no-op. Works on
	/// the raw document tree so it is independent of the C# model class names.
	/// </summary>
	private void MigrateEnvironmentsToModels(string projectRoot)
	{
		var legacyPath = BrandService.GetConfigFilePath(projectRoot, "environments.yml");
		var modelsPath = BrandService.GetConfigFilePath(projectRoot, "models.yml");
		// Only the target path is checked; a null legacy path makes File.Exists false and the
		// method returns.
		if (modelsPath is null) throw new ArgumentNullException(nameof(modelsPath));

		// Nothing to migrate.
		if (!File.Exists(legacyPath)) return;

		// models.yml already exists: the new name wins; leave the stale
		// environments.yml untouched rather than guessing which content to keep.
		if (File.Exists(modelsPath))
		{
			_logger.LogWarning(
				"Both environments.yml and models.yml exist; legacy environments.yml ignored, delete it manually ({Path})",
				legacyPath);
			return;
		}

		Dictionary<object, object>? source;
		try
		{
			// Default naming here so keys are read exactly as written in the legacy file.
			var legacyDeserializer = new DeserializerBuilder().Build();
			source = legacyDeserializer.Deserialize<Dictionary<object, object>>(File.ReadAllText(legacyPath));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to parse legacy environments.yml, leaving it untouched ({Path})", legacyPath);
			return;
		}

		// Root-key rename only; every other top-level key passes through.
		var root = new Dictionary<object, object>();
		int migratedCount = 0;
		if (source != null)
		{
			foreach (var (key, value) in source)
			{
				// Keys compare via ToString, so the root key matches regardless of how YAML typed
				// it.
				if (key.ToString() == "environments")
				{
					// Counted only when the section is a mapping; any other shape gives 0 and
					// skips the count check during verification.
					if (value is Dictionary<object, object> envMap) migratedCount = envMap.Count;
					root["models"] = value;
				}
				else
				{
					root[key] = value;
				}
			}
		}

		var serializer = new SerializerBuilder()
			.WithNamingConvention(CamelCaseNamingConvention.Instance)
			.ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
			.Build();

		// Values round-trip through object, so numbers may be reformatted.
		// Comments inside environments.yml are lost; the log line says so.
		var migratedYaml = serializer.Serialize(root);
		File.WriteAllText(modelsPath, migratedYaml);

		// Verify the new file parses back into ModelsYml before deleting the source.
		try
		{
			var verifyDeserializer = new DeserializerBuilder()
				.WithNamingConvention(CamelCaseNamingConvention.Instance)
				.IgnoreUnmatchedProperties()
				.Build();
			var migrated = verifyDeserializer.Deserialize<ModelsYml>(File.ReadAllText(modelsPath));
			// With migratedCount 3, reading back 2 models fails verification and keeps the legacy
			// file, leaving models.yml written beside it, so the next start only warns that both
			// exist.
			if (migrated is null || (migratedCount > 0 && migrated.Models.Count != migratedCount))
			{
				throw new InvalidOperationException(
					$"verification mismatch: expected {migratedCount} model(s), read back {migrated?.Models.Count ?? 0}");
			}
		}
		catch (Exception ex)
		{
			// Keep the legacy file when the migrated output can't be verified.
			_logger.LogError(ex,
				"Migrated models.yml failed to parse back; keeping environments.yml ({LegacyPath})", legacyPath);
			return;
		}

		// Deleted only after verification passes, which makes the rerun a no-op.
		File.Delete(legacyPath);
		_logger.LogInformation(
			"Migrated environments.yml to models.yml ({Count} model(s)); deleted legacy file. Note: YAML comments in the migrated file are not preserved",
			migratedCount);
	}

	/// <summary>
	/// Renames one entry-object key (<c>environment</c> → <c>model</c>) for every
	/// flow entry in <c>tasks.yml</c> / <c>bots.yml</c>. Works on the raw
	/// document tree (not the C# models) so it is independent of whatever the
	/// class is currently named, and idempotent: an entry that already carries
	/// the new key is left untouched. An entry carrying both keys is also left
	/// untouched rather than merged.
	/// </summary>
	private void MigrateEntryKey(string projectRoot, string fileName, string rootKey)
	{
		var path = BrandService.GetConfigFilePath(projectRoot, fileName);
		if (!File.Exists(path)) return;

		Dictionary<object, object>? root;
		try
		{
			var deserializer = new DeserializerBuilder().Build();
			root = deserializer.Deserialize<Dictionary<object, object>>(File.ReadAllText(path));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to parse {FileName}, leaving it untouched", fileName);
			return;
		}
		// An empty file deserializes to null and has nothing to migrate.
		if (root is null) return;

		int migratedCount = 0;
		if (root.TryGetValue(rootKey, out var listValue) && listValue is Dictionary<object, object> map)
		{
			// Two-pass: collect first so the map is not mutated while enumerating.
			var toMigrate = new List<object>();
			foreach (var (key, value) in map)
			{
				// Entries that are not mappings are skipped and written back unchanged.
				if (value is not Dictionary<object, object> entry) continue;
				bool hasOld = false, hasNew = false;
				foreach (var (k, _) in entry)
				{
					if (k.ToString() == "environment") hasOld = true;
					else if (k.ToString() == "model") hasNew = true;
				}
				// An entry with both keys keeps both as they are; only old-key-only entries move.
				if (hasOld && !hasNew) toMigrate.Add(key);
			}
			foreach (var key in toMigrate)
			{
				var entry = (Dictionary<object, object>)map[key];
				var value = entry["environment"];
				entry.Remove("environment");
				entry["model"] = value;
				migratedCount++;
			}
		}

		// The file is rewritten only when an entry actually changed, so untouched files keep their
		// comments and formatting.
		if (migratedCount == 0) return;

		var serializer = new SerializerBuilder()
			.WithNamingConvention(CamelCaseNamingConvention.Instance)
			.Build();
		// Same round-trip caveat as the environments.yml migration: comments are
		// not preserved; the log line says so.
		File.WriteAllText(path, serializer.Serialize(root));
		_logger.LogInformation(
			"Renamed 'environment' key to 'model' for {Count} entry(ies) in {FileName}. Note: YAML comments in the migrated file are not preserved",
			migratedCount, fileName);
	}
}
