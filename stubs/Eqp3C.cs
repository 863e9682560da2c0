// Stand-in for the host platform's production-line SDK (SDM.Eqp3C.*), which was never published:
// the work-order ledger's contract, its models and events, with only the members the plug-in uses.
using SDM.Eqp3C.Models;
using SDM.Eqp3C.StateMachines;
using SDM.Plugin.SDK;

namespace SDM.Eqp3C.Abstractions
{
    public interface IWorkOrderService
    {
        WorkOrder? CurrentWorkOrder { get; }

        bool IsMaterialLoaded { get; }

        ProductionLot? CurrentLot { get; }

        RecipeDispatchChecklist? Checklist { get; }

        ScanStationSnapshot ScanStation { get; }

        Task StartWorkOrderAsync(WorkOrder workOrder, ProductionLot lot, CancellationToken cancellationToken = default);

        Task CompleteWorkOrderAsync(CancellationToken cancellationToken = default);

        void AdvanceStage(ProductionStage stage);

        void RecordPieceCompleted(bool isGood = true);

        void SetLotProcessParameter(string key, string? value);

        void SetMaterialLoaded(bool loaded);

        void RecordScan(string trackId, string serialNumber, bool success);

        void DispatchRecipe(string recipeName, string dispatchedBy);

        void UpdateChecklistStep(RecipeDispatchStepKind step, RecipeDispatchStepState state, string? detail = null);
    }
}

namespace SDM.Eqp3C.StateMachines
{
    public enum WorkOrderState
    {
        Created,
        InProgress,
        Completed,
    }
}

namespace SDM.Eqp3C.Models
{
    public sealed class WorkOrder
    {
        public string WorkOrderId { get; init; } = string.Empty;
        public string ProductTypeId { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public decimal PlannedQuantity { get; init; }
        public string QuantityUnit { get; init; } = "piece";
        public string Source { get; init; } = "Local";
        public string? SourceReference { get; init; }
        public DateTimeOffset? DueAt { get; init; }
        public int Priority { get; init; }
        public WorkOrderState State { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
    }

    public sealed class ScanRecord
    {
        public string TrackId { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool Success { get; set; }
        public DateTime ScannedTime { get; set; }
    }

    public sealed class ScanStationSnapshot
    {
        public ScanRecord? LastScan { get; set; }
        public int TodayCount { get; set; }
        public int ErrorCount { get; set; }
    }

    public sealed class LotStageTraceEntry
    {
        public ProductionStage Stage { get; set; }
        public DateTime EnteredTime { get; set; }
    }

    public enum RecipeDispatchStepKind
    {
        Download,
        Verify,
        Confirm,
    }

    public enum RecipeDispatchStepState
    {
        Pending,
        Passed,
        Failed,
    }

    public sealed class RecipeDispatchStep
    {
        public RecipeDispatchStepKind Kind { get; set; }
        public RecipeDispatchStepState State { get; set; }
        public string Detail { get; set; } = string.Empty;
        public DateTime UpdatedTime { get; set; }
    }

    public sealed class RecipeDispatchChecklist
    {
        public string RecipeName { get; init; } = string.Empty;
        public string DispatchedBy { get; init; } = string.Empty;

        /// <summary>A new checklist holds one Pending step for each kind.</summary>
        public List<RecipeDispatchStep> Steps { get; init; } =
            Enum.GetValues<RecipeDispatchStepKind>().Select(kind => new RecipeDispatchStep { Kind = kind }).ToList();

        public RecipeDispatchStep Get(RecipeDispatchStepKind kind) => Steps.First(step => step.Kind == kind);
    }
}

namespace SDM.Eqp3C.Events
{
    public sealed record WorkOrderChangedEvent(WorkOrder? WorkOrder, bool IsMaterialLoaded);

    public sealed record LotProgressChangedEvent(ProductionLot? Lot);

    public sealed record ScanRecordedEvent(ScanRecord Record);

    public sealed record RecipeDispatchChecklistChangedEvent(RecipeDispatchChecklist? Checklist);
}
