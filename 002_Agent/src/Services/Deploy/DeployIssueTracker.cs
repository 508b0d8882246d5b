/*
 * Classifies each line of a deploy's output with the error and warning rules loaded from the
 * parser file, and keeps a running total of each kind. Lines that differ only in their digits are
 * grouped under one key, and up to 100 distinct keys are stored with a count each. Keys seen after
 * that are only counted once each in the overflow counters. Listeners get a copied snapshot
 * through the callback, at most once per NotifyInterval unless FlushPending or Reset sends it. The
 * issues file is written at most once per SaveInterval unless forced. The constructor reloads that
 * file, so totals continue from the previous run until Reset.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Services.Build;
using Agent.Services.Deploy.Issues;

namespace Agent.Services.Deploy;

/// <summary>
/// Counts the errors and warnings in a deploy's output by the [ERROR]/[WARNING] rules of
/// deploy.parser, keeps the distinct ones (deduplicated, capped) and persists them to
/// CFG/deploy/&lt;name&gt;.issues.json. Listeners are told of changes at most once a second.
/// </summary>
public class DeployIssueTracker
{
    /// <summary>
    /// Applies to stored keys only. A key that is already stored keeps getting its Count raised
    /// after the cap is reached, and the overall totals keep rising for every matching line.
    /// </summary>
    private const int MaxIssues = 100;
    private static readonly TimeSpan NotifyInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the same
    /// options are used to write and read, so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _name;
    private readonly string _issuesFile;
    private readonly string _parserFile;
    private readonly ILogger _logger;
    private readonly Action<DeployIssuesSnapshot> _onSnapshotChanged;
    /// <summary>
    /// Guards every mutable field below. The listener callback and the file write run after it is
    /// released.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<DeployIssue> _issues = new();
    /// <summary>
    /// Distinct keys that arrived after the cap, so a repeated overflow line raises the overflow
    /// counters only once. The set is not written to the file, so it is empty after Load.
    /// </summary>
    private readonly HashSet<string> _overflowKeys = new();
    private List<(Regex Regex, bool IsError)> _rules;
    private int _errorCount;
    private int _warningCount;
    private int _overflowErrorCount;
    private int _overflowWarningCount;
    private DateTime _updatedAtUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first classified line notify at once, because any time is at least one
    /// second after it.
    /// </summary>
    private DateTime _lastNotifyUtc = DateTime.MinValue;
    private DateTime _lastSaveUtc = DateTime.MinValue;
    /// <summary>
    /// _pendingNotify means listeners have not yet seen the latest change. _dirty means the file is
    /// behind the in-memory state.
    /// </summary>
    private bool _pendingNotify;
    private bool _dirty;

    public DeployIssueTracker(string name, string issuesFile, string parserFile, ILogger logger, Action<DeployIssuesSnapshot> onSnapshotChanged)
    {
        _name = name;
        _issuesFile = issuesFile;
        _parserFile = parserFile;
        _logger = logger;
        _onSnapshotChanged = onSnapshotChanged;
        // Rules are loaded before Load, and Load restores the issues and counters of the last
        // saved run.
        _rules = BuildParser.LoadRules(parserFile, logger);
        Load();
    }

    public DeployIssuesSnapshot Snapshot()
    {
        using (_lock.EnterScope())
        {
            // Each issue is copied, so later FeedLine updates do not change a snapshot a listener
            // already holds.
            return new DeployIssuesSnapshot
            {
                ErrorCount = _errorCount,
                WarningCount = _warningCount,
                OverflowErrorCount = _overflowErrorCount,
                OverflowWarningCount = _overflowWarningCount,
                UpdatedAtUtc = _updatedAtUtc,
                Issues = _issues.Select(i => new DeployIssue
                {
                    Type = i.Type, Key = i.Key, Message = i.Message, Count = i.Count,
                    FirstSeenUtc = i.FirstSeenUtc, LastSeenUtc = i.LastSeenUtc
                }).ToList()
            };
        }
    }

    /// <summary>
    /// Clears the counters for a fresh run and re-reads deploy.parser.
    /// </summary>
    public void Reset()
    {
        using (_lock.EnterScope())
        {
            _issues.Clear();
            _overflowKeys.Clear();
            _errorCount = _warningCount = _overflowErrorCount = _overflowWarningCount = 0;
            // The parser file is read again, so edits to its rules apply from the next run.
            _rules = BuildParser.LoadRules(_parserFile, _logger);
            _updatedAtUtc = DateTime.UtcNow;
            _dirty = true;
            _pendingNotify = true;
        }

        // Pending was just set, so listeners receive the emptied state right away, without waiting
        // for the one-second interval.
        FlushPending();
    }

    public void FeedLines(string[] lines)
    {
        foreach (var line in lines)
        {
            FeedLine(line);
        }
    }

    public void FeedLine(string line)
    {
        // A null line yields a null text and is skipped like a blank one.
        var text = line?.TrimEnd('\r').Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        bool notify;
        using (_lock.EnterScope())
        {
            // Error rules are tried first, so a line matching both an error rule and a warning
            // rule counts as an error. A line matching no rule changes nothing.
            string? type = _rules.Any(r => r.IsError && r.Regex.IsMatch(text)) ? "ERROR"
                : _rules.Any(r => !r.IsError && r.Regex.IsMatch(text)) ? "WARNING"
                : null;
            if (type == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var isError = type == "ERROR";
            if (isError) _errorCount++; else _warningCount++;

            // Numbers vary between otherwise equal lines (times, ids, line numbers).
            var key = type + ":" + Regex.Replace(text, @"\d+", "#");
            var existing = _issues.FirstOrDefault(i => i.Key == key);
            if (existing != null)
            {
                existing.Count++;
                existing.LastSeenUtc = now;
            }
            else if (_issues.Count < MaxIssues)
            {
                // Message keeps the first occurrence's text with its real numbers.
                _issues.Add(new DeployIssue { Type = type, Key = key, Message = text, FirstSeenUtc = now, LastSeenUtc = now });
            }
            else if (_overflowKeys.Add(key))
            {
                if (isError) _overflowErrorCount++; else _overflowWarningCount++;
            }

            _updatedAtUtc = now;
            _dirty = true;
            _pendingNotify = true;
            // If the last notification was under a second ago, the change stays pending until a
            // later line passes the interval or FlushPending is called.
            notify = now - _lastNotifyUtc >= NotifyInterval;
        }

        if (notify)
        {
            FlushPending();
        }

        // Save is not forced here, so the last changes can stay unwritten until a later line
        // passes SaveInterval or Save(force: true) is called.
        Save(force: false);
    }

    /// <summary>
    /// Sends a change that the once-a-second limit held back.
    /// </summary>
    public void FlushPending()
    {
        using (_lock.EnterScope())
        {
            if (!_pendingNotify)
            {
                return;
            }

            // Both flags are updated under the lock before the callback, so a concurrent FeedLine
            // measures its interval from this send.
            _pendingNotify = false;
            _lastNotifyUtc = DateTime.UtcNow;
        }

        try
        {
            // The callback runs outside the lock, so a slow listener does not hold up FeedLine. A
            // throwing listener is logged and not rethrown.
            _onSnapshotChanged(Snapshot());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deploy issues listener failed for {DeployName}", _name);
        }
    }

    /// <summary>
    /// Writes the issues file when something changed, at most every two seconds unless forced.
    /// </summary>
    public void Save(bool force)
    {
        DeployIssuesFile file;
        using (_lock.EnterScope())
        {
            // force skips both the dirty check and the interval.
            if (!force && (!_dirty || DateTime.UtcNow - _lastSaveUtc < SaveInterval))
            {
                return;
            }

            // _dirty is cleared before the write. A failed write is only logged, and the file is
            // written again only after the next change or a forced save.
            _dirty = false;
            _lastSaveUtc = DateTime.UtcNow;
            // The list is copied under the lock. Serialization and the disk write happen after the
            // lock is released.
            file = new DeployIssuesFile
            {
                OverflowErrorCount = _overflowErrorCount,
                OverflowWarningCount = _overflowWarningCount,
                SavedAtUtc = _lastSaveUtc,
                Issues = _issues.ToList()
            };
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_issuesFile)!);
            File.WriteAllText(_issuesFile, JsonSerializer.Serialize(file, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save deploy issues for {DeployName}", _name);
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_issuesFile))
            {
                return;
            }

            var file = JsonSerializer.Deserialize<DeployIssuesFile>(File.ReadAllText(_issuesFile), JsonOptions);
            if (file == null)
            {
                return;
            }

            // A file without an issues list is treated as empty.
            _issues.AddRange(file.Issues ?? new List<DeployIssue>());
            _overflowErrorCount = file.OverflowErrorCount;
            _overflowWarningCount = file.OverflowWarningCount;
            // Totals are rebuilt from the stored per-key counts, so lines that only reached the
            // overflow counters before saving are not included. Any type other than "ERROR" counts
            // as a warning.
            _errorCount = _issues.Where(i => i.Type == "ERROR").Sum(i => i.Count);
            _warningCount = _issues.Where(i => i.Type != "ERROR").Sum(i => i.Count);
            _updatedAtUtc = file.SavedAtUtc;
        }
        catch (Exception ex)
        {
            // A read or parse failure leaves the tracker empty. Deserialization fails before
            // anything is added.
            _logger.LogWarning(ex, "Failed to read deploy issues file {File}", _issuesFile);
        }
    }
}
