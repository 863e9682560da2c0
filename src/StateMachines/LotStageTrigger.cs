namespace Plugin.FlowNodes.Production.StateMachines;

/// <summary>生产批次细分执行阶段的触发器。</summary>
public enum LotStageTrigger
{
    /// <summary>上料确认 —— 进入上料阶段（批次开工时）。</summary>
    BeginLoading,

    /// <summary>开始加工。</summary>
    BeginProcessing,

    /// <summary>加工结束 → 检查。</summary>
    BeginInspection,

    /// <summary>检查完成 → 卸料。</summary>
    BeginUnloading,
}
