using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Hosted service that loads ElementTypes from the DB into the ElementTypeCatalogHolder
/// at application startup. Fails open — on DB error the holder retains an empty catalog
/// and the app continues to serve normally.
/// </summary>
public class ElementTypeCatalogLoader : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ElementTypeCatalogHolder _holder;
    private readonly ILogger<ElementTypeCatalogLoader> _logger;

    /// <summary>
    /// Constructs the hosted service with required DI dependencies.
    /// </summary>
    public ElementTypeCatalogLoader(
        IServiceScopeFactory scopeFactory,
        ElementTypeCatalogHolder holder,
        ILogger<ElementTypeCatalogLoader> logger)
    {
        _scopeFactory = scopeFactory;
        _holder = holder;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            var types = await db.ElementTypes
                .Where(e => e.IsActive)
                .Select(e => new ElementTypeDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    Band = e.Band,
                    DisplayName = e.DisplayName,
                    SvgTemplate = e.SvgTemplate,
                    ConnectionsJson = e.ConnectionsJson,
                    ConfigSchema = e.ConfigSchema,
                    IsTrackElement = e.IsTrackElement,
                    DefaultZIndex = e.DefaultZIndex,
                    IsSystemLocked = e.IsSystemLocked,
                })
                .ToListAsync(cancellationToken);

            var catalog = ElementTypeCatalog.CreateFromSnapshot(types);
            _holder.SetCatalog(catalog);

            _logger.LogInformation("Loaded {Count} element types into catalog", types.Count);
        }
        catch (Exception ex)
        {
            // Catalog load failure is non-fatal — app continues with empty catalog.
            // Typical cause: dbo.ElementTypes table not yet created (dacpac not deployed).
            _logger.LogWarning(ex,
                "Failed to load ElementTypes catalog from database. " +
                "The dbo.ElementTypes table may not exist yet — deploy the dacpac and run " +
                "the seed script. The app will continue with an empty catalog.");

            // Replace the default empty catalog with a fresh instance to clear any partial state
            _holder.SetCatalog(ElementTypeCatalog.CreateFromSnapshot(Array.Empty<ElementTypeDto>()));
        }
    }

    /// <inheritdoc/>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
