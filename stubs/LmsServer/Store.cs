// Stand-in for the LMS API: in-memory state, loaded from seed.json next to the assembly.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LmsServer;

public sealed class User
{
    public string Id = "", Username = "", Password = "", FullName = "", Email = "", Role = "OPERATOR", BusinessUnitCode = "";
    public List<string> Warehouses = [], Permissions = [];
}
public sealed class BusinessUnit { public string Code = "", Name = ""; public string? LogoUrl; }
public sealed class Warehouse { public string Code = "", Name = "", BusinessUnitCode = ""; }
public sealed class Storage { public string WarehouseCode = "", Code = "", Name = ""; public bool SpecificForItem, AllowMultiBl; public List<string> ProductCodes = []; }
public sealed class LoadingPoint { public string WarehouseCode = "", StorageCode = "", Code = "", Name = ""; }

public sealed class RefDoc
{
    public string ReferenceDoc = "", ReferenceType = "DO";
    public string? StorageCode, StorageName, UomName;
    public decimal PlannedQuantity, TakenQuantity;
    public decimal? TotalBags;
    public Guid? UomId;
    public bool Closed;
    public decimal Remaining => Math.Max(0, PlannedQuantity - TakenQuantity);
}

public sealed class Pass
{
    public Guid Id;
    public string EntryPassCode = "", OperationMode = "Inbound", TruckContainerNo = "", SjExternal = "", DocNo = "", DeliveryNo = "",
        CargoOwner = "", ItemProduct = "", Transporter = "", DriverName = "", ShipTo = "", Address = "", SalesOrderNo = "",
        WarehouseCode = "", StorageCode = "", LocationCode = "", ProductCode = "", Vessel = "", Project = "", Palka = "",
        ItrNo = "", Destination = "", ConsigneeDestination = "", Packaging = "";
    public string? ContainerNo, GatePassOnlyAt;
    public decimal? TargetWeightKg;
    public Guid? ShipToCustomerId;
    public bool IsLoyalty, IsTruckLoose, IsNcd;
    public DateTime? TruckSecondInAt;
    public List<string> RefDocs = [];
    public bool FirstIsTare => OperationMode == "Outbound";
}

public sealed class Take { public string RefDocNo = ""; public decimal RemainingQty, TakeQty; public int TotalBags; }

/// <summary>A weighing: normal (WB IN / WB OUT) or a detach phase-1 container weighing.</summary>
public sealed class Weighing
{
    public Guid Id = Guid.NewGuid();
    public string Number = "", PassCode = "", Type = "NORMAL", Status = "OPEN", Qr = "";
    public DateTime WeighingDate, FirstServerAt;
    public DateTime? FirstAt, SecondAt;
    public decimal? Tare, Bruto, Netto, HeldWeight;
    public bool IsProRate, IsTemporary, IsAllowOut, IsNeedAdjustment, IsSampling;
    public Guid? LineIn, LineOut;
    public string? GateIn, GateOut, SealNumber, Remarks, SjExternal, StorageCode, StorageName, LocationCode, LocationName, Palka, PackagingName;
    public List<Take> Docs = [];
    // detach
    public string? ContainerNo, Plate;
    public int BridgeId;
    public decimal? HeadTare;
    public DateTime? HeadTareAt;
    public bool IsOpen => Status is "OPEN" or "OPEN_P1";
}

public sealed class TareLog { public Guid Id = Guid.NewGuid(); public string Plate = ""; public int BridgeId; public decimal Weight; public DateTime At; public bool Open = true; }

public sealed class ManualWeighing
{
    public Guid Id = Guid.NewGuid();
    public string Number = "", Truck = "";
    public string? DocumentNumber, DocumentType, CargoOwnerName, CargoOwnerCode, ProductName, ProductCode, Project, VesselName, Remarks;
    public int BridgeId;
    public decimal Empty, Full;
    public decimal? Netto;
    public DateTime? EmptyAt, FullAt;
    public DateTime Date;
    public bool Completed => Netto is not null;
}

public sealed class ServiceDoc
{
    public Guid Id = Guid.NewGuid();
    public string ReferenceCode = "", ReferenceType = "DO";
    public string? DocType, VendorCode, VendorName, SourceCargoCode, SourceCargoName, BusinessUnitCode, Project, WarehouseCode;
    public DateTime? DocDate;
    public List<ServiceItem> Items = [];
}
public sealed class ServiceItem
{
    public Guid Id = Guid.NewGuid();
    public int LineNumber;
    public string? Project, ProductCode, ProductName, Uom, VesselName;
    public decimal TotalQuantity, TakenQuantity;
    public decimal RemainingQuantity => Math.Max(0, TotalQuantity - TakenQuantity);
}

public sealed class Sensor
{
    public Guid Id = Guid.NewGuid();
    public string SensorId = "", WarehouseCode = "", WeighbridgeNo = "", WeighbridgeMode = "";
    public bool IsStable = true, IsEnable = true;
    public DateTime? LastStart, LastStop;
    public object Dto() => new { Id, SensorId, WarehouseCode, WeighbridgeNo, WeighbridgeMode, IsStable, IsEnable, LastStart, LastStop };
}

/// <summary>A seeded weighing: its pass, the weights, and how many hours ago it started.</summary>
public sealed class SeedWeighing
{
    public string PassCode = "", Status = "OPEN";
    public decimal FirstWeight, SecondWeight;
    public double AgeHours = 1, DurationHours = 0.5;
    public bool IsProRate, IsTemporary, IsAllowOut;
    public string? ContainerNo;
    public decimal? HeadTare;
}

public sealed class Seed
{
    public List<BusinessUnit> BusinessUnits = [];
    public List<Warehouse> Warehouses = [];
    public List<User> Users = [];
    public List<Storage> Storages = [];
    public List<LoadingPoint> LoadingPoints = [];
    public List<RefDoc> RefDocs = [];
    public List<Pass> EntryPasses = [];
    public List<SeedWeighing> Weighings = [];
    public List<JsonObject> Trucks = [], Uoms = [], Cities = [], ShippingAddresses = [];
    public List<ServiceDoc> ServiceDocuments = [];
    public List<JsonObject> Lines = [];
    public List<Sensor> Sensors = [];
    public decimal TareToleranceKg = 100;
}

public sealed class Store
{
    public Seed S = new();
    public readonly List<Weighing> Weighings = [];
    public readonly List<TareLog> TareLogs = [];
    public readonly List<ManualWeighing> Manual = [];
    public readonly List<JsonObject> Lines = [];
    public readonly List<JsonObject> Activity = [];
    public readonly HashSet<string> ActivityKeys = [];
    readonly Dictionary<string, int> _counters = [];

    public static Store Load(IConfiguration cfg)
    {
        var path = cfg["Lms:SeedPath"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        string json;
        if (File.Exists(path)) json = File.ReadAllText(path);
        else
        {
            using var s = typeof(Store).Assembly.GetManifestResourceStream("LmsServer.seed.json")!;
            json = new StreamReader(s).ReadToEnd();
        }
        var store = new Store { S = JsonSerializer.Deserialize<Seed>(json, LmsServerApp.Json)! };
        store.Init();
        return store;
    }

    void Init()
    {
        foreach (var p in S.EntryPasses) if (p.Id == Guid.Empty) p.Id = GuidOf(p.EntryPassCode);
        var kg = S.Uoms.FirstOrDefault();
        foreach (var d in S.RefDocs)
        {
            d.UomId ??= (Guid?)kg?["Id"]; d.UomName ??= (string?)kg?["Name"];
            d.StorageName ??= S.Storages.FirstOrDefault(s => Eq(s.Code, d.StorageCode))?.Name;
        }
        foreach (var l in S.Lines) Lines.Add(ConfigApi.ToLine(l["Id"] is { } id ? id.GetValue<Guid>() : Guid.NewGuid(), l));
        var now = DateTime.UtcNow;
        foreach (var sw in S.Weighings.OrderByDescending(x => x.AgeHours))
        {
            var p = PassOf(sw.PassCode)!;
            var first = now.AddHours(-sw.AgeHours);
            var w = new Weighing
            {
                PassCode = p.EntryPassCode, WeighingDate = first, FirstServerAt = first, FirstAt = first, IsProRate = sw.IsProRate,
                IsTemporary = sw.IsTemporary, IsAllowOut = sw.IsAllowOut, GateIn = "In", LineIn = LineIdOf(p.WarehouseCode),
            };
            if (sw.ContainerNo is not null)
            {
                w.Type = "DETACH"; w.ContainerNo = sw.ContainerNo; w.Plate = p.TruckContainerNo; w.Bruto = sw.FirstWeight; w.BridgeId = 1;
                w.Number = Next("DT", first); w.Status = sw.Status;
                if (sw.HeadTare is { } ht) { w.HeadTare = ht; w.HeadTareAt = first.AddHours(sw.DurationHours); w.Netto = sw.FirstWeight - ht; }
            }
            else
            {
                w.Number = Next("WB", first);
                if (p.FirstIsTare) w.Tare = sw.FirstWeight; else w.Bruto = sw.FirstWeight;
                if (sw.Status == "COMPLETED")
                {
                    w.SecondAt = first.AddHours(sw.DurationHours); w.GateOut = "Out"; w.LineOut = w.LineIn;
                    if (p.FirstIsTare) w.Bruto = sw.SecondWeight; else w.Tare = sw.SecondWeight;
                    w.Netto = w.Bruto - w.Tare; w.Status = "COMPLETED";
                }
            }
            w.Qr = QrOf(w.Number);
            Weighings.Add(w);
        }
    }

    // ---- look-ups and helpers ----
    public static bool Eq(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    public static bool Has(string? field, string term) => field?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
    public static string Plate(string? p) => new string((p ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    public Pass? PassOf(string? code) => S.EntryPasses.FirstOrDefault(p => Eq(p.EntryPassCode, code));
    public Weighing? ActiveOf(Pass p) => Weighings.LastOrDefault(w => Eq(w.PassCode, p.EntryPassCode) && w.Type == "NORMAL");
    public IEnumerable<RefDoc> DocsOf(Pass p) => p.RefDocs.Select(c => S.RefDocs.FirstOrDefault(d => Eq(d.ReferenceDoc, c))).OfType<RefDoc>();
    public Guid? LineIdOf(string warehouse) => Lines.FirstOrDefault(l => Eq((string?)l["WarehouseCode"], warehouse))?["Id"]?.GetValue<Guid>();
    public string WarehouseName(string code) => S.Warehouses.FirstOrDefault(w => Eq(w.Code, code))?.Name ?? code;
    public string? GateOfLine(Guid? id) => id is null ? null : (string?)Lines.FirstOrDefault(l => l["Id"]!.GetValue<Guid>() == id)?["GateArea"];

    /// <summary>Numbers like WB-260513-0001, counted per prefix and day.</summary>
    public string Next(string prefix, DateTime utc)
    {
        var key = $"{prefix}-{utc.ToLocalTime():yyMMdd}";
        _counters[key] = _counters.GetValueOrDefault(key) + 1;
        return $"{key}-{_counters[key]:0000}";
    }

    static readonly byte[] QrKey = RandomNumberGenerator.GetBytes(16);
    public static string QrOf(string number) =>
        Convert.ToBase64String(HMACSHA256.HashData(QrKey, Encoding.UTF8.GetBytes(number)).AsSpan(0, 12)).Replace('+', '-').Replace('/', '_') + "." + number;
    public static Guid GuidOf(string text) => new(MD5.HashData(Encoding.UTF8.GetBytes(text.ToUpperInvariant())));

    public static DateTime Utc(DateTime d) =>
        d == default ? DateTime.UtcNow : d.Kind switch { DateTimeKind.Local => d.ToUniversalTime(), DateTimeKind.Utc => d, _ => DateTime.SpecifyKind(d, DateTimeKind.Utc) };
    public static DateTime? Utc(DateTime? d) => d is null || d == default(DateTime) ? null : Utc(d.Value);

    /// <summary>Parses MM/dd/yyyy HH:mm:ss (invariant) or ISO; values without an offset are taken as local or UTC as told.</summary>
    public static DateTime? ParseDate(string? s, bool assumeLocal)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var style = (assumeLocal ? DateTimeStyles.AssumeLocal : DateTimeStyles.AssumeUniversal) | DateTimeStyles.AdjustToUniversal;
        string[] formats = ["MM/dd/yyyy HH:mm:ss", "M/d/yyyy H:mm:ss", "MM/dd/yyyy", "O", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd"];
        return DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, style, out var d)
            || DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, style, out d) ? d : null;
    }

    public static decimal R(decimal v) => Math.Round(v, 2);
}
