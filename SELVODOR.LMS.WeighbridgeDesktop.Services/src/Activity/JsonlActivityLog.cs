/*
 * Keeps a local activity history as JSON-lines files, one file per month, in the user's
 * application-data folder. `Record` appends each event to the file for the month of its local
 * date. `Read` opens every month file overlapping the requested range, keeps events whose local
 * day falls inside it, and returns them newest first. The constructor deletes files last written
 * more than 400 days ago. One lock per instance serialises all writes and reads. Every I/O failure
 * is logged and swallowed, so neither recording nor reading throws for file errors.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Activity;

/// <summary>
/// Appends one JSON object per line, one file per month, under the user's application data
/// (<c>%AppData%\SELVODOR.LMS.WeighbridgeDesktop\activity\activity-yyyy-MM.jsonl</c>).
/// </summary>
public sealed class JsonlActivityLog : IActivityLog
{
    /// <summary>
    /// Compared with each file's last-write time, not the month in its name, so a file still being
    /// appended to is kept.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(400);

    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _directory;
    private readonly ILogger<JsonlActivityLog> _logger;
    private readonly object _lock = new();

    public JsonlActivityLog(ILogger<JsonlActivityLog> logger, string? directory = null)
    {
        _logger = logger;
        _directory = directory
                     ?? Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "SELVODOR.LMS.WeighbridgeDesktop", "activity");
        // Pruning happens once per construction; a long-running instance does not prune again.
        Prune();
    }

    public void Record(ActivityEvent entry)
    {
        if (entry is null)
        {
            return;
        }

        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_directory);
                // The file is chosen by the event's local date, not today's. An event from late on
                // a month's last local day goes to that month's file even if its UTC time is
                // already in the next month.
                var path = PathFor(DateOnly.FromDateTime(entry.At.LocalDateTime));
                File.AppendAllText(path, JsonSerializer.Serialize(entry, Json) + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // Logging the activity must never fail the business action it records.
            _logger.LogWarning("Activity log: could not record {Kind} — {Message}", entry.Kind, ex.Message);
        }
    }

    public IReadOnlyList<ActivityEvent> Read(DateOnly from, DateOnly to)
    {
        // A reversed range is swapped rather than returning nothing.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var events = new List<ActivityEvent>();
        lock (_lock)
        {
            foreach (var path in FilesCovering(from, to))
            {
                events.AddRange(ReadFile(path, from, to));
            }
        }

        // Sorting here makes the result newest first, whatever order the files and lines were in.
        return events.OrderByDescending(e => e.At).ToList();
    }

    /// <summary>
    /// `yield return` cannot sit inside a try with a catch, so the file is read into a list first
    /// and parsed afterwards.
    /// </summary>
    private IEnumerable<ActivityEvent> ReadFile(string path, DateOnly from, DateOnly to)
    {
        List<string> lines;
        try
        {
            if (!File.Exists(path))
            {
                yield break;
            }

            // `ToList` forces the whole read inside the try, so open and read errors are caught
            // here rather than while iterating.
            lines = File.ReadLines(path).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Activity log: could not read {Path} — {Message}", path, ex.Message);
            yield break;
        }

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            ActivityEvent? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<ActivityEvent>(line, Json);
            }
            catch (JsonException)
            {
                // A corrupt line (a partial write at shutdown) is skipped, not allowed to hide the rest of the file.
                continue;
            }

            if (parsed is null)
            {
                continue;
            }

            // Both bounds are inclusive and compared on the local day, the same day `Record` used
            // to pick the file.
            var day = DateOnly.FromDateTime(parsed.At.LocalDateTime);
            if (day < from || day > to)
            {
                continue;
            }

            yield return parsed;
        }
    }

    /// <summary>
    /// Starts at the first of `from`'s month and steps by whole months while the month start is not
    /// after `to`. A range from the 20th of one month to the 5th of the month after next yields
    /// three files; missing ones are skipped by `ReadFile`.
    /// </summary>
    private IEnumerable<string> FilesCovering(DateOnly from, DateOnly to)
    {
        var month = new DateOnly(from.Year, from.Month, 1);
        while (month <= to)
        {
            yield return PathFor(month);
            month = month.AddMonths(1);
        }
    }

    /// <summary>
    /// The format is year and month only, so every day of a month maps to the same file.
    /// </summary>
    private string PathFor(DateOnly day) =>
        Path.Combine(_directory, $"activity-{day:yyyy-MM}.jsonl");

    private void Prune()
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return;
            }

            // Local time is used, which matches `File.GetLastWriteTime`, which also returns local
            // time.
            var cutoff = DateTime.Now - Retention;
            foreach (var path in Directory.EnumerateFiles(_directory, "activity-*.jsonl"))
            {
                // Any file in the folder matching the pattern is judged by its write time alone.
                if (File.GetLastWriteTime(path) < cutoff)
                {
                    File.Delete(path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Activity log: could not prune old files — {Message}", ex.Message);
        }
    }
}
