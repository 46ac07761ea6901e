/*
 * Read-only lookups over track library pieces by code, scale, manufacturer with scale, or piece
 * type within a scale.
 */
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Interfaces;

public interface ITrackLibraryCatalog
{
    /// <summary>
    /// This is the only lookup with a nullable result.
    /// </summary>
    TrackLibraryPieceDto? GetByCode(string code);
    IReadOnlyList<TrackLibraryPieceDto> GetByScale(string scale);
    IReadOnlyList<TrackLibraryPieceDto> GetByManufacturerAndScale(string manufacturer, string scale);
    IReadOnlyList<TrackLibraryPieceDto> GetByType(string scale, string pieceType);
    IReadOnlyList<TrackLibraryPieceDto> GetAll();
    IReadOnlyList<string> GetManufacturers(string scale);
    IReadOnlyList<string> GetScales();
}
