/*
 * Stores finished lot records in a local SQLite file and reads them back by end-time range, newest
 * first. The constructor works out the retention period, creates the folder and table, then
 * deletes expired rows once. AppendAsync and QueryAsync do their work on the thread pool.
 * AppendAsync, QueryAsync and CleanupExpired all hold the same _gate lock and open a new
 * connection through Open, so within one instance they run one at a time. Every 64 successful
 * inserts also run an expiry delete, and a SQLiteException in these three paths is logged and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Plugin.FlowNodes.Production.Services;

using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Production.Persistence;

/// <summary>
/// 批次历史的权威本地存储 — <see cref="ILotHistoryStore"/> 的 SQLite 实现。
///
/// <para/>文件位置：<c>Data/History/production/lot-history.db</c>（经
/// <see cref="IStoragePathService.GetHistoryPath"/> 落到承载卷的 Data 树内）。
///
/// <para/><b>为什么重启后还在 + 可查询</b>（用户需求）：每条 <see cref="LotHistoryRecord"/> 一行（id
/// 主键幂等、ended 为可 SQL 过滤的时间戳、整条记录 JSON 全保真），
/// <see cref="QueryAsync"/> 直接按时间范围 SQL 查询（按 ended 倒序，最新批次优先命中 maxCount）。
///
/// <para/><b>清理机制（非同步 Append 路径）</b>：每 <see cref="CleanupEveryNAppends"/> 次成功追加后跑一次
/// <c>DELETE WHERE ended &lt; 阈值</c>——落在节点 Append 任务上，绝不在扫码 dispatch 路径；启动时也清理
/// 一次。应用崩溃缺少同步优雅收口，故节奏落在 <b>Append（批次完成路径）</b>而非退出 hook。
///
/// <para/>写入路径永不阻塞/抛出到扫码 dispatch（沿用节点旧契约）：自身锁串行化执行，任何
/// <see cref="SQLiteException"/> 均记日志吞掉。
/// </summary>
[Singleton<ILotHistoryStore>]
public sealed class SqliteLotHistoryStore : ILotHistoryStore
{
    /// <summary>
    /// The format is fixed-width, zero-padded and independent of culture, so comparing the ended
    /// text gives the same order as comparing times: 09:00 sorts before 10:00 because the hour is
    /// padded to "09". No kind or offset is written, so EndTime and the query bounds must use the
    /// same clock.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>每 N 次成功追加后跑一次过期清理（摊薄清理 IO）。</summary>
    private const int CleanupEveryNAppends = 64;

    /// <summary>
    /// Every log call uses ?., so a null logger silently turns logging off.
    /// </summary>
    private readonly ILogService? _logger;
    private readonly string _connectionString;
    /// <summary>
    /// A value of zero or less turns expiry off (see CleanupExpiredLocked).
    /// </summary>
    private readonly int _retentionDays;

    /// <summary>
    /// Counts successful inserts since the last periodic cleanup, and is read and written only
    /// inside _gate. CleanupExpired does not reset it.
    /// </summary>
    private int _appendsSinceCleanup;

    private readonly object _gate = new();

    public SqliteLotHistoryStore(
        IStoragePathService storagePathService,
        ILogService? logger = null,
        ICfgFile? cfgFile = null,
        ProductionHistoryOptions? options = null)
    {
        _logger = logger;
        // Options passed in directly take priority over the config file.
        _retentionDays = ResolveRetentionDays(cfgFile, options, logger);

        var databasePath = storagePathService.GetHistoryPath("production", "lot-history.db");
        // SQLite needs the parent folder to exist before it can create the database file.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);

        // Pooling lets the open-per-operation pattern in Open reuse the underlying connections.
        _connectionString =
            $"Data Source={databasePath};Version=3;Pooling=True;Journal Mode=WAL;Synchronous=Normal";

        // The schema must exist before the startup DELETE runs. A failure here is not caught, so
        // it propagates out of the constructor.
        EnsureSchema();

        // 启动时清理一次（构造期，扫码路径尚未接入）。
        CleanupExpired();
    }

    /// <inheritdoc />
    public Task AppendAsync(LotHistoryRecord record, CancellationToken cancellationToken = default)
    {
        // These checks run synchronously, so a null record or an already-cancelled token throws to
        // the caller instead of faulting the returned task.
        ArgumentNullException.ThrowIfNull(record);
        cancellationToken.ThrowIfCancellationRequested();

        // The token only stops the task from starting; once the insert is running it completes.
        return Task.Run(() =>
        {
            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    using var command = conn.CreateCommand();
                    command.CommandText =
                        "INSERT OR REPLACE INTO lot_history(id, lot_id, ended, payload) " +
                        "VALUES(@id, @lotId, @ended, @payload)";
                    // Two appends with the same LotId and EndTime overwrite one row through INSERT
                    // OR REPLACE. Lot "A" ending at tick 100 gives "A_100", and a later end time
                    // for "A" adds a second row.
                    command.Parameters.AddWithValue("@id", $"{record.LotId}_{record.EndTime.Ticks}"); // 唯一幂等 key
                    command.Parameters.AddWithValue("@lotId", record.LotId);
                    command.Parameters.AddWithValue("@ended", Format(record.EndTime));
                    // The whole record is kept as JSON, and lot_id and ended copy two of its
                    // fields so they can be filtered in SQL.
                    command.Parameters.AddWithValue("@payload", JsonConvert.SerializeObject(record));
                    command.ExecuteNonQuery();

                    // The counter only advances after a successful insert, because a throwing
                    // insert jumps to the catch. It is reset before the delete runs, so a failing
                    // cleanup also waits another 64 appends.
                    if (++_appendsSinceCleanup >= CleanupEveryNAppends)
                    {
                        _appendsSinceCleanup = 0;
                        CleanupExpiredLocked(conn);
                    }
                }
                catch (SQLiteException exception)
                {
                    // dispatch 路径绝不因写历史抛出（旧契约：日志吞掉）。
                    _logger?.Error($"[LotHistoryStore] 批次历史写入失败（LotId={record.LotId}）: {exception.Message}");
                }
            }
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LotHistoryRecord>> QueryAsync(
        DateTime from, DateTime to, string? lotId = null, int maxCount = 500,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.Run<IReadOnlyList<LotHistoryRecord>>(() =>
        {
            // The list is built outside the try, so after a mid-read error the rows already read
            // are still returned.
            var records = new List<LotHistoryRecord>();

            // 与 Append / cleanup 共享同一把 _gate。
            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    using var command = conn.CreateCommand();

                    command.CommandText = lotId is null
                        ? "SELECT payload FROM lot_history WHERE ended >= @from AND ended <= @to " +
                          "ORDER BY ended DESC LIMIT @limit"
                        : "SELECT payload FROM lot_history WHERE ended >= @from AND ended <= @to AND lot_id = @lotId " +
                          "ORDER BY ended DESC LIMIT @limit";

                    // Both bounds are inclusive, and they are compared as formatted text down to
                    // the millisecond.
                    command.Parameters.AddWithValue("@from", Format(from));
                    command.Parameters.AddWithValue("@to", Format(to));
                    // A maxCount of zero or less is raised to 1, so 0 returns at most the single
                    // newest match.
                    command.Parameters.AddWithValue("@limit", Math.Max(1, maxCount));
                    if (lotId is not null)
                    {
                        command.Parameters.AddWithValue("@lotId", lotId);
                    }

                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Rows whose JSON cannot be read are skipped, so fewer than the limit may
                        // come back.
                        var record = TryDeserialize(reader.GetString(0));
                        if (record is not null)
                        {
                            records.Add(record);
                        }
                    }
                }
                catch (SQLiteException exception)
                {
                    _logger?.Error($"[LotHistoryStore] 批次历史查询失败: {exception.Message}");
                }
            }

            return records;
        }, cancellationToken);
    }

    /// <inheritdoc />
    public int CleanupExpired()
    {
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                return CleanupExpiredLocked(conn);
            }
            catch (SQLiteException exception)
            {
                // 清理失败不影响主流程 —— 下次滚动再试（Append 路径按 N 次退避；启动路径失败仅留旧行至下次清理）。
                _logger?.Warn($"[LotHistoryStore] 过期清理失败（已忽略，下次滚动重试）: {exception.Message}");
                // A return of 0 here looks the same as "nothing expired".
                return 0;
            }
        }
    }

    /// <summary>
    /// 在已持锁且已开连接（<paramref name="conn"/>）的上下文跑一次 DELETE（避免在 Append 任务
    /// 与清理路径上各自重新建连）。retentionDays=0 关闭。
    /// </summary>
    private int CleanupExpiredLocked(SQLiteConnection conn)
    {
        if (_retentionDays <= 0)
        {
            return 0;
        }

        // The cutoff is local midnight today minus the retention days, not the current time. With
        // 30 days, rows ending before midnight 30 days ago are deleted. A row ending exactly at
        // the cutoff is kept, because the test is a strict "<".
        var cutoff = DateTime.Today.AddDays(-_retentionDays);

        using var command = conn.CreateCommand();
        command.CommandText = "DELETE FROM lot_history WHERE ended < @cutoff";
        command.Parameters.AddWithValue("@cutoff", Format(cutoff));

        // ExecuteNonQuery returns the number of rows deleted.
        var deleted = command.ExecuteNonQuery();
        if (deleted > 0)
        {
            _logger?.Info($"[LotHistoryStore] 已清理 {deleted} 条过期批次历史（保留 {_retentionDays} 天）");
        }

        return deleted;
    }

    private void EnsureSchema()
    {
        // IF NOT EXISTS makes this safe to run on every start, but it never changes an existing
        // table. The ended index serves the range queries and the cleanup; the lot_id index serves
        // the lot filter.
        using var conn = Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS lot_history(\r\n" +
            "    id      TEXT PRIMARY KEY,\r\n" +
            "    lot_id  TEXT NOT NULL,\r\n" +
            "    ended   TEXT NOT NULL,\r\n" +
            "    payload TEXT NOT NULL);\r\n" +
            "CREATE INDEX IF NOT EXISTS ix_lot_history_ended ON lot_history(ended);\r\n" +
            "CREATE INDEX IF NOT EXISTS ix_lot_history_lot_id ON lot_history(lot_id);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// 打开连接并设置 busy_timeout（缓解并发持锁时的 SQLITE_BUSY）。
    /// 连接串中已启用 Journal Mode=WAL。
    /// </summary>
    private SQLiteConnection Open()
    {
        // The caller owns the returned connection and must dispose it.
        var conn = new SQLiteConnection(_connectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        // The connection waits up to 5000 ms for a lock held by another connection, because _gate
        // only orders work inside this instance.
        cmd.CommandText = "PRAGMA busy_timeout=5000";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private LotHistoryRecord? TryDeserialize(string payload)
    {
        try
        {
            return JsonConvert.DeserializeObject<LotHistoryRecord>(payload);
        }
        catch (JsonException exception)
        {
            _logger?.Warn($"[LotHistoryStore] 历史行反序列化失败（已跳过）: {exception.Message}");
            return null;
        }
    }

    private static int ResolveRetentionDays(ICfgFile? cfgFile, ProductionHistoryOptions? options, ILogService? logger)
    {
        // Non-null options skip the config file entirely.
        if (options is not null)
        {
            return options.LotHistoryRetentionDays;
        }

        try
        {
            // A missing cfgFile, or a null load result, falls back to default-constructed options.
            // Only InvalidOperationException is caught here.
            return (cfgFile?.Load<ProductionHistoryOptions>("Production.json") ?? new ProductionHistoryOptions())
                .LotHistoryRetentionDays;
        }
        catch (InvalidOperationException exception)
        {
            logger?.Warn($"[LotHistoryStore] 读取 Production 配置失败（按默认保留 {ProductionHistoryOptions.DefaultRetentionDays} 天）: {exception.Message}");
            return ProductionHistoryOptions.DefaultRetentionDays;
        }
    }

    /// <summary>
    /// The invariant culture keeps digits and separators fixed whatever the thread culture is.
    /// </summary>
    private static string Format(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);
}
