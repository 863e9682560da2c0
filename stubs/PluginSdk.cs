// Stand-in for the host platform's plug-in SDK (SDM.Plugin.SDK and its Registration, Logging and
// Behavior namespaces), which was never published: only the types and members that the plug-in
// uses. The registration helpers and LogEvent do their real work.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.States;
using SDM.Process.Models;

namespace SDM.Plugin.SDK
{
    public enum ProductionStage
    {
        Waiting,
        Loading,
        InProcess,
        InInspection,
        Unloading,
    }

    public sealed class ProductionLot
    {
        public string LotId { get; set; } = string.Empty;
        public int PlannedQuantity { get; set; }
        public int CompletedQuantity { get; set; }
        public int DefectQuantity { get; set; }
        public DateTime StartTime { get; set; }
        public ProductionStage Stage { get; set; }
    }

    public enum ProdStart
    {
        Yes,
        Prepare,
    }

    public enum ProdJobStatus
    {
        Accepted,
        Queued,
        Ready,
        Bound,
        Active,
        Running,
        Stopping,
        Aborting,
        Completed,
        Stopped,
        Aborted,
        Timeout,
        Rejected,
        RecoveryRequired,
    }

    public sealed record ProductionUnitIdentity(
        string UnitId,
        string GeneratedSerialNumber,
        string? ScannedSerialNumber,
        string LoadPortKey,
        int SlotNo,
        string MaterialRef,
        int Sequence,
        string SourcePosition,
        string ReturnPosition);

    public sealed record ProdJobItem(
        string SelectionId,
        ProductionUnitIdentity Unit,
        string ExpectedType,
        IReadOnlyDictionary<string, string> ExpectedConditions);

    public sealed record ProdJob(
        string CommandId,
        string JobId,
        string CorrelationId,
        string WorkOrderId,
        string LotId,
        Guid RecipeId,
        int RecipeVersionNo,
        string EquipmentRef,
        string CapabilityRef,
        IReadOnlyList<ProdJobItem> Items,
        IReadOnlyDictionary<string, string> RecipeOverrides,
        ProdStart Start,
        string StartedBy,
        string StartSource);

    public sealed record ProdResult(
        bool Accepted,
        string JobId,
        Guid? FlowRunId,
        Guid? ProcessRunId,
        ProdJobStatus Status,
        string? ReasonCode,
        string? Reason);

    public interface IProdEntry
    {
        Task<ProdResult> RunAsync(ProdJob command, CancellationToken cancellationToken = default);

        Task<ProdResult> StopAsync(string jobId, string commandId, string correlationId, CancellationToken cancellationToken = default);

        Task<ProdResult> AbortAsync(string jobId, string commandId, string correlationId, CancellationToken cancellationToken = default);
    }

    public enum ProductionOperatorCommand
    {
        Start,
        Stop,
        Pause,
        Resume,
        Reset,
    }

    public static class ProductionOperatorCommandExtensions
    {
        public static OperationCommand ToOperationCommand(this ProductionOperatorCommand command) => command switch
        {
            ProductionOperatorCommand.Start => OperationCommand.Start,
            ProductionOperatorCommand.Stop => OperationCommand.Stop,
            ProductionOperatorCommand.Pause => OperationCommand.Pause,
            ProductionOperatorCommand.Resume => OperationCommand.Resume,
            _ => OperationCommand.Reset,
        };
    }

    public sealed record ProductionOperatorRequest(
        ProductionOperatorCommand Command,
        CommandSource Source,
        string? RequestedBy = null);

    public sealed record ProductionOperatorResult(bool Success, string Message, string? ReasonCode = null);

    public interface IProductionOperatorControl
    {
        event EventHandler? StateChanged;

        bool CanExecute(ProductionOperatorCommand command, CommandSource source, out string reason);

        Task<ProductionOperatorResult> ExecuteAsync(ProductionOperatorRequest request, CancellationToken cancellationToken = default);
    }

    public interface IProductionUnitTraceService
    {
        Task BindScannedSerialNumberAsync(string unitId, string scannedSerialNumber, string station, DateTimeOffset observedAt, CancellationToken cancellationToken = default);
    }

    public enum ProductionRunKind
    {
        Routine,
    }

    public sealed record ProductionIdentitySnapshot(
        ProductionRunKind Kind,
        string JobId,
        string CorrelationId,
        string WorkOrderId,
        string LotId,
        string ProductName,
        int PlannedQuantity,
        string StartedBy,
        string StartSource,
        DateTimeOffset StartedAt,
        IReadOnlyList<ProductionUnitIdentity> Units);

    public sealed record ProcessRecipe(Guid RecipeId, int VersionNo, string Name);

    public sealed record ProductionStartContext(
        ProductionIdentitySnapshot Production,
        Guid ActivationId,
        string FlowBindingSnapshotId,
        string FlowId,
        ProcessStart ProcessStart);

    public sealed record ProductionRunProjection(
        string Domain,
        string JobId,
        string CorrelationId,
        Guid ActivationId,
        string FlowBindingSnapshotId,
        Guid? FlowRunId,
        Guid? ProcessRunId,
        string Status,
        string MaterialStatus,
        string? ReasonCode,
        string? Reason,
        DateTimeOffset UpdatedAt);

    public interface IProductionRunProjectionSink
    {
        void Publish(ProductionRunProjection projection);
    }

    public sealed record ProductionHistoryQuery(
        DateTimeOffset From,
        DateTimeOffset To,
        string? LotId = null,
        string? JobId = null,
        string? SerialNumber = null,
        int MaxCount = 100);

    public sealed record ProductionRunHistorySummary(
        string JobId,
        string WorkOrderId,
        string LotId,
        string ProductName,
        Guid RecipeId,
        int RecipeVersionNo,
        string RecipeName,
        int PlannedQuantity,
        int CompletedQuantity,
        int GoodQuantity,
        int DefectQuantity,
        DateTimeOffset StartedAt,
        DateTimeOffset? EndedAt,
        string Status);

    public sealed record ProductionUnitHistoryDetail(
        string UnitId,
        string GeneratedSerialNumber,
        string? ScannedSerialNumber,
        string LoadPortKey,
        int SlotNo,
        string Result,
        DateTimeOffset StartedAt,
        DateTimeOffset? EndedAt);

    public interface IProductionHistoryQueryService
    {
        Task<IReadOnlyList<ProductionRunHistorySummary>> QueryRunsAsync(ProductionHistoryQuery query, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<ProductionUnitHistoryDetail>> GetUnitsAsync(string jobId, CancellationToken cancellationToken = default);
    }

    /// <summary>One unit that a routine job could take from the equipment's material.</summary>
    public sealed record ProductionAutoUnitCandidate(
        string LoadPortKey,
        int SlotNo,
        string? MaterialRef,
        string? SourcePosition,
        string? ReturnPosition,
        string SelectionId,
        string ExpectedType,
        IReadOnlyDictionary<string, string> ExpectedConditions);

    public interface IProductionAutoJobSource
    {
        IReadOnlyList<ProductionAutoUnitCandidate> GetUnitCandidates();
    }

    public enum RuntimeCriticality
    {
        Optional,
        Critical,
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> DependsOn);

    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a module that the host finds and loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    public static class ServiceRegistrationExtensions
    {
        /// <summary>TService resolves to the one TImpl singleton that is already registered.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService
        {
            if (!services.Any(d => d.ServiceType == typeof(TImpl)))
                throw new InvalidOperationException($"{typeof(TImpl).Name} must be registered before its alias {typeof(TService).Name}.");
            return services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());
        }

        /// <summary>Copies every registration of the collection into the container.</summary>
        public static void Populate(this IContainerExtension container, IServiceCollection services)
        {
            foreach (var descriptor in services)
                container.Register(descriptor);
        }
    }
}

namespace SDM.Plugin.SDK.Logging
{
    public static class LogEvent
    {
        /// <summary>Logs the event's name and its fields as one line: name key=value ...</summary>
        public static void Info(ILogService? logger, string name, params (string Key, object? Value)[] fields) =>
            logger?.Info(string.Join(' ', fields.Select(f => $"{f.Key}={f.Value}").Prepend(name)));
    }
}

namespace SDM.Plugin.SDK.Behavior
{
    public sealed record MachineActivation(Guid ActivationId);

    public interface IMachineActivationService
    {
        MachineActivation? ActiveActivation { get; }
    }

    public sealed record StateFlowSlot(string FlowId);

    public sealed record StateFlowBindingSnapshot(string SnapshotId, IReadOnlyDictionary<EquipmentState, StateFlowSlot> FlowSlots);

    public interface IStateFlowBindingService
    {
        StateFlowBindingSnapshot? ActiveSnapshot { get; }
    }

    public enum StateFlowRunStatus
    {
        Running,
        Paused,
        Completed,
        Stopped,
        Aborted,
        Failed,
    }

    public sealed record StateFlowRun(Guid FlowRunId, StateFlowRunStatus Status);

    public sealed record StateFlowRunResult(bool Success, string? Message = null, string? Error = null);

    public interface IStateFlowRunner
    {
        Task<StateFlowRunResult> StartProductionAsync(ProductionStartContext context, CancellationToken cancellationToken = default);

        Task<StateFlowRunResult> StopProductionAsync(CancellationToken cancellationToken = default);

        Task<StateFlowRunResult> AbortProductionAsync(CancellationToken cancellationToken = default);

        Task<StateFlowRunResult> PauseProductionAsync(CancellationToken cancellationToken = default);

        Task<StateFlowRunResult> ResumeProductionAsync(CancellationToken cancellationToken = default);

        Task<StateFlowRunResult> ResetProductionAsync(CancellationToken cancellationToken = default);
    }

    public interface IStateFlowRuntimeMonitor
    {
        StateFlowRun? Current { get; }
    }
}
