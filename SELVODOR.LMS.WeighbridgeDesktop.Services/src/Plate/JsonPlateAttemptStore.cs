using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Plate;

/// <summary>
/// <para>
/// The file-backed <see cref="IPlateAttemptStore"/> — the file behind the master-plate PIN
/// attempt limit.
/// </para>
/// <para>
/// One JSON object keyed by plate, each entry the used count plus when it was last touched.
/// The file is rewritten on every change — attempts are rare, so simplicity beats throughput
/// here. Entries idle past <see cref="Retention"/> are dropped on load, so a plate is never
/// permanently locked.
/// </para>
/// </summary>
public sealed class JsonPlateAttemptStore : IPlateAttemptStore
{
    /// <summary>Where the counts are kept — a per-user file under AppData.</summary>
    private readonly string _path;
    private readonly ILogger<JsonPlateAttemptStore> _logger;
    /// <summary>
    /// Keys ignore case, so "B 1234 XY" and "b 1234 xy" share one count.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _lock = new();

    public JsonPlateAttemptStore(ILogger<JsonPlateAttemptStore> logger)
    {
        _logger = logger;
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELVODOR.LMS.WeighbridgeDesktop", "plate-attempts.json");
        _entries = Load();
    }

    /// <inheritdoc />
    public int GetUsed(string key)
    {
        // A blank key is never stored: reads return 0, increments return 0 without saving, and
        // resets do nothing.
        if (string.IsNullOrWhiteSpace(key)) return 0;
        lock (_lock) return _entries.TryGetValue(key, out var e) ? e.Used : 0;
    }

    /// <inheritdoc />
    public int Increment(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        lock (_lock)
        {
            // The count is read, raised and saved under one lock, so two increments at the same
            // time can neither lose a step nor interleave their writes.
            var used = (_entries.TryGetValue(key, out var e) ? e.Used : 0) + 1;
            _entries[key] = new Entry { Used = used, UpdatedAtUtc = DateTime.UtcNow };
            Save();
            return used;
        }
    }

    /// <inheritdoc />
    public void Reset(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (_lock)
        {
            // The file is rewritten only when an entry was actually removed.
            if (_entries.Remove(key)) Save();
        }
    }

    /// <summary>How long an un-touched plate keeps its count before it is forgotten.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(3);

    /// <summary>Reads the file; a missing or corrupt file simply starts fresh.</summary>
    private Dictionary<string, Entry> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // The deserializer builds a dictionary that is case-sensitive; rebuilding it with
            // OrdinalIgnoreCase brings back the key rule. Keys that differ only by case would
            // throw at this point and land in the catch, which starts empty.
            var raw = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path)) ?? new();
            var cutoff = DateTime.UtcNow - Retention;
            // For example, with a three-day retention, a plate last touched four days ago is
            // dropped on load; any plate with a newer stamp keeps its count.
            return raw.Where(kv => kv.Value.UpdatedAtUtc >= cutoff)
                      .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PlateAttemptStore] Could not read {Path}; starting empty.", _path);
            return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Failure is logged, never thrown — the in-memory count still holds this session.</summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[PlateAttemptStore] Could not write {Path}; count is session-only.", _path);
        }
    }

    /// <summary>One plate's running count, stamped so idle ones retire.</summary>
    private sealed class Entry
    {
        public int Used { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
