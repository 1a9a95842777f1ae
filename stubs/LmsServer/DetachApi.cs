// Stand-in for the LMS API: two-stage container (detach) weighings.
// P1: loaded head in (gross), container dropped, head out (head tare) -> OUTSTANDING.
// P2: empty head in (tare log), picks the emptied container up, out (combined) -> COMPLETED.
// Net = (P1 gross - P1 head tare) - (P2 combined - P2 head tare).
namespace LmsServer;

public sealed record P1InRequest(string? EntryPassCode, int BridgeId, string? ContainerNo, string? TruckPlateNumber,
    Guid? WeighbridgeLineId, decimal Weight, DateTime WeightCapturedAt, List<TakeDto>? References, string? Remarks);
public sealed record P1OutRequest(Guid WeighingId, string? TruckPlateNumber, decimal Weight, DateTime WeightCapturedAt);
public sealed record P2InRequest(string? TruckPlateNumber, int BridgeId, decimal Weight, DateTime WeightCapturedAt);
public sealed record P2OutRequest(string? ContainerNo, Guid ContainerTareLogId, decimal Weight, DateTime WeightCapturedAt, string? SealNumber,
    string? Remarks, Guid? WeighbridgeLineId);

public static class DetachApi
{
    const string Wb = "/api/weighbridge/weighing";

    public static void Map(WebApplication app)
    {
        app.MapGet($"{Wb}/by-container/{{containerNo}}", (string containerNo, Store st) =>
        {
            var no = Uri.UnescapeDataString(containerNo);
            var w = Outstanding(st).FirstOrDefault(x => Store.Eq(x.ContainerNo, no));
            if (w is null) return Reply.Fail(404, $"No outstanding phase-1 weighing for container {no}.");
            var p = st.PassOf(w.PassCode)!;
            return Reply.Ok(new
            {
                p.EntryPassCode, ContainerNo = w.ContainerNo, Phase1WeighingId = w.Id, Phase1GrossKg = w.Bruto ?? 0, Phase1HeadTareKg = w.HeadTare ?? 0,
                ContainerCargoKg = (w.Bruto ?? 0) - (w.HeadTare ?? 0), p.ItemProduct, p.CargoOwner, Phase1CompletedAt = w.HeadTareAt, p.ItrNo,
                Phase1GrossAt = w.FirstAt,
            });
        });

        app.MapGet($"{Wb}/pairable-phase1", (Store st) => Reply.List(Outstanding(st).Select(w =>
        {
            var p = st.PassOf(w.PassCode)!;
            return new
            {
                Phase1WeighingId = w.Id, ContainerNo = w.ContainerNo ?? "", p.EntryPassCode, p.CargoOwner, p.ItemProduct, TruckPlate = w.Plate,
                Phase1GrossKg = w.Bruto ?? 0, Phase1HeadTareKg = w.HeadTare ?? 0, Phase1GrossAt = w.FirstAt,
            };
        })));

        app.MapGet($"{Wb}/open-detach", (Store st) =>
        {
            var p1 = st.Weighings.Where(w => w.Type == "DETACH" && w.Status == "OPEN_P1").Select(w =>
            {
                var p = st.PassOf(w.PassCode)!;
                return (object)new
                {
                    w.Id, Kind = "Phase1", TruckPlate = w.Plate, ContainerNo = w.ContainerNo ?? "", CapturedInAt = w.FirstAt ?? w.WeighingDate, w.BridgeId,
                    p.EntryPassCode, p.ItemProduct, p.CargoOwner, p.ItrNo, p.WarehouseCode, p.Destination, p.ProductCode, p.Transporter,
                    CurrentWeightKg = w.Bruto, Phase1GrossKg = w.Bruto, Phase1HeadTareKg = w.HeadTare,
                };
            });
            // phase-2 rows are the open tare logs: an empty head waiting to pick a container up
            var p2 = st.TareLogs.Where(t => t.Open).Select(t => (object)new
                { t.Id, Kind = "Phase2", TruckPlate = t.Plate, ContainerNo = "", CapturedInAt = t.At, t.BridgeId, CurrentWeightKg = t.Weight });
            return Reply.List(p1.Concat(p2));
        });

        app.MapPost($"{Wb}/detach/phase1/in", (P1InRequest req, Store st) =>
        {
            var p = st.PassOf(req.EntryPassCode);
            if (p is null) return Reply.Fail(404, $"Entry pass '{req.EntryPassCode}' not found.");
            if (string.IsNullOrWhiteSpace(req.ContainerNo)) return Reply.Fail(400, "Container number is required.");
            if (req.Weight <= 0) return Reply.Fail(400, "Weight must be greater than zero.");
            if (st.Weighings.Any(w => w.Type == "DETACH" && w.Status != "COMPLETED" && (Store.Eq(w.PassCode, p.EntryPassCode) || Store.Eq(w.ContainerNo, req.ContainerNo))))
                return Reply.Fail(422, $"Container {req.ContainerNo} / {p.EntryPassCode} already has an open detach weighing.");
            var at = Store.Utc(req.WeightCapturedAt);
            var w = new Weighing
            {
                PassCode = p.EntryPassCode, Type = "DETACH", Status = "OPEN_P1", WeighingDate = DateTime.UtcNow, FirstServerAt = DateTime.UtcNow,
                FirstAt = at, Bruto = req.Weight, ContainerNo = req.ContainerNo.Trim().ToUpperInvariant(), Plate = req.TruckPlateNumber ?? p.TruckContainerNo,
                BridgeId = req.BridgeId, LineIn = req.WeighbridgeLineId, GateIn = st.GateOfLine(req.WeighbridgeLineId) ?? "In",
                Remarks = req.Remarks, Number = st.Next("DT", at),
                Docs = (req.References ?? []).Select(d => new Take { RefDocNo = d.RefDocNo ?? "", TakeQty = d.TakeQty, TotalBags = d.TotalBags }).ToList(),
            };
            w.Qr = Store.QrOf(w.Number);
            st.Weighings.Add(w);
            return Reply.Ok(new { w.Id, WeighingNumber = w.Number });
        });

        app.MapPost($"{Wb}/detach/phase1/out", (P1OutRequest req, Store st) =>
        {
            var w = st.Weighings.FirstOrDefault(x => x.Id == req.WeighingId && x.Type == "DETACH");
            if (w is null) return Reply.Fail(404, "Phase-1 weighing not found.");
            if (w.Status != "OPEN_P1") return Reply.Fail(422, $"Weighing {w.Number} is {w.Status}, not waiting for its head tare.");
            if (req.Weight <= 0 || req.Weight >= w.Bruto) return Reply.Fail(422, $"Head tare must be above zero and below the gross {w.Bruto:N0} kg.");
            w.HeadTare = req.Weight; w.HeadTareAt = Store.Utc(req.WeightCapturedAt); w.Netto = w.Bruto - w.HeadTare; w.Status = "OUTSTANDING";
            return Reply.Ok(new { w.Id, WeighingNumber = w.Number, w.Netto }, "Status : OUTSTANDING");
        });

        app.MapPost($"{Wb}/detach/phase2/in", (P2InRequest req, Store st) =>
        {
            if (string.IsNullOrWhiteSpace(req.TruckPlateNumber)) return Reply.Fail(400, "Truck plate is required.");
            if (req.Weight <= 0) return Reply.Fail(400, "Weight must be greater than zero.");
            var t = new TareLog { Plate = req.TruckPlateNumber.Trim(), BridgeId = req.BridgeId, Weight = req.Weight, At = Store.Utc(req.WeightCapturedAt) };
            st.TareLogs.Add(t);
            return Reply.Ok(new { TareLogId = t.Id });
        });

        app.MapPost($"{Wb}/detach/phase2/out", (P2OutRequest req, Store st) =>
        {
            var w = Outstanding(st).FirstOrDefault(x => Store.Eq(x.ContainerNo, req.ContainerNo));
            if (w is null) return Reply.Fail(404, $"No outstanding phase-1 weighing for container {req.ContainerNo}.");
            var t = st.TareLogs.FirstOrDefault(x => x.Id == req.ContainerTareLogId && x.Open);
            if (t is null) return Reply.Fail(404, "Open phase-2 tare log not found.");
            var containerTare = req.Weight - t.Weight;
            var net = (w.Bruto ?? 0) - (w.HeadTare ?? 0) - containerTare;
            if (containerTare <= 0 || net <= 0) return Reply.Fail(422, $"Combined weight {req.Weight:N0} kg does not fit head tare {t.Weight:N0} kg and cargo {w.Netto:N0} kg.");
            t.Open = false;
            var p = st.PassOf(w.PassCode)!;
            w.Tare = (w.HeadTare ?? 0) + containerTare; w.Netto = net; w.SecondAt = Store.Utc(req.WeightCapturedAt); w.Status = "COMPLETED";
            w.LineOut = req.WeighbridgeLineId; w.GateOut = st.GateOfLine(req.WeighbridgeLineId) ?? "Out"; w.SealNumber = req.SealNumber ?? w.SealNumber;
            if (!string.IsNullOrWhiteSpace(req.Remarks)) w.Remarks = req.Remarks;
            w.Docs = WeighingApi.TakeFromDocs(st, p, net, w.Docs);
            return Reply.Ok(new { w.Id, WeighingNumber = w.Number, Netto = (decimal?)net }, $"Weighing {w.Number} completed. Net {net:N0} kg.");
        });
    }

    static IEnumerable<Weighing> Outstanding(Store st) => st.Weighings.Where(w => w.Type == "DETACH" && w.Status == "OUTSTANDING");
}
