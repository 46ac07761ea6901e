/*
 * Returns the stored bytes of one rolling stock photo for the current tenant. The handler resolves
 * the tenant, picks a single photo row, downloads the file from storage and buffers it whole into
 * a byte array with the row's content type. Every failing step returns null, so no tenant, no
 * photo row and a missing file look the same to the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// The image bytes of a rolling stock item's photo (the primary one first); null when it has none
/// or the file is missing from storage.
/// </summary>
public class GetRollingStockPhotoQuery : IQuery<RollingStockPhotoResult?>
{
    public Guid RollingStockId { get; set; }
}

public class GetRollingStockPhotoQueryHandler : IQueryHandler<GetRollingStockPhotoQuery, RollingStockPhotoResult?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IStorageService _storageService;

    public GetRollingStockPhotoQueryHandler(IApplicationDbContext context, ITenantService tenantService, IStorageService storageService)
    {
        _context = context;
        _tenantService = tenantService;
        _storageService = storageService;
    }

    public async Task<RollingStockPhotoResult?> HandleAsync(GetRollingStockPhotoQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant, the method returns before any query, so photos are never read unscoped.
        if (tenantId == null) return null;

        // Descending order on a bool puts true first. A primary photo with DisplayOrder 5
        // therefore beats a non-primary one with DisplayOrder 0. Among non-primary photos the
        // lowest DisplayOrder wins.
        var photo = await _context.Photos
            .Where(p => p.EntityId == query.RollingStockId && p.EntityType == "RollingStock"
                && p.OrganizationId == tenantId.Value && p.DeletedAt == null)
            .OrderByDescending(p => p.IsPrimary)
            .ThenBy(p => p.DisplayOrder)
            .FirstOrDefaultAsync(cancellationToken);
        if (photo == null) return null;

        // await using disposes the storage stream when the method exits, on both the null and the
        // success paths.
        await using var stream = await _storageService.TryDownloadFileAsync(photo.StorageUrl);
        if (stream == null) return null;

        // The whole file is held in memory, and ToArray copies it once more into the returned
        // array.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return new RollingStockPhotoResult { Data = buffer.ToArray(), ContentType = photo.ContentType };
    }
}
