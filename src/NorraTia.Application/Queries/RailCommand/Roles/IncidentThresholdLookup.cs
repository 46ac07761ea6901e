using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Resolves incident_threshold rows for a given era. Tenant override wins when
/// present; otherwise the global default for that era is returned. Keys missing
/// from the resolved set fall back to <see cref="DefaultFor"/>.
/// </summary>
internal static class IncidentThresholdLookup
{
    /// <summary>
    /// Returns an empty map for an unknown era code, not an error, so callers still get defaults
    /// through Get.
    /// </summary>
    public static async Task<IReadOnlyDictionary<IncidentThresholdKey, decimal>> ResolveForEraAsync(
        IApplicationDbContext context,
        string eraCode,
        Guid? tenantId,
        CancellationToken ct)
    {
        if (!Enum.TryParse<RailroadEra>(eraCode, out var era))
        {
            return new Dictionary<IncidentThresholdKey, decimal>();
        }

        // Loads global and tenant rows for the era together; PreferTenantOverGlobal then keeps one
        // row per (Era, ThresholdKey).
        var rows = await context.IncidentThresholds.AsNoTracking()
            .Where(t => t.Era == era)
            .ToListAsync(ct);

        // ToDictionary throws if two rows with the same ThresholdKey survive the tenant/global
        // selection.
        return rows
            .PreferTenantOverGlobal(tenantId, t => (t.Era, t.ThresholdKey))
            .ToDictionary(t => t.ThresholdKey, t => t.Value);
    }

    /// <summary>
    /// A missing key falls back to DefaultFor, so a partial override set still yields every key.
    /// </summary>
    public static decimal Get(IReadOnlyDictionary<IncidentThresholdKey, decimal> map, IncidentThresholdKey key)
        => map.TryGetValue(key, out var v) ? v : DefaultFor(key);

    /// <summary>
    /// Minute values are written as hours times 60, so 10.0m * 60m gives 600 minutes. Any key not
    /// listed defaults to 0.
    /// </summary>
    public static decimal DefaultFor(IncidentThresholdKey key) => key switch
    {
        IncidentThresholdKey.WorkLimitHardMinutes => 10.0m * 60m,
        IncidentThresholdKey.WorkLimitSoftMinutes => 12.0m * 60m,
        IncidentThresholdKey.FReportHardDelayDays => 1.0m,
        IncidentThresholdKey.FReportSoftDelayDays => 20.0m,
        IncidentThresholdKey.FReportHardDelayDaysOlenburgIndoor => 4.0m,
        _ => 0m,
    };
}
