// Plain stand-ins for the platform's equipment side: machine activation, flow bindings, recipes,
// process preparation, process chambers, the state flow engine, the projection sink, the operation
// gate, the device part tree and the load ports. No device or engine runs here: each answers from
// its input and from the state that the host sets through its own methods.
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;

namespace SDM.Host;

public sealed class MachineActivationStandIn : IMachineActivationService
{
    public MachineActivation? ActiveActivation { get; private set; }

    public void Activate(Guid activationId) => ActiveActivation = new MachineActivation(activationId);
}

public sealed class StateFlowBindingStandIn : IStateFlowBindingService
{
    public StateFlowBindingSnapshot? ActiveSnapshot { get; private set; }

    public void Bind(string snapshotId, IReadOnlyDictionary<EquipmentState, string> flowIds) =>
        ActiveSnapshot = new StateFlowBindingSnapshot(snapshotId,
            flowIds.ToDictionary(pair => pair.Key, pair => new StateFlowSlot(pair.Value)));
}

public sealed class RecipeSystemStandIn(IEventAggregator eventBus) : IRecipeSystem
{
    private readonly List<ProcessRecipe> _recipes = new();
    private ProcessRecipe? _selected;

    public string? CurrentRecipeName => _selected?.Name;

    public Guid? CurrentRecipeId => _selected?.RecipeId;

    public int CurrentRecipeVersionNo => _selected?.VersionNo ?? 0;

    public void Add(Guid recipeId, int versionNo, string name) => _recipes.Add(new ProcessRecipe(recipeId, versionNo, name));

    public ProcessRecipe? Find(Guid recipeId, int versionNo) =>
        _recipes.LastOrDefault(recipe => recipe.RecipeId == recipeId && recipe.VersionNo == versionNo);

    public void Select(Guid recipeId, int versionNo)
    {
        _selected = Find(recipeId, versionNo) ?? throw new ArgumentException($"Recipe {recipeId} v{versionNo} is unknown.");
        eventBus.GetEvent<PubSubEvent<RecipeChangedEvent>>().Publish(new RecipeChangedEvent(_selected.Name));
    }
}

public sealed class ProcessStartPreparerStandIn(RecipeSystemStandIn recipes) : IProcessStartPreparer
{
    private readonly Dictionary<string, string> _chambers = new(StringComparer.Ordinal);

    public void MapChamber(string equipmentRef, string chamberKey) => _chambers[equipmentRef] = chamberKey;

    public Task<ProcessStartPreparation> PrepareAsync(ProcessStartPreparationRequest request, CancellationToken cancellationToken = default)
    {
        var recipe = recipes.Find(request.RecipeId, request.RecipeVersionNo);
        if (recipe is null)
            return Task.FromResult(new ProcessStartPreparation(false, null, "PROCESS.RECIPE_NOT_FOUND",
                $"Recipe {request.RecipeId} v{request.RecipeVersionNo} is unknown."));

        var chamberKey = _chambers.GetValueOrDefault(request.EquipmentRef) ?? string.Empty;
        return Task.FromResult(new ProcessStartPreparation(true,
            new ProcessStart(new ProcessBinding(chamberKey), recipe, Array.Empty<string>())));
    }
}

public sealed class ProcessSystemStandIn : IProcessSystem
{
    private readonly Dictionary<string, ProcessExecution> _executions = new(StringComparer.Ordinal);

    public ProcessExecution? GetExecution(string chamberKey)
    {
        lock (_executions) return _executions.GetValueOrDefault(chamberKey);
    }

    public Task StopAsync(string chamberKey, CancellationToken cancellationToken = default)
    {
        SetStatus(chamberKey, ProcessStatus.Stopped);
        return Task.CompletedTask;
    }

    public Task AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken cancellationToken = default)
    {
        SetStatus(chamberKey, ProcessStatus.Aborted);
        return Task.CompletedTask;
    }

    /// <summary>Starts a new execution on the chamber and returns its run id.</summary>
    public Guid Begin(string chamberKey)
    {
        var run = new ProcessRun(Guid.NewGuid());
        lock (_executions) _executions[chamberKey] = new ProcessExecution(run, ProcessStatus.Running);
        return run.ProcessRunId;
    }

    public void SetStatus(string chamberKey, ProcessStatus status)
    {
        lock (_executions)
        {
            if (_executions.TryGetValue(chamberKey, out var execution))
                _executions[chamberKey] = execution with { Status = status };
        }
    }
}

/// <summary>
/// Starts a flow run and a process execution for each production start; the run lasts until the
/// host finishes it (Finish) or it is stopped or aborted.
/// </summary>
public sealed class StateFlowStandIn(ProcessSystemStandIn process) : IStateFlowRunner, IStateFlowRuntimeMonitor
{
    private readonly object _gate = new();
    private TaskCompletionSource<StateFlowRunResult>? _pending;
    private string _chamberKey = string.Empty;

    public StateFlowRun? Current { get; private set; }

    public ProductionStartContext? LastContext { get; private set; }

    public Task<StateFlowRunResult> StartProductionAsync(ProductionStartContext context, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_pending is not null)
                return Task.FromResult(new StateFlowRunResult(false, Error: "A production flow is already running."));

            LastContext = context;
            _chamberKey = context.ProcessStart.Binding.ChamberKey;
            process.Begin(_chamberKey);
            Current = new StateFlowRun(Guid.NewGuid(), StateFlowRunStatus.Running);
            _pending = new TaskCompletionSource<StateFlowRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _pending.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>Ends the active run: Completed on success, else Failed with the error.</summary>
    public void Finish(bool success, string? error = null) =>
        End(success ? StateFlowRunStatus.Completed : StateFlowRunStatus.Failed,
            success ? ProcessStatus.Completed : ProcessStatus.Failed,
            new StateFlowRunResult(success, success ? "Completed" : "Failed", error));

    public Task<StateFlowRunResult> StopProductionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(End(StateFlowRunStatus.Stopped, null, new StateFlowRunResult(false, "Stopped")));

    public Task<StateFlowRunResult> AbortProductionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(End(StateFlowRunStatus.Aborted, null, new StateFlowRunResult(false, "Aborted")));

    public Task<StateFlowRunResult> PauseProductionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Move(StateFlowRunStatus.Running, StateFlowRunStatus.Paused));

    public Task<StateFlowRunResult> ResumeProductionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Move(StateFlowRunStatus.Paused, StateFlowRunStatus.Running));

    public Task<StateFlowRunResult> ResetProductionAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            return Task.FromResult(_pending is null
                ? new StateFlowRunResult(true)
                : new StateFlowRunResult(false, Error: $"Flow run {Current!.FlowRunId} is still active."));
        }
    }

    private StateFlowRunResult End(StateFlowRunStatus flowStatus, ProcessStatus? processStatus, StateFlowRunResult result)
    {
        TaskCompletionSource<StateFlowRunResult>? pending;
        lock (_gate)
        {
            pending = _pending;
            if (pending is null)
                return new StateFlowRunResult(false, Error: "No production flow is running.");

            _pending = null;
            Current = Current! with { Status = flowStatus };
            if (processStatus is { } status)
                process.SetStatus(_chamberKey, status);
        }

        pending.SetResult(result);
        return result;
    }

    private StateFlowRunResult Move(StateFlowRunStatus from, StateFlowRunStatus to)
    {
        lock (_gate)
        {
            if (Current is null || Current.Status != from)
                return new StateFlowRunResult(false, Error: $"The flow is not {from}.");
            Current = Current with { Status = to };
            return new StateFlowRunResult(true, to.ToString());
        }
    }
}

public sealed class ProjectionSinkStandIn(ILogService logger) : IProductionRunProjectionSink
{
    private readonly List<ProductionRunProjection> _projections = new();

    public IReadOnlyList<ProductionRunProjection> Projections
    {
        get { lock (_projections) return _projections.ToArray(); }
    }

    public void Publish(ProductionRunProjection projection)
    {
        lock (_projections) _projections.Add(projection);
        logger.Info($"Projection {projection.JobId} {projection.Status} {projection.ReasonCode}".TrimEnd());
    }
}

public sealed class OperationGateStandIn : IOperationGate
{
    private readonly Dictionary<OperationCommand, string> _locks = new();

    public void Lock(OperationCommand command, string reason) => _locks[command] = reason;

    public void Unlock(OperationCommand command) => _locks.Remove(command);

    public OperationDecision CanExecute(OperationCommand command, CommandSource source) =>
        _locks.TryGetValue(command, out var reason) ? new OperationDecision(false, reason) : new OperationDecision(true, string.Empty);
}

public sealed class DevicePartTreeStandIn : IDevicePartTree
{
    private readonly List<(string PartId, bool IsEquipment)> _parts = new();

    public string? EquipmentId => _parts.Where(part => part.IsEquipment).Select(part => part.PartId).FirstOrDefault();

    public void AddPart(string partId, bool isEquipment = false) => _parts.Add((partId, isEquipment));
}

/// <summary>Offers one candidate per slot that the host has mapped on a load port.</summary>
public sealed class LoadPortAutoJobSource : IProductionAutoJobSource
{
    private readonly List<ProductionAutoUnitCandidate> _slots = new();

    public void MapSlot(string loadPortKey, int slotNo, string? materialRef = null, string expectedType = "Substrate") =>
        _slots.Add(new ProductionAutoUnitCandidate(loadPortKey, slotNo, materialRef, null, null,
            $"{loadPortKey}:{slotNo}", expectedType, new Dictionary<string, string>()));

    public IReadOnlyList<ProductionAutoUnitCandidate> GetUnitCandidates() =>
        _slots.OrderBy(slot => slot.LoadPortKey, StringComparer.Ordinal).ThenBy(slot => slot.SlotNo).ToArray();
}
