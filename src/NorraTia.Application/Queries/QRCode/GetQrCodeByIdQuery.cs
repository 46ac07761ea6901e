/*
 * Fetches the active QR code record for one rolling stock item in the caller's tenant and flattens
 * it, together with a few fields of that item, into a QrCodeDto; the handler returns null when no
 * such record exists.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.QrCode;

public class GetQrCodeByIdQuery : IQuery<QrCodeDto>
{
    /// <summary>
    /// This holds the rolling stock item's id, not the QR code record's own id, and it is matched
    /// against RollingStockId below.
    /// </summary>
    public Guid RollingStockId { get; set; }

    public GetQrCodeByIdQuery(Guid rollingStockId)
    {
        RollingStockId = rollingStockId;
    }
}

public class GetQrCodeByIdQueryHandler : IQueryHandler<GetQrCodeByIdQuery, QrCodeDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetQrCodeByIdQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<QrCodeDto?> HandleAsync(GetQrCodeByIdQuery query, CancellationToken cancellationToken = default)
    {
        // The tenant comes from the service rather than the query, so an item id can only reach
        // codes of the current organization.
        var organizationId = _tenantService.GetCurrentTenantId();

        // Include loads the item so its road name, number and reporting mark can be copied below;
        // an inactive code is treated the same as a missing one.
        var qrCode = await _context.QrCodes
            .Include(q => q.RollingStock)
            .FirstOrDefaultAsync(q =>
                q.RollingStockId == query.RollingStockId &&
                q.OrganizationId == organizationId &&
                q.IsActive,
                cancellationToken);

        if (qrCode == null)
        {
            return null;
        }

        return new QrCodeDto
        {
            Id = qrCode.Id,
            RollingStockId = qrCode.RollingStockId,
            QrCodeValue = qrCode.QrCodeValue,
            QrCodeImageUrl = qrCode.QrCodeImageUrl,
            QrCodeUrl = $"https://assets.example/asset-management/item/{qrCode.RollingStockId}",
            IsActive = qrCode.IsActive,
            GeneratedAt = qrCode.GeneratedAt,
            LastScannedAt = qrCode.LastScannedAt,
            ScanCount = qrCode.ScanCount,
            ItemName = qrCode.RollingStock?.RoadName,
            ItemNumber = qrCode.RollingStock?.RoadNumber,
            Railroad = qrCode.RollingStock?.ReportingMark
        };
    }
}
