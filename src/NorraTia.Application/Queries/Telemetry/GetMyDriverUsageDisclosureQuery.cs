using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Telemetry;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Telemetry;

/// <summary>
/// Transparency disclosure — lists every driver that has received data in Telemetry, per month,
/// with configured and used flags.
/// </summary>
public sealed class GetMyDriverUsageDisclosureQuery : IQuery<MyDriverUsageDisclosureResult>
{
}

/// <summary>
/// One driver/month line for the disclosure view.
/// </summary>
public sealed class MyDriverUsageDisclosureRow
{
    public string DriverId { get; init; } = string.Empty;
    public string DriverName { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public string YearMonth { get; init; } = string.Empty;
    public bool WasConfigured { get; init; }
    public bool WasUsed { get; init; }
    public long TotalMessages { get; init; }
    public int TotalMinutes { get; init; }
}

/// <summary>
/// Disclosed Telemetry driver usage for the current organization (last 12 months, newest first).
/// </summary>
public sealed class MyDriverUsageDisclosureResult
{
    public List<MyDriverUsageDisclosureRow> Rows { get; init; } = new();
}

public sealed class GetMyDriverUsageDisclosureQueryHandler : IQueryHandler<GetMyDriverUsageDisclosureQuery, MyDriverUsageDisclosureResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetMyDriverUsageDisclosureQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<MyDriverUsageDisclosureResult> HandleAsync(
        GetMyDriverUsageDisclosureQuery query,
        CancellationToken cancellationToken = default)
    {
        // Without an organisation, an empty result is returned and no query runs, so such a caller
        // sees no rows rather than an error.
        var organizationId = _currentUser.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return new MyDriverUsageDisclosureResult();
        }

        // Every month stored for the tenant is loaded. The twelve-month cutoff is applied
        // afterwards, in memory, inside Shape.
        var monthlyRows = await _context.Set<DriverUsageMonthly>()
            .AsNoTracking()
            .Where(m => m.TenantId == organizationId)
            .ToListAsync(cancellationToken);

        var kdRows = await _context.Set<Domain.Entities.Lookups.KnownDriver>()
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // DriverId must be unique across KnownDriver rows, or ToDictionary throws
        // ArgumentException and the whole request fails.
        var knownById = kdRows.ToDictionary(d => d.DriverId, d => (d.DisplayName, d.Vendor));

        // The cutoff is the current month plus the eleven before it, twelve months in all. The
        // invariant culture and the zero-padded yyyy-MM format make ordinal string comparison
        // follow calendar order.
        var cutoffYearMonth = DateTime.UtcNow.AddMonths(-11).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        var result = DriverUsageDisclosureProjection.Shape(monthlyRows, knownById, cutoffYearMonth);
        return new MyDriverUsageDisclosureResult { Rows = result };
    }
}

/// <summary>
/// Disclosure rendered from the aggregated counters only — 'DriverUsageMonthly' is keyed by TenantId, so RLS
/// and an explicit ApplicationDbContext tenant filter cannot show one member another organisation's stamped DriverId.
/// Kept pure so the shaping stays testable without a database.
/// </summary>
public static class DriverUsageDisclosureProjection
{
    /// <summary>
    /// Keeps rows whose YearMonth is at or after the cutoff, newest month first, with DriverId
    /// ordinal as the tie-break. This relies on YearMonth always being zero-padded yyyy-MM; any
    /// other format compares wrongly.
    /// </summary>
    public static List<MyDriverUsageDisclosureRow> Shape(
        IEnumerable<DriverUsageMonthly> monthly,
        IReadOnlyDictionary<string, (string DisplayName, string Vendor)> driverMeta,
        string cutoffYearMonth)
    {
        return monthly
            .Where(m => string.CompareOrdinal(m.YearMonth, cutoffYearMonth) >= 0)
            .OrderByDescending(m => m.YearMonth, StringComparer.Ordinal)
            .ThenBy(m => m.DriverId, StringComparer.Ordinal)
            .Select(m =>
            {
                // A driver missing from the lookup still appears: its raw DriverId is shown as the
                // name and its vendor as "Unknown", so no usage row is ever hidden.
                var (driverName, vendor) = driverMeta.TryGetValue(m.DriverId, out var driverInfo)
                    ? (driverInfo.DisplayName, driverInfo.Vendor)
                    : (m.DriverId, "Unknown");

                return new MyDriverUsageDisclosureRow
                {
                    DriverId = m.DriverId,
                    DriverName = driverName,
                    Vendor = vendor,
                    YearMonth = m.YearMonth,
                    WasConfigured = m.WasConfigured,
                    WasUsed = m.WasUsed,
                    TotalMessages = m.TotalMessages,
                    TotalMinutes = m.TotalMinutes
                };
            })
            .ToList();
    }
}
