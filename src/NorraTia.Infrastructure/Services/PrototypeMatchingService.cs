/*
 * Looks up stored PrototypeEquipment rows in the tenant database context using the identifiers of
 * one rolling-stock numbering system at a time, and turns the first hit into a PrototypeMatch with
 * a percentage confidence score. Each Find method builds an EF Core query filtered on the system,
 * its required identifier fields and a null DeletedAt. It narrows the query further with any
 * optional identifiers that are supplied. The found row then passes through
 * CalculateMatchConfidence and MapToPrototypeMatch. The only shared state is the injected
 * TenantDbContext, which the lookups read and ImportMuseumRosterAsync writes to with one save
 * after its loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for matching detected AAR equipment to prototype (original) equipment from museums and private owners
/// </summary>
public class PrototypeMatchingService : IPrototypeMatchingService
{
    /// <summary>
    /// Every query and the import go through this context, so the service lives no longer than the
    /// scope that owns it.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly ILogger<PrototypeMatchingService> _logger;

    public PrototypeMatchingService(
        TenantDbContext context,
        ILogger<PrototypeMatchingService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Requires reportingMark; roadNumber and modelType narrow the search only when they are
    /// non-blank. Returns null when no row matches.
    /// </summary>
    public async Task<PrototypeMatch?> FindPrototypeByAarAsync(
        string reportingMark,
        string roadNumber,
        string? modelType = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Searching for AAR prototype: {ReportingMark} {RoadNumber} {ModelType}",
            reportingMark, roadNumber, modelType);

        // Trim and upper-casing mean an input of " csx " is compared as "CSX". Plain equality then
        // only finds rows whose stored mark is already in that form. A null mark throws here.
        var normalizedMark = reportingMark.Trim().ToUpperInvariant();
        // The null-conditional lets a null road number through, and the blank check below then
        // skips the road-number filter.
        var normalizedNumber = roadNumber?.Trim();

        // Rows with a DeletedAt value are excluded in every lookup. The query stays unexecuted
        // until FirstOrDefaultAsync, so the optional filters added below become part of the same
        // SQL.
        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.AAR
                     && p.ReportingMark == normalizedMark
                     && p.DeletedAt == null);

        // Add road number matching if provided
        if (!string.IsNullOrWhiteSpace(normalizedNumber))
        {
            query = query.Where(p => p.RoadNumber == normalizedNumber);
        }

        // Add model type matching if provided
        if (!string.IsNullOrWhiteSpace(modelType))
        {
            // This is a substring test on Model, so "SD40" also matches a stored "SD40-2". Rows
            // with no model are excluded only when a model type is given.
            query = query.Where(p => p.Model != null && p.Model.Contains(modelType));
        }

        // No ordering is applied, so when several rows qualify, the database decides which one
        // comes back.
        var prototype = await query.FirstOrDefaultAsync(cancellationToken);

        if (prototype == null)
        {
            _logger.LogInformation("No AAR prototype found for {ReportingMark} {RoadNumber}",
                reportingMark, roadNumber);
            return null;
        }

        // exactMatch reflects whether the caller supplied a road number, not anything on the found
        // row. A mark-only hit with a model and a museum source scores 70+10+5 = 85, and with a
        // road number 100.
        var confidence = CalculateMatchConfidence(
            exactMatch: !string.IsNullOrWhiteSpace(normalizedNumber),
            hasModel: !string.IsNullOrWhiteSpace(prototype.Model),
            hasMuseumSource: !string.IsNullOrWhiteSpace(prototype.MuseumSource)
        );

        _logger.LogInformation("🍃 Found AAR prototype match: {PrototypeId} ({MuseumSource}) with {Confidence}% confidence",
            prototype.Id, prototype.MuseumSource, confidence);

        return MapToPrototypeMatch(prototype, confidence);
    }

    public async Task<PrototypeMatch?> FindPrototypeByUicAsync(
        string europeanVehicleNumber,
        string? vehicleKeeperMarking = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Searching for UIC prototype: EVN {EuropeanVehicleNumber} VKM {VehicleKeeperMarking}",
            europeanVehicleNumber, vehicleKeeperMarking);

        // The EVN is only trimmed, not case-folded, while the optional keeper marking below is
        // trimmed and upper-cased before comparison.
        var normalizedEvn = europeanVehicleNumber.Trim();

        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.UIC
                     && p.EuropeanVehicleNumber == normalizedEvn
                     && p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(vehicleKeeperMarking))
        {
            var normalizedVkm = vehicleKeeperMarking.Trim().ToUpperInvariant();
            query = query.Where(p => p.VehicleKeeperMarking == normalizedVkm);
        }

        var prototype = await query.FirstOrDefaultAsync(cancellationToken);

        if (prototype == null)
        {
            _logger.LogInformation("No UIC prototype found for EVN {EuropeanVehicleNumber}", europeanVehicleNumber);
            return null;
        }

        // Here the keeper marking plays the exact-match role. An EVN-only hit with neither model
        // nor museum source stays at the base 70.
        var confidence = CalculateMatchConfidence(
            exactMatch: !string.IsNullOrWhiteSpace(vehicleKeeperMarking),
            hasModel: !string.IsNullOrWhiteSpace(prototype.Model),
            hasMuseumSource: !string.IsNullOrWhiteSpace(prototype.MuseumSource)
        );

        _logger.LogInformation("🍃 Found UIC prototype match: {PrototypeId} ({MuseumSource}) with {Confidence}% confidence",
            prototype.Id, prototype.MuseumSource, confidence);

        return MapToPrototypeMatch(prototype, confidence);
    }

    // ==================== INTERNATIONAL SYSTEM MATCHING METHODS ====================

    public async Task<PrototypeMatch?> FindPrototypeByChineseAsync(
        string typePrefix,
        string serialNumber,
        string? typeName = null,
        CancellationToken cancellationToken = default)
    {
        // Chinese: Type prefix + serial (e.g., C64A-12345)
        var normalizedPrefix = typePrefix.Trim().ToUpperInvariant();
        var normalizedSerial = serialNumber.Trim();

        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.Chinese
                     && p.ChineseTypePrefix == normalizedPrefix
                     && p.ChineseSerialNumber == normalizedSerial
                     && p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(typeName))
        {
            // typeName is matched as a substring of ChineseTypeName, and rows without a type name
            // are excluded whenever it is given.
            query = query.Where(p => p.ChineseTypeName != null && p.ChineseTypeName.Contains(typeName));
        }

        var prototype = await query.FirstOrDefaultAsync(cancellationToken);
        if (prototype == null) return null;

        // Prefix and serial are both required filters, so exactMatch is passed as true. The score
        // therefore ranges from 85 to 100.
        var confidence = CalculateMatchConfidence(true, !string.IsNullOrWhiteSpace(prototype.Model), !string.IsNullOrWhiteSpace(prototype.MuseumSource));
        return MapToPrototypeMatch(prototype, confidence);
    }

    /// <summary>
    /// Class code, series number and unit number are compared exactly as passed, without trimming
    /// or case changes.
    /// </summary>
    public async Task<PrototypeMatch?> FindPrototypeByJapaneseAsync(
        string classCode,
        string seriesNumber,
        string? unitNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Japanese: Class code + series (e.g., 23000-23099) + optional unit
        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.Japanese
                     && p.JapaneseClassCode == classCode
                     && p.JapaneseSeriesNumber == seriesNumber
                     && p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(unitNumber))
        {
            query = query.Where(p => p.JapaneseUnitNumber == unitNumber);
        }

        var prototype = await query.FirstOrDefaultAsync(cancellationToken);
        if (prototype == null) return null;

        // Supplying a unit number is what lifts the score by 15; a class-and-series hit alone
        // starts at 70.
        var confidence = CalculateMatchConfidence(!string.IsNullOrWhiteSpace(unitNumber), !string.IsNullOrWhiteSpace(prototype.Model), !string.IsNullOrWhiteSpace(prototype.MuseumSource));
        return MapToPrototypeMatch(prototype, confidence);
    }

    public async Task<PrototypeMatch?> FindPrototypeByIndianAsync(
        string zonalCode,
        string serialNumber,
        string? classCode = null,
        CancellationToken cancellationToken = default)
    {
        // Indian Railways: Zonal code + Class code + 5-6 digit serial (e.g., EBS 98765)
        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.Indian
                     && p.IndianZonalCode == zonalCode
                     && p.IndianSerialNumber == serialNumber
                     && p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(classCode))
        {
            // The optional classCode is compared against the IndianHindiAbbreviation column.
            query = query.Where(p => p.IndianHindiAbbreviation == classCode);
        }

        var prototype = await query.FirstOrDefaultAsync(cancellationToken);
        if (prototype == null) return null;

        // The bonus for an exact match depends on classCode being non-blank, as in the Japanese
        // lookup.
        var confidence = CalculateMatchConfidence(!string.IsNullOrWhiteSpace(classCode), !string.IsNullOrWhiteSpace(prototype.Model), !string.IsNullOrWhiteSpace(prototype.MuseumSource));
        return MapToPrototypeMatch(prototype, confidence);
    }

    /// <summary>
    /// The lookup filters on OsjdCode alone, and the score treats every hit as exact.
    /// </summary>
    public async Task<PrototypeMatch?> FindPrototypeByOsjdAsync(
        string osjdCode,
        string? ownerCode = null,
        CancellationToken cancellationToken = default)
    {
        // OSJD: OSJD gauge + owner + serial (e.g., 091 32 568 0 184-4)
        var prototype = await _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.OSJD
                     && p.OsjdCode == osjdCode
                     && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (prototype == null) return null;

        var confidence = CalculateMatchConfidence(true, !string.IsNullOrWhiteSpace(prototype.Model), !string.IsNullOrWhiteSpace(prototype.MuseumSource));
        return MapToPrototypeMatch(prototype, confidence);
    }

    /// <summary>
    /// operatorCode is required, and classNumber narrows the search and earns the 15-point bonus
    /// when present.
    /// </summary>
    public async Task<PrototypeMatch?> FindPrototypeByAustralianAsync(
        string operatorCode,
        string? classNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Australian: AAR-like (e.g., AN 8462)
        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.Australian
                     && p.AustralianOperatorCode == operatorCode
                     && p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(classNumber))
        {
            query = query.Where(p => p.AustralianClassNumber == classNumber);
        }

        var prototype = await query.FirstOrDefaultAsync(cancellationToken);
        if (prototype == null) return null;

        var confidence = CalculateMatchConfidence(!string.IsNullOrWhiteSpace(classNumber), !string.IsNullOrWhiteSpace(prototype.Model), !string.IsNullOrWhiteSpace(prototype.MuseumSource));
        return MapToPrototypeMatch(prototype, confidence);
    }

    public async Task<PrototypeMatch?> FindPrototypeByUrvisAsync(
        string universalRailVehicleId,
        CancellationToken cancellationToken = default)
    {
        // URVIS: 8-digit Universal Rail Vehicle ID (e.g., 00012345)
        var prototype = await _context.Set<PrototypeEquipment>()
            .Where(p => p.IdentificationSystem == IdentificationSystem.URVIS
                     && p.UrvisIdentifier == universalRailVehicleId
                     && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (prototype == null) return null;

        // This skips CalculateMatchConfidence, so the score is 95 whether or not the row has a
        // model or museum source.
        var confidence = 95m; // URVIS is globally unique, so high confidence
        return MapToPrototypeMatch(prototype, confidence);
    }

    public async Task<List<PrototypeMatch>> SearchPrototypesAsync(
        IdentificationSystem system,
        Dictionary<string, string> identifiers,
        decimal minimumConfidence = 0.7m,
        int maxResults = 10,
        CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("Fuzzy prototype search not yet implemented for {System}. Use specific Find methods.", system);
        return new List<PrototypeMatch>(); // Empty for now
    }

    /// <summary>
    /// Matches museumSource by exact equality, skips soft-deleted rows, and sorts by reporting
    /// mark, then road number. Rows from other systems may have null values in these columns, and
    /// the database places them according to its own null ordering.
    /// </summary>
    public async Task<List<PrototypeEquipment>> GetMuseumRosterAsync(
        string museumSource,
        CancellationToken cancellationToken = default)
    {
        return await _context.Set<PrototypeEquipment>()
            .Where(p => p.MuseumSource == museumSource && p.DeletedAt == null)
            .OrderBy(p => p.ReportingMark)
            .ThenBy(p => p.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<int> ImportMuseumRosterAsync(
        string museumSource,
        List<PrototypeEquipment> equipment,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Importing {Count} prototype equipment from {MuseumSource}",
            equipment.Count, museumSource);

        var imported = 0;
        foreach (var prototype in equipment)
        {
            // Each item costs one round trip, checking only the Id against stored rows. A row with
            // the same identifiers but a different Id is still added.
            var exists = await _context.Set<PrototypeEquipment>()
                .AnyAsync(p => p.Id == prototype.Id, cancellationToken);

            if (!exists)
            {
                // Add only marks the entity for insertion; nothing reaches the database until the
                // save after the loop.
                _context.Set<PrototypeEquipment>().Add(prototype);
                imported++;
            }
        }

        // A single SaveChangesAsync writes all pending inserts together. If it throws, the count
        // below is never returned.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Imported {Imported}/{Total} prototypes from {MuseumSource}",
            imported, equipment.Count, museumSource);

        // The returned count covers only newly added rows, so re-importing the same roster returns
        // 0.
        return imported;
    }

    // ==================== HELPER METHODS ====================

    private static decimal CalculateMatchConfidence(bool exactMatch, bool hasModel, bool hasMuseumSource)
    {
        // The score starts at 70, and the three bonuses total 30, so the result falls between 70
        // and 100.
        decimal confidence = 70m; // Base confidence

        // Callers decide what counts as exact; for example, the AAR lookup passes whether a road
        // number was supplied.
        if (exactMatch) confidence += 15m;
        if (hasModel) confidence += 10m;
        if (hasMuseumSource) confidence += 5m;

        // With the current weights the sum cannot exceed 100, so this cap only matters if the
        // bonuses are raised.
        return Math.Min(confidence, 100m);
    }

    private static PrototypeMatch MapToPrototypeMatch(PrototypeEquipment prototype, decimal confidence)
    {
        // Picks the field that the system's lookup requires as its main key, for display. A
        // missing value or an unlisted system yields "Unknown".
        var primaryIdentifier = prototype.IdentificationSystem switch
        {
            IdentificationSystem.AAR => prototype.ReportingMark ?? "Unknown",
            IdentificationSystem.UIC => prototype.EuropeanVehicleNumber ?? "Unknown",
            IdentificationSystem.Chinese => prototype.ChineseTypePrefix ?? "Unknown",
            IdentificationSystem.Japanese => prototype.JapaneseClassCode ?? "Unknown",
            IdentificationSystem.Indian => prototype.IndianZonalCode ?? "Unknown",
            IdentificationSystem.OSJD => prototype.OsjdCode ?? "Unknown",
            IdentificationSystem.Australian => prototype.AustralianOperatorCode ?? "Unknown",
            IdentificationSystem.URVIS => prototype.UrvisIdentifier ?? "Unknown",
            _ => "Unknown"
        };

        // The secondary identifier may be null: OSJD sets it to null explicitly, and URVIS and any
        // unlisted system fall to the default arm.
        var secondaryIdentifier = prototype.IdentificationSystem switch
        {
            IdentificationSystem.AAR => prototype.RoadNumber,
            IdentificationSystem.UIC => prototype.VehicleKeeperMarking,
            IdentificationSystem.Chinese => prototype.ChineseSerialNumber,
            IdentificationSystem.Japanese => prototype.JapaneseSeriesNumber,
            IdentificationSystem.Indian => prototype.IndianSerialNumber,
            IdentificationSystem.OSJD => null,
            IdentificationSystem.Australian => prototype.AustralianClassNumber,
            _ => null
        };

        // The result is a flat copy of descriptive fields plus the computed confidence, so callers
        // never receive the tracked entity from these lookups.
        return new PrototypeMatch
        {
            Id = prototype.Id,
            IdentificationSystem = prototype.IdentificationSystem,
            PrimaryIdentifier = primaryIdentifier,
            SecondaryIdentifier = secondaryIdentifier,
            Model = prototype.Model,
            Builder = prototype.Builder,
            YearBuilt = prototype.YearBuilt,
            MuseumSource = prototype.MuseumSource,
            MuseumLocation = prototype.MuseumLocation,
            CurrentStatus = prototype.CurrentStatus,
            MatchConfidence = confidence,
            RrpaSearchUrl = prototype.RrpaSearchUrl,
            RrpaRosterUrl = prototype.RrpaRosterUrl
        };
    }
}
