/*
 * Records each allowed activity event twice: in the local history through the wrapped
 * `IActivityLog`, and as a line in a JSON-lines queue file that `FlushAsync` posts to the server.
 * `Record` does the local write, appends to the queue, then starts a flush without awaiting it. A
 * flush runs only while signed in, and only one runs at a time. It rereads the file, sends up to
 * 200 events per request, and stops at the first failure. After each successful send it trims
 * exactly the sent events from the front of the file under `_lock`. `_lock` serialises every touch
 * of the queue file, and `_trimFailed` carries a trim failure from `WritePending` back to the
 * flush loop.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Activity;

/// <summary>
/// Writes activity to the operator's local history and sends it to the server through
/// <see cref="IWeighbridgeApiClient.RecordActivityAsync"/>.
/// </summary>
/// <remarks>
/// Events that cannot reach the server yet — signed out, or the API is down — wait in a small queue file in
/// the user's application data and are sent when the next one is recorded.
/// </remarks>
public sealed class ApiActivityLog : IActivityLog
{
    /// <summary>
    /// Enums are written as names and null properties are left out; the same options write and read
    /// queue lines, so a line round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Events sent per request.</summary>
    private const int BatchSize = 200;

    /// <summary>
    /// Gets every event before it is queued; `Read` is served only from here, never from the queue
    /// or the server.
    /// </summary>
    private readonly IActivityLog _local;
    private readonly IWeighbridgeApiClient _api;
    private readonly ISessionStore _session;
    private readonly ILogger<ApiActivityLog> _logger;
    private readonly string _pendingPath;
    /// <summary>
    /// Guards all queue-file access; `FlushAsync` calls `ReadPending` and `WritePending` while
    /// holding it, which works because `lock` is reentrant on the same thread.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Count of one, taken with a zero timeout, so a second flush gives up at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    /// <summary>
    /// Reset just before each trim and set by `WritePending` when the rewrite throws; read by
    /// `FlushAsync` after the lock is released.
    /// </summary>
    private bool _trimFailed;

    public ApiActivityLog(
        IActivityLog local,
        IWeighbridgeApiClient api,
        ISessionStore session,
        ILogger<ApiActivityLog> logger,
        string? pendingPath = null)
    {
        _local = local;
        _api = api;
        _session = session;
        _logger = logger;
        // Without an explicit path the queue lives in the roaming application-data folder, next to
        // the local activity files.
        _pendingPath = pendingPath
                       ?? Path.Combine(
                           Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "SELVODOR.LMS.WeighbridgeDesktop", "activity", "pending.jsonl");
    }

    public void Record(ActivityEvent entry)
    {
        if (entry is null)
        {
            return;
        }

        // Kinds the policy rejects go nowhere: not to the local history and not to the queue.
        if (!ActivityRecordPolicy.ShouldRecord(entry.Kind))
        {
            return;
        }

        // The local write comes first, so a failed enqueue, which is caught and logged, still
        // leaves the local record.
        _local.Record(entry);
        Enqueue(entry);
        // The task is discarded, so `Record` returns at once; API failures are caught inside the
        // loop, and `CancellationToken.None` means the flush is never cancelled.
        _ = FlushAsync(CancellationToken.None);
    }

    /// <summary>
    /// Unsent events are still in the local history, so they show up here.
    /// </summary>
    public IReadOnlyList<ActivityEvent> Read(DateOnly from, DateOnly to) => _local.Read(from, to);

    /// <summary>Sends any events still waiting, in order, stopping at the first failure.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // When signed out the queue is left as it is; events pile up until a later flush runs with
        // a session.
        if (!_session.IsAuthenticated)
        {
            return;
        }

        // One sender at a time: two concurrent flushes would double-send.
        if (!await _sending.WaitAsync(0, ct))
        {
            // The flush already running rereads the file on every pass, so it can still pick up
            // the event just queued.
            return;
        }

        try
        {
            while (true)
            {
                // The file is reread on every pass rather than kept in memory, so events appended
                // since the last pass are included.
                var pending = ReadPending();
                if (pending.Count == 0)
                {
                    return;
                }

                // With 450 events waiting, the passes send 200, 200 and then 50; the loop stops
                // after the third pass because 50 ≤ 200.
                var batch = pending.Take(BatchSize).ToList();
                try
                {
                    // The whole batch goes in one request; on any exception the file is left
                    // untouched and the same events are tried again on the next flush.
                    await _api.RecordActivityAsync(batch.Select(ToDto).ToList(), ct);
                }
                catch (Exception ex)
                {
                    // The logged count is everything still in the queue, not just the failed
                    // batch.
                    _logger.LogDebug(
                        "Activity log: {Count} event(s) still waiting to be sent — {Message}",
                        pending.Count, ex.Message);
                    return;
                }

                lock (_lock)
                {
                    // Re-read under the lock so events queued while the batch was in flight are kept.
                    _trimFailed = false;
                    // The sent events are still the first lines, since `Enqueue` only appends.
                    // With 5 sent and 2 appended during the send, 7 are reread, 5 skipped and 2
                    // written back; lines that failed to parse are lost in the rewrite.
                    WritePending(ReadPending().Skip(batch.Count).ToList());
                }

                // The queue could not be trimmed, so rereading it would send the same batch again.
                if (_trimFailed)
                {
                    return;
                }

                // Everything that was read has been sent.
                if (pending.Count <= batch.Count)
                {
                    return;
                }
            }
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>
    /// Blank strings become null. A blank warehouse code falls back to the session's. A supervisor
    /// id that is not a GUID is sent as null, and the time is converted to UTC.
    /// </summary>
    private ActivityLogRequestDto ToDto(ActivityEvent e) => new()
    {
        EventKind = ActivityKindNames.ToWire(e.Kind),
        WeighingNumber = Trimmed(e.WeighingNumber),
        EntryPassCode = Trimmed(e.EntryPassCode),
        WarehouseCode = Trimmed(e.WarehouseCode) ?? Trimmed(_session.WarehouseCode),
        BridgeId = e.BridgeId,
        BridgeName = Trimmed(e.BridgeName),
        TruckPlateNumber = Trimmed(e.Plate),
        WeightKg = e.WeightKg,
        OperatorName = Trimmed(e.Operator),
        SupervisorUserId = Guid.TryParse(e.SupervisorUserId, out var supervisor) ? supervisor : null,
        SupervisorName = Trimmed(e.Supervisor),
        Detail = Trimmed(e.Detail),
        Note = Trimmed(e.Note),
        OccurredAt = e.At.UtcDateTime,
    };

    /// <summary>
    /// "  X1 " becomes "X1"; null, empty or all-whitespace input becomes null.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void Enqueue(ActivityEvent entry)
    {
        try
        {
            lock (_lock)
            {
                // The `!` holds because the path always has a folder part; creating a folder that
                // already exists is harmless.
                Directory.CreateDirectory(Path.GetDirectoryName(_pendingPath)!);
                // One serialised event plus a newline per call keeps the file one event per line.
                File.AppendAllText(_pendingPath, JsonSerializer.Serialize(entry, Json) + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Activity log: could not queue {Kind} — {Message}", entry.Kind, ex.Message);
        }
    }

    private List<ActivityEvent> ReadPending()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_pendingPath))
                {
                    // A missing file is an empty queue, which is also the state `WritePending`
                    // leaves after a full send.
                    return [];
                }

                var events = new List<ActivityEvent>();
                foreach (var line in File.ReadLines(_pendingPath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        // A line holding the JSON literal null deserialises to null and is skipped
                        // by the check below.
                        var parsed = JsonSerializer.Deserialize<ActivityEvent>(line, Json);
                        if (parsed is not null)
                        {
                            events.Add(parsed);
                        }
                    }
                    catch (JsonException)
                    {
                        // A corrupt line (e.g. an interrupted append) is dropped rather than blocking the queue.
                    }
                }

                return events;
            }
            catch (Exception ex)
            {
                // Any I/O error yields an empty list, so a flush treats the queue as empty and
                // ends without sending.
                _logger.LogWarning("Activity log: could not read the queue — {Message}", ex.Message);
                return [];
            }
        }
    }

    private void WritePending(List<ActivityEvent> remaining)
    {
        lock (_lock)
        {
            try
            {
                // An empty remainder deletes the file instead of leaving an empty one.
                if (remaining.Count == 0)
                {
                    if (File.Exists(_pendingPath))
                    {
                        File.Delete(_pendingPath);
                    }

                    return;
                }

                // The whole file is rewritten, so this must run under `_lock` to avoid losing a
                // concurrent append.
                File.WriteAllLines(_pendingPath, remaining.Select(e => JsonSerializer.Serialize(e, Json)), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Tells the flush loop to stop, because the sent events are still in the file and
                // would be sent again.
                _trimFailed = true;
                _logger.LogWarning("Activity log: could not trim the queue — {Message}", ex.Message);
            }
        }
    }
}
