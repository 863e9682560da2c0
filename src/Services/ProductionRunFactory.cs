/*
 * Works out which production job an operator request should run. A job the store already accepted
 * for the current work order and lot is reused with only its operator fields replaced. Otherwise a
 * new routine job is built, but only once an activation, a selected recipe, unit candidates and an
 * equipment id are all present. Its identities come from the generator, checked against the store,
 * and its work order and lot are started in the ledger before the job is made. CreateSnapshot
 * turns a job into an identity snapshot, and it only succeeds while the ledger's current work
 * order and lot still match that job.
 */
using SDM.Equipment.Parts;
using SDM.Eqp3C.Abstractions;
using SDM.Eqp3C.Models;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;
using SDM.Recipe.Abstractions;
using Plugin.FlowNodes.Production.Persistence;

namespace Plugin.FlowNodes.Production.Services;

/// <summary>
/// RequiresAcceptance is true only for a newly built job; reused jobs and rejections carry false.
/// </summary>
internal sealed record ProductionRunResolution(
    ProdJob? Job, bool RequiresAcceptance, string? ReasonCode = null, string? Reason = null)
{
    public bool Success => Job is not null;
}

[Singleton]
internal sealed class ProductionRunFactory
{
    /// <summary>
    /// Every auto-built job is tagged with this capability.
    /// </summary>
    private const string ProductionCapability = "Production";

    private readonly IWorkOrderService _workOrders;
    private readonly ProdJobStore _store;
    private readonly IMachineActivationService _activation;
    private readonly ProductionTimeIdentityGenerator _identityGenerator;
    private readonly IRecipeSystem? _recipes;
    private readonly IDevicePartTree? _deviceTree;
    private readonly IReadOnlyList<IProductionAutoJobSource> _autoJobSources;

    public ProductionRunFactory(
        IWorkOrderService workOrders,
        ProdJobStore store,
        IMachineActivationService activation,
        ProductionTimeIdentityGenerator identityGenerator,
        IRecipeSystem? recipes = null,
        IDevicePartTree? deviceTree = null,
        IEnumerable<IProductionAutoJobSource>? autoJobSources = null)
    {
        ArgumentNullException.ThrowIfNull(workOrders);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(activation);
        ArgumentNullException.ThrowIfNull(identityGenerator);
        _workOrders = workOrders;
        _store = store;
        _activation = activation;
        _identityGenerator = identityGenerator;
        _recipes = recipes;
        _deviceTree = deviceTree;
        // The sources are copied once and keep their order, which decides which source's
        // candidates win in ResolveOrCreateAsync.
        _autoJobSources = autoJobSources?.ToArray() ?? Array.Empty<IProductionAutoJobSource>();
    }

    public ProductionIdentitySnapshot CreateSnapshot(ProdJob job)
    {
        // A snapshot needs a live work order and lot, because the product name and lot start time
        // are read from them rather than from the job.
        var workOrder = _workOrders.CurrentWorkOrder ??
            throw new ProdJobStoreException("PROD.WORK_ORDER_NOT_ACTIVE", "当前没有生效工单。");
        var lot = _workOrders.CurrentLot ??
            throw new ProdJobStoreException("PROD.LOT_NOT_ACTIVE", "当前没有生效批次。");
        // Both ids must match ordinally, so a job from an earlier work order or lot is refused
        // instead of being given the wrong product name or start time.
        if (!StringComparer.Ordinal.Equals(workOrder.WorkOrderId, job.WorkOrderId) ||
            !StringComparer.Ordinal.Equals(lot.LotId, job.LotId))
        {
            throw new ProdJobStoreException(
                "PROD.IDENTITY.CONTEXT_MISMATCH", "生产身份与当前工单批次不一致。");
        }

        return new ProductionIdentitySnapshot(
            ProductionRunKind.Routine,
            job.JobId,
            job.CorrelationId,
            job.WorkOrderId,
            job.LotId,
            workOrder.ProductName,
            job.Items.Count,
            job.StartedBy,
            job.StartSource,
            new DateTimeOffset(lot.StartTime),
            job.Items.Select(static x => x.Unit).ToArray());
    }

    /// <summary>
    /// The newest accepted job of the current work order and lot comes first, stamped with the
    /// operator. Otherwise a routine job is made from the auto job sources' unit candidates, and
    /// its work order and lot are started in the ledger so that the job matches them.
    /// </summary>
    public async Task<ProductionRunResolution> ResolveOrCreateAsync(
        ProductionOperatorRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // With nothing active both ids are null, and Ordinal.Equals(null, null) is true, so only a
        // stored job whose ids are also null can match.
        var currentWorkOrderId = _workOrders.CurrentWorkOrder?.WorkOrderId;
        var currentLotId = _workOrders.CurrentLot?.LotId;
        // Whichever matching job the store lists first is taken.
        var prepared = _store.GetAcceptedCommands().FirstOrDefault(job =>
            StringComparer.Ordinal.Equals(job.WorkOrderId, currentWorkOrderId) &&
            StringComparer.Ordinal.Equals(job.LotId, currentLotId));
        if (prepared is not null)
        {
            // RequiresAcceptance is false because the store already holds this job as accepted.
            return new ProductionRunResolution(WithOperator(prepared, request), false);
        }

        // An activation whose id is Guid.Empty counts as missing.
        if (_activation.ActiveActivation is not { } activation || activation.ActivationId == Guid.Empty)
            return Reject("PROD.ACTIVATION_MISSING", "没有精确活动配置，禁止启动生产 Job。");
        if (_recipes is null)
            return Reject("PROD.RECIPE_SYSTEM_MISSING", "配方系统不可用，无法自动建立生产 Job。");
        if (_recipes.CurrentRecipeId is not { } recipeId || string.IsNullOrWhiteSpace(_recipes.CurrentRecipeName))
            return Reject("PROD.RECIPE_NOT_SELECTED", "尚未选择配方，无法自动建立生产 Job。");
        // FirstOrDefault stops at the first non-empty list, so later sources are not queried once
        // one offers units.
        var candidates = _autoJobSources.Select(static source => source.GetUnitCandidates())
            .FirstOrDefault(static offered => offered.Count > 0);
        if (candidates is null)
            return Reject("PROD.AUTO_JOB.NO_MATERIAL", "上料口没有可生产的物料。");
        var equipmentRef = _deviceTree?.EquipmentId;
        if (string.IsNullOrWhiteSpace(equipmentRef))
            return Reject("PROD.EQUIPMENT_MISSING", "设备部件树中没有设备。");

        // The store's collision check makes the generator move to the next suffix whenever an id
        // or serial is already taken.
        var identity = _identityGenerator.Create(DateTimeOffset.Now, candidates, _store.HasIdentityCollision);
        // The ledger is switched to the new work order and lot before the job exists, so
        // CreateSnapshot can match them later. The planned quantity is the unit count in both.
        await _workOrders.StartWorkOrderAsync(
            new WorkOrder
            {
                WorkOrderId = identity.WorkOrderId,
                ProductName = _recipes.CurrentRecipeName,
                PlannedQuantity = identity.Units.Count,
                CreatedAt = identity.StartedAt
            },
            new ProductionLot
            {
                LotId = identity.LotId,
                PlannedQuantity = identity.Units.Count,
                StartTime = identity.StartedAt.LocalDateTime,
                Stage = ProductionStage.Waiting
            },
            cancellationToken).ConfigureAwait(false);

        // The generator emits one unit per candidate in the same order, so the index pairs each
        // unit with its candidate.
        var items = identity.Units.Select((unit, index) => new ProdJobItem(
            candidates[index].SelectionId, unit, candidates[index].ExpectedType, candidates[index].ExpectedConditions)).ToArray();
        // The command and correlation ids are prefixed copies of the job id, for example "CMD-"
        // plus the JobId.
        var job = new ProdJob(
            $"CMD-{identity.JobId}", identity.JobId, $"COR-{identity.JobId}", identity.WorkOrderId, identity.LotId,
            recipeId, _recipes.CurrentRecipeVersionNo, equipmentRef, ProductionCapability, items,
            new Dictionary<string, string>(), ProdStart.Yes, OperatorName(request), request.Source.ToString());
        return new ProductionRunResolution(job, true);
    }

    private static ProdJob WithOperator(
        ProdJob job, ProductionOperatorRequest request) =>
        job with { StartedBy = OperatorName(request), StartSource = request.Source.ToString() };
    /// <summary>
    /// A blank RequestedBy falls back to "Operator", and any other value is trimmed.
    /// </summary>
    private static string OperatorName(ProductionOperatorRequest request) => string.IsNullOrWhiteSpace(request.RequestedBy) ? "Operator" : request.RequestedBy.Trim();

    /// <summary>
    /// With Job null, Success is false, and the caller reads the code and reason.
    /// </summary>
    private static ProductionRunResolution Reject(string code, string reason) =>
        new(null, false, code, reason);
}
