/*
 * Drives the production operator's commands against the harness host: Start runs a prepared job or
 * builds a routine one from mapped load-port slots, missing prerequisites or gate locks refuse a
 * command with a reason code, and Stop, Pause, Resume and Reset act on the running flow. Tests
 * that start a run finish the host flow themselves, so each test controls when the job ends.
 */
using Newtonsoft.Json.Linq;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;

namespace Plugin.FlowNodes.Production.Tests;

public sealed class OperatorTests
{
    [Fact]
    public async Task StartRunsThePreparedJobWithTheOperator()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare));

        // Kept as a task and awaited only after the flow is finished; the padded operator name is
        // expected back trimmed as alice.
        var start = h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Start, CommandSource.Remote, " alice "));
        await h.WaitRunningAsync("JOB-1");
        // The flow context is captured while the run is live, before Finish ends it.
        var production = h.Host.Flow.LastContext!.Production;
        h.Host.Flow.Finish(success: true);
        var result = await start;

        Assert.Equal(("JOB-1", "alice", "Remote"), (production.JobId, production.StartedBy, production.StartSource));
        Assert.True(result.Success);
        Assert.Equal(ProdJobStatus.Completed, h.Store.Get("JOB-1")!.Status);
    }

    [Fact]
    public async Task StartWithoutAPreparedJobMakesARoutineJobFromTheLoadPorts()
    {
        await using var h = Harness.Create().WithEquipment();
        // Slots are mapped out of order and on a lower-case port name, yet the serials below come
        // out numbered 01 then 02 under an upper-case LP1 prefix.
        h.Host.LoadPorts.MapSlot("lp1", 2);
        h.Host.LoadPorts.MapSlot("lp1", 1);

        var start = h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Start, CommandSource.Local, "bob"));
        await h.WaitRunningAsync();
        var job = h.Store.GetLatest()!.Command!;
        h.Host.Flow.Finish(success: true);
        var result = await start;

        Assert.Matches(@"^JOB-\d{8}-\d{9}-001$", job.JobId);
        // Work order and lot IDs reuse the job ID's suffix: JOB-x gives WO-x and LOT-x, since
        // [3..] keeps the leading dash.
        Assert.Equal(("WO" + job.JobId[3..], "LOT" + job.JobId[3..]), (job.WorkOrderId, job.LotId));
        // The current work order is named after the selected recipe, and its lot plans one unit
        // per mapped slot, here 2.
        Assert.Equal((job.WorkOrderId, "Recipe-A", job.LotId, 2),
            (h.WorkOrders.CurrentWorkOrder!.WorkOrderId, h.WorkOrders.CurrentWorkOrder.ProductName, h.WorkOrders.CurrentLot!.LotId, h.WorkOrders.CurrentLot.PlannedQuantity));
        Assert.Collection(job.Items,
            item => Assert.Matches(@"^LP1-\d{17}-01$", item.Unit.GeneratedSerialNumber),
            item => Assert.Matches(@"^LP1-\d{17}-02$", item.Unit.GeneratedSerialNumber));
        Assert.Equal((Harness.RecipeId, 1, "EQ-1", "Production", ProdStart.Yes, "bob", "Local"),
            (job.RecipeId, job.RecipeVersionNo, job.EquipmentRef, job.CapabilityRef, job.Start, job.StartedBy, job.StartSource));
        Assert.True(result.Success);
        Assert.Equal(ProdJobStatus.Completed, h.Store.Get(job.JobId)!.Status);
    }

    [Theory]
    [InlineData("PROD.AUTO_JOB.NO_MATERIAL")]
    [InlineData("PROD.ACTIVATION_MISSING")]
    [InlineData("PROD.RECIPE_NOT_SELECTED")]
    public async Task AStartWithoutWhatARoutineJobNeedsIsRejected(string code)
    {
        await using var h = Harness.Create();
        // Each case leaves out exactly one prerequisite, the one matching its expected code, while
        // the equipment part is always present.
        if (code != "PROD.ACTIVATION_MISSING") h.Host.Activation.Activate(Guid.NewGuid());
        h.Host.Recipes.Add(Harness.RecipeId, 1, "Recipe-A");
        if (code != "PROD.RECIPE_NOT_SELECTED") h.Host.Recipes.Select(Harness.RecipeId, 1);
        if (code != "PROD.AUTO_JOB.NO_MATERIAL") h.Host.LoadPorts.MapSlot("LP1", 1);
        h.Host.Parts.AddPart("EQ-1", isEquipment: true);

        var result = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Start, CommandSource.Local, "bob"));

        Assert.Equal((false, code), (result.Success, result.ReasonCode));
        // A refused start must leave nothing behind: no work order, no stored job and no flow.
        Assert.Null(h.WorkOrders.CurrentWorkOrder);
        Assert.Null(h.Store.GetLatest());
        Assert.Null(h.Host.Flow.Current);
    }

    [Fact]
    public async Task CommandsThatCannotRunAreRefusedWithTheirReasonAndBlocked()
    {
        await using var h = Harness.Create();
        // No recipe is selected in this harness, so Reset is refused for that reason, while Pause
        // is refused by this gate lock with its text as the reason.
        h.Host.Gate.Lock(OperationCommand.Pause, "door open");

        foreach (var (command, reason) in new[]
                 {
                     (ProductionOperatorCommand.Stop, "当前没有运行中的生产 Job。"),
                     (ProductionOperatorCommand.Reset, "整机复位未执行：尚未选择配方，请先在运行页选定配方后再复位。"),
                     (ProductionOperatorCommand.Pause, "door open"),
                 })
        {
            Assert.False(h.Operator.CanExecute(command, CommandSource.Local, out var refused));
            Assert.Equal(reason, refused);
            // ExecuteAsync must refuse with the same text CanExecute gave, under a single blocked
            // reason code.
            var result = await h.Operator.ExecuteAsync(new(command, CommandSource.Local));
            Assert.Equal((false, reason, "PROD.OPERATOR.BLOCKED"), (result.Success, result.Message, result.ReasonCode));
        }
        Assert.Null(h.Host.Flow.Current);
    }

    [Fact]
    public async Task StopStopsTheRunningJobWithAFreshCommandIdEachTime()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();

        foreach (var jobId in new[] { "JOB-1", "JOB-2" })
        {
            var run = h.Entry.RunAsync(Harness.Job(jobId));
            await h.WaitRunningAsync(jobId);
            var stop = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Stop, CommandSource.Local, "bob"));
            Assert.Equal((true, ProdJobStatus.Stopped), (stop.Success, (await run).Status));
        }

        // Each stop is recorded under its own key in the Controls object of jobs.json, so two
        // entries show the second stop took a new OP-STOP- id.
        var controls = JObject.Parse(File.ReadAllText(h.StatePath("jobs.json")))["Controls"]!
            .Children<JProperty>().Select(control => control.Name).ToArray();
        Assert.Equal(2, controls.Length);
        Assert.All(controls, id => Assert.StartsWith("OP-STOP-", id));
    }

    [Fact]
    public async Task PauseAndResumeMoveTheFlow()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        var run = h.Entry.RunAsync(Harness.Job());
        await h.WaitRunningAsync("JOB-1");

        var pause = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Pause, CommandSource.Local));
        // Pause and Resume are checked against the host flow's status, not just the command
        // result.
        Assert.Equal((true, "生产已暂停。", StateFlowRunStatus.Paused), (pause.Success, pause.Message, h.Host.Flow.Current!.Status));
        var resume = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Resume, CommandSource.Local));
        Assert.Equal((true, "生产已恢复。", StateFlowRunStatus.Running), (resume.Success, resume.Message, h.Host.Flow.Current!.Status));

        h.Host.Flow.Finish(success: true);
        Assert.Equal(ProdJobStatus.Completed, (await run).Status);
    }

    [Fact]
    public async Task ResetSucceedsWithNoRunAndFailsWhileOneIsActive()
    {
        await using var h = Harness.Create().WithEquipment();
        var idle = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Reset, CommandSource.Local));
        Assert.Equal((true, "系统已复位。"), (idle.Success, idle.Message));

        await h.StartWorkOrderAsync();
        var run = h.Entry.RunAsync(Harness.Job());
        await h.WaitRunningAsync("JOB-1");
        // A reset while JOB-1 is running must fail rather than interrupt it.
        var busy = await h.Operator.ExecuteAsync(new(ProductionOperatorCommand.Reset, CommandSource.Local));

        Assert.Equal((false, "PROD.RESET.FAILED"), (busy.Success, busy.ReasonCode));
        Assert.Contains("still active", busy.Message);
        // The run is finished and awaited so the test does not dispose the harness with a job
        // still running.
        h.Host.Flow.Finish(success: true);
        await run;
    }
}
