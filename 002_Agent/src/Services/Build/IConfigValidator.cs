namespace Agent.Services.Build;

/// <summary>Validates one build configuration file (cordis.yml, appsettings.json, .env).</summary>
public interface IConfigValidator
{
  /// <summary>
  /// Matched against a file name such as cordis.yml to choose the validator.
  /// </summary>
  string ConfigFileName { get; }

  /// <summary>
  /// filePath lies under projectRoot; the result carries the errors instead of the method throwing.
  /// </summary>
  ConfigValidationResult Validate(string projectRoot, string filePath);
}
