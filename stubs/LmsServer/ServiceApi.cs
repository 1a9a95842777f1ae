// Stand-in for the LMS API: offline manual weighing (Weighing Service), service documents, trucks, masters, branding.
using System.Text.Json.Nodes;

namespace LmsServer;

public sealed record ManualRequest(string? TruckNumber, string? DocumentNumber, string? DocumentType, string? CargoOwnerName, string? CargoOwnerCode,
    string? ProductName, string? ProductCode, string? Project, string? VesselName, string? Remarks, int BridgeId,
    decimal EmptyWeight, DateTime? EmptyWeightAt, decimal FullWeight, DateTime? FullWeightAt);

public static class ServiceApi
{
    const string Wb = "/api/weighbridge";
    // a 1x1 PNG, served as every business-unit logo file
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public static void Map(WebApplication app)
    {
        app.MapGet($"{Wb}/weigh-out/offline-manual", (int? page, int? limit, string? dateFrom, string? dateTo, string? truckNumber, string? keyword, Store st) =>
        {
            var from = Store.ParseDate(dateFrom, true);
            var to = Store.ParseDate(dateTo, true)?.AddDays(1); // dateTo is a local date: its whole day counts
            var rows = st.Manual.Where(m => (from is null || m.Date >= from) && (to is null || m.Date < to)
                && (string.IsNullOrWhiteSpace(truckNumber) || Store.Plate(m.Truck).Contains(Store.Plate(truckNumber)))
                && (string.IsNullOrWhiteSpace(keyword) || new[] { m.Number, m.DocumentNumber, m.CargoOwnerName, m.ProductName, m.ProductCode, m.Remarks, m.VesselName }
                    .Any(f => Store.Has(f, keyword.Trim()))))
                .OrderByDescending(m => m.Date).ToList();
            int pg = Math.Max(1, page ?? 1), lim = Math.Clamp(limit ?? 50, 1, 1000);
            return Reply.List(rows.Skip((pg - 1) * lim).Take(lim).Select(m => new
            {
                m.Id, WeighingNumber = m.Number, WeighingDate = (DateTime?)m.Date, TruckPlateNumber = m.Truck, m.DocumentNumber, m.DocumentType,
                CustomerName = m.CargoOwnerName, CustomerCode = m.CargoOwnerCode, m.ProductName, m.ProductCode, m.Project, m.VesselName, m.Remarks,
                Tare = m.Empty > 0 ? m.Empty : (decimal?)null, Bruto = m.Full > 0 ? m.Full : (decimal?)null, m.Netto, BridgeId = (int?)m.BridgeId,
            }), Reply.Paging(pg, lim, rows.Count));
        });

        app.MapGet($"{Wb}/weigh-out/offline-manual/open", (string? truckNumber, Store st) =>
        {
            var m = OpenManual(st, truckNumber);
            return m is null ? Reply.Ok(null, "No open weighing") : Reply.Ok(new
            {
                m.Id, WeighingNumber = m.Number, TruckNumber = m.Truck, m.DocumentNumber, m.DocumentType, m.CargoOwnerCode, m.CargoOwnerName,
                m.ProductCode, m.ProductName, m.Project, m.VesselName, m.Remarks, EmptyWeight = m.Empty, EmptyWeightAt = m.EmptyAt,
                FullWeight = m.Full, FullWeightAt = m.FullAt,
            });
        });

        app.MapPost($"{Wb}/weigh-out/offline-manual", (ManualRequest req, Store st) =>
        {
            if (string.IsNullOrWhiteSpace(req.TruckNumber)) return Reply.Fail(400, "Truck number is required.");
            if (req.EmptyWeight <= 0 && req.FullWeight <= 0) return Reply.Fail(400, "Capture the empty or the full weight.");
            var now = DateTime.UtcNow;
            var m = OpenManual(st, req.TruckNumber);
            if (m is null)
            {
                m = new ManualWeighing { Truck = req.TruckNumber.Trim().ToUpperInvariant(), Date = now, Number = st.Next("WSV", now) };
                st.Manual.Add(m);
            }
            m.DocumentNumber = req.DocumentNumber ?? m.DocumentNumber; m.DocumentType = req.DocumentType ?? m.DocumentType;
            m.CargoOwnerName = req.CargoOwnerName ?? m.CargoOwnerName; m.CargoOwnerCode = req.CargoOwnerCode ?? m.CargoOwnerCode;
            m.ProductName = req.ProductName ?? m.ProductName; m.ProductCode = req.ProductCode ?? m.ProductCode; m.Project = req.Project ?? m.Project;
            m.VesselName = req.VesselName ?? m.VesselName; m.Remarks = req.Remarks ?? m.Remarks;
            m.BridgeId = req.BridgeId;
            if (m.Empty <= 0 && req.EmptyWeight > 0) { m.Empty = req.EmptyWeight; m.EmptyAt = Store.Utc(req.EmptyWeightAt) ?? now; }
            if (m.Full <= 0 && req.FullWeight > 0) { m.Full = req.FullWeight; m.FullAt = Store.Utc(req.FullWeightAt) ?? now; }
            ServiceItem? item = null;
            if (m.Empty > 0 && m.Full > 0)
            {
                m.Netto = Math.Abs(m.Full - m.Empty);
                var doc = st.S.ServiceDocuments.FirstOrDefault(d => Store.Eq(d.ReferenceCode, m.DocumentNumber));
                item = doc?.Items.FirstOrDefault(i => Store.Eq(i.ProductCode, m.ProductCode) && i.RemainingQuantity > 0)
                    ?? doc?.Items.FirstOrDefault(i => Store.Eq(i.ProductCode, m.ProductCode)) ?? doc?.Items.FirstOrDefault(i => i.RemainingQuantity > 0);
                if (item is not null) item.TakenQuantity += m.Netto.Value;
            }
            return Reply.Ok(new
            {
                m.Id, WeighingNumber = m.Number, IsCompleted = m.Completed, EmptyWeight = m.Empty, FullWeight = m.Full, m.Netto,
                ProductCode = item?.ProductCode ?? m.ProductCode, ProductName = item?.ProductName ?? m.ProductName,
                ProductRemaining = item?.RemainingQuantity, Uom = item?.Uom,
            }, m.Completed ? $"{m.Number} completed. Net {m.Netto:N0} kg." : $"{m.Number} saved; waiting for the other weight.");
        });

        app.MapGet($"{Wb}/service-document/options", (string? searchTerm, bool? includeExhausted, int? limit, string? warehouseCode, Store st) =>
            Reply.List(st.S.ServiceDocuments
                .Where(d => (warehouseCode is null || d.WarehouseCode is null || Store.Eq(d.WarehouseCode, warehouseCode))
                    && (includeExhausted == true || d.Items.Sum(i => i.RemainingQuantity) > 0)
                    && (string.IsNullOrWhiteSpace(searchTerm) || new[] { d.ReferenceCode, d.VendorName, d.VendorCode, d.BusinessUnitCode, d.Project }
                        .Concat(d.Items.SelectMany(i => new[] { i.ProductCode, i.ProductName })).Any(f => Store.Has(f, searchTerm.Trim()))))
                .Take(Math.Clamp(limit ?? 50, 1, 500))
                .Select(d => new
                {
                    d.Id, d.ReferenceCode, d.ReferenceType, d.DocType, d.VendorCode, d.VendorName, d.SourceCargoCode, d.SourceCargoName, d.BusinessUnitCode,
                    d.Project, ProductCode = d.Items.FirstOrDefault()?.ProductCode, ProductName = d.Items.FirstOrDefault()?.ProductName, Uom = d.Items.FirstOrDefault()?.Uom,
                    TotalQuantity = d.Items.Sum(i => i.TotalQuantity), TakenQuantity = d.Items.Sum(i => i.TakenQuantity),
                    RemainingQuantity = d.Items.Sum(i => i.RemainingQuantity), d.DocDate,
                    Items = d.Items.Select(i => new
                    {
                        i.Id, i.LineNumber, i.Project, i.ProductCode, i.ProductName, i.Uom, i.VesselName, i.TotalQuantity, i.TakenQuantity, i.RemainingQuantity,
                    }).ToList(),
                })));

        app.MapGet($"{Wb}/service-document/truck-options", (string? searchTerm, int? limit, Store st) =>
            Reply.List(st.S.Trucks.Where(t => string.IsNullOrWhiteSpace(searchTerm)
                    || new[] { "PlateNumber", "Code", "Name", "TruckTypeName" }.Any(k => Store.Has((string?)t[k], searchTerm.Trim()))
                    || Store.Plate((string?)t["PlateNumber"]).Contains(Store.Plate(searchTerm)))
                .Take(Math.Clamp(limit ?? 25, 1, 500))));

        app.MapGet($"{Wb}/weigh-in/storage-options", (string? warehouseCode, string? productCode, Store st) =>
            Reply.List(st.S.Storages.Where(s => warehouseCode is null || Store.Eq(s.WarehouseCode, warehouseCode)).Select(s => new
            {
                s.Code, s.Name, s.SpecificForItem, s.AllowMultiBl,
                MatchesProduct = string.IsNullOrWhiteSpace(productCode) || s.ProductCodes.Count == 0 || s.ProductCodes.Any(c => Store.Eq(c, productCode)),
            })));

        app.MapGet($"{Wb}/weigh-in/loading-point-options", (string? warehouseCode, string? storageCode, Store st) =>
            Reply.List(st.S.LoadingPoints.Where(l => (warehouseCode is null || Store.Eq(l.WarehouseCode, warehouseCode))
                && (string.IsNullOrWhiteSpace(storageCode) || Store.Eq(l.StorageCode, storageCode))).Select(l => new { l.Code, l.Name })));

        app.MapGet("/api/reference/City/get-pagination-data-list", (string? searchTerm, int? Limit, int? Page, Store st) =>
        {
            var rows = st.S.Cities.Where(c => string.IsNullOrWhiteSpace(searchTerm)
                || Store.Has((string?)c["CityCode"], searchTerm.Trim()) || Store.Has((string?)c["CityName"], searchTerm.Trim())).ToList();
            int pg = Math.Max(1, Page ?? 1), lim = Math.Clamp(Limit ?? 25, 1, 500);
            return Reply.List(rows.Skip((pg - 1) * lim).Take(lim), Reply.Paging(pg, lim, rows.Count));
        });

        app.MapGet("/api/partner/CustomerShippingAddress/get-option-list", (Guid? customerId, Store st) =>
            Reply.Array(st.S.ShippingAddresses.Where(a => customerId is null || (Guid?)a["CustomerId"] == customerId)));

        app.MapGet("/api/inventory/Uom/get-option-list", (Store st) => Reply.Array(st.S.Uoms));

        app.MapGet("/api/organization/businessunit/logo", (string? warehouseCode, Store st) =>
        {
            var wh = st.S.Warehouses.FirstOrDefault(w => Store.Eq(w.Code, warehouseCode));
            var bu = wh is null ? null : st.S.BusinessUnits.FirstOrDefault(b => Store.Eq(b.Code, wh.BusinessUnitCode));
            return bu is null ? Reply.Ok(null, "Unknown warehouse") : Reply.Ok(new { bu.Code, bu.Name, bu.LogoUrl });
        });

        app.MapGet("/api/identity/File/get-view-url", (string? objectKey, HttpRequest r) =>
            string.IsNullOrWhiteSpace(objectKey) ? Reply.Fail(400, "objectKey is required.")
                : Reply.Ok(new { Url = $"{r.Scheme}://{r.Host}/files/{Uri.EscapeDataString(objectKey).Replace("%2F", "/")}", ObjectKey = objectKey }));

        app.MapGet("/files/{**key}", (string key, Store st) =>
            st.S.BusinessUnits.Any(b => b.LogoUrl == key) ? Results.File(Png, "image/png") : Results.NotFound());
    }

    static ManualWeighing? OpenManual(Store st, string? truck) =>
        string.IsNullOrWhiteSpace(truck) ? null : st.Manual.LastOrDefault(m => !m.Completed && Store.Plate(m.Truck) == Store.Plate(truck));
}
