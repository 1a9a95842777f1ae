// Stand-in for the LMS API: entry passes, WB IN / WB OUT, allocation, tare history, gate pass, charges, KBS, history.
using System.Text;

namespace LmsServer;

public sealed record LoadRequest(string? EntryPassCode, bool CreateIfMissing = true);
public sealed record DetailsRequest(string? EntryPassCode, bool NeedsLoyaltyQr = true);
public sealed record TakeDto(string? RefDocNo, decimal RemainingQty, decimal TakeQty, int TotalBags);
public sealed record WeighInRequest(Guid WeighingId, string? EntryPassCode, decimal Weight, DateTime WeightCapturedAt, Guid? WeighbridgeLineId,
    bool IsProRate, bool IsTemporary, List<TakeDto>? SelectedRefDocs, string? StorageCode, string? StorageName, string? LocationCode,
    string? LocationName, string? Palka, string? PackagingName);
public sealed record WeighOutRequest(Guid TransactionId, decimal Weight, DateTime WeightCapturedAt, bool IsProRate, bool IsTemporary, bool IsSampling,
    string? SealNumber, string? SjExternal, List<TakeDto>? SelectedRefDocs, List<string>? SealNumbers, string? Remarks, Guid? WeighbridgeLineId,
    string? StorageCode, string? StorageName, string? LocationCode, string? LocationName, string? Palka, string? PackagingName);
public sealed record AllocationRequest(string? EntryPassCode, decimal PendingNetto);
public sealed record GatePassRequest(string? EntryPassCode, string? GateArea);
public sealed record PlateRequest(string? ImageBase64, string? SnapshotUrl, string? ExpectedPlate, double? MinConfidence);
public sealed record TadaRequest(Guid WeighingId);
public sealed record ReleaseRequest(bool NeedsAdjustment = false);

public static class WeighingApi
{
    const string Wb = "/api/weighbridge";
    const decimal ThresholdPct = 100;

    public static void Map(WebApplication app)
    {
        app.MapPost($"{Wb}/weigh-in/load", (LoadRequest req, Store st) =>
        {
            var p = st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Fail(404, $"Entry pass '{req.EntryPassCode}' not found.");
            var w = st.ActiveOf(p);
            if (w?.Status == "COMPLETED") return Reply.Fail(409, $"Entry pass {p.EntryPassCode} is already completed ({w.Number}).");
            return Reply.Ok(LoadDto(st, p, w));
        });

        app.MapPost($"{Wb}/weigh-in/load/details", (DetailsRequest req, Store st) =>
        {
            var p = st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Ok(null, "Entry pass not found");
            var w = st.ActiveOf(p);
            return Reply.Ok(new
            {
                p.EntryPassCode, p.Vessel, p.Project, p.SjExternal, p.DocNo, p.DeliveryNo, p.SalesOrderNo, p.ShipTo, p.ConsigneeDestination,
                IsReferenceClosed = IsClosed(st, p), LoyaltyQrEligible = req.NeedsLoyaltyQr && p.IsLoyalty,
                RefDocItems = RefItems(st, p, w), AllocationWarning = Warning(st, p),
            });
        });

        app.MapGet($"{Wb}/weigh-in/plan/{{code}}", (string code, Store st) =>
        {
            var p = st.PassOf(Uri.UnescapeDataString(code));
            if (p is null) return Reply.Ok(null, "Entry pass not found");
            var w = st.Weighings.LastOrDefault(x => Store.Eq(x.PassCode, p.EntryPassCode));
            return Reply.Ok(new
            {
                p.EntryPassCode, WeighingNumber = w?.Number ?? "", WeighingDate = w?.WeighingDate, p.OperationMode, p.TruckContainerNo, p.SjExternal,
                ReferenceCode = p.ItrNo, p.ProductCode, p.Vessel, p.Project, p.CargoOwner, p.ItemProduct, p.Transporter, p.DriverName,
                Warehouse = st.WarehouseName(p.WarehouseCode), Storage = StorageName(st, p), Location = p.LocationCode,
                RefDoc = string.Join(", ", p.RefDocs), p.Packaging, p.Destination, p.ShipTo, p.Address,
                RefDocItems = st.DocsOf(p).Select(d => new { RefDocNo = d.ReferenceDoc, RemainingQty = d.Remaining, TakeQty = 0m, TotalBags = (int)(d.TotalBags ?? 0) }).ToList(),
            });
        });

        app.MapPost($"{Wb}/weigh-in/submit", (WeighInRequest req, Store st) =>
        {
            var w = req.WeighingId != Guid.Empty ? st.Weighings.FirstOrDefault(x => x.Id == req.WeighingId) : null;
            var p = w is not null ? st.PassOf(w.PassCode) : st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Fail(404, $"Entry pass '{req.EntryPassCode}' not found.");
            if (req.Weight <= 0) return Reply.Fail(400, "Weight must be greater than zero.");
            if (IsClosed(st, p)) return Reply.Fail(422, $"The reference documents of {p.EntryPassCode} are closed.");
            w ??= st.ActiveOf(p);
            if (w is not null && (w.Status == "COMPLETED" || !p.IsTruckLoose))
                return Reply.Fail(422, w.Status == "COMPLETED" ? $"Entry pass {p.EntryPassCode} is already completed." : $"Entry pass {p.EntryPassCode} is already weighed in ({w.Number}).");
            var (bq, total, _, _) = Allocation(st, p);
            var pending = req.SelectedRefDocs?.Sum(d => d.TakeQty) ?? 0;
            if (!req.IsProRate && bq > 0 && (total >= bq || total + pending > bq))
                return Reply.Fail(409, $"Allocation limit reached for {p.EntryPassCode}: {total:N0} of {bq:N0} kg already weighed. Supervisor approval is needed to pro-rate.");
            var now = DateTime.UtcNow;
            if (w is null)
            {
                w = new Weighing { PassCode = p.EntryPassCode, WeighingDate = now, FirstServerAt = now, Number = st.Next("WB", now) };
                w.Qr = Store.QrOf(w.Number);
                st.Weighings.Add(w);
            }
            w.FirstAt = Store.Utc(req.WeightCapturedAt);
            if (p.FirstIsTare) w.Tare = req.Weight; else w.Bruto = req.Weight;
            w.IsProRate = req.IsProRate; w.IsTemporary = req.IsTemporary && req.IsProRate;
            w.LineIn = req.WeighbridgeLineId; w.GateIn = st.GateOfLine(req.WeighbridgeLineId) ?? "In";
            w.StorageCode = req.StorageCode ?? p.StorageCode; w.StorageName = req.StorageName; w.LocationCode = req.LocationCode ?? p.LocationCode;
            w.LocationName = req.LocationName; w.Palka = req.Palka ?? p.Palka; w.PackagingName = req.PackagingName;
            w.Docs = (req.SelectedRefDocs ?? []).Select(d => new Take { RefDocNo = d.RefDocNo ?? "", RemainingQty = d.RemainingQty, TakeQty = d.TakeQty, TotalBags = d.TotalBags }).ToList();
            return Reply.Ok(Txn(p, w));
        });

        app.MapPost($"{Wb}/weigh-out", (WeighOutRequest req, Store st) =>
        {
            var w = st.Weighings.FirstOrDefault(x => x.Id == req.TransactionId && x.Type == "NORMAL");
            if (w is null) return Reply.Fail(404, "Weighing transaction not found.");
            var p = st.PassOf(w.PassCode)!;
            if (w.Status == "COMPLETED") return Reply.Fail(422, $"Weighing {w.Number} is already completed.");
            if (req.Weight <= 0) return Reply.Fail(400, "Weight must be greater than zero.");
            var at = Store.Utc(req.WeightCapturedAt);
            var hold = req.IsTemporary && !w.IsAllowOut && !w.IsNeedAdjustment;
            var (bruto, tare) = p.FirstIsTare ? (req.Weight, w.Tare ?? 0) : (w.Bruto ?? 0, req.Weight);
            if (!hold && bruto - tare <= 0) return Reply.Fail(422, $"Net weight must be positive (gross {bruto:N0} kg, tare {tare:N0} kg).");
            w.IsSampling = req.IsSampling; w.LineOut = req.WeighbridgeLineId; w.GateOut = st.GateOfLine(req.WeighbridgeLineId) ?? "Out";
            w.SealNumber = req.SealNumber ?? (req.SealNumbers is { Count: > 0 } s ? string.Join(",", s) : w.SealNumber);
            w.SjExternal = req.SjExternal ?? w.SjExternal;
            if (!string.IsNullOrWhiteSpace(req.Remarks)) w.Remarks = string.IsNullOrEmpty(w.Remarks) ? req.Remarks : $"{w.Remarks} {req.Remarks}";
            w.StorageCode = req.StorageCode ?? w.StorageCode; w.StorageName = req.StorageName ?? w.StorageName;
            w.LocationCode = req.LocationCode ?? w.LocationCode; w.LocationName = req.LocationName ?? w.LocationName; w.Palka = req.Palka ?? w.Palka;
            w.PackagingName = req.PackagingName ?? w.PackagingName;
            w.IsProRate |= req.IsProRate;
            if (hold)
            {   // a temporary hold: the gate stays shut until the back office allows the truck out or asks for an adjustment
                w.IsTemporary = true; w.HeldWeight = req.Weight; w.SecondAt = at;
                return Reply.Ok(Txn(p, w, req.Weight), $"Weighing {w.Number} is held at {req.Weight:N0} kg until it is released.");
            }
            w.Bruto = bruto; w.Tare = tare; w.Netto = bruto - tare; w.SecondAt = at; w.Status = "COMPLETED";
            var shares = req.SelectedRefDocs is { Count: > 0 } sel && sel.Sum(d => d.TakeQty) > 0
                ? sel.Select(d => new Take { RefDocNo = d.RefDocNo ?? "", TakeQty = d.TakeQty, TotalBags = d.TotalBags }).ToList() : w.Docs;
            w.Docs = TakeFromDocs(st, p, w.Netto.Value, shares);
            return Reply.Ok(Txn(p, w), $"Weighing {w.Number} completed. Net {w.Netto:N0} kg.");
        });

        app.MapPost($"{Wb}/weigh-out/allocation-progress", (AllocationRequest req, Store st) =>
        {
            var p = st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Ok(null, "Entry pass not found");
            var (bq, total, basis, first) = Allocation(st, p);
            var pct = bq > 0 ? Store.R((total + req.PendingNetto) / bq * 100) : 0;
            var needs = bq > 0 && pct > ThresholdPct;
            return Reply.Ok(new
            {
                RequiresApproval = needs, VesselName = p.Vessel, RefDocNumber = first, Basis = basis, ProgressPct = pct, ThresholdPct,
                BaseQuantity = bq, TotalActualNetto = total, PendingNetto = req.PendingNetto,
                Message = bq <= 0 ? "No allocation basis." : needs ? $"This weighing brings {first} to {pct:N1}% of its allocation." : $"{pct:N1}% of the allocation used.",
            });
        });

        app.MapPost($"{Wb}/weigh-out/gate-pass", (GatePassRequest req, Store st) =>
        {
            var p = st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Fail(404, $"Entry pass '{req.EntryPassCode}' not found.");
            var gate = Store.Eq(req.GateArea, "Out") ? "Out" : "In";
            return Reply.Ok(new { p.EntryPassCode, GateArea = gate, ReleasedAt = DateTime.UtcNow }, $"Gate {gate} released for {p.EntryPassCode}.");
        });

        app.MapGet($"{Wb}/weighing/charge/{{weighingId:guid}}", (Guid weighingId, Store st) =>
        {
            var w = st.Weighings.FirstOrDefault(x => x.Id == weighingId);
            if (w is null) return Reply.Ok(null, "Weighing not found");
            var p = st.PassOf(w.PassCode);
            var net = w.Netto ?? 0;
            decimal weigh = 25000, loading = Math.Round(net / 1000 * 7500), overtime = (w.SecondAt ?? w.WeighingDate).ToLocalTime().Hour is < 7 or >= 17 ? 15000 : 0;
            return Reply.Ok(new
            {
                WeighingNumber = w.Number, TruckNumber = w.Plate ?? p?.TruckContainerNo ?? "", ProductName = p?.ItemProduct ?? "",
                WarehouseCode = p?.WarehouseCode ?? "", NetWeightKg = net, QueuedAt = (DateTime?)w.FirstServerAt,
                WeighCharge = weigh, OvertimeCharge = overtime, LoadingCharge = loading, TotalCharge = weigh + overtime + loading,
            });
        });

        app.MapGet($"{Wb}/weighing/check-tare-history/{{plateNumber}}", (string plateNumber, Guid? excludeWeighingId, Store st) =>
        {
            var plate = Store.Plate(Uri.UnescapeDataString(plateNumber));
            var tares = st.Weighings
                .Where(w => w.Id != excludeWeighingId && Store.Plate(w.Plate ?? st.PassOf(w.PassCode)?.TruckContainerNo) == plate)
                .Select(w => (Kg: w.Type == "DETACH" ? w.HeadTare : w.Tare, w.Number, At: w.Type == "DETACH" ? w.HeadTareAt
                    : st.PassOf(w.PassCode)!.FirstIsTare ? w.FirstAt : w.Status == "COMPLETED" ? w.SecondAt : null))
                .Concat(st.TareLogs.Where(t => Store.Plate(t.Plate) == plate).Select(t => (Kg: (decimal?)t.Weight, Number: "", At: (DateTime?)t.At)))
                .Where(t => t.Kg > 0 && t.At is not null)
                .OrderByDescending(t => t.At).Take(5)
                .Select(t => new { TareKg = t.Kg!.Value, WeighingNumber = t.Number, WeighedAt = t.At }).ToList();
            var last = tares.FirstOrDefault();
            return Reply.Ok(new
            {
                PlateNumber = Uri.UnescapeDataString(plateNumber), PreviousTareKg = last?.TareKg, PreviousWeighingNumber = last?.WeighingNumber,
                PreviousWeighedAt = last?.WeighedAt, RecentTares = tares, ToleranceKg = st.S.TareToleranceKg,
            });
        });

        app.MapPost($"{Wb}/plate/recognize", (PlateRequest req) =>
        {
            // No camera model here: the "image" is read as text: a JPEG's comment segment (what the device
            // stand-in's `plate TEXT` serves), else the bytes themselves (a test can send base64 of the plate).
            string? raw = null;
            try
            {
                if (req.ImageBase64 is { Length: > 0 } b && Convert.FromBase64String(b) is var image)
                    raw = (JpegComment(image) ?? Encoding.UTF8.GetString(image)).Trim();
            }
            catch (FormatException) { }
            if (raw is null || raw.Length is 0 or > 16 || raw.Any(c => char.IsControl(c)))
                return Reply.Ok(new { Plate = "", Confidence = 0.0, IsValid = false, Verdict = "ManualEntryRequired", RawText = raw, Message = "No plate could be read." });
            var match = req.ExpectedPlate is null || Store.Plate(raw) == Store.Plate(req.ExpectedPlate);
            var conf = match ? 0.95 : 0.6;
            var valid = match && conf >= (req.MinConfidence ?? 0);
            return Reply.Ok(new
            {
                Plate = raw.ToUpperInvariant(), Confidence = conf, IsValid = valid, Verdict = valid ? "Valid" : "NotValid", RawText = raw,
                Message = valid ? "Plate matches." : $"Read {raw.ToUpperInvariant()}, expected {req.ExpectedPlate}.",
            });
        });

        app.MapPost($"{Wb}/Weighing/{{weighingId:guid}}/resend-kbs", (Guid weighingId, Store st) =>
        {
            var w = st.Weighings.FirstOrDefault(x => x.Id == weighingId);
            if (w is null) return Reply.Fail(404, "Weighing not found.");
            if (w.Status != "COMPLETED") return Reply.Fail(422, $"Weighing {w.Number} is not completed; only completed weighings go to KBS.");
            var seq = w.Number[^4..];
            return Reply.Ok(new { WeighingNumber = w.Number, Outcome = "Resent", PpjNo = $"PPJ-{w.Number[3..]}", BookNo = $"BK-{seq}" }, "Sent to KBS");
        });

        app.MapPost($"{Wb}/tada/send", (TadaRequest req, Store st) =>
        {
            var w = st.Weighings.FirstOrDefault(x => x.Id == req.WeighingId);
            var m = st.Manual.FirstOrDefault(x => x.Id == req.WeighingId);
            if (w is null && m is null) return Reply.Fail(404, "Weighing not found.");
            return Reply.Ok(new { WeighingNumber = w?.Number ?? m!.Number, SentAt = DateTime.UtcNow }, "Loyalty QR sent");
        });

        // Not on the client: stand-in admin route that releases a held (temporary) weighing, as the back office would.
        app.MapPost("/api/stub/entry-pass/{code}/release", (string code, ReleaseRequest? req, Store st) =>
        {
            var p = st.PassOf(Uri.UnescapeDataString(code));
            var w = p is null ? null : st.ActiveOf(p);
            if (w is null || !w.IsOpen) return Reply.Fail(404, $"No open weighing for '{code}'.");
            w.IsNeedAdjustment = req?.NeedsAdjustment ?? false; w.IsAllowOut = !w.IsNeedAdjustment;
            return Reply.Ok(new { w.Id, WeighingNumber = w.Number, w.IsAllowOut, w.IsNeedAdjustment, w.HeldWeight });
        });

        app.MapGet($"{Wb}/weighing/get-pagination-data-list", (int? Limit, int? Page, string? searchTerm, string? OrderBy, string? operationMode,
            string? warehouseCode, string? gateArea, string? dateFrom, string? dateTo, Store st) =>
        {
            var from = Store.ParseDate(dateFrom, true); var to = Store.ParseDate(dateTo, true);
            var rows = st.Weighings.Select(w => (w, p: st.PassOf(w.PassCode)!)).Where(x =>
                (warehouseCode is null || Store.Eq(x.p.WarehouseCode, warehouseCode))
                && (operationMode is null || Store.Eq(x.p.OperationMode, operationMode))
                && (gateArea is null || Store.Eq(x.w.GateIn, gateArea) || Store.Eq(x.w.GateOut, gateArea))
                && (from is null || x.w.WeighingDate >= from) && (to is null || x.w.WeighingDate < to)
                && (string.IsNullOrWhiteSpace(searchTerm) || new[] { x.w.Number, x.p.EntryPassCode, x.p.TruckContainerNo, x.w.ContainerNo, x.p.CargoOwner,
                    x.p.ItemProduct, x.p.DocNo, x.p.DeliveryNo, x.p.SjExternal }.Any(f => Store.Has(f, searchTerm.Trim()))));
            // OrderBy is JSON like {"WeighingDate":"DESC"}; only the weighing date is sortable here
            var asc = OrderBy?.Contains("\"ASC\"", StringComparison.OrdinalIgnoreCase) == true;
            rows = asc ? rows.OrderBy(x => x.w.WeighingDate) : rows.OrderByDescending(x => x.w.WeighingDate);
            var all = rows.ToList();
            int page = Math.Max(1, Page ?? 1), limit = Math.Clamp(Limit ?? 20, 1, 1000);
            return Reply.List(all.Skip((page - 1) * limit).Take(limit).Select(x => HistoryRow(st, x.w, x.p)), Reply.Paging(page, limit, all.Count));
        });
    }

    /// <summary>The text of a JPEG's first comment (COM) segment before its scan; null when it has none.</summary>
    static string? JpegComment(byte[] jpeg)
    {
        if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return null;
        for (var i = 2; i + 4 <= jpeg.Length && jpeg[i] == 0xFF && jpeg[i + 1] != 0xDA;)
        {
            var length = jpeg[i + 2] << 8 | jpeg[i + 3]; // the segment's length, counting these two bytes
            if (jpeg[i + 1] == 0xFE) return Encoding.ASCII.GetString(jpeg, i + 4, Math.Min(jpeg.Length - i - 4, length - 2));
            i += 2 + length;
        }
        return null;
    }

    static object HistoryRow(Store st, Weighing w, Pass p) => new
    {
        w.Id, p.OperationMode, GateArea = w.GateOut ?? w.GateIn ?? "In", BridgeInLineId = w.LineIn, BridgeOutLineId = w.LineOut,
        WeightmentType = w.Type, Status = w.Status, CurrentLoadingStatus = w.IsTemporary ? (w.IsAllowOut ? "RELEASED" : "HELD") : w.Status,
        WeighingNumber = w.Number, EntryPassId = p.Id, p.EntryPassCode, ContainerNo = w.ContainerNo ?? p.ContainerNo,
        TruckPlateNumber = w.Plate ?? p.TruckContainerNo, VesselName = p.Vessel, SjExternal = w.SjExternal ?? p.SjExternal, p.DocNo, p.DeliveryNo,
        p.WarehouseCode, StorageName = w.StorageName ?? StorageName(st, p), LocationCode = w.LocationCode ?? p.LocationCode, ProjectCode = p.Project,
        CustomerName = p.CargoOwner, ProductName = p.ItemProduct, TransporterName = p.Transporter, DestinationName = p.Destination, p.Address,
        p.ConsigneeDestination, ShipToName = p.ShipTo, QrEncryptedWeighingNo = w.Qr, LoyaltyQrEligible = p.IsLoyalty,
        PackagingName = w.PackagingName ?? p.Packaging, w.WeighingDate, WeighInTime = (DateTime?)w.FirstServerAt, WeighInCapturedAt = w.FirstAt,
        WeighOutTime = w.Status == "COMPLETED" ? w.SecondAt ?? w.HeadTareAt : null, FirstWeighingIsTare = w.Type == "NORMAL" && p.FirstIsTare,
        w.Tare, w.Bruto, w.Netto, TargetWeight = p.TargetWeightKg, w.IsSampling, IsProrate = w.IsProRate, w.IsTemporary,
        IsSealNumber = !string.IsNullOrEmpty(w.SealNumber), w.Remarks, WbRemarks = w.Remarks,
    };

    // ---- shared with the detach routes ----
    internal static (decimal Base, decimal Total, string? Basis, string? FirstDoc) Allocation(Store st, Pass p)
    {
        var docs = st.DocsOf(p).ToList();
        return (docs.Sum(d => d.PlannedQuantity), docs.Sum(d => d.TakenQuantity), docs.FirstOrDefault()?.ReferenceType, docs.FirstOrDefault()?.ReferenceDoc);
    }

    static string? Warning(Store st, Pass p)
    {
        var (bq, total, basis, doc) = Allocation(st, p);
        return bq > 0 && total >= bq ? $"{doc} ({basis}) allocation is used up: {total:N0} of {bq:N0} kg weighed." : null;
    }

    static bool IsClosed(Store st, Pass p) => st.DocsOf(p).Any() && st.DocsOf(p).All(d => d.Closed);
    static string StorageName(Store st, Pass p) => st.S.Storages.FirstOrDefault(s => Store.Eq(s.Code, p.StorageCode))?.Name ?? p.StorageCode;

    static List<object> RefItems(Store st, Pass p, Weighing? w) => st.DocsOf(p).Select(d => (object)new
    {
        d.ReferenceDoc, d.ReferenceType, IsSelected = !d.Closed, d.StorageCode, d.StorageName, PlannedQuantity = (decimal?)d.PlannedQuantity,
        RemainingQuantity = (decimal?)d.Remaining, TakenQuantity = (decimal?)(w?.Docs.FirstOrDefault(t => Store.Eq(t.RefDocNo, d.ReferenceDoc))?.TakeQty ?? 0),
        d.TotalBags, d.UomId, d.UomName,
    }).ToList();

    /// <summary>Adds the netto to the documents: by the requested shares (scaled to the netto) or, without shares, in document order.</summary>
    internal static List<Take> TakeFromDocs(Store st, Pass p, decimal netto, List<Take> shares)
    {
        var docs = st.DocsOf(p).ToList();
        var sum = shares.Sum(s => s.TakeQty);
        var plan = sum > 0
            ? shares.Select(s => (Doc: docs.FirstOrDefault(d => Store.Eq(d.ReferenceDoc, s.RefDocNo)) ?? st.S.RefDocs.FirstOrDefault(d => Store.Eq(d.ReferenceDoc, s.RefDocNo)),
                Qty: Store.R(netto * s.TakeQty / sum), s.TotalBags)).ToList()
            : [];
        if (plan.Count == 0)
        {
            var left = netto;
            for (var i = 0; i < docs.Count && left > 0; i++)
            {
                var q = i == docs.Count - 1 ? left : Math.Min(left, docs[i].Remaining);
                if (q > 0) plan.Add((docs[i], q, 0));
                left -= q;
            }
        }
        foreach (var x in plan) if (x.Doc is not null) x.Doc.TakenQuantity += x.Qty;
        return plan.Select(x => new Take { RefDocNo = x.Doc?.ReferenceDoc ?? "", TakeQty = x.Qty, RemainingQty = x.Doc?.Remaining ?? 0, TotalBags = x.TotalBags }).ToList();
    }

    static object LoadDto(Store st, Pass p, Weighing? w) => new
    {
        WeighingId = w?.Id ?? Guid.Empty, p.OperationMode, WeighingNumber = w?.Number ?? "", Stage = w is null ? "WbIn" : "WbOut",
        p.EntryPassCode, p.TruckContainerNo, p.SjExternal, p.DocNo, p.DeliveryNo, p.CargoOwner, p.ItemProduct, p.Transporter, p.DriverName,
        p.ShipTo, p.Address, p.SalesOrderNo, QrEncryptedWeighingNo = w?.Qr ?? "", IsReferenceClosed = IsClosed(st, p),
        ExistingWeight = w is null ? null : p.FirstIsTare ? w.Tare : w.Bruto, p.TargetWeightKg,
        Warehouse = st.WarehouseName(p.WarehouseCode), Storage = w?.StorageName ?? StorageName(st, p), Location = w?.LocationName ?? w?.LocationCode ?? p.LocationCode,
        p.WarehouseCode, StorageCode = w?.StorageCode ?? p.StorageCode, LocationCode = w?.LocationCode ?? p.LocationCode, p.ProductCode, p.Vessel, p.Project,
        Palka = w?.Palka ?? p.Palka, RefDocItems = RefItems(st, p, w), IsProrate = w?.IsProRate ?? false, IsTemporary = w?.IsTemporary ?? false,
        IsAllowOut = w?.IsAllowOut ?? false, IsNeedAdjustment = w?.IsNeedAdjustment ?? false, HeldWeight = w?.HeldWeight, p.ShipToCustomerId,
        LoyaltyQrEligible = p.IsLoyalty, FirstWeighingIsTare = p.FirstIsTare, WeighInAt = w?.FirstAt, p.IsTruckLoose, p.TruckSecondInAt, p.IsNcd,
        p.GatePassOnlyAt, AllocationWarning = Warning(st, p),
    };

    static object Txn(Pass p, Weighing w, decimal? held = null)
    {
        var done = w.Status == "COMPLETED";
        DateTime? emptyAt = p.FirstIsTare ? w.FirstAt : done || held is not null ? w.SecondAt : null;
        DateTime? fullAt = p.FirstIsTare ? (done || held is not null ? w.SecondAt : null) : w.FirstAt;
        return new
        {
            w.Id, EntryPassCode = p.EntryPassCode, WeighingNumber = w.Number, QrEncryptedWeighingNo = w.Qr, p.OperationMode,
            Stage = done ? "Completed" : "SecondWeigh",
            EmptyWeight = w.Tare ?? (p.FirstIsTare ? 0 : held ?? 0), EmptyWeightAt = emptyAt,
            FullWeight = w.Bruto ?? (p.FirstIsTare ? held ?? 0 : 0), FullWeightAt = fullAt,
            NetWeight = w.Netto ?? 0, IsProRate = w.IsProRate, w.IsTemporary, w.IsSampling, w.SealNumber, w.Remarks,
            SelectedRefDocs = w.Docs.Select(d => new { d.RefDocNo, d.RemainingQty, d.TakeQty, d.TotalBags }).ToList(),
            AwaitingSecondWeighing = !done && held is null, LoyaltyQrEligible = p.IsLoyalty,
        };
    }
}
