/*
 * Drives one lane through whole weighings with a Yard fixture: a pass is loaded with a scale
 * reading, the lane weighs, and the outcome is read from the requests sent, messages shown, gate
 * commands, stored weighings and printed slips. Dialog answers are scripted through yard.Host.Ui
 * before each weigh, so a test can tell whether a dialog was reached and what follows each answer.
 * Manual stage selection is covered too.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.App;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Presentation;

/// <summary>The rules a lane's weighing rests on: tare tolerance, the allocation limit, supervisor approval, slips by stage.</summary>
[Collection(TestHostCollection.Name)]
public class WeighmentRulesTests
{
    /// <summary>
    /// Counted to tell whether a weigh-in was actually submitted.
    /// </summary>
    private const string SubmitIn = "POST /api/weighbridge/weigh-in/submit";

    [Theory]
    [InlineData(12150, false, false, true)]  // previous tare 12,100 kg, allowance 100 kg
    [InlineData(14000, true, false, false)]
    [InlineData(14000, true, true, true)]
    public async Task A_tare_outside_the_allowance_is_saved_only_when_a_supervisor_approves_it(
        int tareKg, bool asks, bool approve, bool saved)
    {
        await using var yard = await Yard.StartAsync();
        var asked = 0;
        // Returning null stands for a declined approval; an approved result names the supervisor.
        yard.Host.Ui.TareApproval = () => { asked++; return approve ? new() { Outcome = TareApprovalOutcome.Approved, SupervisorUser = "S" } : null!; };
        await yard.LoadAsync("EP-OUT-001", tareKg);
        await yard.WeighAsync();

        Assert.Equal(asks ? 1 : 0, asked);
        Assert.Equal(saved ? 1 : 0, yard.Requests(SubmitIn));
        // The tolerance message shows exactly when nothing was saved, so an approved tare shows
        // none.
        Assert.Equal(!saved, yard.Said("Tare differs from the previous weighing by +1,900 kg (allowed ± 100 kg)"));
    }

    [Theory]
    [InlineData(AllocationLimitChoice.Cancelled, 1)]
    [InlineData(AllocationLimitChoice.ProrateAndTemporary, 2)]
    public async Task The_allocation_limit_answered_pro_rate_resubmits_once_and_cancel_keeps_the_weighing_blocked(
        AllocationLimitChoice choice, int submits)
    {
        await using var yard = await Yard.StartAsync();
        // The scripted answer to the allocation-limit dialog.
        yard.Host.Ui.AllocationLimit = choice;
        await yard.LoadAsync("EP-ALLOC", 14500);
        await yard.WeighAsync();

        // Cancel stops after the first, refused submit; the pro-rate choice sends the submit once
        // more.
        Assert.Equal(submits, yard.Requests(SubmitIn));
        var weighing = yard.Host.Store.Weighings.LastOrDefault(w => w.PassCode == "EP-ALLOC");
        if (choice == AllocationLimitChoice.Cancelled)
        {
            Assert.Null(weighing);
            Assert.True(yard.Said("Allocation limit reached for EP-ALLOC"));
            // After a cancel the plan stays loaded on the lane and is not switched to pro rate.
            Assert.True(yard.Lane.HasActivePlan && !yard.Lane.IsProRate);
        }
        else
        {
            Assert.True(weighing!.IsProRate && weighing.IsTemporary);
            // A saved pro-rate weighing lets the lane open the gate.
            Assert.Contains("OPEN", yard.GateCommands);
        }
    }

    [Theory]
    [InlineData(30000, false)] // 5,000 + 15,800 of 25,000 kg: 83 %
    [InlineData(38000, true)]  // 5,000 + 23,800 of 25,000 kg: 115 %, and nobody approves
    public async Task The_second_weigh_needs_a_supervisor_only_past_the_allocation_threshold(int grossKg, bool asks)
    {
        await using var yard = await Yard.StartAsync(GateArea.Out);
        var asked = 0;
        // The counter records that the approval was asked for; returning null means nobody
        // approves.
        yard.Host.Ui.SupervisorApproval = () => { asked++; return null; };
        // Confirm dialogs are answered yes, so only the supervisor step can stop the weigh-out.
        yard.Host.Ui.ConfirmAnswer = true;
        // Both nets in the data comments are the gross less 14,200 kg, e.g. 38,000 − 14,200 =
        // 23,800, which with the other 5,000 kg makes 28,800 of 25,000 kg.
        await yard.LoadAsync("EP-OUT-OPEN", grossKg);
        await yard.WeighAsync();

        Assert.Equal(asks ? 1 : 0, asked);
        Assert.Equal(asks ? 0 : 1, yard.Requests("POST /api/weighbridge/weigh-out"));
        Assert.Equal(asks, yard.Said("This weighing brings DO-1002 to 115.2% of its allocation."));
        // A refused approval sends no weigh-out and leaves the weighing OPEN.
        Assert.Equal(asks ? "OPEN" : "COMPLETED", yard.WeighingOf("EP-OUT-OPEN").Status);
    }

    [Fact]
    public async Task Each_leg_prints_the_documents_its_stage_routes()
    {
        await using var yard = await Yard.StartAsync(configure: b => b.PrintRouting.Rules =
        [
            new() { TransactionFlow = PrintTransactionFlow.Inbound, Stage = PrintStage.WbIn, Outputs = [new() { DocType = PrintDocType.LoadSlip, PrinterId = "P1" }] },
            new() { TransactionFlow = PrintTransactionFlow.Inbound, Stage = PrintStage.WbOut, Outputs = [new() { DocType = PrintDocType.WeighSlip, PrinterId = "P1" }] },
        ]);
        yard.Host.Ui.ConfirmAnswer = true;
        await yard.LoadAsync("EP-IN-001", 25000);
        await yard.WeighAsync();
        // The test polls for the printed slip rather than checking right after WeighAsync, and
        // waits for the in-slip before starting the second leg.
        await Services.Loopback.Until(() => yard.Host.Ui.Printed.Count == 1, "the in-slip");
        // Weighing the same pass again, at 14,200 kg, is its second leg.
        await yard.LoadAsync("EP-IN-001", 14200);
        await yard.WeighAsync();

        await Services.Loopback.Until(() => yard.Host.Ui.Printed.Count == 2, "the out-slip");
        Assert.Equal([(PrintDocType.LoadSlip, PrintStage.WbIn), (PrintDocType.WeighSlip, PrintStage.WbOut)],
            yard.Host.Ui.Printed.Select(p => (p.DocType, p.Slip.Stage)));
    }

    [Fact]
    public async Task With_a_manual_stage_a_pass_waits_for_the_pick_and_a_second_wb_in_is_refused_but_may_pass_the_gate()
    {
        await using var yard = await Yard.StartAsync(stageSelection: "Manual");
        yard.Lane.EntryPassCode = "EP-OUT-OPEN";
        await yard.Lane.LoadPlanCommand.ExecuteAsync(null);
        // In manual mode no plan loads until a stage is picked.
        Assert.Equal("Pick WB IN or WB OUT before scanning an entry pass", yard.Lane.StatusMessage);

        yard.Lane.WeighStage = WeighStage.WbIn;
        yard.Host.Ui.ConfirmAnswer = true;
        await yard.Lane.LoadPlanCommand.ExecuteAsync(null);

        // The pass was already weighed in, so WB IN is refused. After the confirm, the gate opens
        // with only OPEN sent and no plan loaded.
        Assert.StartsWith("Gate opened — EP-OUT-OPEN was already weighed in at", yard.Lane.StatusMessage);
        Assert.Equal(["OPEN"], yard.GateCommands);
        Assert.False(yard.Lane.HasActivePlan);
    }
}
