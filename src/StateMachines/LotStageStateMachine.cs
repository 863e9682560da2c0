/*
 * Tracks one lot's production stage as a state machine whose stages only move forward. The allowed
 * path is Waiting, InProcess, InInspection, Unloading, and a trigger may skip later stages, such
 * as Waiting straight to Unloading. Unloading has no outgoing transitions. Triggers that are not
 * allowed are passed to OnRejected.
 */
using SDM.Core.Abstractions;
using SDM.Equipment.StateMachines;
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Production.StateMachines
{
    public sealed class LotStageStateMachine : DeviceStateMachine<ProductionStage, LotStageTrigger>
    {
        public const string DomainName = "Production.Lot";

        private readonly ILogService? _logger;

        public LotStageStateMachine(
            string machineId,
            ProductionStage initialState = ProductionStage.Waiting,
            string? displayName = null,
            ILogService? logger = null)
            : base(machineId, DomainName, displayName ?? machineId, initialState)
        {
            _logger = logger;
        }

        /// <summary>
        /// A lot id of "L01" gives "Production.LotStage.L01".
        /// </summary>
        public static string CreateMachineId(string lotId) => $"Production.LotStage.{lotId}";

        /// <summary>
        /// Six transitions are allowed. No trigger leads back to an earlier stage or out of
        /// Unloading.
        /// </summary>
        protected override void Configure(ITransitionBuilder<ProductionStage, LotStageTrigger> t)
        {
            t.Allow(ProductionStage.Waiting, LotStageTrigger.BeginProcessing, ProductionStage.InProcess);
            t.Allow(ProductionStage.Waiting, LotStageTrigger.BeginInspection, ProductionStage.InInspection);
            t.Allow(ProductionStage.Waiting, LotStageTrigger.BeginUnloading, ProductionStage.Unloading);
            t.Allow(ProductionStage.InProcess, LotStageTrigger.BeginInspection, ProductionStage.InInspection);
            t.Allow(ProductionStage.InProcess, LotStageTrigger.BeginUnloading, ProductionStage.Unloading);
            t.Allow(ProductionStage.InInspection, LotStageTrigger.BeginUnloading, ProductionStage.Unloading);
        }

        protected override void OnRejected(LotStageTrigger trigger, ProductionStage current)
        {
            // The logger is optional, so without one a rejected trigger leaves no record here.
            _logger?.Warn($"批次工序状态机拒绝非法触发：{MachineId} 当前 {current}，触发 {trigger}");
        }
    }
}
