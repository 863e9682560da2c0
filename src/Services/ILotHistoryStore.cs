using SDM.Eqp3C.Models;

namespace Plugin.FlowNodes.Production.Services;

/// <summary>
/// Archive of finished lots: each lot that a work order completes or replaces is appended once.
/// </summary>
public interface ILotHistoryStore
{
    Task AppendAsync(LotHistoryRecord record, CancellationToken cancellationToken = default);

    /// <summary>Lots that ended between from and to (both inclusive), newest first, at most maxCount.</summary>
    Task<IReadOnlyList<LotHistoryRecord>> QueryAsync(
        DateTime from, DateTime to, string? lotId = null, int maxCount = 500,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes the lots past the retention and returns how many were deleted.</summary>
    int CleanupExpired();
}

/// <summary>One archived lot with its counts, stage trace and process parameters.</summary>
public sealed class LotHistoryRecord
{
    public string LotId { get; init; } = string.Empty;
    public string WorkOrderId { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string RecipeName { get; init; } = string.Empty;
    public int PlannedQuantity { get; init; }
    public int CompletedQuantity { get; init; }
    public int DefectQuantity { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public IReadOnlyList<LotStageTraceEntry> StageTrace { get; init; } = [];
    public IReadOnlyDictionary<string, string> ProcessParameters { get; init; } = new Dictionary<string, string>();
}
