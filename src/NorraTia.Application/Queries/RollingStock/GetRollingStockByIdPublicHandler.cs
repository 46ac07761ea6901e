/*
 * Looks up one rolling stock item by ID for a public QR scan and returns a reduced DTO, or null.
 * No tenant filter is applied. HandleAsync makes three separate no-tracking reads in order: the
 * item's projected fields, then its organization's name, then a photo URL. The last two run only
 * after the first finds the item. Notes and the photo URL reach the caller only when the item's
 * IsPublicQr flag is set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRollingStockByIdPublicHandler : IQueryHandler<GetRollingStockByIdPublicQuery, RollingStockPublicDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetRollingStockByIdPublicHandler> _logger;

    public GetRollingStockByIdPublicHandler(
        IApplicationDbContext context,
        ILogger<GetRollingStockByIdPublicHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RollingStockPublicDto?> HandleAsync(GetRollingStockByIdPublicQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Query the rolling stock entity directly (no tenant, no brand navigation)
            // Fetch the read-only fields needed for the public DTO
            var rollingStock = await _context.RollingStocks
                .AsNoTracking()
                .Where(rs => rs.Id == query.Id && rs.DeletedAt == null)
                .Select(rs => new
                {
                    rs.Id,
                    rs.Name,
                    rs.ReportingMark,
                    rs.RoadNumber,
                    rs.Scale,
                    rs.Manufacturer,
                    EquipmentType = rs.Type.ToString(),
                    rs.Era,
                    rs.Notes,
                    rs.IsPublicQr,
                    rs.OrganizationId
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Soft-deleted items (DeletedAt set) are filtered out by the query, so they end up
            // here just like unknown IDs.
            if (rollingStock == null)
            {
                _logger.LogInformation("Rolling stock not found for public QR scan: {Id}", query.Id);
                return null;
            }

            // Fetch organization name separately
            var organizationName = await _context.Organizations
                .AsNoTracking()
                .Where(o => o.Id == rollingStock.OrganizationId)
                .Select(o => o.Name)
                .FirstOrDefaultAsync(cancellationToken);

            // Fetch the primary photo separately
            var primaryPhotoUrl = await _context.Photos
                .AsNoTracking()
                .Where(p => p.EntityId == query.Id
                    && p.EntityType == "RollingStock"
                    && p.DeletedAt == null)
                .OrderByDescending(p => p.IsPrimary)
                .ThenBy(p => p.DisplayOrder)
                .Select(p => p.ThumbnailUrl ?? p.StorageUrl)
                .FirstOrDefaultAsync(cancellationToken);

            // This runs for every found item, including those with IsPublicQr false, which still
            // get a DTO carrying the basic identifying fields.
            _logger.LogInformation(
                "Public QR scan for rolling stock {Id}, IsPublicQr={IsPublic}",
                query.Id, rollingStock.IsPublicQr);

            // The photo query puts IsPrimary true first (descending bool), then lowest
            // DisplayOrder, and prefers ThumbnailUrl over StorageUrl. The photo URL and the
            // organization name stay null when no matching row exists.
            return new RollingStockPublicDto
            {
                Id = rollingStock.Id,
                Name = rollingStock.Name,
                ReportingMark = rollingStock.ReportingMark,
                RoadNumber = rollingStock.RoadNumber,
                Scale = rollingStock.Scale,
                Manufacturer = rollingStock.Manufacturer,
                EquipmentType = rollingStock.EquipmentType,
                Era = rollingStock.Era,
                Notes = rollingStock.IsPublicQr ? rollingStock.Notes : null,
                IsPublicQr = rollingStock.IsPublicQr,
                PrimaryPhotoUrl = rollingStock.IsPublicQr ? primaryPhotoUrl : null,
                OrganizationName = organizationName
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through the token, is logged and turned into
            // null. Callers therefore see a failure the same way as a missing item.
            _logger.LogError(ex, "Error getting rolling stock for public QR scan: {Id}", query.Id);
            return null;
        }
    }
}
