/*
 * Checks start-up logging and job projections, first on an empty folder and then after a restart
 * over a stored prepared job.
 */
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Production.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task StartingOnAnEmptyFolderLogsThatNoWorkOrderIsInProgress()
    {
        await using var h = Harness.Create();

        await h.Host.StartAsync();

        Assert.Contains("INFO 生产订单插件初始化完成：当前无进行中工单", h.Host.Log.Lines);
        Assert.Empty(h.Host.Projections.Projections);
    }

    [Fact]
    public async Task StartingPublishesTheStoredJobAndNamesTheWorkOrderInProgress()
    {
        await using var h = Harness.Create().WithEquipment();
        await h.StartWorkOrderAsync();
        // Prepare stores the job without running it, so after the restart its projection still
        // shows Accepted.
        await h.Entry.RunAsync(Harness.Job(start: ProdStart.Prepare));

        await using var again = h.Restart();
        await again.Host.StartAsync();

        Assert.Contains("INFO 生产订单插件初始化完成：当前工单 WO-1", again.Host.Log.Lines);
        var projection = Assert.Single(again.Host.Projections.Projections);
        Assert.Equal(("JOB-1", "Accepted"), (projection.JobId, projection.Status));
    }
}
