/*
 * At host start-up, reads the active track pieces from the database into DTOs, builds a catalog
 * snapshot from them and installs it in the shared holder. On any error it logs a warning and
 * installs an empty catalog instead, so start-up does not fail. The load runs once per start, and
 * stopping does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

public class TrackLibraryCatalogLoader : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TrackLibraryCatalogHolder _holder;
    private readonly ILogger<TrackLibraryCatalogLoader> _logger;

    public TrackLibraryCatalogLoader(
        IServiceScopeFactory scopeFactory,
        TrackLibraryCatalogHolder holder,
        ILogger<TrackLibraryCatalogLoader> logger)
    {
        _scopeFactory = scopeFactory;
        _holder = holder;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Tolerate a missing or unreadable table — on failure the catalog falls back
        // to an empty snapshot and the app keeps running.
        try
        {
            // The context is resolved from a new scope because this service lives for the whole
            // host. Disposing the scope when the try block ends releases the context.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            // The Select is translated into the query, so only these columns are read. If start-up
            // is cancelled, the OperationCanceledException is caught below and ends in the empty
            // catalog.
            var pieces = await db.TrackLibraryPieces
                .Where(p => p.IsActive)
                .Select(p => new TrackLibraryPieceDto
                {
                    Id = p.Id,
                    Code = p.Code,
                    Manufacturer = p.Manufacturer,
                    ProductLine = p.ProductLine,
                    Scale = p.Scale,
                    PartNumber = p.PartNumber,
                    DisplayName = p.DisplayName,
                    PieceType = p.PieceType,
                    OverallLengthMm = p.OverallLengthMm,
                    RadiusMm = p.RadiusMm,
                    ArcAngleDeg = p.ArcAngleDeg,
                    FrogNumber = p.FrogNumber,
                    DivergingRadiusMm = p.DivergingRadiusMm,
                    EndpointCount = p.EndpointCount,
                    GeometryJson = p.GeometryJson,
                    SvgPreview = p.SvgPreview
                })
                .ToListAsync(cancellationToken);

            // Building can throw too, for example on duplicate codes, which also goes to the
            // catch. The holder is only updated after the whole build succeeds, so it never
            // receives a partial catalog.
            var catalog = TrackLibraryCatalog.CreateFromSnapshot(pieces);
            _holder.SetCatalog(catalog);

            _logger.LogInformation(
                "Loaded {Count} track library pieces into catalog", pieces.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to load TrackLibraryPieces catalog from database. " +
                "The dbo.TrackLibraryPieces table may not exist yet — deploy the dacpac " +
                "and run the seed script. The app will continue with an empty catalog.");

            // Replaces whatever the holder had with an empty snapshot, so lookups return empty
            // lists or null.
            var emptyCatalog = TrackLibraryCatalog.CreateFromSnapshot([]);
            _holder.SetCatalog(emptyCatalog);
        }
    }

    /// <summary>
    /// Nothing to release; the holder keeps the last catalog it was given.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
