/*
 * Binds the "Production" configuration section; lot history retention defaults to 365 days.
 */
using SDM.Core.Cfg;

namespace Plugin.FlowNodes.Production.Persistence;

[CfgPath("Production")]
public sealed class ProductionHistoryOptions
{
    public const int DefaultRetentionDays = 365;

    public int LotHistoryRetentionDays { get; set; } = DefaultRetentionDays;
}
