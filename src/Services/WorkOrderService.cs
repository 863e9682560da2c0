/*
 * Keeps the production line's runtime ledger: the current work order, the material-loaded flag,
 * one production lot with its stage trace and process parameters, the recipe dispatch checklist
 * and the scan station counters. Each change is made under a single lock. Most mutators then write
 * a JSON snapshot and publish a change event. The published event reads the latest state back
 * through the locked getters. Starting or completing a work order first archives the outgoing lot
 * to the history store, and only then switches the ledger. The constructor restores the last
 * snapshot and rebuilds the lot's stage state machine from the restored stage.
 */
using SDM.Core.Abstractions;
using SDM.Eqp3C.Abstractions;
using SDM.Eqp3C.Models;
using SDM.Eqp3C.Events;
using SDM.Equipment.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using Plugin.FlowNodes.Production.Persistence;
using Plugin.FlowNodes.Production.StateMachines;
using Prism.Events;

namespace Plugin.FlowNodes.Production.Services;

/// <summary>
/// 产品订单与生产批次运行时账本（产线域服务）。
/// </summary>
/// <remarks>
/// <para>
/// 账本聚合"生产订单 / 材料状态 / 生产批次 / 扫码工站 / 配方核验清单"五个产线域数据，
/// 通过 <see cref="SDM.Eqp3C.Events.WorkOrderChangedEvent"/>、<see cref="LotProgressChangedEvent"/>、
/// <see cref="ScanRecordedEvent"/>、<see cref="RecipeDispatchChecklistChangedEvent"/> 四个事件粒度
/// 向联动层与承载面板广播变更。
/// </para>
/// <para>
/// 本类以单例注册为 <see cref="IWorkOrderService"/>，并实现跨插件扩展接口
/// <see cref="IProcessRunContextProvider"/> 供工艺插件消费批次上下文。
/// 账本快照落盘于状态目录下的
/// <c>production/work-order-state.json</c>。
/// </para>
/// <para>
/// 事件总线依赖 <see cref="IEventAggregator"/>（宿主上游已装配）。
/// </para>
/// </remarks>
[Singleton<IWorkOrderService>]
public sealed class WorkOrderService : IWorkOrderService, IProcessRunContextProvider
{
    /// <summary>
    /// Every dependency is optional. A null logger silences logging, a null path service or JSON
    /// store turns persistence off, a null bus drops events, a null history store skips archiving
    /// and a null registry leaves machines unregistered.
    /// </summary>
    private readonly ILogService? _logger;
    private readonly IStoragePathService? _storagePath;
    private readonly IJsonStore? _jsonStore;
    private readonly IEventAggregator? _eventBus;
    private readonly ILotHistoryStore? _lotHistoryStore;
    private readonly IStateMachineRegistry? _stateMachineRegistry;

    /// <summary>
    /// Guards every mutable field below. Persist takes _persistGate before _gate, and callers
    /// invoke Persist only after releasing _gate.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Serialises Persist, so snapshots reach the disk in the order they were captured.</summary>
    private readonly object _persistGate = new();

    /// <summary>当前工单（无则 null）。</summary>
    private WorkOrder? _workOrder;

    /// <summary>原料已上料。</summary>
    private bool _isMaterialLoaded;

    /// <summary>当前生产批次（无则 null）。</summary>
    private ProductionLot? _lot;

    /// <summary>配方下发核验清单（无则 null）。</summary>
    private RecipeDispatchChecklist? _checklist;

    /// <summary>当前批次的工序状态机（无批次则 null）。机器 Id 由批次号确定性派生。</summary>
    private LotStageStateMachine? _lotStageMachine;

    /// <summary>扫码工站快照。</summary>
    private readonly ScanStationSnapshot _scanStation = new();

    /// <summary>扫码"今日计数"所属日期（ScanStationSnapshot.TodayCount 跨日自动归零）。</summary>
    private DateTime _scanCountDate = DateTime.Today;

    // ---- 批次追溯 ----

    /// <summary>当前批次的工序时间线（AdvanceStage 追加；批次结束时随历史封装）。</summary>
    private readonly List<LotStageTraceEntry> _stageTrace = new();

    /// <summary>当前批次的工艺参数登记（批次内临时数据，键＝参数名，值＝取值）。</summary>
    private readonly Dictionary<string, string> _lotParameters = new();

    /// <summary>
    /// 创建账本并尝试从磁盘快照恢复（启动期无法读写快照时按 Warning/Error 纪律降级回空账本）。
    /// </summary>
    public WorkOrderService(
        IStoragePathService? storagePath = null,
        IJsonStore? jsonStore = null,
        ILogService? logger = null,
        IEventAggregator? eventBus = null,
        ILotHistoryStore? lotHistoryStore = null,
        IStateMachineRegistry? stateMachineRegistry = null)
    {
        _storagePath = storagePath;
        _jsonStore = jsonStore;
        _logger = logger;
        _eventBus = eventBus;
        _lotHistoryStore = lotHistoryStore;
        _stateMachineRegistry = stateMachineRegistry;
        // Restore runs before the machine is created, because the machine is built from the
        // restored lot's stage.
        TryRestore();

        // 快照恢复拿到的批次尚无状态机→按已恢复阶段补建（无快照/无批次则此处为空操作）
        lock (_gate)
        {
            if (_lot is not null)
                _lotStageMachine = CreateMachineLocked(_lot.LotId, _lot.Stage);
        }
    }

    /// <inheritdoc />
    public WorkOrder? CurrentWorkOrder
    {
        // Each getter returns the ledger's own instance. The lot in particular is mutated in place
        // by AdvanceStage and RecordPieceCompleted, so a held reference sees those later changes.
        get { lock (_gate) return _workOrder; }
    }

    /// <inheritdoc />
    public bool IsMaterialLoaded
    {
        get { lock (_gate) return _isMaterialLoaded; }
    }

    /// <inheritdoc />
    public ProductionLot? CurrentLot
    {
        get { lock (_gate) return _lot; }
    }

    /// <inheritdoc />
    public RecipeDispatchChecklist? Checklist
    {
        get { lock (_gate) return _checklist; }
    }

    /// <inheritdoc />
    public ScanStationSnapshot ScanStation
    {
        get
        {
            lock (_gate)
            {
                // Rolls the counters over on read, so a query after midnight shows zero even when
                // no scan has happened yet today.
                RolloverScanCountIfNeeded();

                // The counters are copied into a new object, so callers cannot alter the ledger's
                // own counts.
                return new ScanStationSnapshot
                {
                    LastScan = _scanStation.LastScan,
                    TodayCount = _scanStation.TodayCount,
                    ErrorCount = _scanStation.ErrorCount
                };
            }
        }
    }

    /// <inheritdoc />
    public async Task StartWorkOrderAsync(
        WorkOrder workOrder,
        ProductionLot lot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workOrder);
        ArgumentNullException.ThrowIfNull(lot);

        // The record is captured under the lock, so its counts, trace and parameters come from one
        // consistent moment.
        LotHistoryRecord? replacedLotRecord;

        lock (_gate)
        {
            // 被覆盖的旧批次在覆盖前封装入库
            replacedLotRecord = CaptureLotHistoryLocked(DateTime.Now);
        }

        // The history append runs before the ledger switches and outside the lock, since an await
        // cannot sit inside a lock block. If the store throws or the token is cancelled, the
        // exception propagates and the ledger, its snapshot and the replaced lot stay as they were.
        await AppendLotHistoryAsync(replacedLotRecord, cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            // The previous machine is unregistered before the new one is created.
            // CreateMachineLocked also clears any registration that shares the same derived id.
            UnregisterMachineLocked();
            _workOrder = workOrder;
            // A new work order always starts with material not loaded. The checklist is left in
            // place, so its recipe name is carried into the history of this lot.
            _isMaterialLoaded = false;
            _lot = lot;
            _lotStageMachine = CreateMachineLocked(lot.LotId, lot.Stage);

            // 新批次的追溯起点
            _stageTrace.Clear();
            // The trace opens with the lot's initial stage, and the parameters of the previous lot
            // are discarded.
            _stageTrace.Add(new LotStageTraceEntry
            {
                Stage = lot.Stage,
                EnteredTime = DateTime.Now
            });
            _lotParameters.Clear();
        }

        Persist();
        LogEvent.Info(_logger, "WorkOrder.Start",
            ("order", workOrder.WorkOrderId), ("lot", lot.LotId), ("qty", lot.PlannedQuantity));
        // Events are raised after the snapshot write, and their payloads are read at publish time.
        RaiseWorkOrderChanged();
        RaiseLotProgressChanged();
    }

    /// <inheritdoc />
    public async Task CompleteWorkOrderAsync(CancellationToken cancellationToken = default)
    {
        string? finishedWorkOrderId;
        LotHistoryRecord? finishedLotRecord;

        lock (_gate)
        {
            // The id is captured before the ledger is cleared, so the log line below can still
            // name the finished order.
            finishedWorkOrderId = _workOrder?.WorkOrderId;

            // 结束的批次封装入库
            finishedLotRecord = CaptureLotHistoryLocked(DateTime.Now);
        }

        // As in StartWorkOrderAsync, the lot is archived before the ledger clears.
        await AppendLotHistoryAsync(finishedLotRecord, cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            UnregisterMachineLocked();
            _workOrder = null;
            _isMaterialLoaded = false;
            _lot = null;
            // Unlike a start, a completion also clears the recipe checklist.
            _checklist = null;

            _stageTrace.Clear();
            _lotParameters.Clear();
        }

        Persist();
        // Only the log depends on there having been an order. All three events are raised even
        // when nothing was active.
        if (finishedWorkOrderId is not null)
        {
            LogEvent.Info(_logger, "WorkOrder.Complete", ("order", finishedWorkOrderId));
        }
        RaiseWorkOrderChanged();
        RaiseLotProgressChanged();
        RaiseChecklistChanged();
    }

    /// <inheritdoc />
    public void AdvanceStage(ProductionStage stage)
    {
        lock (_gate)
        {
            // Without a lot the call does nothing: no persist and no event.
            if (_lot is null)
                return;

            // 阶段字段为状态机投影：按批次状态机守卫合法性推进工序；
            // 触发被拒绝时以账本为准强制对齐状态机
            if (_lotStageMachine is not null)
            {
                // Example: a target of InInspection fires BeginInspection. Any stage without its
                // own arm fires BeginLoading.
                var trigger = ToLotStageTrigger(stage);
                var accepted = _lotStageMachine.Fire(trigger);
                // When the machine rejects the trigger, SyncState forces it onto the requested
                // stage. The ledger's stage is updated either way.
                if (!accepted)
                {
                    _logger?.Warn(
                        $"[WorkOrder] 批次 {_lot.LotId} 阶段推进 {_lot.Stage} → {stage} 触发 {trigger} 被状态机拒绝，按账本强制对齐");
                    _lotStageMachine.SyncState(stage);
                }
            }

            _lot.Stage = stage;
            // Every call appends an entry, even when the stage does not change. Advancing to
            // InProcess twice leaves two entries.
            _stageTrace.Add(new LotStageTraceEntry
            {
                Stage = stage,
                EnteredTime = DateTime.Now
            });
        }

        Persist();
        RaiseLotProgressChanged();
    }

    /// <inheritdoc />
    public void RecordPieceCompleted(bool isGood = true)
    {
        lock (_gate)
        {
            if (_lot is null)
                return;

            // Defective pieces count toward the completed total as well. Example: ten calls, two
            // of them with isGood false, give Completed 10 and Defect 2. Nothing caps the count at
            // PlannedQuantity.
            _lot.CompletedQuantity++;
            if (!isGood)
                _lot.DefectQuantity++;
        }

        Persist();
        RaiseLotProgressChanged();
    }

    /// <inheritdoc />
    string? IProcessRunContextProvider.CurrentLotId
    {
        // Explicit implementation, so it is reachable only through IProcessRunContextProvider.
        get { lock (_gate) return _lot?.LotId; }
    }

    /// <inheritdoc />
    public void SetLotProcessParameter(string key, string? value)
    {
        // A blank key throws. A null value deletes the key. Without a lot the value is ignored.
        // The change is persisted but raises no event.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        lock (_gate)
        {
            if (_lot is null)
                return;

            if (value is null)
                _lotParameters.Remove(key);
            else
                _lotParameters[key] = value;
        }

        Persist();
    }

    /// <inheritdoc />
    public void SetMaterialLoaded(bool loaded)
    {
        lock (_gate)
        {
            // Ignored when no work order is active.
            if (_workOrder is null)
                return;

            _isMaterialLoaded = loaded;
        }

        Persist();
        RaiseWorkOrderChanged();
    }

    /// <inheritdoc />
    public void RecordScan(string trackId, string serialNumber, bool success)
    {
        // Only the serial number must be non-blank; a null track id is stored as empty. The
        // timestamp is taken before the lock is acquired.
        ArgumentException.ThrowIfNullOrWhiteSpace(serialNumber);

        var record = new ScanRecord
        {
            TrackId = trackId ?? string.Empty,
            SerialNumber = serialNumber,
            Success = success,
            ScannedTime = DateTime.Now
        };

        lock (_gate)
        {
            // Rolls the counters over before incrementing, so the first scan of a new day leaves
            // TodayCount at 1.
            RolloverScanCountIfNeeded();
            _scanStation.LastScan = record;
            _scanStation.TodayCount++;
            // TodayCount counts every scan, while ErrorCount counts only the failed ones.
            if (!success)
                _scanStation.ErrorCount++;
        }

        Persist();
        _logger?.Info($"[WorkOrder] 扫码登记：{trackId} → {serialNumber}（{(success ? "通过" : "异常")}）");

        // 扫码工站是独立面板→经 EventAggregator 广播
        _eventBus?.GetEvent<PubSubEvent<ScanRecordedEvent>>().Publish(new ScanRecordedEvent(record));
    }

    /// <inheritdoc />
    public void DispatchRecipe(string recipeName, string dispatchedBy)
    {
        // A null dispatcher becomes empty. The new checklist replaces any earlier one together
        // with its step states.
        ArgumentException.ThrowIfNullOrWhiteSpace(recipeName);

        lock (_gate)
        {
            _checklist = new RecipeDispatchChecklist
            {
                RecipeName = recipeName,
                DispatchedBy = dispatchedBy ?? string.Empty
            };
        }

        Persist();
        _logger?.Info($"[WorkOrder] 配方下发：{recipeName}（{dispatchedBy}），核验清单已重置");
        RaiseChecklistChanged();
    }

    /// <inheritdoc />
    public void UpdateChecklistStep(RecipeDispatchStepKind step, RecipeDispatchStepState state, string? detail = null)
    {
        lock (_gate)
        {
            // Step updates are ignored until a recipe has been dispatched.
            if (_checklist is null)
                return;

            // The item is mutated in place. A null detail is stored as empty, and every update is
            // stamped with the local time.
            var item = _checklist.Get(step);
            item.State = state;
            item.Detail = detail ?? string.Empty;
            item.UpdatedTime = DateTime.Now;
        }

        Persist();
        RaiseChecklistChanged();
    }

    /// <summary>
    /// Must run under _gate. Compares against the local date. Example: with the stored date set to
    /// yesterday, both counters drop to 0 and the date moves to today, while LastScan is kept.
    /// </summary>
    private void RolloverScanCountIfNeeded()
    {
        var today = DateTime.Today;
        if (_scanCountDate == today)
            return;

        _scanCountDate = today;
        _scanStation.TodayCount = 0;
        _scanStation.ErrorCount = 0;
    }

    /// <summary>
    /// 为批次建状态机并登记到状态机目录。
    /// </summary>
    /// <remarks>调用方须已持有 <see cref="_gate"/>。</remarks>
    private LotStageStateMachine CreateMachineLocked(string lotId, ProductionStage initial)
    {
        // The id is derived from the lot id, so restarting the same lot yields the same id. That
        // is why the old registration is removed before the new one is added.
        var machine = new LotStageStateMachine(LotStageStateMachine.CreateMachineId(lotId), initial,
            "批次工序状态机 " + lotId, _logger);
        if (_stateMachineRegistry is not null)
        {
            // 同批次号先注销旧机器再登记新实例
            _stateMachineRegistry.Unregister(machine.MachineId);
            _stateMachineRegistry.Register(machine);
        }
        return machine;
    }

    private void UnregisterMachineLocked()
    {
        // The field is cleared even when no registry is present.
        if (_lotStageMachine is null)
            return;

        _stateMachineRegistry?.Unregister(_lotStageMachine.MachineId);
        _lotStageMachine = null;
    }

    private static LotStageTrigger ToLotStageTrigger(ProductionStage target) => target switch
    {
        ProductionStage.InProcess => LotStageTrigger.BeginProcessing,
        ProductionStage.InInspection => LotStageTrigger.BeginInspection,
        ProductionStage.Unloading => LotStageTrigger.BeginUnloading,
        _ => LotStageTrigger.BeginLoading
    };

    /// <summary>
    /// 捕获当前批次历史封装（调用方须已持有 <see cref="_gate"/>）；无批次返回 null。
    /// </summary>
    /// <remarks>
    /// 生产计数沿用账本自身累加。
    /// </remarks>
    private LotHistoryRecord? CaptureLotHistoryLocked(DateTime endTime)
    {
        if (_lot is null)
            return null;

        // Missing work order or recipe fields become empty strings. The trace and the parameters
        // are copied, so clearing them later leaves the record intact.
        return new LotHistoryRecord
        {
            LotId = _lot.LotId,
            WorkOrderId = _workOrder?.WorkOrderId ?? string.Empty,
            ProductName = _workOrder?.ProductName ?? string.Empty,
            RecipeName = _checklist?.RecipeName ?? string.Empty,
            PlannedQuantity = _lot.PlannedQuantity,
            CompletedQuantity = _lot.CompletedQuantity,
            DefectQuantity = _lot.DefectQuantity,
            StartTime = _lot.StartTime,
            EndTime = endTime,
            StageTrace = _stageTrace.ToList(),
            ProcessParameters = new Dictionary<string, string>(_lotParameters)
        };
    }

    /// <summary>
    /// 封装入库（null 跳过；入库异常向上传播）。
    /// </summary>
    private async Task AppendLotHistoryAsync(LotHistoryRecord? record, CancellationToken cancellationToken)
    {
        // Skipped when there is no lot record or no store. The log line runs only after the append
        // succeeds.
        if (record is null || _lotHistoryStore is null)
            return;

        await _lotHistoryStore.AppendAsync(record, cancellationToken).ConfigureAwait(false);
        _logger?.Info($"[WorkOrder] 批次历史已落库：{record.LotId}（完成 {record.CompletedQuantity}/{record.PlannedQuantity}，不良 {record.DefectQuantity}）");
    }

    private void RaiseWorkOrderChanged()
    {
        // The payload is read through the locked getters, so a later change can already be visible
        // when the event is published.
        _eventBus?.GetEvent<PubSubEvent<WorkOrderChangedEvent>>()
            .Publish(new WorkOrderChangedEvent(CurrentWorkOrder, IsMaterialLoaded));
    }

    private void RaiseLotProgressChanged()
    {
        _eventBus?.GetEvent<PubSubEvent<LotProgressChangedEvent>>().Publish(new LotProgressChangedEvent(CurrentLot));
    }

    private void RaiseChecklistChanged()
    {
        _eventBus?.GetEvent<PubSubEvent<RecipeDispatchChecklistChangedEvent>>()
            .Publish(new RecipeDispatchChecklistChangedEvent(Checklist));
    }

    /// <summary>把当前账本写快照（静默失败：日志+继续）。</summary>
    private void Persist()
    {
        // With no path service or store, persistence is switched off entirely.
        if (_storagePath is null || _jsonStore is null)
            return;

        WorkOrderSnapshotDto snapshot;
        // The snapshot is captured under the lock, while the file write happens outside it, so
        // disk I/O never blocks readers of the ledger. The persist lock keeps capture and write in
        // one order, so an older snapshot is never written over a newer one.
        lock (_persistGate)
        {
            lock (_gate)
            {
                // Rolls over before capture, so the saved counters always belong to the saved
                // date.
                RolloverScanCountIfNeeded();
                snapshot = WorkOrderSnapshotDto.Capture(_workOrder, _isMaterialLoaded, _lot, _checklist,
                    _scanStation, _scanCountDate, _stageTrace, _lotParameters);
            }

            try
            {
                var path = _storagePath.GetStatePath("production", "work-order-state.json");
                // Only I/O and access errors are caught below. Any other exception reaches the
                // caller after the in-memory change has already been made, and the caller's events
                // are then not raised.
                _jsonStore.WriteAtomic(path, snapshot);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Error("[WorkOrder] 快照写入失败：" + ex.Message, null);
            }
        }
    }

    /// <summary>启动时尝试解析快照恢复；失败按 Warning 降级空账本（目录无/损坏/无权限皆可恢复）。</summary>
    private void TryRestore()
    {
        if (_storagePath is null || _jsonStore is null)
            return;

        try
        {
            var path = _storagePath.GetStatePath("production", "work-order-state.json");
            // A missing file starts an empty ledger without logging anything.
            if (!File.Exists(path))
                return;

            var snapshot = _jsonStore.ReadOrDefault<WorkOrderSnapshotDto>(path);
            if (snapshot is null)
                return;

            var (workOrder, isMaterialLoaded, lot, checklist, scanStation, scanCountDate) = snapshot.Restore();
            lock (_gate)
            {
                _workOrder = workOrder;
                _isMaterialLoaded = isMaterialLoaded;
                _lot = lot;
                _checklist = checklist;
                // The counters are copied into the readonly instance field rather than replacing
                // it.
                _scanStation.LastScan = scanStation.LastScan;
                _scanStation.TodayCount = scanStation.TodayCount;
                _scanStation.ErrorCount = scanStation.ErrorCount;
                _scanCountDate = scanCountDate;

                // 批次追溯时间线/批次内参数（与账本同一快照恢复）
                _stageTrace.Clear();
                _stageTrace.AddRange(snapshot.RestoreStageTrace());
                _lotParameters.Clear();
                foreach (var kvp in snapshot.LotParameters)
                    _lotParameters[kvp.Key] = kvp.Value;

                // A snapshot saved on an earlier day restores with both counters zeroed.
                RolloverScanCountIfNeeded();
            }

            _logger?.Info("[WorkOrder] 生产订单快照已恢复：" + (workOrder is null ? "无进行中工单" : workOrder.WorkOrderId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or Newtonsoft.Json.JsonException or InvalidDataException)
        {
            _logger?.Warn("[WorkOrder] 快照恢复失败（按空账本启动）：" + ex.Message);
        }
    }
}
