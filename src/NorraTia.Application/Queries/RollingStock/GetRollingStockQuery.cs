/*
 * Builds a read-only RollingStockDto for one rolling stock item by id, or returns null when no row
 * matches. GetRollingStockQuery carries only the id. The handler makes two database round trips.
 * The first loads the item with its non-deleted maintenance records. The second loads its photos,
 * matched by entity type and id, and the handler then copies both results field by field into the
 * DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRollingStockQuery : IQuery<RollingStockDto>
{
    public Guid Id { get; set; }
}

public class GetRollingStockQueryHandler : IQueryHandler<GetRollingStockQuery, RollingStockDto>
{
    private readonly IApplicationDbContext _context;

    public GetRollingStockQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RollingStockDto?> HandleAsync(GetRollingStockQuery query, CancellationToken cancellationToken = default)
    {
        // AsNoTracking suits this pure read. The filtered Include loads only maintenance records
        // whose DeletedAt is null, so MaintenanceLogCount below counts only those records.
        var rollingStock = await _context.RollingStocks
            .Include(r => r.MaintenanceRecords.Where(m => m.DeletedAt == null))
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == query.Id, cancellationToken);

        // A missing item yields null rather than a failure, so callers must handle a null DTO.
        if (rollingStock == null) return null;

        // Photos are matched by the entity type string and the item id, so they can only be
        // fetched once the item is known to exist.
        var photos = await _context.Photos
            .Where(p => p.EntityType == "RollingStock" && p.EntityId == rollingStock.Id)
            .ToListAsync(cancellationToken);

        // Both photo lists use the same ordering. IsPrimary descending puts the flagged photo
        // first, then DisplayOrder, CreatedAt and FileName break ties, so PrimaryPhotoUrl is
        // always the first PhotoUrls entry. For example, with no photo flagged and DisplayOrder
        // values 2 and 1, the order-1 photo is used; with no photos it is null. UpdatedAt falls
        // back to CreatedAt when unset. Tags and CustomFields are copied into new collections, and
        // Type feeds both Type and RollingStockType.
        return new RollingStockDto
        {
            Id = rollingStock.Id,
            OrganizationId = rollingStock.OrganizationId,
            ReportingMark = rollingStock.ReportingMark,
            RoadNumber = rollingStock.RoadNumber,
            RoadName = rollingStock.RoadName,
            Type = rollingStock.Type,
            Scale = rollingStock.Scale,
            Manufacturer = rollingStock.Manufacturer,
            ModelNumber = rollingStock.ModelNumber,
            ManufacturerSku = rollingStock.ManufacturerSku,
            YearManufactured = rollingStock.YearManufactured,
            Length = rollingStock.Length,
            Width = rollingStock.Width,
            Height = rollingStock.Height,
            Weight = rollingStock.Weight,
            Color = rollingStock.Color,
            AarType = rollingStock.AarType,
            SubType = rollingStock.LegacySubType,
            Era = rollingStock.Era,
            Class = rollingStock.Class,
            CouplerType = rollingStock.CouplerType,
            TruckType = rollingStock.TruckType,
            HasSound = rollingStock.HasSound,
            HasDcc = rollingStock.HasDcc,
            DccAddress = rollingStock.DccAddress,
            Condition = rollingStock.Condition,
            PurchasePrice = rollingStock.PurchasePrice,
            PurchaseDate = rollingStock.PurchaseDate,
            PurchaseFrom = rollingStock.PurchaseFrom,
            CurrentValue = rollingStock.CurrentValue,
            LastValuationDate = rollingStock.LastValuationDate,
            LocationId = rollingStock.LocationId,
            StorageLocation = rollingStock.StorageLocation,
            VisionResults = rollingStock.VisionResults,
            VisionConfidence = rollingStock.VisionConfidence,
            LastAnalyzedAt = rollingStock.LastAnalyzedAt,
            Model3DUrl = rollingStock.Model3DUrl,
            Model3DStatus = rollingStock.Model3DStatus,
            Model3DGeneratedAt = rollingStock.Model3DGeneratedAt,
            Tags = rollingStock.Tags.ToList(),
            CustomFields = new Dictionary<string, object>(rollingStock.CustomFields),
            CreatedAt = rollingStock.CreatedAt,
            UpdatedAt = rollingStock.UpdatedAt ?? rollingStock.CreatedAt,
            PhotoCount = photos.Count,
            PhotoUrls = photos.OrderByDescending(p => p.IsPrimary).ThenBy(p => p.DisplayOrder).ThenBy(p => p.CreatedAt).ThenBy(p => p.FileName).Select(p => p.StorageUrl).ToList(),
            PrimaryPhotoUrl = photos.OrderByDescending(p => p.IsPrimary).ThenBy(p => p.DisplayOrder).ThenBy(p => p.CreatedAt).ThenBy(p => p.FileName).FirstOrDefault()?.StorageUrl,
            MaintenanceLogCount = rollingStock.MaintenanceRecords.Count,
            HasActiveListing = rollingStock.ActiveListing != null,
            RollingStockType = rollingStock.Type
        };
    }
}
