// Stand-in for the LMS API: weighbridge lines, alignment sensors (+ SignalR hub), activity log.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace LmsServer;

/// <summary>Sensor hub: clients subscribe by sensor id (one group per id, case-insensitive) and get SensorChanged.</summary>
public sealed class SensorHub : Hub
{
    public static string Group(string sensorId) => "sensor:" + sensorId.Trim().ToUpperInvariant();

    public async Task SubscribeSensors(string[]? sensorIds)
    {
        foreach (var id in sensorIds ?? [])
            if (!string.IsNullOrWhiteSpace(id))
                try { await Groups.AddToGroupAsync(Context.ConnectionId, Group(id)); } catch (Exception) { /* never throws to the client */ }
    }
}

public sealed record SensorEvent(string? DeviceId, DateTime? Timestamp, bool? IsStable, bool IsViolation, string? Reason, string? WarehouseCode);
public sealed record StabilityRequest(string? SensorId, string? WarehouseCode);

public static class ConfigApi
{
    const string Wb = "/api/weighbridge";
    static readonly string[] OverrideKinds = ["PLATE_BYPASS", "TARE_APPROVAL", "ALLOCATION_APPROVAL", "OVERRIDE_REFUSED"];

    // The flat line request with its defaults; values that must never be blank fall back to these.
    static readonly JsonObject Defaults = JsonNode.Parse("""
    {"WarehouseCode":"","GateArea":"Out","LineNo":"","LineName":"","IsEnable":true,"ScaleMode":"Tcp","ScaleComPort":"COM1","ScaleBaudRate":9600,
     "ScaleParity":"None","ScaleDataBits":8,"ScaleStopBits":"One","ScaleHandshake":"None","ScaleReadTimeoutMs":500,"ScaleWriteTimeoutMs":500,
     "ScaleReadIntervalMs":200,"ScaleTcpHost":"localhost","ScaleTcpPort":5000,"ScaleParserProfileId":"default","ScaleAlignOkToken":"Status SYes",
     "ScaleAlignNotOkToken":"Status SNo","ScannerMode":"Server","ScannerBindIp":"0.0.0.0","ScannerHost":"","ScannerPort":6000,"ScannerEncoding":"ASCII",
     "ScannerDelimiter":"\r\n","ScannerMaxFrameLength":512,"GateCommandMode":"PersistentWithAck","GateTcpHost":"localhost","GateTcpPort":5001,
     "GateConnectTimeoutMs":3000,"GateAckTimeoutMs":2000,"GateOpenDelaySeconds":0,"GateAutoCloseSeconds":0,"GateOpenCommand":"OPEN\r\n",
     "GateCloseCommand":"CLOSE\r\n","AlignmentSensorMode":"SerialToken","AlignmentFailSafe":"BlockWhenUnknownOrNotOk","AlignmentRestApiBaseUrl":"",
     "AlignmentRestApiCheckPath":"/api/v1/com/stabilitystatus","AlignmentRestApiEnabled":false,"AlignmentRestApiTimeoutMs":2000,"AlignmentDeviceId":"",
     "AlignmentWbmsBaseUrl":"","AlignmentWbmsStartPath":"/api/sensorStart","AlignmentWbmsStopPath":"/api/sensorStop"}
    """)!.AsObject();
    static readonly string[] NeverBlank = ["GateArea", "ScaleMode", "ScaleParity", "ScaleStopBits", "ScaleHandshake", "ScannerMode", "GateCommandMode", "AlignmentSensorMode", "AlignmentFailSafe"];

    static JsonNode? Get(JsonObject o, string key) => o.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Flat request (or seed entry) to the nested line DTO.</summary>
    public static JsonObject ToLine(Guid id, JsonObject req)
    {
        var f = new Dictionary<string, JsonNode?>();
        foreach (var (k, def) in Defaults)
        {
            var v = Get(req, k);
            var blank = v is null || v.GetValueKind() == JsonValueKind.Null || (NeverBlank.Contains(k) && string.IsNullOrWhiteSpace(v.ToString()));
            f[k] = (blank ? def : v)!.DeepClone();
        }
        if (!Store.Eq(f["GateArea"]!.ToString(), "In")) f["GateArea"] = "Out"; else f["GateArea"] = "In";
        var line = new JsonObject { ["Id"] = id };
        foreach (var (k, v) in f) if (!k.StartsWith("Alignment")) line[k] = v;
        line["AlignmentSensor"] = new JsonObject
        {
            ["Mode"] = f["AlignmentSensorMode"], ["FailSafe"] = f["AlignmentFailSafe"], ["DeviceId"] = f["AlignmentDeviceId"],
            ["WbmsBaseUrl"] = f["AlignmentWbmsBaseUrl"], ["WbmsStartPath"] = f["AlignmentWbmsStartPath"], ["WbmsStopPath"] = f["AlignmentWbmsStopPath"],
            ["RestApi"] = new JsonObject
            {
                ["Enabled"] = f["AlignmentRestApiEnabled"], ["BaseUrl"] = f["AlignmentRestApiBaseUrl"],
                ["CheckPath"] = f["AlignmentRestApiCheckPath"], ["TimeoutMs"] = f["AlignmentRestApiTimeoutMs"],
            },
        };
        line["Printers"] = Get(req, "Printers") is JsonArray pr ? pr.DeepClone() : new JsonArray();
        var routing = Get(req, "PrintRouting") as JsonObject;
        line["PrintRouting"] = new JsonObject { ["Rules"] = routing is null ? new JsonArray() : Get(routing, "Rules") is JsonArray r ? r.DeepClone() : new JsonArray() };
        return line;
    }

    static Guid IdOf(JsonObject line) => line["Id"]!.GetValue<Guid>();

    public static void Map(WebApplication app)
    {
        app.MapGet($"{Wb}/config/lines", (string? warehouseCode, Store st) =>
            Reply.List(st.Lines.Where(l => string.IsNullOrWhiteSpace(warehouseCode) || Store.Eq((string?)l["WarehouseCode"], warehouseCode))));

        app.MapPost($"{Wb}/config/lines", (JsonObject req, Store st) =>
        {
            if (Invalid(req) is { } bad) return bad;
            var line = ToLine(Guid.NewGuid(), req);
            st.Lines.Add(line);
            return Reply.Ok(new { Id = IdOf(line) }, "Line created");
        });

        app.MapPut($"{Wb}/config/lines/{{id:guid}}", (Guid id, JsonObject req, Store st) =>
        {
            var i = st.Lines.FindIndex(l => IdOf(l) == id);
            if (i < 0) return Reply.Fail(404, $"Line {id} not found.");
            if (Invalid(req) is { } bad) return bad;
            st.Lines[i] = ToLine(id, req); // in place: bridges are numbered by list position
            return Reply.Ok(new { Id = id }, "Line updated");
        });

        app.MapDelete($"{Wb}/config/lines/{{id:guid}}", (Guid id, Store st) =>
        {
            st.Lines.RemoveAll(l => IdOf(l) == id); // idempotent
            return Reply.Ok(new { Id = id }, "Line deleted");
        });

        app.MapGet($"{Wb}/Sensor/get-by-sensor-id/{{sensorId}}", (string sensorId, string? warehouseCode, Store st) =>
        {
            var id = Uri.UnescapeDataString(sensorId);
            var s = st.S.Sensors.FirstOrDefault(x => Store.Eq(x.SensorId, id) && (string.IsNullOrWhiteSpace(warehouseCode) || Store.Eq(x.WarehouseCode, warehouseCode)));
            return s is null ? Reply.Ok(null, $"No sensor '{id}' is registered.") : Reply.Ok(s.Dto());
        });

        app.MapPost($"{Wb}/com/startTimbangWB", (SensorEvent req, Store st, IHubContext<SensorHub> hub) => Sensor(req, true, st, hub));
        app.MapPost($"{Wb}/com/stopTimbangWB", (SensorEvent req, Store st, IHubContext<SensorHub> hub) => Sensor(req, false, st, hub));

        app.MapPost("/api/v1/com/stabilitystatus", (StabilityRequest req, Store st) =>
        {
            var s = st.S.Sensors.FirstOrDefault(x => Store.Eq(x.SensorId, req.SensorId) && (string.IsNullOrWhiteSpace(req.WarehouseCode) || Store.Eq(x.WarehouseCode, req.WarehouseCode)));
            return Results.Json(new { status = s is null || s.IsStable || (s.LastStart is null && s.LastStop is null) }, LmsServerApp.Json);
        });

        app.MapPost($"{Wb}/WeighingActivityLog/record", (JsonArray events, HttpContext ctx, Store st) =>
        {
            if (events.Count > 200) return Reply.Fail(400, "At most 200 events per batch.");
            var added = 0;
            foreach (var e in events.OfType<JsonObject>())
            {
                var key = e.ToJsonString();
                if (!st.ActivityKeys.Add(key)) continue; // a resent batch is stored once
                var row = new JsonObject { ["Id"] = Guid.NewGuid() };
                foreach (var k in new[] { "WeighingId", "WeighingNumber", "EntryPassCode", "EventKind", "BridgeId", "BridgeName", "WarehouseCode",
                    "TruckPlateNumber", "WeightKg", "OperatorName", "SupervisorUserId", "SupervisorName", "Detail", "Note", "OccurredAt" })
                    row[k] = Get(e, k)?.DeepClone();
                row["BridgeId"] ??= 0;
                row["OperatorName"] ??= ctx.Me().FullName;
                var at = Store.Utc(DateTime.TryParse((string?)row["OccurredAt"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : default);
                row["OccurredAt"] = at;
                st.Activity.Add(row);
                added++;
            }
            return Reply.Ok(new { Received = events.Count, Stored = added });
        });

        app.MapGet($"{Wb}/WeighingActivityLog/list", (string? fromUtc, string? toUtc, string? eventKind, bool? overridesOnly, string? warehouseCode, int? Limit, Store st) =>
        {
            DateTime? from = Store.ParseDate(fromUtc, false), to = Store.ParseDate(toUtc, false);
            return Reply.List(st.Activity.Where(a =>
                {
                    var at = a["OccurredAt"]!.GetValue<DateTime>();
                    var kind = (string?)a["EventKind"];
                    return (from is null || at >= from) && (to is null || at <= to)
                        && (string.IsNullOrWhiteSpace(eventKind) || Store.Eq(kind, eventKind))
                        && (overridesOnly != true || OverrideKinds.Any(k => Store.Eq(k, kind)))
                        && (string.IsNullOrWhiteSpace(warehouseCode) || Store.Eq((string?)a["WarehouseCode"], warehouseCode));
                })
                .OrderByDescending(a => a["OccurredAt"]!.GetValue<DateTime>()).Take(Math.Clamp(Limit ?? 200, 1, 5000)));
        });
    }

    static Reply? Invalid(JsonObject req) =>
        string.IsNullOrWhiteSpace(Get(req, "WarehouseCode")?.ToString()) ? Reply.Fail(400, "WarehouseCode is required.")
        : string.IsNullOrWhiteSpace(Get(req, "LineNo")?.ToString()) ? Reply.Fail(400, "LineNo is required.") : null;

    /// <summary>Start/stop a sensor session: upsert the row, then push it to the sensor's group.</summary>
    static async Task<Reply> Sensor(SensorEvent req, bool start, Store st, IHubContext<SensorHub> hub)
    {
        if (string.IsNullOrWhiteSpace(req.DeviceId)) return Reply.Fail(400, "DeviceId is required.");
        var s = st.S.Sensors.FirstOrDefault(x => Store.Eq(x.SensorId, req.DeviceId) && (string.IsNullOrWhiteSpace(req.WarehouseCode) || Store.Eq(x.WarehouseCode, req.WarehouseCode)));
        if (s is null)
        {
            s = new Sensor { SensorId = req.DeviceId.Trim(), WarehouseCode = req.WarehouseCode ?? "" };
            st.S.Sensors.Add(s);
        }
        var at = Store.Utc(req.Timestamp) ?? DateTime.UtcNow;
        if (start) s.LastStart = at; else s.LastStop = at;
        s.IsStable = req.IsStable ?? !req.IsViolation;
        var dto = s.Dto();
        await hub.Clients.Group(SensorHub.Group(s.SensorId)).SendAsync("SensorChanged", dto);
        return Reply.Ok(dto, start ? "Sensor session started" : "Sensor session stopped");
    }
}
