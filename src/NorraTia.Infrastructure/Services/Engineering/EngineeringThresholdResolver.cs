/*
 * Looks up era-specific engineering threshold rows through the application database context,
 * applies the tenant-over-global preference, and classifies values against a resolved band. Era
 * codes are parsed into the RailroadEra enum first, and an unparsable code yields null or an empty
 * dictionary without querying. A second pair of methods maps an era name to a rail defect era id
 * and then loads that era's thresholds keyed by band kind.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services.Engineering;

/// <summary>
/// Reads the seeded defaults table and applies the tenant-over-global resolution
/// rule. Returns null for unknown eras.
/// </summary>
public class EngineeringThresholdResolver : IEngineeringThresholdResolver
{
    private readonly IApplicationDbContext _context;

    public EngineeringThresholdResolver(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<EngineeringThresholdByEra?> ResolveAsync(
        string eraCode,
        EngineeringBandKind bandKind,
        Guid? tenantId,
        CancellationToken ct = default)
    {
        // Enum.TryParse is case-sensitive here and also accepts numeric strings.
        if (!Enum.TryParse<RailroadEra>(eraCode, out var era))
            return null; // unknown era

        var rows = await _context.EngineeringThresholdsByEra
            .Where(b => b.Era == era && b.BandKind == bandKind)
            .ToListAsync(ct);

        if (rows.Count == 0)
            return null;

        return rows
            .PreferTenantOverGlobal(tenantId, b => (b.Era, b.BandKind))
            .FirstOrDefault();
    }

    public async Task<IReadOnlyDictionary<EngineeringBandKind, EngineeringThresholdByEra>> ResolveAllForEraAsync(
        string eraCode,
        Guid? tenantId,
        CancellationToken ct = default)
    {
        if (!Enum.TryParse<RailroadEra>(eraCode, out var era))
            return new Dictionary<EngineeringBandKind, EngineeringThresholdByEra>();

        var rows = await _context.EngineeringThresholdsByEra
            .Where(b => b.Era == era)
            .ToListAsync(ct);

        // ToDictionary throws if more than one row per band kind survives the preference step.
        return rows
            .PreferTenantOverGlobal(tenantId, b => (b.Era, b.BandKind))
            .ToDictionary(b => b.BandKind);
    }

    /// <summary>
    /// When GreenMax equals AmberMax the higher-is-better branch runs, so values split only between
    /// Green and Red.
    /// </summary>
    public string ClassifyBand(EngineeringThresholdByEra band, decimal value)
    {
        ArgumentNullException.ThrowIfNull(band);

        // "Higher is better" (e.g. TQI score): value >= GreenMax → Green;
        // value >= AmberMax → Amber; otherwise Red.
        // "Lower is better" (e.g. tie spacing, defect rate): GreenMax is the
        // smallest threshold; classify with inverted comparisons.
        if (band.GreenMax < band.AmberMax)
        {
            // Lower-is-better: green is the lowest values
            if (value <= band.GreenMax) return "Green";
            // With GreenMax 2 and AmberMax 5, a value of 3 is Amber and 6 is Red.
            if (value <= band.AmberMax) return "Amber";
            return "Red";
        }

        // Higher-is-better
        if (value >= band.GreenMax) return "Green";
        // With GreenMax 80 and AmberMax 60, a value of 70 is Amber and 59.9 is Red.
        if (value >= band.AmberMax) return "Amber";
        return "Red";
    }

    /// <summary>
    /// Returns null when no era has exactly this name, and the first row found when several do.
    /// </summary>
    public async Task<Guid?> ResolveEraIdForFeetAsync(string eraName, CancellationToken ct = default)
    {
        return await _context.RailDefectEras
            .Where(e => e.Name == eraName)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyDictionary<EngineeringBandKind, RailDefectThreshold>> GetThresholdsForEraAsync(
        Guid? eraId,
        CancellationToken ct = default)
    {
        if (eraId is null)
            return new Dictionary<EngineeringBandKind, RailDefectThreshold>();

        // ToDictionaryAsync throws if the era has two thresholds with the same band kind.
        return await _context.RailDefectThresholds
            .Where(t => t.EraId == eraId)
            .ToDictionaryAsync(t => t.BandKind, ct);
    }
}
