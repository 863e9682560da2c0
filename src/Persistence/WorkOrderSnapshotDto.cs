/*
 * Turns the live production state into plain serializable objects and back: the work order,
 * material flag, lot, recipe dispatch checklist, scan counters, stage trace and lot parameters.
 * Capture copies the engine objects field by field into the Entry DTOs. Restore checks the schema
 * number and builds new engine objects, returned as a tuple. The stage trace comes back through
 * RestoreStageTrace, and LotParameters is read directly from the property. A null order, lot or
 * checklist stays null and a null trace or parameter set becomes empty, so a snapshot with no lot
 * restores with no lot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SDM.Eqp3C.Models;
using SDM.Eqp3C.StateMachines;
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Production.Persistence;

/// <summary>
/// 工单生产状态的持久化快照（重启恢复，防状态失忆）。
/// 对应工单生产服务的可恢复字段，加 schema 版本以兼容演进。
/// 所有引擎依赖类型均展平为纯 DTO。
/// </summary>
public sealed class WorkOrderSnapshotDto
{
    /// <summary>
    /// Restore accepts only an exact match, so raising this makes every saved snapshot with a lower
    /// number throw InvalidDataException. A version-2 snapshot, for example, fails once this is 3.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// Newtonsoft constructs the object before setting the properties it finds, so JSON without
    /// this key keeps the initializer value and passes as the current version.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public WorkOrderEntryDto? WorkOrder { get; set; }

    public bool IsMaterialLoaded { get; set; }

    public ProductionLotEntryDto? Lot { get; set; }

    public RecipeDispatchChecklistEntryDto? Checklist { get; set; }

    /// <summary>
    /// This member is stored as the engine type itself, unlike the flattened DTO members.
    /// </summary>
    public ScanRecord? LastScan { get; set; }

    /// <summary>
    /// Restore hands this back unchanged alongside ScanCountDate. Deciding whether a new day should
    /// zero it is left to the caller.
    /// </summary>
    public int TodayScanCount { get; set; }

    /// <summary>生产批次各阶段进入时间轨迹（schema v2 新增）。</summary>
    public List<LotStageTraceEntryDto> StageTrace { get; set; } = [];

    /// <summary>扫码统计当日计数的归属日期（schema v2 新增）。跨日恢复时拿它判定是否需要清零。</summary>
    public DateTime ScanCountDate { get; set; } = DateTime.Today;

    public int ErrorScanCount { get; set; }

    /// <summary>
    /// 当前 Lot 的命名参数集快照，供重启恢复时回填批次执行上下文的参数。
    /// JSON 键为参数名稳定字符串。
    /// </summary>
    public Dictionary<string, string> LotParameters { get; set; } = [];

    /// <summary>
    /// 从引擎当前态捕获快照。lot 为当前追踪批次（未开工/已清则 null）；
    /// 扫码统计归属日见 ScanCountDate。
    /// </summary>
    public static WorkOrderSnapshotDto Capture(
        WorkOrder? workOrder,
        bool isMaterialLoaded,
        ProductionLot? lot,
        RecipeDispatchChecklist? checklist,
        ScanStationSnapshot scanStation,
        DateTime scanCountDate,
        IReadOnlyList<LotStageTraceEntry>? stageTrace = null,
        IReadOnlyDictionary<string, string>? lotParameters = null)
    {
        // ToList and ToDictionary turn the steps, trace and parameters into separate collections,
        // so a later change to the engine collections does not alter the snapshot. A field added
        // to an engine type must be added to both this block and Restore, or it is lost across a
        // restart.
        return new WorkOrderSnapshotDto
        {
            WorkOrder = workOrder is null
                ? null
                : new WorkOrderEntryDto
                {
                    WorkOrderId = workOrder.WorkOrderId,
                    ProductTypeId = workOrder.ProductTypeId,
                    ProductName = workOrder.ProductName,
                    PlannedQuantity = workOrder.PlannedQuantity,
                    QuantityUnit = workOrder.QuantityUnit,
                    Source = workOrder.Source,
                    SourceReference = workOrder.SourceReference,
                    DueAt = workOrder.DueAt,
                    Priority = workOrder.Priority,
                    State = workOrder.State,
                    CreatedAt = workOrder.CreatedAt
                },
            IsMaterialLoaded = isMaterialLoaded,
            Lot = lot is null
                ? null
                : new ProductionLotEntryDto
                {
                    LotId = lot.LotId,
                    PlannedQuantity = lot.PlannedQuantity,
                    CompletedQuantity = lot.CompletedQuantity,
                    DefectQuantity = lot.DefectQuantity,
                    StartTime = lot.StartTime,
                    Stage = lot.Stage
                },
            Checklist = checklist is null
                ? null
                : new RecipeDispatchChecklistEntryDto
                {
                    RecipeName = checklist.RecipeName,
                    DispatchedBy = checklist.DispatchedBy,
                    Steps = checklist.Steps.Select(s => new RecipeDispatchStepEntryDto
                    {
                        Kind = s.Kind,
                        State = s.State,
                        Detail = s.Detail,
                        UpdatedTime = s.UpdatedTime
                    }).ToList()
                },
            LastScan = scanStation.LastScan,
            TodayScanCount = scanStation.TodayCount,
            ErrorScanCount = scanStation.ErrorCount,
            ScanCountDate = scanCountDate,
            StageTrace = (stageTrace ?? [])
                .Select(s => new LotStageTraceEntryDto { Stage = s.Stage, EnteredTime = s.EnteredTime })
                .ToList(),
            LotParameters = lotParameters is null
                ? []
                : lotParameters.ToDictionary(p => p.Key, p => p.Value)
        };
    }

    /// <summary>从快照反序列化回引擎聚合。schema 版本不兼容时抛 InvalidDataException。</summary>
    public (WorkOrder? workOrder, bool isMaterialLoaded, ProductionLot? lot, RecipeDispatchChecklist? checklist, ScanStationSnapshot scanStation, DateTime scanCountDate) Restore()
    {
        // The version is checked before anything is rebuilt, so a mismatch returns no partial
        // state.
        if (SchemaVersion != CurrentSchemaVersion)
        {
            throw new System.IO.InvalidDataException(
                $"不支持生产快照 schema {SchemaVersion}，当前版本为 {CurrentSchemaVersion}。");
        }

        // Each aggregate is a new instance, so changing the restored objects leaves this DTO as it
        // was.
        WorkOrder? workOrder = null;
        if (WorkOrder is not null)
        {
            workOrder = new WorkOrder
            {
                WorkOrderId = WorkOrder.WorkOrderId,
                ProductTypeId = WorkOrder.ProductTypeId,
                ProductName = WorkOrder.ProductName,
                PlannedQuantity = WorkOrder.PlannedQuantity,
                QuantityUnit = WorkOrder.QuantityUnit,
                Source = WorkOrder.Source,
                SourceReference = WorkOrder.SourceReference,
                DueAt = WorkOrder.DueAt,
                Priority = WorkOrder.Priority,
                State = WorkOrder.State,
                CreatedAt = WorkOrder.CreatedAt
            };
        }

        ProductionLot? lot = null;
        if (Lot is not null)
        {
            lot = new ProductionLot
            {
                LotId = Lot.LotId,
                PlannedQuantity = Lot.PlannedQuantity,
                CompletedQuantity = Lot.CompletedQuantity,
                DefectQuantity = Lot.DefectQuantity,
                StartTime = Lot.StartTime,
                Stage = Lot.Stage
            };
        }

        RecipeDispatchChecklist? checklist = null;
        if (Checklist is not null)
        {
            checklist = new RecipeDispatchChecklist
            {
                RecipeName = Checklist.RecipeName,
                DispatchedBy = Checklist.DispatchedBy,
                Steps = Checklist.Steps.Select(s => new RecipeDispatchStep
                {
                    Kind = s.Kind,
                    State = s.State,
                    Detail = s.Detail,
                    UpdatedTime = s.UpdatedTime
                }).ToList()
            };
        }

        // Only the three scan fields rebuild the station snapshot, and the day they belong to is
        // returned as the last tuple element.
        var scanStation = new ScanStationSnapshot
        {
            LastScan = LastScan,
            TodayCount = TodayScanCount,
            ErrorCount = ErrorScanCount
        };

        // The tuple order follows the method signature. Stage trace and lot parameters are not
        // part of it.
        return (workOrder, IsMaterialLoaded, lot, checklist, scanStation, ScanCountDate);
    }

    /// <summary>当前追踪批次阶段进入时间轨迹（v2 起持久化，重启前后一致）。</summary>
    public List<LotStageTraceEntry> RestoreStageTrace()
        => StageTrace.Select(s => new LotStageTraceEntry { Stage = s.Stage, EnteredTime = s.EnteredTime }).ToList();
}

/// <summary>生产批次阶段轨迹的持久化项（schema v2）。</summary>
public sealed class LotStageTraceEntryDto
{
    /// <summary>
    /// Entries keep their capture order, because Select and ToList keep order both ways.
    /// </summary>
    public ProductionStage Stage { get; set; }
    public DateTime EnteredTime { get; set; }
}

/// <summary>对应 <see cref="WorkOrder"/>。</summary>
public sealed class WorkOrderEntryDto
{
    /// <summary>
    /// Empty-string defaults mean keys missing from the JSON still come back as non-null strings.
    /// </summary>
    public string WorkOrderId { get; set; } = string.Empty;
    public string ProductTypeId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// This is decimal here, but the lot's PlannedQuantity is int.
    /// </summary>
    public decimal PlannedQuantity { get; set; }
    /// <summary>计划量单位标签（旧快照缺省时默认 "piece"）。</summary>
    public string QuantityUnit { get; set; } = "piece";
    /// <summary>
    /// "Local" is filled in for snapshots that lack this key.
    /// </summary>
    public string Source { get; set; } = "Local";
    // 扩展契约字段：旧版快照缺失时默认空/优先级 0/状态 0，保证旧工单恢复行为不变。
    public string? SourceReference { get; set; }
    /// <summary>
    /// DateTimeOffset keeps the offset, unlike the DateTime fields elsewhere in these DTOs.
    /// </summary>
    public DateTimeOffset? DueAt { get; set; }
    public int Priority { get; set; }
    /// <summary>
    /// A missing key leaves the enum at its zero value.
    /// </summary>
    public WorkOrderState State { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>对应 <see cref="ProductionLot"/>。</summary>
public sealed class ProductionLotEntryDto
{
    public string LotId { get; set; } = string.Empty;
    /// <summary>
    /// Completed and defect counts are copied as stored, with no check against the planned amount.
    /// </summary>
    public int PlannedQuantity { get; set; }
    public int CompletedQuantity { get; set; }
    public int DefectQuantity { get; set; }
    public DateTime StartTime { get; set; }
    public ProductionStage Stage { get; set; }
}

/// <summary>对应 <see cref="RecipeDispatchChecklist"/>。</summary>
public sealed class RecipeDispatchChecklistEntryDto
{
    public string RecipeName { get; set; } = string.Empty;
    public string DispatchedBy { get; set; } = string.Empty;
    /// <summary>
    /// The empty default gives Restore a list to Select over when the key is absent.
    /// </summary>
    public List<RecipeDispatchStepEntryDto> Steps { get; set; } = [];
}

/// <summary>对应 <see cref="RecipeDispatchStep"/>（纯 DTO，无引擎依赖）。</summary>
public sealed class RecipeDispatchStepEntryDto
{
    public RecipeDispatchStepKind Kind { get; set; }
    public RecipeDispatchStepState State { get; set; }
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// This is copied unchanged in both directions.
    /// </summary>
    public DateTime UpdatedTime { get; set; }
}
