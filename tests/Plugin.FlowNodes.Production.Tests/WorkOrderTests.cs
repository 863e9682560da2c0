/*
 * Tests the work-order ledger through IWorkOrderService on a bare harness. Starting an order sets
 * the current order and lot, registers a LotStageStateMachine named Production.LotStage plus the
 * lot id, and publishes change events on the host event aggregator. Stage moves, piece counts,
 * process parameters, scans and the recipe checklist are kept in the ledger. Completing or
 * replacing an order archives the lot to ILotHistoryStore and removes its machine. Restart tests
 * check that work-order-state.json restores the ledger, that scan counts from an earlier day
 * reset, and that a wrong schema or a broken file gives an empty ledger and a warning.
 */
using Newtonsoft.Json.Linq;
using Plugin.FlowNodes.Production.Services;
using Plugin.FlowNodes.Production.StateMachines;
using Prism.Events;
using SDM.Eqp3C.Events;
using SDM.Eqp3C.Models;
using SDM.Plugin.SDK;
using SDM.Process.Abstractions;
using static SDM.Plugin.SDK.ProductionStage;

namespace Plugin.FlowNodes.Production.Tests;

public sealed class WorkOrderTests
{
    [Fact]
    public async Task StartingAWorkOrderSetsTheLedgerRegistersTheLotMachineAndPublishes()
    {
        await using var h = Harness.Create();
        var orders = new List<WorkOrderChangedEvent>();
        var lots = new List<LotProgressChangedEvent>();
        using var a = h.Host.Events.GetEvent<PubSubEvent<WorkOrderChangedEvent>>().Subscribe(orders.Add);
        using var b = h.Host.Events.GetEvent<PubSubEvent<LotProgressChangedEvent>>().Subscribe(lots.Add);

        await h.StartWorkOrderAsync();

        Assert.Equal("WO-1", h.WorkOrders.CurrentWorkOrder!.WorkOrderId);
        Assert.Equal("LOT-1", h.WorkOrders.CurrentLot!.LotId);
        // The started lot also becomes the run context's current lot.
        Assert.Equal("LOT-1", h.Host.Resolve<IProcessRunContextProvider>().CurrentLotId);
        Assert.IsType<LotStageStateMachine>(h.Host.StateMachines.Find("Production.LotStage.LOT-1"));
        Assert.Equal("WO-1", Assert.Single(orders).WorkOrder!.WorkOrderId);
        Assert.Equal("LOT-1", Assert.Single(lots).Lot!.LotId);
        // The start is logged at INFO with the order, the lot and the planned quantity.
        Assert.Contains("INFO WorkOrder.Start order=WO-1 lot=LOT-1 qty=2", h.Host.Log.Lines);
    }

    [Fact]
    public async Task StagesMoveForwardAndAMoveBackIsRefusedButTheMachineFollowsTheLedger()
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync();
        var machine = (LotStageStateMachine)h.Host.StateMachines.Find("Production.LotStage.LOT-1")!;

        // Each forward move in order updates both the lot and the machine, and no warning is
        // logged.
        foreach (var stage in new[] { InProcess, InInspection, Unloading })
        {
            h.WorkOrders.AdvanceStage(stage);
            Assert.Equal(stage, machine.State);
        }
        Assert.DoesNotContain(h.Host.Log.Lines, line => line.StartsWith("WARN"));

        // This moves back from Unloading; the lot and the machine both end at InProcess, and a
        // WARN mentioning BeginProcessing is logged.
        h.WorkOrders.AdvanceStage(InProcess);

        Assert.Equal(InProcess, h.WorkOrders.CurrentLot!.Stage);
        Assert.Equal(InProcess, machine.State);
        Assert.Contains(h.Host.Log.Lines, line => line.StartsWith("WARN") && line.Contains("BeginProcessing"));
    }

    [Fact]
    public async Task CompletingArchivesTheLotWithItsCountsTraceAndParametersAndClearsEverything()
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync();
        // DispatchRecipe sets the recipe name that the archived record carries.
        h.WorkOrders.DispatchRecipe("Recipe-A", "alice");
        h.WorkOrders.AdvanceStage(InProcess);
        h.WorkOrders.RecordPieceCompleted();
        // One good and one defective piece give completed 2 and defect 1.
        h.WorkOrders.RecordPieceCompleted(isGood: false);
        h.WorkOrders.SetLotProcessParameter("temperature", "180");
        h.WorkOrders.SetLotProcessParameter("speed", "2");
        // Setting a parameter to null removes it, so only temperature is archived.
        h.WorkOrders.SetLotProcessParameter("speed", null);
        Assert.Equal((2, 1), (h.WorkOrders.CurrentLot!.CompletedQuantity, h.WorkOrders.CurrentLot.DefectQuantity));

        await h.WorkOrders.CompleteWorkOrderAsync();

        Assert.Null(h.WorkOrders.CurrentWorkOrder);
        Assert.Null(h.WorkOrders.CurrentLot);
        Assert.Null(h.WorkOrders.Checklist);
        Assert.Null(h.Host.StateMachines.Find("Production.LotStage.LOT-1"));
        // History is queried from yesterday to one minute from now, which covers the lot just
        // archived.
        var record = Assert.Single(await h.Host.Resolve<ILotHistoryStore>().QueryAsync(DateTime.Today.AddDays(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal(("LOT-1", "WO-1", "Widget", "Recipe-A", 2, 2, 1),
            (record.LotId, record.WorkOrderId, record.ProductName, record.RecipeName, record.PlannedQuantity, record.CompletedQuantity, record.DefectQuantity));
        // The trace holds the initial Waiting stage and the move to InProcess.
        Assert.Equal([Waiting, InProcess], record.StageTrace.Select(entry => entry.Stage));
        Assert.Equal(new Dictionary<string, string> { ["temperature"] = "180" }, record.ProcessParameters);
    }

    [Fact]
    public async Task StartingASecondWorkOrderArchivesTheReplacedLot()
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync("WO-1", "LOT-1");
        // Starting WO-2 while WO-1 is open archives LOT-1 and swaps the stage machines.
        await h.StartWorkOrderAsync("WO-2", "LOT-2");

        Assert.Equal("LOT-2", h.WorkOrders.CurrentLot!.LotId);
        var record = Assert.Single(await h.Host.Resolve<ILotHistoryStore>().QueryAsync(DateTime.Today.AddDays(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal(("LOT-1", "WO-1"), (record.LotId, record.WorkOrderId));
        Assert.Null(h.Host.StateMachines.Find("Production.LotStage.LOT-1"));
        Assert.NotNull(h.Host.StateMachines.Find("Production.LotStage.LOT-2"));
    }

    [Fact]
    public async Task ACancelledStartOrCompletionLeavesTheLedgerAndItsLotAsTheyWere()
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync("WO-1", "LOT-1");
        h.WorkOrders.RecordPieceCompleted();
        using var cancelled = new CancellationTokenSource();
        // An already-cancelled token makes both calls throw.
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => h.WorkOrders.StartWorkOrderAsync(
            new WorkOrder { WorkOrderId = "WO-2" }, new ProductionLot { LotId = "LOT-2" }, cancelled.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => h.WorkOrders.CompleteWorkOrderAsync(cancelled.Token));

        // The earlier state, including the one completed piece, survives both cancelled calls, and
        // a normal completion then archives it.
        Assert.Equal(("WO-1", "LOT-1", 1), (h.WorkOrders.CurrentWorkOrder?.WorkOrderId, h.WorkOrders.CurrentLot?.LotId, h.WorkOrders.CurrentLot?.CompletedQuantity));
        await h.WorkOrders.CompleteWorkOrderAsync();
        var record = Assert.Single(await h.Host.Resolve<ILotHistoryStore>().QueryAsync(DateTime.Today.AddDays(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal(("LOT-1", 1), (record.LotId, record.CompletedQuantity));
    }

    [Fact]
    public async Task MaterialLoadedCountsOnlyWithinAWorkOrder()
    {
        await using var h = Harness.Create();
        var events = new List<WorkOrderChangedEvent>();
        using var token = h.Host.Events.GetEvent<PubSubEvent<WorkOrderChangedEvent>>().Subscribe(events.Add);

        // With no work order open, SetMaterialLoaded is ignored and publishes nothing.
        h.WorkOrders.SetMaterialLoaded(true);
        Assert.False(h.WorkOrders.IsMaterialLoaded);
        Assert.Empty(events);

        await h.StartWorkOrderAsync();
        h.WorkOrders.SetMaterialLoaded(true);
        Assert.True(h.WorkOrders.IsMaterialLoaded);
        // The latest WorkOrderChangedEvent carries the loaded flag.
        Assert.True(events[^1].IsMaterialLoaded);
    }

    [Fact]
    public async Task ScansAreCountedWithTheirErrors()
    {
        await using var h = Harness.Create();
        var scans = new List<ScanRecordedEvent>();
        using var token = h.Host.Events.GetEvent<PubSubEvent<ScanRecordedEvent>>().Subscribe(scans.Add);

        // Both scans count towards TodayCount, only the failed one adds to ErrorCount, and each
        // publishes a ScanRecordedEvent.
        h.WorkOrders.RecordScan("ST-1", "SN-1", success: true);
        h.WorkOrders.RecordScan("ST-1", "SN-2", success: false);

        var station = h.WorkOrders.ScanStation;
        Assert.Equal((2, 1), (station.TodayCount, station.ErrorCount));
        Assert.Equal(("SN-2", false), (station.LastScan!.SerialNumber, station.LastScan.Success));
        Assert.Equal(["SN-1", "SN-2"], scans.Select(scan => scan.Record.SerialNumber));
    }

    [Fact]
    public async Task AChecklistStepIsUpdatedOnlyAfterADispatch()
    {
        await using var h = Harness.Create();
        var events = new List<RecipeDispatchChecklistChangedEvent>();
        using var token = h.Host.Events.GetEvent<PubSubEvent<RecipeDispatchChecklistChangedEvent>>().Subscribe(events.Add);

        // With no dispatch there is no checklist, so the update is dropped without an event.
        h.WorkOrders.UpdateChecklistStep(RecipeDispatchStepKind.Verify, RecipeDispatchStepState.Passed);
        Assert.Null(h.WorkOrders.Checklist);
        Assert.Empty(events);

        // Dispatching creates the checklist with every step Pending and publishes once; the step
        // update publishes again, which makes two events.
        h.WorkOrders.DispatchRecipe("Recipe-A", "alice");
        Assert.All(h.WorkOrders.Checklist!.Steps, step => Assert.Equal(RecipeDispatchStepState.Pending, step.State));
        h.WorkOrders.UpdateChecklistStep(RecipeDispatchStepKind.Verify, RecipeDispatchStepState.Passed, "ok");

        var verify = h.WorkOrders.Checklist!.Get(RecipeDispatchStepKind.Verify);
        Assert.Equal((RecipeDispatchStepState.Passed, "ok"), (verify.State, verify.Detail));
        Assert.Equal(2, events.Count);
        Assert.Equal("Recipe-A", events[^1].Checklist!.RecipeName);
    }

    [Fact]
    public async Task ARestartGetsTheLedgerBack()
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync();
        // Sets one of each kind of ledger state before the restart so that each can be checked
        // afterwards.
        h.WorkOrders.SetMaterialLoaded(true);
        h.WorkOrders.AdvanceStage(InProcess);
        h.WorkOrders.SetLotProcessParameter("temperature", "180");
        h.WorkOrders.DispatchRecipe("Recipe-A", "alice");
        h.WorkOrders.UpdateChecklistStep(RecipeDispatchStepKind.Verify, RecipeDispatchStepState.Passed);
        h.WorkOrders.RecordScan("ST-1", "SN-1", success: false);

        await using var again = h.Restart();

        var ledger = again.WorkOrders;
        Assert.Equal(("WO-1", true, InProcess), (ledger.CurrentWorkOrder!.WorkOrderId, ledger.IsMaterialLoaded, ledger.CurrentLot!.Stage));
        Assert.Equal(InProcess, ((LotStageStateMachine)again.Host.StateMachines.Find("Production.LotStage.LOT-1")!).State);
        Assert.Equal(RecipeDispatchStepState.Passed, ledger.Checklist!.Get(RecipeDispatchStepKind.Verify).State);
        // The failed scan is restored as today's, giving one scan and one error.
        Assert.Equal((1, 1, "SN-1"), (ledger.ScanStation.TodayCount, ledger.ScanStation.ErrorCount, ledger.ScanStation.LastScan!.SerialNumber));
        // Completing after the restart archives the trace and the parameters recorded before it.
        await ledger.CompleteWorkOrderAsync();
        var record = Assert.Single(await again.Host.Resolve<ILotHistoryStore>().QueryAsync(DateTime.Today.AddDays(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal([Waiting, InProcess], record.StageTrace.Select(entry => entry.Stage));
        Assert.Equal("180", record.ProcessParameters["temperature"]);
    }

    [Fact]
    public async Task ScanCountsSavedOnAnEarlierDayRestartAtZero()
    {
        await using var h = Harness.Create();
        h.WorkOrders.RecordScan("ST-1", "SN-1", success: false);
        var path = h.StatePath("work-order-state.json");
        var snapshot = JObject.Parse(File.ReadAllText(path));
        // Back-dating the count date makes the saved counts belong to an earlier day.
        snapshot["ScanCountDate"] = DateTime.Today.AddDays(-1);
        File.WriteAllText(path, snapshot.ToString());

        await using var again = h.Restart();

        var station = again.WorkOrders.ScanStation;
        // The counts restart at zero, but the last scan is kept.
        Assert.Equal((0, 0, "SN-1"), (station.TodayCount, station.ErrorCount, station.LastScan!.SerialNumber));
    }

    [Theory]
    [InlineData("\"SchemaVersion\": 3", "\"SchemaVersion\": 2")]
    [InlineData("{", "{ broken")]
    public async Task AnotherSchemaOrABrokenSnapshotStartsAnEmptyLedgerWithAWarning(string text, string replacement)
    {
        await using var h = Harness.Create();
        await h.StartWorkOrderAsync();
        var path = h.StatePath("work-order-state.json");
        // Rewrites the saved ledger either to another schema version or to malformed JSON.
        File.WriteAllText(path, File.ReadAllText(path).Replace(text, replacement));

        await using var again = h.Restart();

        Assert.Null(again.WorkOrders.CurrentWorkOrder);
        Assert.Null(again.WorkOrders.CurrentLot);
        // The restore failure is logged as a WARN line containing the expected failure text.
        Assert.Contains(again.Host.Log.Lines, line => line.StartsWith("WARN") && line.Contains("快照恢复失败"));
    }
}
