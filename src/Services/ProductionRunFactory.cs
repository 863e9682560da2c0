using SDM.Eqp3C.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;
using Plugin.FlowNodes.Production.Persistence;

namespace Plugin.FlowNodes.Production.Services;

internal sealed record ProductionRunResolution(
    ProdJob? Job, bool RequiresAcceptance, string? ReasonCode = null, string? Reason = null)
{
    /// <summary>
    /// A resolution succeeds only when it carries a job; a rejection carries a code and reason with
    /// no job.
    /// </summary>
    public bool Success => Job is not null;
}

[Singleton]
internal sealed class ProductionRunFactory
{
    /// <summary>
    /// Holds the capability name "Production".
    /// </summary>
    private const string ProductionCapability = "Production";

    private readonly SDM.Eqp3C.Abstractions.IWorkOrderService _workOrders;
    private readonly ProdJobStore _store;
    private readonly SDM.Plugin.SDK.Behavior.IMachineActivationService _activation;
    private readonly ProductionTimeIdentityGenerator _identityGenerator;
    private readonly SDM.Recipe.Abstractions.IRecipeSystem? _recipes;
    private readonly SDM.Equipment.Parts.IDevicePartTree? _deviceTree;
    private readonly IReadOnlyList<SDM.Plugin.SDK.IProductionAutoJobSource> _autoJobSources;

    public ProductionRunFactory(
        SDM.Eqp3C.Abstractions.IWorkOrderService workOrders,
        ProdJobStore store,
        SDM.Plugin.SDK.Behavior.IMachineActivationService activation,
        ProductionTimeIdentityGenerator identityGenerator,
        SDM.Recipe.Abstractions.IRecipeSystem? recipes = null,
        SDM.Equipment.Parts.IDevicePartTree? deviceTree = null,
        IEnumerable<SDM.Plugin.SDK.IProductionAutoJobSource>? autoJobSources = null)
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
        // The sources are copied into an array once, so later enumeration never re-runs the
        // caller's sequence; a null argument yields an empty list.
        _autoJobSources = autoJobSources?.ToArray() ?? Array.Empty<SDM.Plugin.SDK.IProductionAutoJobSource>();
    }

    /// <summary>
    /// Throws ProdJobStoreException when no work order or lot is active, or when the job's work
    /// order or lot id differs from the active ones.
    /// </summary>
    public SDM.Plugin.SDK.ProductionIdentitySnapshot CreateSnapshot(SDM.Plugin.SDK.ProdJob job)
    {
        var workOrder = _workOrders.CurrentWorkOrder ??
            throw new ProdJobStoreException("PROD.WORK_ORDER_NOT_ACTIVE", "当前没有生效工单。");
        var lot = _workOrders.CurrentLot ??
            throw new ProdJobStoreException("PROD.LOT_NOT_ACTIVE", "当前没有生效批次。");
        // The ids are compared ordinally, so a difference only in case or culture still counts as
        // a mismatch.
        if (!StringComparer.Ordinal.Equals(workOrder.WorkOrderId, job.WorkOrderId) ||
            !StringComparer.Ordinal.Equals(lot.LotId, job.LotId))
        {
            throw new ProdJobStoreException(
                "PROD.IDENTITY.CONTEXT_MISMATCH", "生产身份与当前工单批次不一致。");
        }

        // The start time comes from the active lot, not from the job, and the unit count equals
        // the job's item count.
        return new SDM.Plugin.SDK.ProductionIdentitySnapshot(
            SDM.Plugin.SDK.ProductionRunKind.Routine,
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

    private static SDM.Plugin.SDK.ProdJob WithOperator(
        SDM.Plugin.SDK.ProdJob job, SDM.Plugin.SDK.ProductionOperatorRequest request) =>
        job with { StartedBy = OperatorName(request), StartSource = request.Source.ToString() };
    /// <summary>
    /// A blank or whitespace requester falls back to "Operator"; any other value is trimmed.
    /// </summary>
    private static string OperatorName(ProductionOperatorRequest request) => string.IsNullOrWhiteSpace(request.RequestedBy) ? "Operator" : request.RequestedBy.Trim();

    /// <summary>
    /// A rejection never requires acceptance.
    /// </summary>
    private static ProductionRunResolution Reject(string code, string reason) =>
        new(null, false, code, reason);
}
