/*
 * Returns track-library pieces for one scale from the ITrackLibraryCatalog service, optionally
 * narrowed by manufacturer and piece type; the handler does no asynchronous work and hands back an
 * already completed Task.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetTrackLibraryQuery : IQuery<List<TrackLibraryPieceDto>>
{
    public required string Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? PieceType { get; set; }
}

public class GetTrackLibraryQueryHandler : IQueryHandler<GetTrackLibraryQuery, List<TrackLibraryPieceDto>>
{
    private readonly ITrackLibraryCatalog _catalog;

    public GetTrackLibraryQueryHandler(ITrackLibraryCatalog catalog)
    {
        _catalog = catalog;
    }

    public Task<List<TrackLibraryPieceDto>> HandleAsync(GetTrackLibraryQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<TrackLibraryPieceDto> result;

        // Null and empty filters are treated alike. With both filters, the catalog is queried by
        // scale and type, and the manufacturer is then matched here, ignoring case. With one
        // filter, the matching catalog lookup is used as is; with none, every piece of the scale
        // is returned.
        if (!string.IsNullOrEmpty(query.Manufacturer) && !string.IsNullOrEmpty(query.PieceType))
        {
            result = _catalog.GetByType(query.Scale, query.PieceType)
                .Where(p => p.Manufacturer.Equals(query.Manufacturer, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        else if (!string.IsNullOrEmpty(query.Manufacturer))
        {
            result = _catalog.GetByManufacturerAndScale(query.Manufacturer, query.Scale);
        }
        else if (!string.IsNullOrEmpty(query.PieceType))
        {
            result = _catalog.GetByType(query.Scale, query.PieceType);
        }
        else
        {
            result = _catalog.GetByScale(query.Scale);
        }

        // ToList copies the result into a new List, as the query's contract requires, whichever
        // branch produced it.
        return Task.FromResult(result.ToList());
    }
}
