/*
 * Passes every catalog query to an inner catalog that can be replaced, so consumers keep one
 * instance while SetCatalog swaps the loaded data. It starts with an empty catalog, so queries
 * made before any load return empty lists or null.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class TrackLibraryCatalogHolder : ITrackLibraryCatalog
{
    /// <summary>
    /// Volatile makes a reference stored by SetCatalog visible to readers on other threads. Each
    /// query reads the field once, so two queries in a row may hit different catalogs.
    /// </summary>
    private volatile ITrackLibraryCatalog _catalog = TrackLibraryCatalog.CreateFromSnapshot([]);

    public void SetCatalog(ITrackLibraryCatalog catalog) => _catalog = catalog;

    public TrackLibraryPieceDto? GetByCode(string code) => _catalog.GetByCode(code);

    public IReadOnlyList<TrackLibraryPieceDto> GetByScale(string scale) => _catalog.GetByScale(scale);

    public IReadOnlyList<TrackLibraryPieceDto> GetByManufacturerAndScale(string manufacturer, string scale) =>
        _catalog.GetByManufacturerAndScale(manufacturer, scale);

    public IReadOnlyList<TrackLibraryPieceDto> GetByType(string scale, string pieceType) =>
        _catalog.GetByType(scale, pieceType);

    public IReadOnlyList<TrackLibraryPieceDto> GetAll() => _catalog.GetAll();

    public IReadOnlyList<string> GetManufacturers(string scale) => _catalog.GetManufacturers(scale);

    public IReadOnlyList<string> GetScales() => _catalog.GetScales();
}
