/*
 * Checks a deserialized providers.yml model for broken cross-references and inconsistent
 * definitions, collecting messages in Errors and Warnings instead of throwing. Validate clears
 * both lists and stops early on a null config or an empty provider or harness list. Otherwise it
 * checks every harness before any provider, so the harness-name set already holds every named
 * harness when provider references and overrides are looked up. Duplicates, unknown references,
 * bad field types and empty select fields are errors, while missing labels, envs or variableInfo
 * descriptions are only warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Models;

namespace Agent.Services
{
    /// <summary>
    /// Semantic validator for providers.yml (schema v2).
    /// Checks cross-references and structural invariants that the loader cannot catch.
    /// </summary>
    public class ProvidersYmlValidator
    {
        /// <summary>
        /// Both lists are cleared at the start of each Validate call, so a reference taken earlier
        /// sees its contents replaced.
        /// </summary>
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Warnings are ignored here, so a config that produces only warnings still counts as
        /// valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        // Allowed value types for fields: select, text, secret, number, boolean
        private static readonly HashSet<string> ValidFieldTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "secret", "text", "number", "select", "boolean"
        };

        public void Validate(ProvidersYmlV2 config)
        {
            // Clearing first lets one instance be validated again without messages left over from
            // the previous run.
            Errors.Clear();
            Warnings.Clear();

            if (config == null)
            {
                Errors.Add("providers.yml is empty or null");
                return;
            }

            // A wrong version is recorded but does not stop validation, so the remaining checks
            // still add their own messages.
            if (config.Version != 2)
                Errors.Add($"Schema version must be 2 (got {config.Version})");

            // Returning here skips the harness check too, so a file with neither providers nor
            // harnesses reports only this one error.
            if (config.Providers == null || config.Providers.Count == 0)
            {
                Errors.Add("No providers defined");
                return;
            }

            if (config.Harnesses == null || config.Harnesses.Count == 0)
            {
                Errors.Add("No harnesses defined");
                return;
            }

            // A missing variableInfo section is treated as empty, so every env key checked below
            // then produces a warning.
            var variableInfo = config.VariableInfo ?? new Dictionary<string, string>();
            var providerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var harnessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This loop must run before the provider loop, which reads harnessNames to resolve
            // references and overrides.
            foreach (var harness in config.Harnesses)
            {
                ValidateHarnessNameUnique(harness, harnessNames);
                ValidateHarnessFields(harness, variableInfo);
            }

            foreach (var provider in config.Providers)
            {
                ValidateProviderNameUnique(provider, providerNames);
                ValidateProviderHarnessRefs(provider, harnessNames);
                ValidateProviderModels(provider, variableInfo);
                ValidateProviderFields(provider, variableInfo);
                ValidateProviderHarnessOverrides(provider, harnessNames, variableInfo);
                ValidateVariableInfoKeys(provider.Variables, variableInfo, $"provider '{provider.Name}'");
                ValidateModelEnvDescribed(provider, variableInfo);
            }
        }

        // ====== Per-harness checks ======

        private void ValidateHarnessNameUnique(HarnessDefinition harness, HashSet<string> seen)
        {
            // A nameless harness is never added to the set, so it cannot trigger a duplicate
            // error.
            if (string.IsNullOrWhiteSpace(harness.Name))
            {
                Errors.Add("A harness is missing its 'name'");
                return;
            }
            // Add returns false for a repeat, and the set ignores case, so "Claude" and "claude"
            // count as duplicates.
            if (!seen.Add(harness.Name))
                Errors.Add($"Duplicate harness name: '{harness.Name}'");
        }

        private void ValidateHarnessFields(HarnessDefinition harness, Dictionary<string, string> variableInfo)
        {
            // Field names only need to be unique within one owner, so a harness and a provider may
            // both declare a field of the same name.
            var seenFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in harness.Fields ?? new List<FieldDefinition>())
                ValidateField(field, $"harness '{harness.Name}'", variableInfo, seenFieldNames);

            ValidateVariableInfoKeys(harness.Variables, variableInfo, $"harness '{harness.Name}'");
        }

        // ====== Per-provider checks ======

        private void ValidateProviderNameUnique(ProviderDefinition provider, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(provider.Name))
            {
                Errors.Add("A provider is missing its 'name'");
                return;
            }
            if (!seen.Add(provider.Name))
                Errors.Add($"Duplicate provider name: '{provider.Name}'");
        }

        private void ValidateProviderHarnessRefs(ProviderDefinition provider, HashSet<string> harnessNames)
        {
            // A provider with no harnesses is only warned about, and its reference check is
            // skipped.
            if (provider.Harnesses == null || provider.Harnesses.Count == 0)
            {
                Warnings.Add($"Provider '{provider.Name}' declares no harnesses");
                return;
            }

            foreach (var harnessName in provider.Harnesses)
            {
                // The lookup ignores case because harnessNames was built with a case-insensitive
                // comparer.
                if (!harnessNames.Contains(harnessName))
                    Errors.Add($"Provider '{provider.Name}' references unknown harness '{harnessName}'");
            }
        }

        private void ValidateProviderModels(ProviderDefinition provider, Dictionary<string, string> variableInfo)
        {
            // Without a modelEnv the models list is not examined at all, even if it has entries.
            if (string.IsNullOrEmpty(provider.ModelEnv))
                return; // no model switching, nothing to check

            var seenValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in provider.Models ?? new List<ModelOption>())
            {
                if (string.IsNullOrWhiteSpace(model.Value))
                    Errors.Add($"Provider '{provider.Name}' has a model missing its 'value'");
                else if (!seenValues.Add(model.Value))
                    Errors.Add($"Provider '{provider.Name}' has duplicate model value '{model.Value}'");

                // Sets keys are still checked when the value is missing, in which case the owner
                // text shows an empty model name.
                ValidateVariableInfoKeys(model.Sets, variableInfo, $"model '{model.Value}' in provider '{provider.Name}'");
            }
        }

        private void ValidateProviderFields(ProviderDefinition provider, Dictionary<string, string> variableInfo)
        {
            var seenFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in provider.Fields ?? new List<FieldDefinition>())
                ValidateField(field, $"provider '{provider.Name}'", variableInfo, seenFieldNames);
        }

        private void ValidateProviderHarnessOverrides(ProviderDefinition provider,
            HashSet<string> harnessNames, Dictionary<string, string> variableInfo)
        {
            foreach (var (harnessName, overrideDef) in provider.HarnessOverrides ?? new Dictionary<string, HarnessOverrideDefinition>())
            {
                if (!harnessNames.Contains(harnessName))
                {
                    Errors.Add($"Provider '{provider.Name}' has a harnessOverrides entry for unknown harness '{harnessName}'");
                    continue;
                }
                // Contains here uses the default string equality, which is case-sensitive. An
                // override keyed "claude" on a provider listing "Claude" therefore passes the
                // lookup above but still gets this warning.
                if (provider.Harnesses == null || !provider.Harnesses.Contains(harnessName))
                    Warnings.Add($"Provider '{provider.Name}' has a harnessOverrides entry for harness '{harnessName}' it does not list in 'harnesses'");

                // Only the override's variable keys are compared with variableInfo, and a null
                // override entry passes null, which is skipped.
                ValidateVariableInfoKeys(overrideDef?.Variables, variableInfo, $"harnessOverrides '{harnessName}' in provider '{provider.Name}'");
            }
        }

        // ====== Shared field validation ======

        private void ValidateField(FieldDefinition field, string owner, Dictionary<string, string> variableInfo,
            HashSet<string> seenFieldNames)
        {
            // A nameless field stops here, so none of its other properties are checked.
            if (string.IsNullOrWhiteSpace(field.Name))
            {
                Errors.Add($"A field in {owner} is missing its 'name'");
                return;
            }
            // A duplicate is reported, but validation of that field continues.
            if (!seenFieldNames.Add(field.Name))
                Errors.Add($"Duplicate field name '{field.Name}' in {owner}");

            if (string.IsNullOrWhiteSpace(field.Label))
                Warnings.Add($"Field '{field.Name}' in {owner} is missing its 'label'");

            // A blank env is warned about directly, so the variableInfo lookup only runs for a
            // real key.
            if (string.IsNullOrWhiteSpace(field.Env))
            {
                Warnings.Add($"Field '{field.Name}' in {owner} is missing its 'env'");
            }
            else if (!variableInfo.ContainsKey(field.Env))
            {
                Warnings.Add($"variableInfo is missing entry for field env '{field.Env}' ({owner})");
            }

            // A null Type is reported as invalid without a lookup, and the select comparison below
            // accepts null.
            if (field.Type == null || !ValidFieldTypes.Contains(field.Type))
                Errors.Add($"Field '{field.Name}' in {owner} has invalid type '{field.Type}'");

            // Select options validation
            if (string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase))
            {
                // Returning here is safe because the options loop is the only check left for this
                // field.
                if (field.Options == null || field.Options.Count == 0)
                {
                    Errors.Add($"Select field '{field.Name}' in {owner} has no options");
                    return;
                }

                // Option values ignore case, so "Fast" and "fast" are reported as duplicates.
                var seenOptionValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var option in field.Options)
                {
                    if (string.IsNullOrWhiteSpace(option.Value))
                        Errors.Add($"Select field '{field.Name}' in {owner} has an option missing its 'value'");
                    else if (!seenOptionValues.Add(option.Value))
                        Errors.Add($"Select field '{field.Name}' in {owner} has duplicate option value '{option.Value}'");

                    ValidateVariableInfoKeys(option.Sets, variableInfo, $"option in select field '{field.Name}' ({owner})");
                }
            }
            else if (field.Options != null && field.Options.Count > 0)
            {
                // This also fires for a field whose type was already rejected as invalid, as long
                // as it lists options.
                Warnings.Add($"Field '{field.Name}' in {owner} is type '{field.Type}' but declares options");
            }
        }

        private void ValidateModelEnvDescribed(ProviderDefinition provider, Dictionary<string, string> variableInfo)
        {
            // The model env variable is checked separately because it appears in no field or
            // variables map.
            if (!string.IsNullOrEmpty(provider.ModelEnv) && !variableInfo.ContainsKey(provider.ModelEnv))
                Warnings.Add($"variableInfo is missing entry for modelEnv '{provider.ModelEnv}' (provider '{provider.Name}')");
        }

        // Any env key written by a provider/harness should be described in `variableInfo`. Missing entries
        // are a warning (not fatal).
        private void ValidateVariableInfoKeys(Dictionary<string, string>? vars, Dictionary<string, string> variableInfo, string owner)
        {
            // Null maps are common because every variables or sets section is optional, so they
            // are simply skipped.
            if (vars == null)
                return;

            foreach (var key in vars.Keys)
            {
                // For example, a provider whose variables hold ANTHROPIC_BASE_URL with no matching
                // variableInfo key gets the warning "variableInfo is missing entry for
                // 'ANTHROPIC_BASE_URL' (provider 'x')".
                if (!variableInfo.ContainsKey(key))
                    Warnings.Add($"variableInfo is missing entry for '{key}' ({owner})");
            }
        }
    }
}
