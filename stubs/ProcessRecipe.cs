// Stand-in for the host platform's process and recipe SDKs (SDM.Process.*, SDM.Recipe.*), which
// were never published: only the members the plug-in uses.
using SDM.Plugin.SDK;
using SDM.Process.Models;

namespace SDM.Process.Abstractions
{
    /// <summary>
    /// Imitates the host's process and recipe contracts as bare interfaces, records and enums with
    /// no behaviour of their own.
    /// </summary>
    public interface IProcessRunContextProvider
    {
        string? CurrentLotId { get; }
    }

    public sealed record ProcessStartPreparationRequest(
        Guid ActivationId,
        Guid RecipeId,
        int RecipeVersionNo,
        string EquipmentRef,
        string JobId,
        string CorrelationId);

    public sealed record ProcessStartPreparation(bool Success, ProcessStart? Start, string? ReasonCode = null, string? Message = null);

    public interface IProcessStartPreparer
    {
        Task<ProcessStartPreparation> PrepareAsync(ProcessStartPreparationRequest request, CancellationToken cancellationToken = default);
    }

    public interface IProcessSystem
    {
        ProcessExecution? GetExecution(string chamberKey);

        Task StopAsync(string chamberKey, CancellationToken cancellationToken = default);

        Task AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken cancellationToken = default);
    }
}

namespace SDM.Process.Models
{
    public sealed record ProcessBinding(string ChamberKey);

    public sealed record ProcessStart(ProcessBinding Binding, ProcessRecipe Recipe, IReadOnlyList<string> UnitIds);

    public enum ProcessStatus
    {
        Running,
        Completed,
        Stopped,
        Aborted,
        Failed,
    }

    public enum ProcessEndReason
    {
        Completed,
        Stopped,
        Aborted,
    }

    public sealed record ProcessRun(Guid ProcessRunId);

    public sealed record ProcessExecution(ProcessRun? Run, ProcessStatus Status);
}

namespace SDM.Recipe.Abstractions
{
    public interface IRecipeSystem
    {
        string? CurrentRecipeName { get; }

        Guid? CurrentRecipeId { get; }

        int CurrentRecipeVersionNo { get; }
    }
}

namespace SDM.Recipe.Events
{
    public sealed record RecipeChangedEvent(string? RecipeName);
}
