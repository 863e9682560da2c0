using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Production.Persistence;

/// <summary>
/// Business audit history of production runs and their units.
/// Exposes a read-only query service to analysis views.
/// </summary>
[Singleton]
public sealed class ProductionHistoryStore : IProductionHistoryQueryService
{
    private readonly string _connectionString;
    private readonly ILogService? _logger;
    private readonly object _gate = new();

    public ProductionHistoryStore(IStoragePathService storagePath, ILogService? logger = null)
    {
        ArgumentNullException.ThrowIfNull(storagePath);
        _logger = logger;
        var path = storagePath.GetHistoryPath("production", "production-history.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString =
            $"Data Source={path};Version=3;Pooling=True;Journal Mode=WAL;Synchronous=Normal";
        EnsureSchema();
    }

    internal void Begin(ProductionIdentitySnapshot identity, ProcessRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(recipe);
        lock (_gate)
        {
            try
            {
                using var connection = Open();
                using var transaction = connection.BeginTransaction();
                EnsureSameRun(connection, transaction, identity);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
INSERT OR IGNORE INTO production_run(
    job_id, correlation_id, work_order_id, lot_id, product_name,
    recipe_id, recipe_version_no, recipe_name, planned_quantity,
    completed_quantity, good_quantity, defect_quantity,
    started_at, ended_at, status)
VALUES(@job, @correlation, @workOrder, @lot, @product,
    @recipeId, @recipeVersion, @recipeName, @planned,
    0, 0, 0, @started, NULL, 'Accepted')
""";
                    command.Parameters.AddWithValue("@job", identity.JobId);
                    command.Parameters.AddWithValue("@correlation", identity.CorrelationId);
                    command.Parameters.AddWithValue("@workOrder", identity.WorkOrderId);
                    command.Parameters.AddWithValue("@lot", identity.LotId);
                    command.Parameters.AddWithValue("@product", identity.ProductName);
                    command.Parameters.AddWithValue("@recipeId", recipe.RecipeId.ToString("D"));
                    command.Parameters.AddWithValue("@recipeVersion", recipe.VersionNo);
                    command.Parameters.AddWithValue("@recipeName", recipe.Name);
                    command.Parameters.AddWithValue("@planned", identity.PlannedQuantity);
                    command.Parameters.AddWithValue("@started", Format(identity.StartedAt));
                    command.ExecuteNonQuery();
                }

                foreach (var unit in identity.Units)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = """
INSERT OR IGNORE INTO production_unit(
    unit_id, job_id, generated_serial_number, scanned_serial_number,
    load_port_key, slot_no, result, started_at, ended_at)
VALUES(@unit, @job, @generated, @scanned, @loadPort, @slot, 'Running', @started, NULL)
""";
                    command.Parameters.AddWithValue("@unit", unit.UnitId);
                    command.Parameters.AddWithValue("@job", identity.JobId);
                    command.Parameters.AddWithValue("@generated", unit.GeneratedSerialNumber);
                    command.Parameters.AddWithValue("@scanned", (object?)unit.ScannedSerialNumber ?? DBNull.Value);
                    command.Parameters.AddWithValue("@loadPort", unit.LoadPortKey);
                    command.Parameters.AddWithValue("@slot", unit.SlotNo);
                    command.Parameters.AddWithValue("@started", Format(identity.StartedAt));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (SQLiteException ex)
            {
                throw new ProdJobStoreException(
                    "PROD.HISTORY.WRITE_FAILED", "生产历史建档失败：" + ex.Message, ex);
            }
        }
    }

    internal void UpdateStatus(ProdJobRecord record, ProductionLot? lot)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            try
            {
                using var connection = Open();
                using var transaction = connection.BeginTransaction();
                var completed = Math.Max(0, lot?.CompletedQuantity ?? 0);
                var runCompleted = record.Status == ProdJobStatus.Completed
                    ? Math.Max(completed, record.Command?.Items.Count ?? 0)
                    : completed;
                var defects = Math.Clamp(lot?.DefectQuantity ?? 0, 0, runCompleted);
                var terminal = IsTerminal(record.Status);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
UPDATE production_run
SET completed_quantity=@completed, good_quantity=@good, defect_quantity=@defect,
    ended_at=CASE WHEN @terminal=1 THEN @ended ELSE ended_at END,
    status=@status
WHERE job_id=@job
""";
                    command.Parameters.AddWithValue("@completed", runCompleted);
                    command.Parameters.AddWithValue("@good", runCompleted - defects);
                    command.Parameters.AddWithValue("@defect", defects);
                    command.Parameters.AddWithValue("@terminal", terminal ? 1 : 0);
                    command.Parameters.AddWithValue("@ended", Format(record.UpdatedAt));
                    command.Parameters.AddWithValue("@status", record.Status.ToString());
                    command.Parameters.AddWithValue("@job", record.JobId);
                    command.ExecuteNonQuery();
                }

                if (terminal)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = """
UPDATE production_unit
SET result=@result, ended_at=COALESCE(ended_at, @ended)
WHERE job_id=@job
""";
                    command.Parameters.AddWithValue("@result", record.Status.ToString());
                    command.Parameters.AddWithValue("@ended", Format(record.UpdatedAt));
                    command.Parameters.AddWithValue("@job", record.JobId);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (SQLiteException ex)
            {
                _logger?.Error(
                    $"[ProductionHistory] Job {record.JobId} 状态写入失败：{ex.Message}", null);
            }
        }
    }

    internal void BindScannedSerialNumber(string unitId, string scannedSerialNumber)
    {
        lock (_gate)
        {
            try
            {
                using var connection = Open();
                using var transaction = connection.BeginTransaction();
                string? existing;
                using (var query = connection.CreateCommand())
                {
                    query.Transaction = transaction;
                    query.CommandText = "SELECT scanned_serial_number FROM production_unit WHERE unit_id=@unit";
                    query.Parameters.AddWithValue("@unit", unitId);
                    existing = query.ExecuteScalar() as string;
                }

                if (existing is not null && !StringComparer.Ordinal.Equals(existing, scannedSerialNumber))
                {
                    throw new ProdJobStoreException(
                        "PROD.UNIT.SCANNED_SERIAL_CONFLICT",
                        $"Unit {unitId} 已绑定扫码 SN {existing}，不能改绑为 {scannedSerialNumber}。", null);
                }

                using (var duplicate = connection.CreateCommand())
                {
                    duplicate.Transaction = transaction;
                    duplicate.CommandText = """
SELECT unit_id FROM production_unit
WHERE scanned_serial_number=@serial AND unit_id<>@unit LIMIT 1
""";
                    duplicate.Parameters.AddWithValue("@serial", scannedSerialNumber);
                    duplicate.Parameters.AddWithValue("@unit", unitId);
                    if (duplicate.ExecuteScalar() is string other)
                    {
                        throw new ProdJobStoreException(
                            "PROD.UNIT.SCANNED_SERIAL_DUPLICATE",
                            $"扫码 SN {scannedSerialNumber} 已绑定 Unit {other}。", null);
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "UPDATE production_unit SET scanned_serial_number=@serial WHERE unit_id=@unit";
                    command.Parameters.AddWithValue("@serial", scannedSerialNumber);
                    command.Parameters.AddWithValue("@unit", unitId);
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new ProdJobStoreException("PROD.UNIT.NOT_FOUND", $"Unit {unitId} 不存在于生产历史。", null);
                    }

                    transaction.Commit();
                }
            }
            catch (SQLiteException ex)
            {
                throw new ProdJobStoreException(
                    "PROD.HISTORY.WRITE_FAILED", "扫码追溯历史写入失败：" + ex.Message, ex);
            }
        }
    }

    public Task<IReadOnlyList<ProductionRunHistorySummary>> QueryRunsAsync(
        ProductionHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Task.Run<IReadOnlyList<ProductionRunHistorySummary>>(() =>
        {
            var result = new List<ProductionRunHistorySummary>();
            lock (_gate)
            {
                using var connection = Open();
                using var command = connection.CreateCommand();
                var clauses = new List<string> { "started_at>=@from", "started_at<=@to" };
                command.Parameters.AddWithValue("@from", Format(query.From));
                command.Parameters.AddWithValue("@to", Format(query.To));
                if (!string.IsNullOrWhiteSpace(query.LotId))
                {
                    clauses.Add("lot_id=@lot");
                    command.Parameters.AddWithValue("@lot", query.LotId.Trim());
                }

                if (!string.IsNullOrWhiteSpace(query.JobId))
                {
                    clauses.Add("job_id=@job");
                    command.Parameters.AddWithValue("@job", query.JobId.Trim());
                }

                if (!string.IsNullOrWhiteSpace(query.SerialNumber))
                {
                    clauses.Add("""
EXISTS(SELECT 1 FROM production_unit u WHERE u.job_id=production_run.job_id
AND (u.generated_serial_number=@serial OR u.scanned_serial_number=@serial))
""");
                    command.Parameters.AddWithValue("@serial", query.SerialNumber.Trim());
                }

                command.CommandText = """
SELECT job_id, work_order_id, lot_id, product_name, recipe_id,
       recipe_version_no, recipe_name, planned_quantity,
       completed_quantity, good_quantity, defect_quantity,
       started_at, ended_at, status
FROM production_run
""" + "\nWHERE " + string.Join(" AND ", clauses) + "\nORDER BY started_at DESC LIMIT @limit";
                command.Parameters.AddWithValue("@limit", Math.Max(1, query.MaxCount));
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(new ProductionRunHistorySummary(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        Guid.Parse(reader.GetString(4)),
                        reader.GetInt32(5),
                        reader.GetString(6),
                        reader.GetInt32(7),
                        reader.GetInt32(8),
                        reader.GetInt32(9),
                        reader.GetInt32(10),
                        Parse(reader.GetString(11)),
                        reader.IsDBNull(12) ? null : Parse(reader.GetString(12)),
                        reader.GetString(13)));
                }
            }
            return result;
        }, cancellationToken);
    }

    public Task<IReadOnlyList<ProductionUnitHistoryDetail>> GetUnitsAsync(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        return Task.Run<IReadOnlyList<ProductionUnitHistoryDetail>>(() =>
        {
            var result = new List<ProductionUnitHistoryDetail>();
            lock (_gate)
            {
                using var connection = Open();
                using var command = connection.CreateCommand();
                command.CommandText = """
SELECT unit_id, generated_serial_number, scanned_serial_number,
       load_port_key, slot_no, result, started_at, ended_at
FROM production_unit WHERE job_id=@job ORDER BY slot_no
""";
                command.Parameters.AddWithValue("@job", jobId.Trim());
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(new ProductionUnitHistoryDetail(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.GetString(3),
                        reader.GetInt32(4),
                        reader.GetString(5),
                        Parse(reader.GetString(6)),
                        reader.IsDBNull(7) ? null : Parse(reader.GetString(7))));
                }
            }
            return result;
        }, cancellationToken);
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS production_run(
    job_id TEXT PRIMARY KEY,
    correlation_id TEXT NOT NULL,
    work_order_id TEXT NOT NULL,
    lot_id TEXT NOT NULL,
    product_name TEXT NOT NULL,
    recipe_id TEXT NOT NULL,
    recipe_version_no INTEGER NOT NULL,
    recipe_name TEXT NOT NULL,
    planned_quantity INTEGER NOT NULL,
    completed_quantity INTEGER NOT NULL,
    good_quantity INTEGER NOT NULL,
    defect_quantity INTEGER NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT NULL,
    status TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS production_unit(
    unit_id TEXT PRIMARY KEY,
    job_id TEXT NOT NULL,
    generated_serial_number TEXT NOT NULL UNIQUE,
    scanned_serial_number TEXT NULL UNIQUE,
    load_port_key TEXT NOT NULL,
    slot_no INTEGER NOT NULL,
    result TEXT NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_production_run_started ON production_run(started_at);
CREATE INDEX IF NOT EXISTS ix_production_run_lot ON production_run(lot_id);
CREATE INDEX IF NOT EXISTS ix_production_unit_job ON production_unit(job_id);
CREATE INDEX IF NOT EXISTS ix_production_unit_scanned ON production_unit(scanned_serial_number);
""";
        command.ExecuteNonQuery();
    }

    private static void EnsureSameRun(
        SQLiteConnection connection,
        SQLiteTransaction transaction,
        ProductionIdentitySnapshot identity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT correlation_id, work_order_id, lot_id FROM production_run WHERE job_id=@job";
        command.Parameters.AddWithValue("@job", identity.JobId);
        using var reader = command.ExecuteReader();
        if (reader.Read() && (
            !StringComparer.Ordinal.Equals(reader.GetString(0), identity.CorrelationId) ||
            !StringComparer.Ordinal.Equals(reader.GetString(1), identity.WorkOrderId) ||
            !StringComparer.Ordinal.Equals(reader.GetString(2), identity.LotId)))
        {
            throw new ProdJobStoreException(
                "PROD.HISTORY.IDENTITY_CONFLICT",
                $"Job {identity.JobId} 已被不同生产身份占用。", null);
        }
    }

    private SQLiteConnection Open()
    {
        var connection = new SQLiteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout=5000";
        command.ExecuteNonQuery();
        return connection;
    }

    private static bool IsTerminal(ProdJobStatus status) =>
        status is ProdJobStatus.Completed or ProdJobStatus.Stopped or ProdJobStatus.Aborted or ProdJobStatus.Timeout;

    private static string Format(DateTimeOffset value) =>
        value.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
