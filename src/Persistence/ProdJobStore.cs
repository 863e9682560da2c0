/*
 * Keeps production job records and control records in memory under one lock and persists both
 * together as a single snapshot in a JSON state file. The constructor restores that file, and a
 * failed restore or write sets a fault that makes every later public call except TryGetFault throw
 * PROD.STORE.FAULTED. Each change copies the affected map with the new entry, writes the whole
 * snapshot, and only then updates memory, so a failed write leaves memory as it was. Jobs enter as
 * Accepted, move to Bound through BindExecution, and Update may then set any status; scanned
 * serial numbers are stored inside each job's command.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Production.Persistence;

[Singleton]
internal sealed class ProdJobStore
{
    /// <summary>
    /// Serializes all access to both maps and to _fault.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Jobs keyed by JobId with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, ProdJobRecord> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Control records keyed by their CommandId.
    /// </summary>
    private readonly Dictionary<string, ProdControlRecord> _controls = new(StringComparer.Ordinal);
    private readonly IJsonStore _jsonStore;
    private readonly string _path;
    /// <summary>
    /// Null while healthy. Only Restore and Write set it, and nothing here clears it, so once set
    /// the store stays unusable for the life of the instance.
    /// </summary>
    private string? _fault;

    public ProdJobStore(IStoragePathService storagePath, IJsonStore jsonStore)
    {
        ArgumentNullException.ThrowIfNull(storagePath);
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _path = storagePath.GetStatePath("production", "jobs.json");
        // Runs outside the lock before the instance is published; a bad or unreadable file does
        // not fail construction but leaves _fault set.
        Restore();
    }

    /// <summary>
    /// Lets callers probe health without catching exceptions; reason is empty when healthy.
    /// </summary>
    public bool TryGetFault(out string reason)
    {
        lock (_gate)
        {
            reason = _fault ?? string.Empty;
            return _fault is not null;
        }
    }

    public ProdJobRecord? Get(string jobId)
    {
        lock (_gate)
        {
            EnsureHealthy();
            return _jobs.GetValueOrDefault(jobId);
        }
    }

    /// <summary>
    /// Idempotent intake: a match is searched first by CommandId, then by JobId. Returns the stored
    /// record when CommandId, JobId and payload hash all match, throws IDEMPOTENCY_CONFLICT if any
    /// differs, and returns null after storing a new record. Example: with (C1,J1,H1) stored,
    /// Accept(C1,J1,H1) returns it, and Accept(C2,J1,H1) finds J1 by JobId and conflicts on
    /// CommandId.
    /// </summary>
    public ProdJobRecord? Accept(ProdJob command, string payloadHash)
    {
        lock (_gate)
        {
            EnsureHealthy();
            var existing = _jobs.Values.SingleOrDefault(x => StringComparer.Ordinal.Equals(x.CommandId, command.CommandId))
                ?? _jobs.GetValueOrDefault(command.JobId);
            if (existing is not null)
            {
                if (!StringComparer.Ordinal.Equals(existing.CommandId, command.CommandId)
                    || !StringComparer.Ordinal.Equals(existing.JobId, command.JobId)
                    || !StringComparer.Ordinal.Equals(existing.PayloadHash, payloadHash))
                    throw new ProdJobStoreException(
                        "PROD.JOB.IDEMPOTENCY_CONFLICT",
                        "CommandId 或 JobId 已被不同载荷占用。");
                return existing;
            }

            // New jobs start Accepted with an empty activation, material status "Unchanged", and
            // the full command kept for later queries and serial binding.
            var record = new ProdJobRecord(
                command.CommandId, command.JobId, payloadHash, command.CorrelationId,
                ProdJobStatus.Accepted, Guid.Empty, string.Empty, string.Empty, "Unchanged",
                null, null, null, null, DateTimeOffset.UtcNow) { Command = command };
            SaveJob(record);
            // Null tells the caller the command is new rather than a replay.
            return null;
        }
    }

    public ProdJobRecord BindExecution(string jobId, Guid activationId,
        string flowBindingSnapshotId, string chamberKey, string materialStatus)
    {
        // Arguments are validated before taking the lock; materialStatus is not checked.
        if (activationId == Guid.Empty) throw new ArgumentException("ActivationId 不能为空。", nameof(activationId));
        ArgumentException.ThrowIfNullOrWhiteSpace(flowBindingSnapshotId);
        ArgumentException.ThrowIfNullOrWhiteSpace(chamberKey);
        lock (_gate)
        {
            EnsureHealthy();
            if (!_jobs.TryGetValue(jobId, out var record))
                throw new ProdJobStoreException("PROD.JOB.NOT_FOUND", $"Job {jobId} 不存在。");
            // Binding is allowed only once, from Accepted; a second call sees Bound and fails.
            if (record.Status != ProdJobStatus.Accepted)
                throw new ProdJobStoreException(
                    "PROD.JOB.STATE_CONFLICT",
                    $"Job {jobId} 当前状态 {record.Status}，不能绑定执行快照。");
            var bound = record with
            {
                Status = ProdJobStatus.Bound,
                ActivationId = activationId,
                FlowBindingSnapshotId = flowBindingSnapshotId,
                ChamberKey = chamberKey,
                MaterialStatus = materialStatus,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            SaveJob(bound);
            return bound;
        }
    }

    /// <summary>
    /// No transition check is made here. Null run ids and material status keep their earlier
    /// values, but reasonCode and reason are always overwritten, so omitting them clears any
    /// earlier reason.
    /// </summary>
    public ProdJobRecord Update(string jobId, ProdJobStatus status, Guid? flowRunId = null,
        Guid? processRunId = null, string? reasonCode = null, string? reason = null,
        string? materialStatus = null)
    {
        lock (_gate)
        {
            EnsureHealthy();
            if (!_jobs.TryGetValue(jobId, out var record))
                throw new ProdJobStoreException("PROD.JOB.NOT_FOUND", $"Job {jobId} 不存在。");
            var updated = record with
            {
                Status = status,
                FlowRunId = flowRunId ?? record.FlowRunId,
                ProcessRunId = processRunId ?? record.ProcessRunId,
                ReasonCode = reasonCode,
                Reason = reason,
                MaterialStatus = materialStatus ?? record.MaterialStatus,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            SaveJob(updated);
            return updated;
        }
    }

    public ProdControlRecord? GetControl(string commandId)
    {
        lock (_gate)
        {
            EnsureHealthy();
            return _controls.GetValueOrDefault(commandId);
        }
    }

    public ProdJobRecord? GetLatest()
    {
        lock (_gate)
        {
            EnsureHealthy();
            // Most recently updated job, or null when there are none.
            return _jobs.Values.OrderByDescending(x => x.UpdatedAt).FirstOrDefault();
        }
    }

    public IReadOnlyList<ProdJob> GetAcceptedCommands()
    {
        lock (_gate)
        {
            EnsureHealthy();
            // Returns only Accepted jobs that carry a command, newest first. After a restart,
            // Accepted jobs whose command requested a start have already become RecoveryRequired,
            // so they are not included.
            return [.. _jobs.Values.Where(x => x.Status == ProdJobStatus.Accepted && x.Command is not null)
                .OrderByDescending(x => x.UpdatedAt).Select(x => x.Command!)];
        }
    }

    /// <summary>
    /// True if jobId is already stored, or if any stored command shares the work order, the lot, or
    /// a unit whose generated or scanned serial is in the given set. Jobs without a command count
    /// only through the jobId check.
    /// </summary>
    public bool HasIdentityCollision(string jobId, string workOrderId, string lotId,
        IReadOnlyCollection<string> generatedSerialNumbers)
    {
        lock (_gate)
        {
            EnsureHealthy();
            var serials = generatedSerialNumbers.ToHashSet(StringComparer.Ordinal);
            return _jobs.ContainsKey(jobId) || _jobs.Values.Any(record => record.Command is { } command
                && (StringComparer.Ordinal.Equals(command.WorkOrderId, workOrderId)
                    || StringComparer.Ordinal.Equals(command.LotId, lotId)
                    || command.Items.Any(item => serials.Contains(item.Unit.GeneratedSerialNumber)
                        || item.Unit.ScannedSerialNumber is not null
                        && serials.Contains(item.Unit.ScannedSerialNumber))));
        }
    }

    /// <summary>
    /// Assigns a scanned serial to one unit, allowed once per unit. The unit must belong to exactly
    /// one job, and the serial must not already be on any other unit. Re-sending the same serial
    /// returns without writing, and a different serial on an already bound unit throws
    /// SCANNED_SERIAL_CONFLICT.
    /// </summary>
    public void BindScannedSerialNumber(string unitId, string scannedSerialNumber)
    {
        lock (_gate)
        {
            EnsureHealthy();
            var owners = _jobs.Values
                .Where(record => record.Command?.Items.Any(item =>
                    StringComparer.Ordinal.Equals(item.Unit.UnitId, unitId)) == true)
                .ToArray();
            if (owners.Length == 0)
            {
                throw new ProdJobStoreException("PROD.UNIT.NOT_FOUND", $"Unit {unitId} 不存在。");
            }

            if (owners.Length > 1)
            {
                throw new ProdJobStoreException("PROD.UNIT.IDENTITY_CONFLICT", $"Unit {unitId} 归属多个 Job。");
            }

            // Excludes the unit itself, so re-binding its own serial passes here and reaches the
            // no-op check below.
            if (_jobs.Values.Any(record => record.Command?.Items.Any(item =>
                    !StringComparer.Ordinal.Equals(item.Unit.UnitId, unitId)
                    && StringComparer.Ordinal.Equals(item.Unit.ScannedSerialNumber, scannedSerialNumber)) == true))
            {
                throw new ProdJobStoreException(
                    "PROD.UNIT.SCANNED_SERIAL_DUPLICATE",
                    $"扫码 SN {scannedSerialNumber} 已绑定其他 Unit。");
            }

            var owner = owners[0];
            var command = owner.Command!;
            // Single throws if the owner's command lists this unit more than once.
            var currentItem = command.Items.Single(x => StringComparer.Ordinal.Equals(x.Unit.UnitId, unitId));
            if (StringComparer.Ordinal.Equals(currentItem.Unit.ScannedSerialNumber, scannedSerialNumber))
                return;
            if (!string.IsNullOrWhiteSpace(currentItem.Unit.ScannedSerialNumber))
                throw new ProdJobStoreException(
                    "PROD.UNIT.SCANNED_SERIAL_CONFLICT",
                    $"Unit {unitId} 已绑定扫码 SN {currentItem.Unit.ScannedSerialNumber}，不能改绑为 {scannedSerialNumber}。");

            // Rebuilds the item array with only the matching unit changed, then saves the job with
            // a new UpdatedAt.
            var items = command.Items.Select(candidate =>
                StringComparer.Ordinal.Equals(candidate.Unit.UnitId, unitId)
                    ? candidate with { Unit = candidate.Unit with { ScannedSerialNumber = scannedSerialNumber } }
                    : candidate).ToArray();
            var updatedCommand = command with { Items = items };
            SaveJob(owner with { Command = updatedCommand, UpdatedAt = DateTimeOffset.UtcNow });
        }
    }

    /// <summary>
    /// Idempotent by CommandId using the record's != operator: an equal record is accepted and
    /// rewritten, and a differing one throws.
    /// </summary>
    public void SaveControl(ProdControlRecord record)
    {
        lock (_gate)
        {
            EnsureHealthy();
            if (_controls.TryGetValue(record.CommandId, out var existing) && existing != record)
                throw new ProdJobStoreException(
                    "PROD.CONTROL.IDEMPOTENCY_CONFLICT",
                    "控制 CommandId 已被不同载荷占用。");
            var controls = new Dictionary<string, ProdControlRecord>(_controls, StringComparer.Ordinal)
            { [record.CommandId] = record };
            Write(new ProdJobStoreSnapshot(_jobs, controls));
            _controls[record.CommandId] = record;
        }
    }

    /// <summary>
    /// Callers already hold _gate. Because the copy is written before _jobs is assigned, a throwing
    /// Write leaves _jobs unchanged.
    /// </summary>
    private void SaveJob(ProdJobRecord record)
    {
        var jobs = new Dictionary<string, ProdJobRecord>(_jobs, StringComparer.Ordinal)
        { [record.JobId] = record };
        Write(new ProdJobStoreSnapshot(jobs, _controls));
        _jobs[record.JobId] = record;
    }

    private void Restore()
    {
        try
        {
            // A missing file means an empty, healthy store.
            if (!File.Exists(_path)) return;
            var snapshot = _jsonStore.ReadOrDefault<ProdJobStoreSnapshot>(_path);
            if (snapshot?.Jobs is null || snapshot.Controls is null)
            {
                _fault = "Job 状态文件无法读取。";
                return;
            }
            foreach (var (key, value) in snapshot.Jobs)
            {
                // Every key must equal its record's JobId, with a CommandId and CorrelationId
                // present. The first invalid entry sets the fault and stops the restore, so jobs
                // already copied stay in memory but cannot be reached.
                if (value is null || !StringComparer.Ordinal.Equals(key, value.JobId)
                    || string.IsNullOrWhiteSpace(value.CommandId)
                    || string.IsNullOrWhiteSpace(value.CorrelationId))
                {
                    _fault = "Job 状态文件包含无效记录。";
                    return;
                }
                // A start-requested job that was only Accepted, or a job that was Queued, Ready,
                // Bound, Active, Running, Stopping or Aborting, cannot be proven finished. It is
                // marked RecoveryRequired and its material status becomes Unknown.
                var pendingStart = value.Status == ProdJobStatus.Accepted
                    && value.Command?.Start == ProdStart.Yes;
                var recovery = pendingStart
                    || (value.Status is ProdJobStatus.Queued or ProdJobStatus.Ready or ProdJobStatus.Bound
                        or ProdJobStatus.Active or ProdJobStatus.Running or ProdJobStatus.Stopping
                        or ProdJobStatus.Aborting);
                _jobs[key] = recovery ? value with
                {
                    Status = ProdJobStatus.RecoveryRequired,
                    MaterialStatus = "Unknown",
                    ReasonCode = "PROD.RESTART.RECOVERY_REQUIRED",
                    Reason = "进程重启后无法证明 Job 终态。",
                    UpdatedAt = DateTimeOffset.UtcNow,
                } : value;
            }
            // Control records are copied without validation.
            foreach (var (key, value) in snapshot.Controls) _controls[key] = value;
            // Persists the recovery marks. The check matches by ReasonCode, so jobs still marked
            // from an earlier restart also cause a rewrite.
            if (_jobs.Values.Any(x => x.ReasonCode == "PROD.RESTART.RECOVERY_REQUIRED"))
                Write(new ProdJobStoreSnapshot(_jobs, _controls));
        }
        catch (Exception exception) { _fault = "Job 状态恢复失败：" + exception.Message; }
    }

    /// <summary>
    /// On failure, records the fault before throwing, so this call and every later call fail with
    /// PROD.STORE.FAULTED. The underlying exception is kept as the inner exception.
    /// </summary>
    private void Write(ProdJobStoreSnapshot snapshot)
    {
        try { _jsonStore.WriteAtomic(_path, snapshot); }
        catch (Exception exception)
        {
            _fault = "Job 状态写入失败：" + exception.Message;
            throw new ProdJobStoreException("PROD.STORE.FAULTED", _fault, exception);
        }
    }

    private void EnsureHealthy()
    {
        if (_fault is not null) throw new ProdJobStoreException("PROD.STORE.FAULTED", _fault);
    }
}

/// <summary>
/// Carries a stable machine-readable Code, such as PROD.JOB.NOT_FOUND, alongside the message.
/// </summary>
internal sealed class ProdJobStoreException : InvalidOperationException
{
    public ProdJobStoreException(string code, string message, Exception? inner = null)
        : base(message, inner) => Code = code;

    public string Code { get; }
}
