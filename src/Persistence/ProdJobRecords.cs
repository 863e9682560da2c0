/*
 * Immutable records that hold production job state and control actions on jobs, plus a snapshot
 * that pairs read-only lookups of each.
 */
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Production.Persistence;

internal sealed record ProdJobRecord(
    string CommandId,
    string JobId,
    string PayloadHash,
    string CorrelationId,
    ProdJobStatus Status,
    Guid ActivationId,
    string FlowBindingSnapshotId,
    string ChamberKey,
    string MaterialStatus,
    Guid? FlowRunId = null,
    Guid? ProcessRunId = null,
    string? ReasonCode = null,
    string? Reason = null,
    DateTimeOffset UpdatedAt = default)
{
    /// <summary>
    /// Set only through an object initializer, outside the positional parameters, so it is left out
    /// of deconstruction but still counts in record equality.
    /// </summary>
    public ProdJob? Command { get; init; }
}

internal sealed record ProdControlRecord(
    string CommandId,
    string JobId,
    string CorrelationId,
    string Action,
    ProdJobStatus Status,
    Guid? FlowRunId,
    Guid? ProcessRunId,
    string? ReasonCode,
    string? Reason);

internal sealed record ProdJobStoreSnapshot(
    IReadOnlyDictionary<string, ProdJobRecord> Jobs,
    IReadOnlyDictionary<string, ProdControlRecord> Controls);
