/*
 * Declares prototype lookups, one method per identification scheme. Each takes that scheme's
 * identifier parts, with the qualifying parts optional, and returns a single match or null.
 * SearchPrototypesAsync is the generic path: it takes the scheme as an IdentificationSystem value
 * and the identifiers as a name-to-value dictionary. Museum roster methods read and import
 * PrototypeEquipment for a named museum source.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public interface IPrototypeMatchingService
{
    Task<PrototypeMatch?> FindPrototypeByAarAsync(
        string reportingMark,
        string roadNumber,
        string? modelType = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByUicAsync(
        string europeanVehicleNumber,
        string? vehicleKeeperMarking = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByChineseAsync(
        string typePrefix,
        string serialNumber,
        string? typeName = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByJapaneseAsync(
        string classCode,
        string seriesNumber,
        string? unitNumber = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByIndianAsync(
        string zonalCode,
        string serialNumber,
        string? classCode = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByOsjdAsync(
        string osjdCode,
        string? ownerCode = null,
        CancellationToken cancellationToken = default);

    Task<PrototypeMatch?> FindPrototypeByAustralianAsync(
        string operatorCode,
        string? classNumber = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a single identifier string and no optional qualifiers.
    /// </summary>
    Task<PrototypeMatch?> FindPrototypeByUrvisAsync(
        string universalRailVehicleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Defaults to a 0.7 minimum confidence and at most 10 results.
    /// </summary>
    Task<List<PrototypeMatch>> SearchPrototypesAsync(
        IdentificationSystem system,
        Dictionary<string, string> identifiers,
        decimal minimumConfidence = 0.7m,
        int maxResults = 10,
        CancellationToken cancellationToken = default);

    Task<List<PrototypeEquipment>> GetMuseumRosterAsync(
        string museumSource,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the source name separately from the equipment list, so each import call is tied to one
    /// museum source.
    /// </summary>
    Task<int> ImportMuseumRosterAsync(
        string museumSource,
        List<PrototypeEquipment> equipment,
        CancellationToken cancellationToken = default);
}
