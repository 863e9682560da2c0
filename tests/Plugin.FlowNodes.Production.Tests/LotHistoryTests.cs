/*
 * Checks the lot history store: range and lot queries return records newest first and honour a
 * count limit, and at start-up the retention days read from Cfg/Production.json prune expired
 * lots, with zero and unreadable values keeping everything.
 */
using Plugin.FlowNodes.Production.Services;

namespace Plugin.FlowNodes.Production.Tests;

public sealed class LotHistoryTests
{
    [Fact]
    public async Task QueriesByRangeAndLotComeBackNewestFirstWithinMaxCount()
    {
        await using var h = Harness.Create();
        var store = h.Host.Resolve<ILotHistoryStore>();
        var now = DateTime.Now;
        await store.AppendAsync(new LotHistoryRecord { LotId = "L1", EndTime = now.AddHours(-3) });
        await store.AppendAsync(new LotHistoryRecord { LotId = "L2", EndTime = now.AddHours(-2) });
        await store.AppendAsync(new LotHistoryRecord { LotId = "L1", EndTime = now.AddHours(-1) });

        var all = await store.QueryAsync(now.AddHours(-4), now);
        Assert.Equal([now.AddHours(-1), now.AddHours(-2), now.AddHours(-3)], all.Select(r => r.EndTime));
        // With maxCount 2 only the newest two remain: L1 at minus one hour, then L2 at minus two
        // hours.
        Assert.Equal(["L1", "L2"], (await store.QueryAsync(now.AddHours(-4), now, maxCount: 2)).Select(r => r.LotId));
        Assert.Equal([now.AddHours(-1), now.AddHours(-3)], (await store.QueryAsync(now.AddHours(-4), now, "L1")).Select(r => r.EndTime));
        // The window from minus 2.5 to minus 1.5 hours holds only the record at minus two hours.
        Assert.Equal("L2", Assert.Single(await store.QueryAsync(now.AddHours(-2.5), now.AddHours(-1.5))).LotId);
    }

    [Theory]
    [InlineData("30", 1)]
    [InlineData("0", 2)]
    [InlineData("\"a month\"", 2)]
    public async Task TheConfiguredRetentionPrunesExpiredLotsAtStart(string retentionDays, int kept)
    {
        await using var h = Harness.Create();
        Directory.CreateDirectory(Path.Combine(h.Folder, "Cfg"));
        File.WriteAllText(Path.Combine(h.Folder, "Cfg", "Production.json"),
            $"{{\"Production\": {{\"LotHistoryRetentionDays\": {retentionDays}}}}}");
        var store = h.Host.Resolve<ILotHistoryStore>();
        await store.AppendAsync(new LotHistoryRecord { LotId = "OLD", EndTime = DateTime.Now.AddDays(-40) });
        await store.AppendAsync(new LotHistoryRecord { LotId = "NEW", EndTime = DateTime.Now.AddDays(-1) });

        // Reopens the same folder so the start-up pruning runs with the retention file written
        // above.
        await using var again = h.Restart();

        var left = await again.Host.Resolve<ILotHistoryStore>().QueryAsync(DateTime.Now.AddDays(-400), DateTime.Now);
        Assert.Equal(kept, left.Count);
        Assert.Equal("NEW", left[0].LotId);
        // Only the quoted, non-numeric value is expected to log the failure to read the Production
        // configuration.
        Assert.Equal(retentionDays.StartsWith('"'), again.Host.Log.Lines.Any(line => line.Contains("读取 Production 配置失败")));
    }
}
