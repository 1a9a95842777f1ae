/*
 * Runs the Special Case screens (Weigh In, Weigh Out and Weighing Service) through their view
 * models against a test host. The bridge's scale and barrier gate sit on loopback TCP, and printed
 * slips are collected in host.Ui.Printed. Site wires up one signed-in bridge: it starts the scale
 * so its client connects in and keeps the gate listener open. It offers WeighAsync to send a
 * reading and wait for the screen, and GateCommandAsync to read the next gate command. The last
 * three tests set view-model properties directly, without a scale, to check capture refusals,
 * detach arithmetic and second-pass rules.
 */
using System.Net.Sockets;
using System.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.SpecialCase;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;
using static SELVODOR.LMS.WeighbridgeDesktop.Tests.Services.Loopback;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>
/// J14–J21, the Special Case menu: Weigh In, Weigh Out and Weighing Service through their view models as the
/// program builds them, against the LMS API stand-in, a scale and a barrier gate on loopback ports, and a
/// printer that records what the router hands it.
/// </summary>
[Collection(TestHostCollection.Name)]
public class SpecialCaseJobTests
{
    /// <summary>One signed-in bridge: its scale dialled in, its gate listening, its routing naming every slip these screens print.</summary>
    private sealed class Site : IAsyncDisposable
    {
        public required TestHost Host { get; init; }
        /// <summary>
        /// The connection the bridge's scale client made to the loopback listener; indicator
        /// readings are written into it.
        /// </summary>
        public required TcpClient Scale { get; init; }
        /// <summary>
        /// Stays listening for the whole test because the gate connects once per command.
        /// </summary>
        public required TcpListener Gate { get; init; }
        public T Get<T>() where T : notnull => Host.Get<T>();

        public static async Task<Site> StartAsync()
        {
            // The scale listener only has to accept the one connection made when the scale starts,
            // so it is disposed when StartAsync returns. The accepted client lives on in Site.
            using var scales = Listen(out var scalePort);
            var gate = Listen(out var gatePort);
            // Routing sends everything to P1: both detach documents for Inbound WbIn and Inbound
            // WbOut, and a weigh slip for WeighingService WbIn. The Tcp scale mode and the gate
            // host and ports aim the bridge at the two loopback listeners.
            var host = await TestHost.StartAsync(userSettingsJson: $$"""
                { "Bridges": [ { "BridgeId": 1, "BridgeName": "Bridge 1", "LineId": "11111111-1111-1111-1111-111111111111",
                  "ScaleMode": "Tcp", "ScaleTcpHost": "127.0.0.1", "ScaleTcpPort": {{scalePort}}, "ScaleParserProfileId": "toledo",
                  "GateTcpHost": "127.0.0.1", "GateTcpPort": {{gatePort}}, "GateCommandMode": "ConnectPerCommand",
                  "Printers": [ { "PrinterId": "P1" } ],
                  "PrintRouting": { "Rules": [
                    { "TransactionFlow": "Inbound", "Stage": "WbIn", "Outputs": [ { "DocType": "DetachPhase1In", "PrinterId": "P1" }, { "DocType": "DetachPhase2In", "PrinterId": "P1" } ] },
                    { "TransactionFlow": "Inbound", "Stage": "WbOut", "Outputs": [ { "DocType": "DetachPhase1Out", "PrinterId": "P1" }, { "DocType": "DetachPhase2Out", "PrinterId": "P1" } ] },
                    { "TransactionFlow": "WeighingService", "Stage": "WbIn", "Outputs": [ { "DocType": "WeighSlip", "PrinterId": "P1" } ] } ] } } ] }
                """);
            await host.SignInAsync();
            // Starting the scale makes it connect to the listener, and AcceptAsync then takes that
            // connection.
            await host.Get<IBridgeService>().GetScale(1)!.StartAsync();
            return new Site { Host = host, Scale = await AcceptAsync(scales), Gate = gate };
        }

        /// <summary>The indicator sends one stable reading; returns once the screen shows it.</summary>
        public async Task WeighAsync(decimal kg, Func<bool> shown)
        {
            // The weight is zero-padded to seven digits, so 31500 goes out as "ST,GS,+0031500kg",
            // the line the toledo profile turns into a stable reading.
            await SendAsync(Scale, $"ST,GS,+{kg:0000000}kg\r\n");
            // Returns only once the view model shows the weight, so a capture straight after uses
            // it.
            await Until(shown, $"{kg} kg on the screen");
        }

        /// <summary>The command the barrier gate received on its next connection.</summary>
        public async Task<string> GateCommandAsync()
        {
            // Each gate command arrives on its own connection, and its text is read until the
            // sender closes it.
            using var link = await AcceptAsync(Gate);
            return Encoding.ASCII.GetString(await ReadToEndAsync(link));
        }

        public async ValueTask DisposeAsync()
        {
            Scale.Dispose();
            Gate.Stop();
            // The scale client and gate listener are released before the host is disposed.
            await Host.DisposeAsync();
        }
    }

    [Fact]
    public async Task J14_phase1_weigh_in_loads_the_plan_takes_the_stable_weight_and_prints_the_arrival_slip()
    {
        await using var site = await Site.StartAsync();
        var vm = site.Get<WeighInViewModel>();

        vm.EntryPassCode = "EP-C1";
        // Loading the plan by entry pass fills the cargo owner and marks a plan as loaded.
        await vm.LoadPlanCommand.ExecuteAsync(null);
        Assert.Equal((true, "PT Agro Timur"), (vm.HasPlanLoaded, vm.LoadedCargoOwner));
        (vm.ContainerNo, vm.TruckPlateNumber) = ("MSKU1234567", "B 9 TT");
        // Capture accepts only a stable, non-zero live weight, so the wait checks both.
        await site.WeighAsync(31500, () => vm.LiveWeightKg == 31500 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        await vm.SubmitCommand.ExecuteAsync(null);

        var saved = site.Host.Store.Weighings.Single(w => w.ContainerNo == "MSKU1234567");
        // A phase-1 weigh-in saves status OPEN_P1 with the captured weight as Bruto.
        Assert.Equal(("OPEN_P1", 31500m, "B 9 TT"), (saved.Status, saved.Bruto, saved.Plate));
        // The WbIn rule lists both DetachPhase1In and DetachPhase2In, yet only the phase-1
        // document prints, so the selected phase picks the output.
        var (_, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        Assert.Equal((PrintDocType.DetachPhase1In, saved.Number, 31500m, "MSKU1234567"),
            (doc, slip.WeighingNumber, slip.Detach!.Phase1GrossKg, slip.Detach.ContainerNo));
        // After a submit the form resets: the entry pass is cleared and the captured weight is
        // zero.
        Assert.Equal(("", 0m), (vm.EntryPassCode, vm.CapturedWeightKg));
    }

    [Fact]
    public async Task J15_phase2_weigh_in_records_the_tow_head_tare_and_prints_its_slip()
    {
        await using var site = await Site.StartAsync();
        var vm = site.Get<WeighInViewModel>();

        // Phase 2 is submitted with only a plate and the tow head's weight; no entry pass or plan
        // is loaded.
        vm.SelectedPhase = WeighInViewModel.DetachPhase.Phase2;
        vm.TruckPlateNumber = "B 9 TT";
        await site.WeighAsync(8100, () => vm.LiveWeightKg == 8100 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        await vm.SubmitCommand.ExecuteAsync(null);

        // Phase 2 writes an open tare log instead of a weighing.
        var log = Assert.Single(site.Host.Store.TareLogs);
        Assert.Equal(("B 9 TT", 8100m, true), (log.Plate, log.Weight, log.Open));
        var (_, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        // For a tare log, the slip's weighing number is the log's Id.
        Assert.Equal((PrintDocType.DetachPhase2In, log.Id.ToString(), 8100m), (doc, slip.WeighingNumber, slip.Detach!.Phase2HeadTareKg));
    }

    [Fact]
    public async Task J16_phase1_weigh_out_finds_the_container_by_search_records_the_head_tare_and_leaves_it_outstanding()
    {
        await using var site = await Site.StartAsync();
        // The phase-1 weigh-in is submitted straight through the API client so the weigh-out
        // screen has an open row.
        await site.Get<IWeighbridgeApiClient>().SubmitDetachPhase1WeighInAsync(new()
            { EntryPassCode = "EP-C1", ContainerNo = "MSKU1234567", TruckPlateNumber = "B 9 TT", BridgeId = 1, Weight = 31500, WeightCapturedAt = DateTime.UtcNow });
        var vm = site.Get<WeighOutViewModel>();

        await vm.OnNavigatedToAsync();
        // A lower-case partial search matches MSKU1234567 and leaves a single open item.
        vm.SearchText = "msku";
        vm.SelectedItem = Assert.Single(vm.OpenItems);
        // Selecting the row fills the plate from it.
        Assert.Equal(("Phase1", "B 9 TT"), (vm.SelectedItem.Kind, vm.TruckPlateNumber));
        await site.WeighAsync(8000, () => vm.LiveWeightKg == 8000 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        await vm.SubmitCommand.ExecuteAsync(null);

        var saved = site.Host.Store.Weighings.Single(w => w.ContainerNo == "MSKU1234567");
        // Weighing out phase 1 records 8000 as HeadTare and moves the weighing to OUTSTANDING.
        Assert.Equal(("OUTSTANDING", 8000m), (saved.Status, saved.HeadTare));
        var (_, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        Assert.Equal((PrintDocType.DetachPhase1Out, 31500m, 8000m), (doc, slip.Detach!.Phase1GrossKg, slip.Detach.Phase1HeadTareKg));
        // The container leaves the open list and becomes available to pair with a phase-2 head.
        Assert.Empty(vm.OpenItems);
        Assert.Contains(vm.PairableContainers, c => c.ContainerNo == "MSKU1234567");
    }

    [Fact]
    public async Task J17_phase2_weigh_out_pairs_the_phase1_container_and_completes_with_the_net_cargo()
    {
        await using var site = await Site.StartAsync();
        // This phase-2 weigh-in, under another plate, gives the open Phase2 row with an 8100 head
        // tare.
        await site.Get<IWeighbridgeApiClient>().SubmitDetachPhase2WeighInAsync(new()
            { TruckPlateNumber = "B 7 TT", BridgeId = 1, Weight = 8100, WeightCapturedAt = DateTime.UtcNow });
        var vm = site.Get<WeighOutViewModel>();

        await vm.OnNavigatedToAsync();
        vm.SelectedItem = vm.OpenItems.Single(i => i.Kind == "Phase2");
        // the seeded TGHU7654321: gross 31,500, head tare 8,200
        vm.SelectedPairableContainer = vm.PairableContainers.Single(c => c.ContainerNo == "TGHU7654321");
        // Choosing a container starts an asynchronous lookup of its phase-1 weights, which the
        // capture arithmetic needs.
        await Until(() => vm.HasPhase1Lookup, "the phase-1 lookup");
        await site.WeighAsync(11900, () => vm.LiveWeightKg == 11900 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        // Worked example: the empty container is 11900 combined minus 8100 head tare, so 3800. Net
        // cargo is (31500 − 8200) − 3800 = 23300 − 3800 = 19500.
        Assert.Equal((3800m, 19500m), (vm.EmptyContainerKg, vm.NetCargoKg));
        vm.SealNumber = "SEAL-77";
        await vm.SubmitCommand.ExecuteAsync(null);

        var saved = site.Host.Store.Weighings.Single(w => w.ContainerNo == "TGHU7654321");
        Assert.Equal(("COMPLETED", 19500m, "SEAL-77"), (saved.Status, saved.Netto, saved.SealNumber));
        var (_, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        // The phase-2 row was submitted without an entry pass, so EP-C2 on the slip comes from the
        // paired phase-1 weighing.
        Assert.Equal((PrintDocType.DetachPhase2Out, "EP-C2", 11900m), (doc, slip.EntryPassCode, slip.Detach!.Phase2CombinedKg));
        Assert.Contains(site.Host.Ui.Messages, m => m.Message.StartsWith("Detach cycle COMPLETED"));
    }

    [Fact]
    public async Task J18_weighing_service_saves_empty_then_full_against_a_document_opens_the_barrier_and_takes_from_the_document()
    {
        await using var site = await Site.StartAsync();
        var vm = site.Get<WeighingServiceViewModel>();
        await vm.LoadServiceDocumentsCommand.ExecuteAsync(null);
        await vm.LoadTrucksCommand.ExecuteAsync(null);

        vm.SelectedServiceDocument = vm.ServiceDocuments.Single(d => d.ReferenceCode == "DO-SV-001");
        vm.SelectedServiceDocumentItem = vm.ServiceDocumentItems.Single(i => i.ProductCode == "P-SUGAR");
        vm.SelectedTruck = vm.Trucks.Single(t => t.PlateNumber == "B 1234 XY");
        await site.WeighAsync(14200, () => vm.LiveWeightKg == 14200 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        // The first pass stores the empty weight, 14200, and opens the barrier; the gate receives
        // OPEN followed by CRLF on a fresh connection.
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("OPEN\r\n", await site.GateCommandAsync());
        // The truck field is cleared, ready for the next vehicle.
        Assert.Equal("", vm.TruckNumber);

        // The truck comes back: its open weighing fills the form and the empty side stays as weighed.
        vm.SelectedTruck = vm.Trucks.Single(t => t.PlateNumber == "B 1234 XY");
        // Re-selecting the same plate looks up its open weighing asynchronously; the wait ends
        // when the form switches to the second pass.
        await Until(() => vm.IsSecondPass, "the open weighing");
        // The empty side is locked at 14200, the mode moves to full, and the product comes from
        // the open weighing.
        Assert.Equal((14200m, WeighingMode.FullWeight, false, "P-SUGAR"), (vm.EmptyWeightKg, vm.WeighingMode, vm.CanCaptureEmptyWeight, vm.ProductCode));
        // The document box then selects the document its number names; the open weighing's item stays chosen.
        vm.SelectedServiceDocument = vm.ServiceDocuments.Single(d => d.ReferenceCode == "DO-SV-001");
        Assert.Equal("P-SUGAR", vm.SelectedServiceDocumentItem?.ProductCode);
        await site.WeighAsync(26200, () => vm.LiveWeightKg == 26200 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("OPEN\r\n", await site.GateCommandAsync());

        var saved = Assert.Single(site.Host.Store.Manual);
        // Net 26200 − 14200 = 12000.
        Assert.Equal((14200m, 26200m, 12000m), (saved.Empty, saved.Full, saved.Netto));
        Assert.Contains(site.Host.Ui.Messages, m => m.Message.StartsWith($"Saved: {saved.Number}") && m.Message.Contains("Raw Sugar left"));
        // After the save, the document's remaining quantity reads 13000.
        Assert.Equal(13000m, vm.ServiceDocuments.Single(d => d.ReferenceCode == "DO-SV-001").RemainingQuantity);
    }

    [Fact]
    public async Task J19_print_sends_the_last_saved_weighing_through_the_weighing_service_rule()
    {
        await using var site = await Site.StartAsync();
        var vm = site.Get<WeighingServiceViewModel>();
        // With nothing saved yet, Print warns instead of printing.
        await vm.PrintCommand.ExecuteAsync(null);
        Assert.Contains(("Warning", "Submit the weighing first — there is nothing to print yet"), site.Host.Ui.Messages);

        vm.TruckNumber = "B 5678 CD";
        await site.WeighAsync(12100, () => vm.LiveWeightKg == 12100 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        // Both sides are weighed in one pass: empty 12100 first, then the mode switches to full
        // for 30300.
        vm.SetModeCommand.Execute(WeighingMode.FullWeight);
        await site.WeighAsync(30300, () => vm.LiveWeightKg == 30300 && vm.ScaleStable);
        vm.CaptureWeightCommand.Execute(null);
        await vm.SubmitCommand.ExecuteAsync(null);
        // Print uses the last saved weighing and the WeighingService rule, so P1 receives a
        // WeighSlip.
        await vm.PrintCommand.ExecuteAsync(null);

        var (printer, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        Assert.Equal(("P1", PrintDocType.WeighSlip, PrintTransactionFlow.WeighingService), (printer, doc, slip.RoutingFlow));
        // The empty and full weights appear on the slip as tare and gross.
        Assert.Equal((site.Host.Store.Manual.Single().Number, "B 5678 CD", 12100m, 30300m),
            (slip.WeighingNumber, slip.TruckContainerNo, slip.TareWeightKg, slip.GrossWeightKg));
    }

    [Fact]
    public async Task J20_history_tab_lists_the_offline_weighings_and_its_filters_narrow_them()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        var api = host.Get<IWeighbridgeApiClient>();
        await api.CreateOfflineManualWeighAsync(new() { TruckNumber = "B 1234 XY", ProductName = "Raw Sugar", BridgeId = 1, EmptyWeight = 14200, FullWeight = 26200 });
        // The second weighing has only a full weight.
        await api.CreateOfflineManualWeighAsync(new() { TruckNumber = "L 3456 GH", ProductName = "Corn", BridgeId = 1, FullWeight = 13000 });
        var vm = host.Get<WeighingServiceViewModel>();

        await vm.ShowHistoryCommand.ExecuteAsync(null);
        Assert.Equal((true, 2), (vm.IsHistoryTab, vm.HistoryItems.Count));
        // "l3456" matches "L 3456 GH", so the truck filter ignores case and spaces.
        vm.HistoryTruckNumber = "l3456";
        await vm.SearchHistoryCommand.ExecuteAsync(null);
        Assert.Equal("L 3456 GH", Assert.Single(vm.HistoryItems).TruckPlateNumber);
        // The truck filter still holds "l3456", and filters combine, so adding "sugar" matches
        // nothing.
        vm.HistoryKeyword = "sugar";
        await vm.SearchHistoryCommand.ExecuteAsync(null);
        Assert.Equal((0, "No records found."), (vm.HistoryItems.Count, vm.HistoryStatusMessage));
        await vm.ClearHistoryFiltersCommand.ExecuteAsync(null);
        // A start date of tomorrow excludes both weighings, which were created today.
        vm.HistoryDateFrom = DateTime.Today.AddDays(1);
        await vm.SearchHistoryCommand.ExecuteAsync(null);
        Assert.Empty(vm.HistoryItems);
        await vm.ClearHistoryFiltersCommand.ExecuteAsync(null);
        // Clearing the filters also re-runs the search, so both rows return.
        Assert.Equal(2, vm.HistoryItems.Count);
        vm.ShowEntryFormCommand.Execute(null);
        Assert.True(vm.IsEntryFormTab);
    }

    [Fact]
    public async Task J21_a_history_row_reprints_as_a_copy_through_the_weighing_service_rule()
    {
        await using var site = await Site.StartAsync();
        await site.Get<IWeighbridgeApiClient>().CreateOfflineManualWeighAsync(new()
            { TruckNumber = "B 1234 XY", DocumentNumber = "DO-SV-001", ProductName = "Raw Sugar", BridgeId = 1, EmptyWeight = 14200, FullWeight = 26200 });
        var vm = site.Get<WeighingServiceViewModel>();
        await vm.ShowHistoryCommand.ExecuteAsync(null);

        // The history row is passed as the command parameter.
        await vm.ReprintCommand.ExecuteAsync(Assert.Single(vm.HistoryItems));

        var (_, doc, slip) = Assert.Single(site.Host.Ui.Printed);
        // The slip is flagged as a reprint and carries the stored weighing's number and fields.
        Assert.Equal((PrintDocType.WeighSlip, true, site.Host.Store.Manual.Single().Number), (doc, slip.IsReprint, slip.WeighingNumber));
        Assert.Equal(("B 1234 XY", "DO-SV-001", "Raw Sugar", 14200m, 26200m),
            (slip.TruckContainerNo, slip.DocNo, slip.ItemProduct, slip.TareWeightKg, slip.GrossWeightKg));
        // No warning means the WeighingService rule was found for the reprint.
        Assert.DoesNotContain(site.Host.Ui.Messages, m => m.Kind == "Warning");
    }

    // ---- the rules these jobs rest on ----

    [Fact]
    public async Task Capture_takes_only_a_stable_reading_above_zero_on_every_special_case_screen()
    {
        await using var host = await TestHost.StartAsync();
        var weighIn = host.Get<WeighInViewModel>();
        var weighOut = host.Get<WeighOutViewModel>();
        var service = host.Get<WeighingServiceViewModel>();

        (weighIn.LiveWeightKg, weighIn.ScaleStable) = (31500, false);
        // An unstable reading is refused.
        weighIn.CaptureWeightCommand.Execute(null);
        (weighIn.LiveWeightKg, weighIn.ScaleStable) = (0, true);
        // A zero reading is refused even when stable.
        weighIn.CaptureWeightCommand.Execute(null);
        // Weigh Out is given a Phase1 row to capture against.
        weighOut.SelectedItem = new OpenDetachWeighingDto { Kind = "Phase1" };
        (weighOut.LiveWeightKg, weighOut.ScaleStable) = (8000, false);
        weighOut.CaptureWeightCommand.Execute(null);
        (weighOut.LiveWeightKg, weighOut.ScaleStable) = (0, true);
        weighOut.CaptureWeightCommand.Execute(null);
        // ScaleStable is left false, so the service screen refuses with its own shorter wording,
        // the last expected message.
        service.LiveWeightKg = 14200;
        service.CaptureWeightCommand.Execute(null);

        // Every refused capture leaves its weight at zero.
        Assert.Equal((0m, 0m, 0m), (weighIn.CapturedWeightKg, weighOut.CapturedWeightKg, service.EmptyWeightKg));
        // So neither submit command is enabled.
        Assert.False(weighIn.SubmitCommand.CanExecute(null) || weighOut.SubmitCommand.CanExecute(null));
        // Messages appear in call order; Weigh In and Weigh Out share the same wording.
        Assert.Equal(["Scale is not stable — please wait for a stable reading.", "Live weight is zero — is the scale connected?",
            "Scale is not stable — please wait for a stable reading.", "Live weight is zero — is the scale connected?", "Scale not stable — please wait"],
            host.Ui.Messages.Select(m => m.Message));

        // A weight captured on one bridge is dropped when the operator picks another bridge.
        (weighIn.LiveWeightKg, weighIn.ScaleStable, weighOut.LiveWeightKg, weighOut.ScaleStable) = (31500, true, 8000, true);
        weighIn.CaptureWeightCommand.Execute(null);
        weighOut.CaptureWeightCommand.Execute(null);
        // Both view models switch to the same Bridge 2 option, and each drops the weight it
        // captured.
        weighIn.SelectedBridge = weighOut.SelectedBridge = new BridgeOption { BridgeId = 2, BridgeName = "Bridge 2" };
        Assert.Equal((0m, 0m), (weighIn.CapturedWeightKg, weighOut.CapturedWeightKg));
    }

    [Fact]
    public async Task Detach_net_cargo_is_phase1_cargo_less_the_empty_container_and_a_new_row_drops_what_it_was_worked_from()
    {
        await using var host = await TestHost.StartAsync();
        var vm = host.Get<WeighOutViewModel>();

        // A Phase2 row with an 8100 head tare, with 11900 taken as the combined weight.
        vm.SelectedItem = new OpenDetachWeighingDto { Id = Guid.NewGuid(), Kind = "Phase2", CurrentWeightKg = 8100 };
        vm.CapturedWeightKg = 11900;
        Assert.False(vm.SubmitCommand.CanExecute(null)); // a phase-2 row needs its phase-1 weighing first
        // Worked example: container cargo is 30000 − 8000 = 22000, the empty container is 11900 −
        // 8100 = 3800, and net cargo is 22000 − 3800 = 18200.
        vm.Phase1Lookup = new DetachPairLookupDto { Phase1GrossKg = 30000, Phase1HeadTareKg = 8000 };
        Assert.Equal((22000m, 3800m, 18200m), (vm.ContainerCargoKg, vm.EmptyContainerKg, vm.NetCargoKg));
        Assert.True(vm.SubmitCommand.CanExecute(null));
        vm.Phase2ContainerNo = "TGHU0000000"; // an edited container number needs its own lookup
        Assert.False(vm.SubmitCommand.CanExecute(null));

        // Selecting another row zeroes the captured weight and head tare, clears the lookup and
        // takes the plate from the new row.
        vm.SelectedItem = new OpenDetachWeighingDto { Id = Guid.NewGuid(), Kind = "Phase1", TruckPlate = "B 9 TT" };
        Assert.Equal((0m, 0m, "B 9 TT"), (vm.CapturedWeightKg, vm.Phase2HeadTareKg, vm.TruckPlateNumber));
        Assert.Null(vm.Phase1Lookup);
    }

    [Fact]
    public async Task Weighing_service_keeps_the_side_already_weighed_and_captures_only_the_other()
    {
        await using var host = await TestHost.StartAsync();
        var vm = host.Get<WeighingServiceViewModel>();
        (vm.LiveWeightKg, vm.ScaleStable) = (9000, true);

        // The open weighing already holds a full weight of 30000.
        vm.OpenWeighing = new OpenManualWeighDto { WeighingNumber = "WSV-1", FullWeight = 30000 };
        vm.FullWeightKg = 30000;
        // Asking for full mode is turned back to empty because the full side is taken, and the
        // notice names the side still to weigh.
        vm.SetModeCommand.Execute(WeighingMode.FullWeight);
        Assert.Equal((WeighingMode.EmptyWeight, false, "WSV-1 — empty weight still to take"), (vm.WeighingMode, vm.CanCaptureFullWeight, vm.SecondPassNotice));
        // Setting the property directly skips SetModeCommand; the capture still keeps 30000 and
        // only warns.
        vm.WeighingMode = WeighingMode.FullWeight;
        vm.CaptureWeightCommand.Execute(null);
        Assert.Equal(30000m, vm.FullWeightKg);
        Assert.Contains(("Warning", "This truck already has a full weight"), host.Ui.Messages);

        vm.WeighingMode = WeighingMode.EmptyWeight;
        vm.CaptureWeightCommand.Execute(null);
        // The empty capture takes the live 9000, so net is 30000 − 9000 = 21000.
        Assert.Equal((9000m, 21000m), (vm.EmptyWeightKg, vm.NetWeightKg));

        // A truck with no open weighing drops what the open weighing filled in.
        vm.SelectedTruck = new TruckOptionDto { PlateNumber = "B 5555 ZZ" };
        // The truck lookup is asynchronous, so the test waits until the open weighing is cleared.
        await Until(() => vm.OpenWeighing is null, "the second truck's lookup");
        // Both weights go back to zero and the mode returns to empty.
        Assert.Equal((0m, 0m, WeighingMode.EmptyWeight), (vm.EmptyWeightKg, vm.FullWeightKg, vm.WeighingMode));
    }
}
