using Plugin.FlowNodes.Production;
using Plugin.FlowNodes.Production.Persistence;
using Prism.Modularity;
using SDM.Eqp3C.Abstractions;
using SDM.Eqp3C.Models;
using SDM.Equipment.States;
using SDM.Host;
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Production.Tests;

/// <summary>The host stand-in on a temporary data folder with ProductionModule loaded.</summary>
internal sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// Fixed recipe id shared by WithEquipment and Job, so a built job always names the recipe that
    /// WithEquipment adds and selects at version 1.
    /// </summary>
    public static readonly Guid RecipeId = Guid.Parse("6f1c1a52-5d2e-4c4e-9a57-0a5f1d1b7c11");

    /// <summary>
    /// True only for harnesses made by Create; DisposeAsync deletes the folder only then, so
    /// disposing a restarted harness never removes the shared data folder.
    /// </summary>
    private readonly bool _ownsFolder;

    private Harness(string folder, bool ownsFolder, IModule? module = null)
    {
        Folder = folder;
        _ownsFolder = ownsFolder;
        // The host is built on the folder before the module is loaded; a null module means the
        // plain ProductionModule.
        Host = new PlatformHost(folder);
        Host.Load(module ?? new ProductionModule());
    }

    public string Folder { get; }
    public PlatformHost Host { get; }
    /// <summary>
    /// These are resolved from the host on every access rather than cached.
    /// </summary>
    public IWorkOrderService WorkOrders => Host.Resolve<IWorkOrderService>();
    public IProdEntry Entry => Host.Resolve<IProdEntry>();
    public IProductionOperatorControl Operator => Host.Resolve<IProductionOperatorControl>();
    public ProdJobStore Store => Host.Resolve<ProdJobStore>();

    /// <summary>A new host on a new folder, loading ProductionModule or a module that wraps it.</summary>
    public static Harness Create(IModule? module = null) =>
        new(Path.Combine(Path.GetTempPath(), "prod-tests-" + Guid.NewGuid().ToString("N")), true, module);

    /// <summary>A new host on the same data folder, as after a restart.</summary>
    public Harness Restart() => new(Folder, false);

    /// <summary>
    /// Location of the module's persisted snapshots, e.g. StatePath("jobs.json") gives
    /// Folder/State/production/jobs.json; tests edit these files and then call Restart to exercise
    /// loading.
    /// </summary>
    public string StatePath(string file) => Path.Combine(Folder, "State", "production", file);

    /// <summary>Activation, a Running flow binding, a selected recipe and a mapped chamber.</summary>
    public Harness WithEquipment()
    {
        Host.Activation.Activate(Guid.NewGuid());
        // Only the Running state is bound to a flow; the rejection test for a missing binding
        // binds Idle instead.
        Host.Bindings.Bind("SNAP-1", new Dictionary<EquipmentState, string> { [EquipmentState.Running] = "FLOW-RUN" });
        Host.Recipes.Add(RecipeId, 1, "Recipe-A");
        Host.Recipes.Select(RecipeId, 1);
        // Maps EQ-1, the equipment key every Job uses, to chamber CH-1, which tests read process
        // executions from.
        Host.Preparer.MapChamber("EQ-1", "CH-1");
        Host.Parts.AddPart("EQ-1", isEquipment: true);
        return this;
    }

    public Task StartWorkOrderAsync(string workOrderId = "WO-1", string lotId = "LOT-1", int planned = 2) =>
        WorkOrders.StartWorkOrderAsync(
            new WorkOrder { WorkOrderId = workOrderId, ProductName = "Widget", PlannedQuantity = planned },
            new ProductionLot { LotId = lotId, PlannedQuantity = planned, StartTime = DateTime.Now });

    /// <summary>
    /// Items get slots 1 to units with ids derived from jobId, e.g. Job("JOB-1", units: 2) yields
    /// units JOB-1-U1 and JOB-1-U2 with serials SN-JOB-1-1 and SN-JOB-1-2 on LP1, plus CMD-JOB-1
    /// and COR-JOB-1. Equal arguments give equal payloads, which the replay tests rely on.
    /// </summary>
    public static ProdJob Job(string jobId = "JOB-1", ProdStart start = ProdStart.Yes, int units = 2,
        string workOrderId = "WO-1", string lotId = "LOT-1") =>
        new($"CMD-{jobId}", jobId, $"COR-{jobId}", workOrderId, lotId, RecipeId, 1, "EQ-1", "Production",
            Enumerable.Range(1, units).Select(slot => new ProdJobItem(
                $"SEL-{jobId}-{slot}",
                new ProductionUnitIdentity($"{jobId}-U{slot}", $"SN-{jobId}-{slot}", null, "LP1", slot,
                    $"MAT-{slot}", slot, $"LP1:{slot}", $"LP1:{slot}"),
                "Substrate", new Dictionary<string, string>())).ToArray(),
            new Dictionary<string, string>(), start, "tester", "Local");

    /// <summary>Waits until the flow stand-in runs the job, so the host can finish or stop it.</summary>
    public async Task WaitRunningAsync(string? jobId = null)
    {
        // Polls up to 500 times at 10 ms, about five seconds, then throws; with no jobId it
        // watches the latest stored job.
        for (var tries = 0; tries < 500; tries++)
        {
            var job = jobId is null ? Store.GetLatest() : Store.Get(jobId);
            if (job?.Status == ProdJobStatus.Running) return;
            await Task.Delay(10);
        }
        throw new TimeoutException($"Job {jobId} never ran.");
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        // An IOException during deletion is ignored, which leaves the folder behind.
        if (_ownsFolder)
            try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
