/*
 * Loads one rolling stock item with its details for the current organization and maps it to a DTO
 * with AutoMapper. It then sets the photo count, maintenance count, active listing flag and
 * location name with separate queries. Problems surface as exceptions, and each one is logged as
 * an error before being rethrown.
 */
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using AutoMapper;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRollingStockByIdHandler : IQueryHandler<GetRollingStockByIdQuery, RollingStockDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetRollingStockByIdHandler> _logger;

    public GetRollingStockByIdHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        ITenantService tenantService,
        ILogger<GetRollingStockByIdHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<RollingStockDto> HandleAsync(GetRollingStockByIdQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            
            // A missing organization shows up here as Guid.Empty and is turned into an
            // UnauthorizedAccessException.
            if (organizationId == Guid.Empty)
            {
                _logger.LogWarning("No organization context available for rolling stock query");
                throw new UnauthorizedAccessException("No organization context available");
            }

            var rollingStock = await _unitOfWork.RollingStocks.GetByIdWithDetailsAsync(query.Id, cancellationToken);
            
            // A missing item and one owned by another organization raise the same
            // KeyNotFoundException, so callers cannot tell them apart.
            if (rollingStock == null || rollingStock.OrganizationId != organizationId)
            {
                _logger.LogWarning("Rolling stock not found or access denied: {RollingStockId}", query.Id);
                throw new KeyNotFoundException($"Rolling stock with ID {query.Id} not found or access denied");
            }

            // The queries that follow run one after another on the same unit of work, and each one
            // skips soft-deleted rows. Photos are matched by EntityId together with the entity
            // type string RollingStock.
            var dto = _mapper.Map<RollingStockDto>(rollingStock);
            
            // Compute counts
            dto.PhotoCount = await _unitOfWork.Photos.CountAsync(p => p.EntityId == query.Id && p.EntityType == "RollingStock" && p.DeletedAt == null, cancellationToken);
            dto.MaintenanceLogCount = await _unitOfWork.MaintenanceRecords.CountAsync(m => m.InventoryItemId == query.Id && m.DeletedAt == null, cancellationToken);
            dto.HasActiveListing = await _unitOfWork.MarketplaceListings.AnyAsync(l => l.RollingStockId == query.Id && l.Status == ListingStatus.Active && l.DeletedAt == null, cancellationToken);
            
            // Get location name if available
            if (rollingStock.LocationId.HasValue)
            {
                var location = await _unitOfWork.Locations.GetByIdAsync(rollingStock.LocationId.Value, cancellationToken);
                // If the location id matches no location, LocationName stays null.
                dto.LocationName = location?.Name;
            }

            return dto;
        }
        catch (Exception ex)
        {
            // The exceptions thrown above also pass through here, so they are logged both as
            // warnings and as errors. The bare throw keeps the original stack trace.
            _logger.LogError(ex, "Error getting rolling stock: {RollingStockId}", query.Id);
            throw;
        }
    }
}
