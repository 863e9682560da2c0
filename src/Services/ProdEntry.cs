/*
 * Coordinates production jobs. Job requests are validated and persisted in the job store, the
 * production state flow is started for an accepted job, and operator Start, Stop, Pause, Resume
 * and Reset commands are handled alongside Stop and Abort control commands. One SemaphoreSlim
 * guards the store updates in the run and control paths and the single active-job slot. The flow
 * itself is awaited outside that lock so a Stop or Abort can get in while production runs. Status
 * changes go through Publish, which updates history, pushes a projection and raises StateChanged.
 * A started job goes from Accepted to Running, then ends Completed, Rejected, Stopped or
 * RecoveryRequired when its end state cannot be proven.
 */
using SDM.Eqp3C.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using Prism.Events;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;
using SDM.Equipment.Operation;
using SDM.Equipment.States;
using Plugin.FlowNodes.Production.Persistence;
using SDM.Eqp3C.Models;
namespace Plugin.FlowNodes.Production.Services;


/// <summary>
/// The gate and the active job id are instance fields, so their exclusion holds only among callers
/// that share this one instance.
/// </summary>
[Singleton]
internal sealed class ProdEntry : IProdEntry, IProductionOperatorControl, IProductionUnitTraceService, IDisposable
{
    private readonly IWorkOrderService _workOrders;
    private readonly IProcessStartPreparer _preparer;
    private readonly IProcessSystem _process;
    private readonly IStateFlowRunner _flow;
    private readonly IStateFlowRuntimeMonitor _runtime;
    private readonly ProdJobStore _store;
    private readonly IMachineActivationService _activation;
    private readonly IStateFlowBindingService _bindings;
    private readonly IProductionRunProjectionSink _projection;
    private readonly IOperationGate _operationPolicy;
    private readonly ProductionRunFactory _runFactory;
    private readonly ProductionHistoryStore _history;
    private readonly IDisposable? _recipeChangedSubscription;
    private readonly IRecipeSystem? _recipes;
    /// <summary>
    /// Single-entry async lock. SemaphoreSlim is not reentrant, so no method may wait on it while
    /// the same call chain already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Id of the job whose flow has been started but not yet settled, or null when idle. A request
    /// for a different JobId is rejected with PROD.JOB.BUSY while this is set. A request for the
    /// same id passes through.
    /// </summary>
    private string? _activeJobId;
    /// <summary>
    /// All dependencies except recipes and eventBus are required and throw ArgumentNullException
    /// when null. Without recipes, the Reset recipe check in CanExecute is skipped. Without
    /// eventBus, no recipe subscription is made.
    /// </summary>
    public ProdEntry(IWorkOrderService workOrders, IProcessStartPreparer preparer, IProcessSystem process, IStateFlowRunner flow, ProdJobStore store, IMachineActivationService activation, IStateFlowBindingService bindings, IProductionRunProjectionSink projection, IStateFlowRuntimeMonitor runtimeMonitor, IOperationGate operationPolicy, ProductionRunFactory runFactory, ProductionHistoryStore history, IRecipeSystem? recipes = null, IEventAggregator? eventBus = null)
    {
        _workOrders = workOrders ?? throw new ArgumentNullException(nameof(workOrders));
        _preparer = preparer ?? throw new ArgumentNullException(nameof(preparer));
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _flow = flow ?? throw new ArgumentNullException(nameof(flow));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        _runtime = runtimeMonitor ?? throw new ArgumentNullException(nameof(runtimeMonitor));
        _operationPolicy = operationPolicy ?? throw new ArgumentNullException(nameof(operationPolicy));
        _runFactory = runFactory ?? throw new ArgumentNullException(nameof(runFactory));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _recipes = recipes;
        if (eventBus is not null)
        {
            // A recipe change only raises StateChanged, so listeners re-query CanExecute, whose
            // Reset answer depends on the current recipe name. The token is kept so Dispose can
            // detach it.
            _recipeChangedSubscription = eventBus.GetEvent<PubSubEvent<RecipeChangedEvent>>().Subscribe(_ => {StateChanged?.Invoke(this, EventArgs.Empty);});
        }
    }
    public event EventHandler? StateChanged;
    /// <summary>
    /// Checks its arguments, then writes the trimmed unit and serial binding to both the store and
    /// the history and records a successful scan for the trimmed station. It does not take the
    /// gate. Cancellation is checked once, before any write, and the work itself is synchronous.
    /// </summary>
    public Task BindScannedSerialNumberAsync(string unitId, string scannedSerialNumber, string station, DateTimeOffset observedAt, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(unitId);
        ArgumentException.ThrowIfNullOrWhiteSpace(scannedSerialNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(station);
        cancellationToken.ThrowIfCancellationRequested();
        _store.BindScannedSerialNumber(unitId.Trim(), scannedSerialNumber.Trim());
        _history.BindScannedSerialNumber(unitId.Trim(), scannedSerialNumber.Trim());
        _workOrders.RecordScan(station.Trim(), scannedSerialNumber.Trim(), success: true);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Under the gate, the request is rejected when the store is faulted, a field or item is
    /// invalid, the work order or lot differs from the current one, or another job is active. Only
    /// then is it accepted. A Prepare start ends after acceptance. Any other start releases the
    /// gate first and then runs the job through ExecuteAcceptedAsync.
    /// </summary>
    public async Task<ProdResult> RunAsync(ProdJob command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_store.TryGetFault(out var storeFault)) return Reject(command.JobId, ProdJobStatus.RecoveryRequired, "PROD.STORE.FAULTED", storeFault);
            var invalid = Validate(command);
            if (invalid is not null) return invalid;
            var businessError = ValidateWorkOrder(command);
            if (businessError is not null) return businessError;
            // The same JobId as the active one is allowed past here so a repeated request reaches
            // Accept, which can hand back the existing record.
            if (_activeJobId is not null && !StringComparer.Ordinal.Equals(_activeJobId, command.JobId)) return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.JOB.BUSY", $"Job {_activeJobId} 仍在运行，不能并发启动另一 Job。");
            ProdJobRecord? existing;
            // The SHA-256 of the whole serialized command goes to the store with it. A store
            // exception becomes a Rejected result carrying the store's own code.
            try { existing = _store.Accept(command, Hash(command)); }
            catch (ProdJobStoreException ex) {return Reject(command.JobId, ProdJobStatus.Rejected, ex.Code, ex.Message);}
            // A non-null result is an already existing record. It is published and returned as it
            // stands, and nothing is started again.
            if (existing is not null) { Publish(existing); return ToResult(existing); }
            var accepted = _store.Get(command.JobId)!;
            Publish(accepted);
            if (command.Start == ProdStart.Prepare) return ToResult(accepted);
        }
        finally { _gate.Release(); }
        // Runs after the finally has released the gate, because ExecuteAcceptedAsync waits on the
        // same non-reentrant semaphore and would deadlock if called while it is held.
        return await ExecuteAcceptedAsync(command, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Checked in order: the operation policy, then Stop needs the latest job to be Running (no job
    /// at all also blocks), then Reset needs a selected recipe when a recipe system is present.
    /// Store and invalid-operation exceptions become false with their message instead of
    /// propagating.
    /// </summary>
    public bool CanExecute(ProductionOperatorCommand command, CommandSource source, out string reason)
    {
        try
        {
            var operationDecision = _operationPolicy.CanExecute(command.ToOperationCommand(), source);
            if (!operationDecision.Allowed) { reason = operationDecision.Message; return false; }
            var latest = _store.GetLatest(); if (command == ProductionOperatorCommand.Stop && latest?.Status != ProdJobStatus.Running) { reason = "当前没有运行中的生产 Job。"; return false; }
            if (command == ProductionOperatorCommand.Reset && _recipes is not null && string.IsNullOrWhiteSpace(_recipes.CurrentRecipeName)) { reason = "整机复位未执行：尚未选择配方，请先在运行页选定配方后再复位。"; return false; }
            reason = string.Empty; return true;
        }
        catch (Exception ex) when (ex is ProdJobStoreException or InvalidOperationException) { reason = ex.Message; return false; }
    }

    public async Task<ProductionOperatorResult> ExecuteAsync(ProductionOperatorRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rechecked here so a blocked command returns PROD.OPERATOR.BLOCKED with no side effects.
        // The gate is not held, so state can still change before dispatch.
        if (!CanExecute(request.Command, request.Source, out var blockedReason))
        {
            return new ProductionOperatorResult(false, blockedReason, "PROD.OPERATOR.BLOCKED");
        }

        // Start and Stop go through job records. Pause, Resume and Reset act on the flow directly
        // and leave the job store untouched.
        return request.Command switch
        {
            ProductionOperatorCommand.Start => ToOperatorResult(await StartPreparedAsync(request, cancellationToken).ConfigureAwait(false)),
            ProductionOperatorCommand.Stop => ToOperatorResult(await StopCurrentAsync(request, cancellationToken).ConfigureAwait(false)),
            ProductionOperatorCommand.Pause => await PauseAsync(cancellationToken).ConfigureAwait(false),
            ProductionOperatorCommand.Resume => await ResumeAsync(cancellationToken).ConfigureAwait(false),
            ProductionOperatorCommand.Reset => await ResetAsync(cancellationToken).ConfigureAwait(false),
            _ => new ProductionOperatorResult(false, "不支持的操作员命令。", "PROD.OPERATOR.UNSUPPORTED")
        };
    }

    /// <summary>
    /// The run factory either finds a job to start or builds one. RequiresAcceptance means the job
    /// must first be persisted through Accept. Rejections here carry an empty job id until a job is
    /// known. A store failure in the accept itself is Rejected; one elsewhere is RecoveryRequired;
    /// any other exception is PREPARE_FAILED; cancellation propagates.
    /// </summary>
    private async Task<ProdResult> StartPreparedAsync(ProductionOperatorRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ProductionRunResolution resolution;
        try
        {
            if (_store.TryGetFault(out var storeFault)) return Reject(string.Empty, ProdJobStatus.RecoveryRequired, "PROD.STORE.FAULTED", storeFault);
            resolution = await _runFactory.ResolveOrCreateAsync(request, cancellationToken).ConfigureAwait(false);
            if (!resolution.Success) return Reject(string.Empty, ProdJobStatus.Rejected, resolution.ReasonCode, resolution.Reason);
            if (resolution.RequiresAcceptance)
            {
                ProdJobRecord? existing;
                try { existing = _store.Accept(resolution.Job!, Hash(resolution.Job!)); }
                catch (ProdJobStoreException ex) { return Reject(resolution.Job!.JobId, ProdJobStatus.Rejected, ex.Code, ex.Message); }
                // An existing record is returned without execution, as in RunAsync.
                if (existing is not null) return ToResult(existing);
                Publish(_store.Get(resolution.Job.JobId)!);
            }
        }
        catch (ProdJobStoreException ex) { return Reject(string.Empty, ProdJobStatus.RecoveryRequired, ex.Code, ex.Message); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Reject(string.Empty, ProdJobStatus.Rejected, "PROD.AUTO_JOB.PREPARE_FAILED", "生产自动建档失败：" + ex.Message); }
        finally { _gate.Release(); }
        // When acceptance was not required, the job is expected to be in the store already.
        // ExecuteAcceptedAsync returns NOT_FOUND or the job's current status if it is not in
        // Accepted.
        return await ExecuteAcceptedAsync(resolution.Job!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Targets the latest job, read without the gate; ControlAsync reads it again under the gate. A
    /// fresh command id is made for each call, so each operator Stop is a new control command
    /// rather than a replay. The job's own correlation id is reused.
    /// </summary>
    private async Task<ProdResult> StopCurrentAsync(ProductionOperatorRequest request, CancellationToken cancellationToken)
    {
        var current = _store.GetLatest();
        if (current is null) return Reject(string.Empty, ProdJobStatus.Rejected, "PROD.JOB.NOT_RUNNING", "当前没有运行中的生产 Job。");
        return await ControlAsync(current.JobId, $"OP-STOP-{Guid.NewGuid():N}", current.CorrelationId, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pause and Resume change only the flow, not the job status. StateChanged is raised so views
    /// refresh. Exceptions from the flow propagate.
    /// </summary>
    private async Task<ProductionOperatorResult> PauseAsync(CancellationToken cancellationToken)
    {
        await _flow.PauseProductionAsync(cancellationToken).ConfigureAwait(false);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return new ProductionOperatorResult(true, "生产已暂停。");
    }

    private async Task<ProductionOperatorResult> ResumeAsync(CancellationToken cancellationToken)
    {
        await _flow.ResumeProductionAsync(cancellationToken).ConfigureAwait(false);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return new ProductionOperatorResult(true, "生产已恢复。");
    }

    /// <summary>
    /// A failure message prefers Error, then Message, then a default text. On success, an empty
    /// Message falls back to a default text.
    /// </summary>
    private async Task<ProductionOperatorResult> ResetAsync(CancellationToken cancellationToken)
    {
        var result = await _flow.ResetProductionAsync(cancellationToken).ConfigureAwait(false);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return result.Success
            ? new ProductionOperatorResult(true, string.IsNullOrWhiteSpace(result.Message) ? "系统已复位。" : result.Message)
            : new ProductionOperatorResult(false, result.Error ?? result.Message ?? "复位失败。", "PROD.RESET.FAILED");
    }
    /// <summary>
    /// Runs an accepted job in three phases: bind, claim the active slot and start the flow under
    /// the gate, await the flow unlocked, then settle the final status under the gate. Only a job
    /// still in Accepted is started; any other status is returned as it stands.
    /// </summary>
    private async Task<ProdResult> ExecuteAcceptedAsync(ProdJob command, CancellationToken cancellationToken)
    {
        // Declared before the first try so the values survive across the three gate phases.
        StateFlowRunResult? flowResult = null; ProdJobRecord job; ProdResult? invalid; ProductionStartContext? startContext = null; Task<StateFlowRunResult> flowTask;
        // This wait sits outside the try, so a cancellation here escapes without recovery marking;
        // nothing has been changed yet.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only Accepted is started. A repeated run of a job that already ran or was rejected
            // returns its stored status rather than starting the flow again.
            job = _store.Get(command.JobId)!; if (job is null || job.Status != ProdJobStatus.Accepted) return job is null ? Reject(command.JobId, ProdJobStatus.Rejected, "PROD.JOB.NOT_FOUND", $"Job {command.JobId} 不存在。") : ToResult(job);
            // Work order and busy slot are checked again because the gate was released between
            // acceptance and this phase.
            invalid = ValidateWorkOrder(command); if (invalid is not null) return invalid;
            if (_activeJobId is not null && !StringComparer.Ordinal.Equals(_activeJobId, command.JobId)) return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.JOB.BUSY", $"Job {_activeJobId} 仍在运行，不能并发启动另一 Job。");

            var activation = _activation.ActiveActivation;
            // A missing activation becomes Guid.Empty and is still passed to the preparer. A
            // preparation failure is checked first, so its reason code takes precedence over
            // PROD.ACTIVATION_MISSING.
            var activationId = activation?.ActivationId ?? Guid.Empty;
            var preparation = await _preparer.PrepareAsync(new(activationId, command.RecipeId, command.RecipeVersionNo, command.EquipmentRef, command.JobId, command.CorrelationId), cancellationToken).ConfigureAwait(false);
            if (!preparation.Success || preparation.Start is null) return ToResult(Update(command, ProdJobStatus.Rejected, reasonCode: preparation.ReasonCode, reason: preparation.Message));
            if (activationId == Guid.Empty) return ToResult(Update(command, ProdJobStatus.Rejected, reasonCode: "PROD.ACTIVATION_MISSING", reason: "没有精确活动配置，禁止启动生产 Job。"));
            // The chamber key is needed later: ControlAsync and the settle phase address the
            // process slot by it.
            if (string.IsNullOrWhiteSpace(preparation.Start.Binding.ChamberKey)) return ToResult(Update(command, ProdJobStatus.Rejected, reasonCode: "PROD.CHAMBER_KEY_MISSING", reason: "冻结执行绑定缺少 ChamberKey。"));
            var bindingSnapshot = _bindings.ActiveSnapshot;
            // Only the flow bound to EquipmentState.Running is used; its FlowId goes into the
            // start context.
            if (bindingSnapshot is null || !bindingSnapshot.FlowSlots.TryGetValue(EquipmentState.Running, out var flowSlot)) return ToResult(Update(command, ProdJobStatus.Rejected, reasonCode: "PROD.FLOW_BINDING_MISSING", reason: "活动配置缺少 Running Flow 绑定。"));
            // The prepared start is copied with its UnitIds replaced by the job's unit ids in item
            // order.
            startContext = new ProductionStartContext(_runFactory.CreateSnapshot(command), activationId, bindingSnapshot.SnapshotId, flowSlot.FlowId, preparation.Start with { UnitIds = command.Items.Select(item => item.Unit.UnitId).ToArray() });
            // History is opened before the bound record is published, and the later Publish calls
            // update it through UpdateStatus.
            _history.Begin(startContext.Production, startContext.ProcessStart.Recipe);
            var bound = _store.BindExecution(command.JobId, activationId, bindingSnapshot.SnapshotId, preparation.Start.Binding.ChamberKey, "Unchanged");
            // The active slot is claimed before the flow starts, under the same gate hold, so no
            // second job can slip in between.
            _activeJobId = command.JobId;
            Publish(bound);
            // The bound job is Running while its flow runs, so the settle phase and Stop see it.
            Update(command, ProdJobStatus.Running);
            // The flow is started before the gate is released, so a Stop or Abort that takes the
            // gate next finds it running. An exception from the call itself is rethrown by the
            // await below.
            try { flowTask = _flow.StartProductionAsync(startContext, cancellationToken); } catch (Exception ex) { flowTask = Task.FromException<StateFlowRunResult>(ex); }
        }
        catch (ProdJobStoreException ex)
        {
            // A store failure in the start phase marks the job Rejected with the store's code and
            // returns that record.
            var failed = _store.Update(command.JobId, ProdJobStatus.Rejected, null, null, ex.Code, ex.Message, null);
            Publish(failed);
            return ToResult(failed);
        }
        catch (OperationCanceledException)
        {
            // The gate is still held here because the catch runs before the finally, so
            // TryRecovery is called directly. MarkRecoveryAsync would wait on the gate again.
            TryRecovery(command.JobId, "PROD.CANCELLED.RECOVERY_REQUIRED", "启动准备被取消，无法证明实际终态。");
            throw;
        }
        finally
        { _gate.Release(); }

        // The flow is awaited outside the gate so Stop, Abort and other requests can take the gate
        // while production is in progress.
        try
        {
            flowResult = await flowTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The gate was released, so MarkRecoveryAsync takes it again and also clears the
            // active slot, since the settle phase below is skipped when this rethrows.
            await MarkRecoveryAsync(command.JobId, "PROD.CANCELLED.RECOVERY_REQUIRED", "生产 Flow 等待被取消，无法证明实际终态。").ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await MarkRecoveryAsync(command.JobId, "PROD.FLOW.EXCEPTION.RECOVERY_REQUIRED", "生产 Flow 异常，实际终态无法证明：" + ex.Message).ConfigureAwait(false);
            throw;
        }

        // Not cancellable, so once the flow has finished, settlement and the clearing of the
        // active slot always run even if the caller cancelled.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A vanished job throws out of the method. The finally still clears the slot and
            // releases the gate.
            job = _store.Get(command.JobId) ?? throw new ProdJobStoreException("PROD.JOB.NOT_FOUND", $"Job {command.JobId} 不存在。", null);
            var flowRun = _runtime.Current; var processRunId = _process.GetExecution(job.ChamberKey)?.Run?.ProcessRunId;
            // A status other than Running means a Stop, Abort or recovery changed the job while
            // the flow was awaited. Stopping or Aborting still left means ControlAsync did not
            // reach its final update, so the job becomes RecoveryRequired. Other statuses, such as
            // Stopped, are kept.
            if (job.Status != ProdJobStatus.Running)
            {
                if (job.Status == ProdJobStatus.Stopping || job.Status == ProdJobStatus.Aborting)
                {
                    job = _store.Update(command.JobId, ProdJobStatus.RecoveryRequired, flowRun?.FlowRunId, processRunId, "PROD.CONTROL.INCOMPLETE.RECOVERY_REQUIRED", "控制状态未能收缩到可证明终态。", "Unknown");
                    Publish(job);
                }
                return ToResult(job);
            }
            // RecoveryRequired when the runtime shows no flow run, an empty id or a run still
            // Running, or when the flow succeeded but no process run is found on the chamber.
            // Example: Success true, flow run Completed, processRunId null gives RecoveryRequired,
            // not Completed.
            if ((flowRun is null || flowRun.FlowRunId == Guid.Empty || flowRun.Status == StateFlowRunStatus.Running) || (flowResult!.Success && processRunId is null))
                return ToResult(Update(command, ProdJobStatus.RecoveryRequired, flowRun?.FlowRunId, processRunId, "PROD.RESULT.RECOVERY_REQUIRED", "FlowRun 或 ProcessRun 结果无法证明。", "Unknown"));
            // A failure reason prefers the flow's Error over its Message.
            var status = flowResult.Success ? ProdJobStatus.Completed : ProdJobStatus.Rejected;
            return ToResult(Update(command, status, flowRun?.FlowRunId, processRunId, flowResult.Success ? null : "PROD.STATE_FLOW_FAILED", flowResult.Success ? null : flowResult.Error ?? flowResult.Message, null));
        }
        finally
        { if (StringComparer.Ordinal.Equals(_activeJobId, command.JobId)) _activeJobId = null; _gate.Release(); }
    }
    public Task<ProdResult> StopAsync(string jobId, string commandId, string correlationId, CancellationToken cancellationToken = default) => ControlAsync(jobId, commandId, correlationId, false, cancellationToken);
    public Task<ProdResult> AbortAsync(string jobId, string commandId, string correlationId, CancellationToken cancellationToken = default) => ControlAsync(jobId, commandId, correlationId, true, cancellationToken);
    /// <summary>
    /// Runs entirely under the gate, including the flow and process calls. A commandId already
    /// saved is answered from its record. A job already in a final status is recorded without
    /// acting. A job without a chamber key goes to RecoveryRequired. Otherwise the job is marked
    /// Stopping or Aborting, the flow and then the process slot are told to stop, and the result is
    /// proven from both.
    /// </summary>
    private async Task<ProdResult> ControlAsync(string jobId, string commandId, string correlationId, bool abort, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(commandId) || string.IsNullOrWhiteSpace(correlationId)) return Reject(jobId ?? string.Empty, ProdJobStatus.Rejected, "PROD.CONTROL.INVALID", "控制命令字段不完整。");
            var prior = _store.GetControl(commandId); var action = abort ? "Abort" : "Stop";
            if (prior is not null)
            {
                // A replayed commandId must match job, correlation and action exactly, or it is a
                // conflict. A matching replay returns the stored outcome, which counts as accepted
                // only for Completed or Stopped.
                if (!(StringComparer.Ordinal.Equals(prior.JobId, jobId) && StringComparer.Ordinal.Equals(prior.CorrelationId, correlationId)) || prior.Action != action) return Reject(jobId, ProdJobStatus.Rejected, "PROD.CONTROL.IDEMPOTENCY_CONFLICT", "控制 CommandId 已被不同命令占用。");
                return new ProdResult(prior.Status is ProdJobStatus.Completed or ProdJobStatus.Stopped, prior.JobId, prior.FlowRunId, prior.ProcessRunId, prior.Status, prior.ReasonCode, prior.Reason);
            }
            // An unknown job is RecoveryRequired rather than Rejected, because its absence does
            // not prove nothing ran. No control record is saved for it.
            var job = _store.Get(jobId); if (job is null) return Reject(jobId, ProdJobStatus.RecoveryRequired, "PROD.JOB.RECOVERY_REQUIRED", "Job 状态不存在，不能证明未运行。");
            // In these statuses there is nothing to stop. The control record is saved with the job
            // as it is, and no flow or process call is made.
            if (job.Status is ProdJobStatus.Completed or ProdJobStatus.Rejected or ProdJobStatus.Stopped or ProdJobStatus.RecoveryRequired)
                return SaveControl(commandId, correlationId, action, job);
            if (string.IsNullOrWhiteSpace(job.ChamberKey))
            {
                var unbound = _store.Update(jobId, ProdJobStatus.RecoveryRequired, job.FlowRunId, job.ProcessRunId, "PROD.CHAMBER_KEY_MISSING.RECOVERY_REQUIRED", "Job 缺少冻结 ChamberKey，禁止回退到默认 Process 槽位。", "Unknown");
                Publish(unbound);
                return SaveControl(commandId, correlationId, action, unbound);
            }
            // Written before issuing the commands so the run path's settle phase, which waits on
            // this gate, sees a changed status and never records Completed over a Stop. This
            // record is not published.
            _store.Update(jobId, abort ? ProdJobStatus.Aborting : ProdJobStatus.Stopping, job.FlowRunId, job.ProcessRunId, null, null, null);
            // An exception from these calls other than a store exception propagates and leaves the
            // job Stopping or Aborting. The settle phase later turns that into RecoveryRequired.
            if (abort) { await _flow.AbortProductionAsync(ct).ConfigureAwait(false); await _process.AbortAsync(job.ChamberKey, ProcessEndReason.Aborted, ct).ConfigureAwait(false); }
            else { await _flow.StopProductionAsync(ct).ConfigureAwait(false); await _process.StopAsync(job.ChamberKey, ct).ConfigureAwait(false); }
            var flowRun = _runtime.Current; var processExecution = _process.GetExecution(job.ChamberKey);
            var processRunId = processExecution?.Run?.ProcessRunId ?? job.ProcessRunId;
            // A persisted Paused flow still owns the active production context. Treating
            // it as proven would allow a later clean start while StateFlow remains paused.
            var flowProven = flowRun is { Status: StateFlowRunStatus.Completed or StateFlowRunStatus.Stopped or StateFlowRunStatus.Aborted or StateFlowRunStatus.Failed };
            // With no execution on the slot, the process counts as proven only when no process run
            // id is known. Example: no execution but a stored ProcessRunId is not proven, so the
            // job becomes RecoveryRequired.
            var processProven = processExecution is null ? processRunId is null : processExecution.Status is ProcessStatus.Stopped or ProcessStatus.Aborted or ProcessStatus.Failed;
            var proven = flowProven && processProven;
            var status = proven ? ProdJobStatus.Stopped : ProdJobStatus.RecoveryRequired;
            // Material status is kept when both ends are proven; otherwise it is set to "Unknown".
            var updated = _store.Update(jobId, status, flowRun?.FlowRunId, processRunId, proven ? null : "PROD.CONTROL.RECOVERY_REQUIRED", proven ? null : "控制已发出，但 FlowRun 或精确 Process 槽位终态无法证明。", proven ? job.MaterialStatus : "Unknown");
            Publish(updated);
            return SaveControl(commandId, correlationId, action, updated);
        }
        catch (ProdJobStoreException ex) { return Reject(jobId, ProdJobStatus.RecoveryRequired, ex.Code, ex.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Persists the outcome under commandId so a later replay of that command returns it unchanged.
    /// </summary>
    private ProdResult SaveControl(string commandId, string correlationId, string action, ProdJobRecord job)
    {
        _store.SaveControl(new ProdControlRecord(commandId, job.JobId, correlationId, action, job.Status, job.FlowRunId, job.ProcessRunId, job.ReasonCode, job.Reason));
        return ToResult(job);
    }
    /// <summary>
    /// Returns null when the current work order and lot both match the command by case-sensitive
    /// ordinal compare; otherwise it returns a rejection naming the first mismatch.
    /// </summary>
    private ProdResult? ValidateWorkOrder(ProdJob command)
    {
        var workOrder = _workOrders.CurrentWorkOrder;
        if (workOrder is null) return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.WORK_ORDER_NOT_ACTIVE", "当前没有生效工单。");
        if (!StringComparer.Ordinal.Equals(workOrder.WorkOrderId, command.WorkOrderId))
            return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.WORK_ORDER_MISMATCH", "请求工单与当前生效工单不一致。");
        var lot = _workOrders.CurrentLot;
        if (lot is null) return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.LOT_NOT_ACTIVE", "当前没有生效批次。");
        return StringComparer.Ordinal.Equals(lot.LotId, command.LotId)
            ? null
            : Reject(command.JobId, ProdJobStatus.Rejected, "PROD.LOT_MISMATCH", "请求批次与当前生效批次不一致。");
    }

    private static ProdResult? Validate(ProdJob command)
    {
        // JobId may still be null here, so it falls back to an empty string. RecipeVersionNo must
        // be positive and RecipeId non-empty.
        if (string.IsNullOrWhiteSpace(command.CommandId) || string.IsNullOrWhiteSpace(command.JobId) || string.IsNullOrWhiteSpace(command.WorkOrderId) || string.IsNullOrWhiteSpace(command.LotId) || command.RecipeId == Guid.Empty || command.RecipeVersionNo <= 0 || string.IsNullOrWhiteSpace(command.EquipmentRef) || string.IsNullOrWhiteSpace(command.CapabilityRef) || string.IsNullOrWhiteSpace(command.CorrelationId) || string.IsNullOrWhiteSpace(command.StartedBy) || string.IsNullOrWhiteSpace(command.StartSource) || command.Items is null || command.RecipeOverrides is null) return Reject(command.JobId ?? string.Empty, ProdJobStatus.Rejected, "PROD.REQUEST_INVALID", "Production 作业请求字段不完整。");
        // An empty item list is rejected, as is any item missing a field or with a non-positive
        // slot or sequence.
        if (command.Items.Count == 0 || command.Items.Any(item => item is null || string.IsNullOrWhiteSpace(item.SelectionId) || item.Unit is null || string.IsNullOrWhiteSpace(item.Unit.UnitId) || string.IsNullOrWhiteSpace(item.Unit.GeneratedSerialNumber) || string.IsNullOrWhiteSpace(item.Unit.LoadPortKey) || item.Unit.SlotNo <= 0 || string.IsNullOrWhiteSpace(item.Unit.MaterialRef) || item.Unit.Sequence <= 0 || string.IsNullOrWhiteSpace(item.Unit.SourcePosition) || string.IsNullOrWhiteSpace(item.Unit.ReturnPosition) || string.IsNullOrWhiteSpace(item.ExpectedType) || item.ExpectedConditions is null))
            return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.ITEM_INVALID", "Production 作业必须提供完整的逐件物料与首尾位置。");
        // Uniqueness is tested by comparing distinct counts with the item count. Any collision in
        // selection id, unit id, serial, sequence or seat rejects the whole job.
        var selectionIds = command.Items.Select(x => x.SelectionId).Distinct(StringComparer.Ordinal).Count();
        var unitIds = command.Items.Select(x => x.Unit.UnitId).Distinct(StringComparer.Ordinal).Count();
        var serials = command.Items.Select(x => x.Unit.GeneratedSerialNumber).Distinct(StringComparer.Ordinal).Count();
        var sequences = command.Items.Select(x => x.Unit.Sequence).Distinct().Count();
        // Seat key joins load port and slot with a unit separator so LP1 slot 12 and LP11 slot 2
        // stay distinct. It ignores case, so lp1 slot 3 and LP1 slot 3 give one seat for two items
        // and the job is rejected.
        var seats = command.Items.Select(x => $"{x.Unit.LoadPortKey}\u001f{x.Unit.SlotNo}").Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (selectionIds != command.Items.Count || unitIds != command.Items.Count || serials != command.Items.Count || sequences != command.Items.Count || seats != command.Items.Count)
            return Reject(command.JobId, ProdJobStatus.Rejected, "PROD.ITEM_DUPLICATE", "UnitId、生成 SN、批内顺序和 LoadPort 槽位必须在作业内唯一。");
        return null;
    }
    /// <summary>
    /// Does not take the gate; callers hold it. The process run id comes from the live execution
    /// when a chamber key exists, else from the stored record. Exceptions other than store ones
    /// propagate.
    /// </summary>
    private void TryRecovery(string jobId, string code, string reason)
    {
        try
        {
            var job = _store.Get(jobId); if (job is null) return;
            var processRunId = string.IsNullOrWhiteSpace(job.ChamberKey) ? job.ProcessRunId : _process.GetExecution(job.ChamberKey)?.Run?.ProcessRunId ?? job.ProcessRunId;
            var updated = _store.Update(jobId, ProdJobStatus.RecoveryRequired, _runtime.Current?.FlowRunId, processRunId, code, reason, "Unknown");
            Publish(updated);
        }
        catch (ProdJobStoreException) { /* the original fault is the outcome; do not mask it */ }
    }
    private async Task MarkRecoveryAsync(string jobId, string code, string reason)
    {
        // Waits without cancellation so the recovery mark and slot release happen even for a
        // cancelled caller.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { TryRecovery(jobId, code, reason); }
        finally
        {
            if (StringComparer.Ordinal.Equals(_activeJobId, jobId)) _activeJobId = null;
            _gate.Release();
        }
    }
    /// <summary>
    /// Persists a status change for the command's job and publishes it, so store, history,
    /// projection and StateChanged stay in step.
    /// </summary>
    private ProdJobRecord Update(ProdJob command, ProdJobStatus status, Guid? flowRunId = null, Guid? processRunId = null, string? reasonCode = null, string? reason = null, string? materialStatus = null)
    {
        var updated = _store.Update(command.JobId, status, flowRunId, processRunId, reasonCode, reason, materialStatus);
        Publish(updated); return updated;
    }
    /// <summary>
    /// Re-emits the latest record without taking the gate; it does nothing when the store has no
    /// job.
    /// </summary>
    internal void PublishCurrentProjection()
    {
        var latest = _store.GetLatest();
        if (latest is not null) Publish(latest);
    }
    /// <summary>
    /// Order is history, then projection with a fixed "3C" tag, then StateChanged. A throw from
    /// history or projection skips the later steps.
    /// </summary>
    private void Publish(ProdJobRecord record) { _history.UpdateStatus(record, _workOrders.CurrentLot); _projection.Publish(new ProductionRunProjection("3C", record.JobId, record.CorrelationId, record.ActivationId, record.FlowBindingSnapshotId, record.FlowRunId, record.ProcessRunId, record.Status.ToString(), record.MaterialStatus, record.ReasonCode, record.Reason, record.UpdatedAt)); StateChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// SHA-256 over the Newtonsoft JSON of the whole job, as 64 uppercase hex characters. Two
    /// commands that serialize identically give the same hash.
    /// </summary>
    private static string Hash(ProdJob job) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(job))));
    /// <summary>
    /// Accepted is true for in-progress statuses and for Completed or Stopped, and false for any
    /// other status, including Rejected and RecoveryRequired.
    /// </summary>
    private static ProdResult ToResult(ProdJobRecord x) => new(x.Status is ProdJobStatus.Accepted or ProdJobStatus.Running or ProdJobStatus.Stopping or ProdJobStatus.Aborting or ProdJobStatus.Completed or ProdJobStatus.Stopped, x.JobId, x.FlowRunId, x.ProcessRunId, x.Status, x.ReasonCode, x.Reason);
    private static ProductionOperatorResult ToOperatorResult(ProdResult result)
        => new(result.Accepted, result.Reason ?? result.Status.ToString(), result.ReasonCode);
    /// <summary>
    /// Builds a result with no flow or process ids. Nothing is persisted or published.
    /// </summary>
    private static ProdResult Reject(string jobId, ProdJobStatus status, string code, string reason) => new(false, jobId, null, null, status, code, reason);
    public void Dispose()
    {
        // Only the recipe subscription is released.
        _recipeChangedSubscription?.Dispose();
    }
}
