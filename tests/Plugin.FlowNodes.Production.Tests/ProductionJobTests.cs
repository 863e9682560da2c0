using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Plugin.FlowNodes.Production.Persistence;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Equipment.States;
using SDM.Host;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Process.Models;

namespace Plugin.FlowNodes.Production.Tests;

public sealed class ProductionJobTests
{
    /// <summary>
    /// Static query window from one hour before to one hour after the class loads, wide enough to
    /// include any run the tests make.
    /// </summary>
    private static readonly DateTimeOffset From = DateTimeOffset.Now.AddHours(-1);
    private static readonly DateTimeOffset To = DateTimeOffset.Now.AddHours(1);

    [Fact]
    public async Task AJobRunsToCompletionEveryChangeIsProjectedAndItsHistoryReadsCompleted()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        var changes = 0;
        h.Operator.StateChanged += (_, _) => changes++;

        // RunAsync is not awaited yet, because it completes only after the flow finishes; the test
        // must first wait for Running and call Finish.
        var run = h.Entry.RunAsync(Harness.Job());
        await h.WaitRunningAsync("JOB-1");
        h.Host.Flow.Finish(success: true);
        var result = await run;

        Assert.Equal((true, ProdJobStatus.Completed), (result.Accepted, result.Status));
        Assert.Equal(h.Host.Flow.Current!.FlowRunId, result.FlowRunId);
        Assert.Equal(h.Host.Process.GetExecution("CH-1")!.Run!.ProcessRunId, result.ProcessRunId);
        // Each status change is projected once and in order, and the operator control raises
        // StateChanged for each of the four.
        Assert.Equal(["Accepted", "Bound", "Running", "Completed"], h.Host.Projections.Projections.Select(p => p.Status));
        Assert.Equal(4, changes);
        var history = h.Host.Resolve<IProductionHistoryQueryService>();
        var row = Assert.Single(await history.QueryRunsAsync(new(From, To)));
        Assert.Equal(("Completed", 2, 2, 0), (row.Status, row.CompletedQuantity, row.GoodQuantity, row.DefectQuantity));
        Assert.NotNull(row.EndedAt);
        Assert.All(await history.GetUnitsAsync("JOB-1"), unit => Assert.Equal("Completed", unit.Result));

        // Sending the same job after completion returns the stored result without starting a new
        // flow, as the unchanged FlowRunId shows.
        var replay = await h.Entry.RunAsync(Harness.Job());
        Assert.Equal(result, replay);
        Assert.Equal(result.FlowRunId, h.Host.Flow.Current.FlowRunId);
    }

    [Fact]
    public async Task AFailedFlowRejectsTheJobWithTheFlowsError()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();

        var run = h.Entry.RunAsync(Harness.Job());
        await h.WaitRunningAsync("JOB-1");
        h.Host.Flow.Finish(success: false, "vacuum lost");
        var result = await run;

        Assert.Equal((false, ProdJobStatus.Rejected, "PROD.STATE_FLOW_FAILED", "vacuum lost"),
            (result.Accepted, result.Status, result.ReasonCode, result.Reason));
    }

    [Fact]
    public async Task APreparedJobWaitsARepeatReplaysItAndAnotherPayloadConflicts()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();

        // Prepare accepts and stores the job without starting a flow; the third call reuses JOB-1
        // with one unit instead of two, so its payload differs.
        var prepared = await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare));
        var repeat = await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare));
        var conflict = await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare, units: 1));

        Assert.Equal((true, ProdJobStatus.Accepted), (prepared.Accepted, prepared.Status));
        Assert.Equal(prepared, repeat);
        Assert.Null(h.Host.Flow.Current);
        Assert.Equal((false, "PROD.JOB.IDEMPOTENCY_CONFLICT"), (conflict.Accepted, conflict.ReasonCode));
        Assert.Equal(ProdJobStatus.Accepted, h.Store.Get("JOB-1")!.Status);
    }

    [Theory]
    [InlineData("PROD.REQUEST_INVALID")]
    [InlineData("PROD.ITEM_INVALID")]
    [InlineData("PROD.ITEM_DUPLICATE")]
    [InlineData("PROD.WORK_ORDER_NOT_ACTIVE")]
    [InlineData("PROD.WORK_ORDER_MISMATCH")]
    [InlineData("PROD.LOT_MISMATCH")]
    public async Task AnInvalidRequestIsRefusedBeforeAcceptance(string code)
    {
        await using var h = Harness.Create().WithEquipment();
        // Only the not-active case skips starting the work order, so every other case has an
        // active WO-1 and LOT-1 to fail against.
        if (code != "PROD.WORK_ORDER_NOT_ACTIVE") await h.StartWorkOrderAsync();
        var job = Harness.Job();
        // Each case breaks one field of an otherwise valid job; the duplicate case puts both items
        // on slot 2 while also changing the second item's LoadPortKey, and it must still be
        // reported as a duplicate.
        job = code switch
        {
            "PROD.REQUEST_INVALID" => job with { CorrelationId = " " },
            "PROD.ITEM_INVALID" => job with { Items = [job.Items[0] with { ExpectedType = "" }] },
            "PROD.ITEM_DUPLICATE" => job with
            {
                Items = [job.Items[0] with { Unit = job.Items[0].Unit with { SlotNo = 2 } },
                    job.Items[1] with { Unit = job.Items[1].Unit with { LoadPortKey = "lp1" } }]
            },
            "PROD.WORK_ORDER_MISMATCH" => job with { WorkOrderId = "WO-X" },
            "PROD.LOT_MISMATCH" => job with { LotId = "LOT-X" },
            _ => job,
        };

        var result = await h.Entry.RunAsync(job);

        Assert.Equal((false, ProdJobStatus.Rejected, code), (result.Accepted, result.Status, result.ReasonCode));
        // Refusals at this stage are not stored, unlike the equipment rejections in the next test.
        Assert.Null(h.Store.Get("JOB-1"));
        Assert.Null(h.Host.Flow.Current);
    }

    [Theory]
    [InlineData("PROCESS.RECIPE_NOT_FOUND")]
    [InlineData("PROD.ACTIVATION_MISSING")]
    [InlineData("PROD.CHAMBER_KEY_MISSING")]
    [InlineData("PROD.FLOW_BINDING_MISSING")]
    public async Task AStartTheEquipmentCannotServeIsRejected(string code)
    {
        // WithEquipment is not used here: each case sets up everything except the one thing named
        // by its code.
        await using var h = Harness.Create();
        if (code != "PROD.ACTIVATION_MISSING") h.Host.Activation.Activate(Guid.NewGuid());
        // In the binding case the flow is bound to Idle only, so there is no flow for Running.
        var state = code == "PROD.FLOW_BINDING_MISSING" ? EquipmentState.Idle : EquipmentState.Running;
        h.Host.Bindings.Bind("SNAP-1", new Dictionary<EquipmentState, string> { [state] = "FLOW-1" });
        if (code != "PROCESS.RECIPE_NOT_FOUND") h.Host.Recipes.Add(Harness.RecipeId, 1, "Recipe-A");
        if (code != "PROD.CHAMBER_KEY_MISSING") h.Host.Preparer.MapChamber("EQ-1", "CH-1");
        await h.StartWorkOrderAsync();

        var result = await h.Entry.RunAsync(Harness.Job());

        Assert.Equal((false, ProdJobStatus.Rejected, code), (result.Accepted, result.Status, result.ReasonCode));
        // These rejections are stored in the job store as Rejected, but no flow is started.
        Assert.Equal(ProdJobStatus.Rejected, h.Store.Get("JOB-1")!.Status);
        Assert.Null(h.Host.Flow.Current);
    }

    [Fact]
    public async Task ASecondJobIsBusyWhileOneRuns()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        var run = h.Entry.RunAsync(Harness.Job("JOB-1"));
        await h.WaitRunningAsync("JOB-1");

        // While JOB-1 runs, a second job is refused as BUSY and not stored, and JOB-1 still
        // completes afterwards.
        var busy = await h.Entry.RunAsync(Harness.Job("JOB-2"));

        Assert.Equal((false, "PROD.JOB.BUSY"), (busy.Accepted, busy.ReasonCode));
        Assert.Null(h.Store.Get("JOB-2"));
        h.Host.Flow.Finish(success: true);
        Assert.Equal(ProdJobStatus.Completed, (await run).Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StoppingOrAbortingARunSettlesItStoppedAndReplaysByCommandId(bool abort)
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        var run = h.Entry.RunAsync(Harness.Job());
        await h.WaitRunningAsync("JOB-1");
        // Stop and abort share control id CTL-1, so the test can check a replay, a kind conflict
        // and a job conflict under one id.
        Task<ProdResult> Control(bool asAbort, string jobId = "JOB-1") => asAbort
            ? h.Entry.AbortAsync(jobId, "CTL-1", "COR-JOB-1")
            : h.Entry.StopAsync(jobId, "CTL-1", "COR-JOB-1");

        var control = await Control(abort);

        Assert.Equal((true, ProdJobStatus.Stopped), (control.Accepted, control.Status));
        Assert.Equal(ProdJobStatus.Stopped, (await run).Status);
        // The job settles as Stopped either way, but the flow and the chamber process keep the
        // difference between Aborted and Stopped.
        Assert.Equal(abort ? StateFlowRunStatus.Aborted : StateFlowRunStatus.Stopped, h.Host.Flow.Current!.Status);
        Assert.Equal(abort ? ProcessStatus.Aborted : ProcessStatus.Stopped, h.Host.Process.GetExecution("CH-1")!.Status);
        // The same control sent again replays its result; the other kind, or another job under
        // CTL-1, is an idempotency conflict.
        Assert.Equal(control, await Control(abort));
        Assert.Equal("PROD.CONTROL.IDEMPOTENCY_CONFLICT", (await Control(!abort)).ReasonCode);
        Assert.Equal("PROD.CONTROL.IDEMPOTENCY_CONFLICT", (await Control(abort, "JOB-2")).ReasonCode);
    }

    [Fact]
    public async Task AStopIssuedAsProductionStartsStopsTheFlow()
    {
        var flow = new StopAtStartFlow();
        await using var h = Harness.Create(flow).WithEquipment();
        // Host is set after Create because the runner needs the host that is built from this
        // module.
        flow.Host = h.Host;
        await h.StartWorkOrderAsync();

        var run = h.Entry.RunAsync(Harness.Job());
        // The Stop task is created inside StartProductionAsync, so it was issued while production
        // was starting.
        var stop = await flow.Stop!;

        Assert.Equal(StateFlowRunStatus.Stopped, h.Host.Flow.Current!.Status);
        Assert.Equal((ProdJobStatus.Stopped, ProdJobStatus.Stopped), (stop.Status, (await run).Status));
    }

    [Fact]
    public async Task AControlOnAFinishedJobReturnsItsStatusWithoutAMachineCall()
    {
        // CompletedJobAsync returns a harness whose JOB-1 has finished successfully.
        await using var h = await CompletedJobAsync();

        // A new control id on a finished job is accepted and answers Completed, and the flow and
        // process stay Completed.
        var result = await h.Entry.AbortAsync("JOB-1", "CTL-9", "COR-JOB-1");

        Assert.Equal((true, ProdJobStatus.Completed), (result.Accepted, result.Status));
        Assert.Equal(StateFlowRunStatus.Completed, h.Host.Flow.Current!.Status);
        Assert.Equal(ProcessStatus.Completed, h.Host.Process.GetExecution("CH-1")!.Status);
    }

    [Fact]
    public async Task AScannedSerialBindsOnceInTheStoreAndTheHistoryAndIsRecorded()
    {
        await using var h = await CompletedJobAsync();
        var trace = h.Host.Resolve<IProductionUnitTraceService>();
        var history = h.Host.Resolve<IProductionHistoryQueryService>();

        // The padded unit id still binds unit JOB-1-U1, and the identical second call is a repeat
        // that must not throw.
        await trace.BindScannedSerialNumberAsync(" JOB-1-U1 ", "SCAN-1", "ST-1", DateTimeOffset.Now);
        await trace.BindScannedSerialNumberAsync("JOB-1-U1", "SCAN-1", "ST-1", DateTimeOffset.Now);

        Assert.Equal("SCAN-1", h.Store.Get("JOB-1")!.Command!.Items[0].Unit.ScannedSerialNumber);
        Assert.Equal("SCAN-1", (await history.GetUnitsAsync("JOB-1"))[0].ScannedSerialNumber);
        Assert.Equal(("ST-1", "SCAN-1"), (h.WorkOrders.ScanStation.LastScan!.TrackId, h.WorkOrders.ScanStation.LastScan.SerialNumber));
        // Each row breaks one rule: a second serial for an already bound unit, an already bound
        // serial for another unit, and an unknown unit.
        foreach (var (unit, serial, code) in new[]
                 {
                     ("JOB-1-U1", "SCAN-2", "PROD.UNIT.SCANNED_SERIAL_CONFLICT"),
                     ("JOB-1-U2", "SCAN-1", "PROD.UNIT.SCANNED_SERIAL_DUPLICATE"),
                     ("NO-UNIT", "SCAN-3", "PROD.UNIT.NOT_FOUND"),
                 })
        {
            var refused = await Assert.ThrowsAsync<ProdJobStoreException>(() =>
                trace.BindScannedSerialNumberAsync(unit, serial, "ST-1", DateTimeOffset.Now));
            Assert.Equal(code, refused.Code);
        }
        // The refused duplicate leaves unit two unbound in the history.
        Assert.Null((await history.GetUnitsAsync("JOB-1"))[1].ScannedSerialNumber);
    }

    [Fact]
    public async Task HistoryFindsARunByRangeLotJobAndSerialAndListsItsUnitsBySlot()
    {
        await using var h = await CompletedJobAsync(units: 3);
        await h.Host.Resolve<IProductionUnitTraceService>().BindScannedSerialNumberAsync("JOB-1-U2", "SCAN-2", "ST-1", DateTimeOffset.Now);
        var history = h.Host.Resolve<IProductionHistoryQueryService>();

        // One run is found by time window alone, by lot, by job, by the original serial
        // SN-JOB-1-3, and by the scanned serial bound to unit 2.
        foreach (var query in new ProductionHistoryQuery[]
                 {
                     new(From, To), new(From, To, LotId: "LOT-1"), new(From, To, JobId: "JOB-1"),
                     new(From, To, SerialNumber: "SN-JOB-1-3"), new(From, To, SerialNumber: "SCAN-2"),
                 })
            Assert.Equal("JOB-1", Assert.Single(await history.QueryRunsAsync(query)).JobId);
        Assert.Empty(await history.QueryRunsAsync(new(From, To, LotId: "LOT-X")));
        // A window ending at From lies before the run and finds nothing.
        Assert.Empty(await history.QueryRunsAsync(new(From.AddHours(-2), From)));
        Assert.Equal([1, 2, 3], (await history.GetUnitsAsync("JOB-1")).Select(unit => unit.SlotNo));
    }

    [Theory]
    [InlineData("Start")]
    [InlineData("Status")]
    public async Task AJobThatCannotBeProvenFinishedComesBackRecoveryRequired(string leftAs)
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        // Prepare stores JOB-1 as Accepted without a flow; the file edit then fakes either a start
        // request or a Running status that the restarted host cannot confirm.
        await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare));
        var path = h.StatePath("jobs.json");
        var snapshot = JObject.Parse(File.ReadAllText(path));
        var record = snapshot["Jobs"]!["JOB-1"]!;
        // Enums are stored as integers in the snapshot, so the edits write numeric values.
        if (leftAs == "Start") record["Command"]!["Start"] = (int)ProdStart.Yes;
        else record["Status"] = (int)ProdJobStatus.Running;
        File.WriteAllText(path, snapshot.ToString());

        await using var again = h.Restart();

        var job = again.Store.Get("JOB-1")!;
        Assert.Equal((ProdJobStatus.RecoveryRequired, "Unknown", "PROD.RESTART.RECOVERY_REQUIRED"),
            (job.Status, job.MaterialStatus, job.ReasonCode));
    }

    [Fact]
    public async Task ABrokenJobStoreFaultsAndRefusesNewJobs()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        // Malformed JSON in the job snapshot makes the restarted host fault its store.
        File.WriteAllText(h.StatePath("jobs.json"), "{ broken");

        await using var again = h.Restart();
        // Equipment is set up on the new host so that only the faulted store can refuse the job.
        again.WithEquipment();
        var result = await again.Entry.RunAsync(Harness.Job());

        Assert.Equal((false, ProdJobStatus.RecoveryRequired, "PROD.STORE.FAULTED"), (result.Accepted, result.Status, result.ReasonCode));
        Assert.Null(again.Host.Flow.Current);
    }

    [Fact]
    public async Task ARecipeSelectionRaisesStateChanged()
    {
        await using var h = Harness.Create();
        var changes = 0;
        h.Operator.StateChanged += (_, _) => changes++;

        h.Host.Recipes.Add(Harness.RecipeId, 1, "Recipe-A");
        h.Host.Recipes.Select(Harness.RecipeId, 1);

        // Adding and then selecting a recipe raises StateChanged exactly once in total.
        Assert.Equal(1, changes);
    }

    /// <summary>
    /// ProductionModule with the host's flow behind a runner that issues an operator Stop of JOB-1
    /// the moment production is asked to start.
    /// </summary>
    private sealed class StopAtStartFlow : IModule, IStateFlowRunner
    {
        /// <summary>
        /// Wraps the real module, so the host gets all of its registrations plus this runner.
        /// </summary>
        private readonly ProductionModule _module = new();
        /// <summary>
        /// Set by the test after the harness is built; the runner members dereference it.
        /// </summary>
        public PlatformHost? Host;
        /// <summary>
        /// Holds the Stop task issued from StartProductionAsync, for the test to await.
        /// </summary>
        public Task<ProdResult>? Stop;

        public void RegisterTypes(IContainerRegistry registry)
        {
            // The real module registers first, and then this instance is registered as the
            // IStateFlowRunner singleton, so production starts go through it.
            _module.RegisterTypes(registry);
            ((IContainerExtension)registry).Register(ServiceDescriptor.Singleton<IStateFlowRunner>(this));
        }

        public void OnInitialized(IContainerProvider provider) => _module.OnInitialized(provider);

        public Task<StateFlowRunResult> StartProductionAsync(ProductionStartContext context, CancellationToken ct = default)
        {
            // The Stop is issued before delegating, so it arrives while production is starting;
            // its task is stored, not awaited.
            Stop = Host!.Resolve<IProdEntry>().StopAsync("JOB-1", "CTL-1", "COR-JOB-1");
            return Host.Flow.StartProductionAsync(context, ct);
        }

        public Task<StateFlowRunResult> StopProductionAsync(CancellationToken ct = default) => Host!.Flow.StopProductionAsync(ct);
        public Task<StateFlowRunResult> AbortProductionAsync(CancellationToken ct = default) => Host!.Flow.AbortProductionAsync(ct);
        public Task<StateFlowRunResult> PauseProductionAsync(CancellationToken ct = default) => Host!.Flow.PauseProductionAsync(ct);
        public Task<StateFlowRunResult> ResumeProductionAsync(CancellationToken ct = default) => Host!.Flow.ResumeProductionAsync(ct);
        public Task<StateFlowRunResult> ResetProductionAsync(CancellationToken ct = default) => Host!.Flow.ResetProductionAsync(ct);
    }

    /// <summary>
    /// The caller owns the returned harness and must dispose it; the tests do so with await using.
    /// </summary>
    private static async Task<Harness> CompletedJobAsync(int units = 2)
    {
        var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        var run = h.Entry.RunAsync(Harness.Job(units: units));
        await h.WaitRunningAsync("JOB-1");
        h.Host.Flow.Finish(success: true);
        await run;
        return h;
    }
}
