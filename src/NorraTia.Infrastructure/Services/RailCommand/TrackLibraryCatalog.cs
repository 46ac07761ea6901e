/*
 * Holds a fixed list of track pieces in memory, indexed once in the constructor by code, by scale,
 * by manufacturer plus scale, and by scale plus piece type. Every index compares keys ignoring
 * case, and the two-part keys join their values with a pipe. Nothing changes after construction. A
 * lookup on a missing key gives an empty list, except GetByCode, which gives null.
 */
using System.Collections.Immutable;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class TrackLibraryCatalog : ITrackLibraryCatalog
{
    private readonly ImmutableDictionary<string, TrackLibraryPieceDto> _byCode;
    private readonly ImmutableDictionary<string, IReadOnlyList<TrackLibraryPieceDto>> _byScale;
    private readonly ImmutableDictionary<string, IReadOnlyList<TrackLibraryPieceDto>> _byManufacturerAndScale;
    private readonly ImmutableDictionary<string, IReadOnlyList<TrackLibraryPieceDto>> _byScaleAndType;
    private readonly IReadOnlyList<TrackLibraryPieceDto> _all;

    private TrackLibraryCatalog(IEnumerable<TrackLibraryPieceDto> pieces)
    {
        var list = pieces.ToList();
        _all = list.AsReadOnly();

        // Codes must be unique ignoring case: a second, differing piece with code "ab" beside "AB"
        // makes ToImmutableDictionary throw, so construction fails.
        _byCode = list.ToImmutableDictionary(
            p => p.Code,
            StringComparer.OrdinalIgnoreCase);

        // GroupBy uses the same ignore-case comparer, so "HO" and "ho" form one group keyed by
        // whichever spelling came first.
        _byScale = list
            .GroupBy(p => p.Scale, StringComparer.OrdinalIgnoreCase)
            .ToImmutableDictionary(
                g => g.Key,
                g => (IReadOnlyList<TrackLibraryPieceDto>)g.ToList().AsReadOnly(),
                StringComparer.OrdinalIgnoreCase);

        // Manufacturer "Atlas" with scale "HO" gives key "Atlas|HO". GetByManufacturerAndScale
        // builds its key through the same helper, so both sides must stay in step.
        _byManufacturerAndScale = list
            .GroupBy(p => ManufacturerScaleKey(p.Manufacturer, p.Scale),
                     StringComparer.OrdinalIgnoreCase)
            .ToImmutableDictionary(
                g => g.Key,
                g => (IReadOnlyList<TrackLibraryPieceDto>)g.ToList().AsReadOnly(),
                StringComparer.OrdinalIgnoreCase);

        _byScaleAndType = list
            .GroupBy(p => ScaleTypeKey(p.Scale, p.PieceType),
                     StringComparer.OrdinalIgnoreCase)
            .ToImmutableDictionary(
                g => g.Key,
                g => (IReadOnlyList<TrackLibraryPieceDto>)g.ToList().AsReadOnly(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a catalog from a snapshot of track library pieces.
    /// </summary>
    public static TrackLibraryCatalog CreateFromSnapshot(IEnumerable<TrackLibraryPieceDto> pieces)
        => new(pieces);

    /// <summary>
    /// An unknown code returns null rather than throwing, and matching ignores case.
    /// </summary>
    public TrackLibraryPieceDto? GetByCode(string code)
        => _byCode.TryGetValue(code, out var piece) ? piece : null;

    /// <summary>
    /// A scale with no pieces returns an empty list, so callers need no null check.
    /// </summary>
    public IReadOnlyList<TrackLibraryPieceDto> GetByScale(string scale)
        => _byScale.TryGetValue(scale, out var pieces) ? pieces : [];

    public IReadOnlyList<TrackLibraryPieceDto> GetByManufacturerAndScale(string manufacturer, string scale)
        => _byManufacturerAndScale.TryGetValue(ManufacturerScaleKey(manufacturer, scale), out var pieces)
            ? pieces
            : [];

    /// <summary>
    /// The key pairs scale with type, so a type is only found together with its scale.
    /// </summary>
    public IReadOnlyList<TrackLibraryPieceDto> GetByType(string scale, string pieceType)
        => _byScaleAndType.TryGetValue(ScaleTypeKey(scale, pieceType), out var pieces)
            ? pieces
            : [];

    /// <summary>
    /// Returns the same read-only wrapper on every call, in the order the pieces were supplied.
    /// </summary>
    public IReadOnlyList<TrackLibraryPieceDto> GetAll() => _all;

    /// <summary>
    /// Recomputed from the scale group on each call. Distinct keeps the first spelling, so "Kato",
    /// "kato" and "Atlas" give ["Atlas", "Kato"].
    /// </summary>
    public IReadOnlyList<string> GetManufacturers(string scale)
        => GetByScale(scale)
            .Select(p => p.Manufacturer)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .AsReadOnly();

    /// <summary>
    /// Only scales that have at least one piece appear, spelled as first seen and sorted ignoring
    /// case.
    /// </summary>
    public IReadOnlyList<string> GetScales()
        => _byScale.Keys
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .AsReadOnly();

    private static string ManufacturerScaleKey(string manufacturer, string scale)
        => $"{manufacturer}|{scale}";

    private static string ScaleTypeKey(string scale, string pieceType)
        => $"{scale}|{pieceType}";
}
