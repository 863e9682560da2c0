/*
 * Generates time-stamped ids for a new job, its work order and lot, plus one unit identity per
 * candidate. Suffixes 001 to 999 are tried in turn until the caller's collision check passes, and
 * running out throws.
 */
using System.Globalization;
using System.Text;

using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

using Plugin.FlowNodes.Production.Persistence;

namespace Plugin.FlowNodes.Production.Services;

internal sealed record ProductionTimeIdentity(
    string JobId,
    string WorkOrderId,
    string LotId,
    DateTimeOffset StartedAt,
    IReadOnlyList<ProductionUnitIdentity> Units);

[Singleton]
internal sealed class ProductionTimeIdentityGenerator
{
    public ProductionTimeIdentity Create(
        DateTimeOffset startedAt,
        IReadOnlyList<ProductionAutoUnitCandidate> candidates,
        Func<string, string, string, IReadOnlyCollection<string>, bool> hasCollision)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(hasCollision);
        // Stamps use local time. The dashed form goes into the job, work order and lot ids, and
        // the compact form goes into unit serials.
        var local = startedAt.ToLocalTime();
        var idStamp = local.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
        var serialStamp = local.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);

        for (var suffix = 1; suffix <= 999; suffix++)
        {
            // With suffix 2 the job id becomes "JOB-" plus the stamp plus "-002".
            var suffixText = suffix.ToString("D3", CultureInfo.InvariantCulture);
            var jobId = $"JOB-{idStamp}-{suffixText}";
            var workOrderId = $"WO-{idStamp}-{suffixText}";
            var lotId = $"LOT-{idStamp}-{suffixText}";
            var units = candidates.Select((candidate, index) =>
            {
                var port = NormalizeLoadPort(candidate.LoadPortKey);
                var serial = $"{port}-{serialStamp}-{candidate.SlotNo:D2}";
                // The first attempt leaves serials unsuffixed. Later attempts append the suffix so
                // serials change along with the ids; slot 3 on port "LP1" gives "LP1-" plus the
                // stamp plus "-03", then "-002" on the second try.
                if (suffix > 1)
                {
                    serial += $"-{suffixText}";
                }
                // Each blank override falls back: material to the serial, source to the trimmed
                // raw port key and slot (e.g. "lp1:3"), and return position to the source.
                var requestedMaterial = candidate.MaterialRef?.Trim();
                var material = string.IsNullOrWhiteSpace(requestedMaterial)
                    ? serial
                    : requestedMaterial;
                var sourceCandidate = candidate.SourcePosition?.Trim();
                var source = string.IsNullOrWhiteSpace(sourceCandidate)
                    ? $"{candidate.LoadPortKey.Trim()}:{candidate.SlotNo}"
                    : sourceCandidate;
                var returnCandidate = candidate.ReturnPosition?.Trim();
                var returnPosition = string.IsNullOrWhiteSpace(returnCandidate)
                    ? source
                    : returnCandidate;
                // Unit ids and sequence numbers are 1-based, so the first unit is the job id plus
                // "-U001".
                return new ProductionUnitIdentity(
                    $"{jobId}-U{index + 1:D3}", serial, null, candidate.LoadPortKey.Trim(),
                    candidate.SlotNo, material, index + 1, source, returnPosition);
            }).ToArray();
            var serials = units.Select(static x => x.GeneratedSerialNumber).ToArray();
            // The returned StartedAt is the caller's original value, not the local conversion.
            if (!hasCollision(jobId, workOrderId, lotId, serials))
            {
                return new ProductionTimeIdentity(jobId, workOrderId, lotId, startedAt, units);
            }
        }
        throw new ProdJobStoreException("PROD.IDENTITY.EXHAUSTED", $"启动时间 {idStamp} 的生产身份冲突后缀已耗尽。");
    }

    /// <summary>
    /// The value is trimmed and upper-cased, and only letters, digits, '-' and '_' are kept. For
    /// example, " lp 1/a" becomes "LP1A", and input with none of these yields an empty string.
    /// </summary>
    internal static string NormalizeLoadPort(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var item in value.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(item) || item is '-' or '_')
            {
                builder.Append(item);
            }
        }
        return builder.ToString();
    }
}
