using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.QRCode;

/// <summary>
/// Query to generate a QR code for a rolling stock item
/// </summary>
public class GenerateQRCodeQuery : IQuery<GenerateQRCodeResult>
{
    /// <summary>
    /// Gets or sets the rolling stock item ID
    /// </summary>
    public Guid ItemId { get; set; }

    /// <summary>
    /// Gets or sets the organization ID for tenant isolation
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Gets or sets the requesting user's ID for authorization
    /// </summary>
    public Guid RequestingUserId { get; set; }

    /// <summary>
    /// Gets or sets whether the QR code should point to the public asset page
    /// </summary>
    public bool IsPublic { get; set; }

    /// <summary>
    /// Gets or sets the pixel size per module for PNG generation
    /// </summary>
    public int PixelSize { get; set; } = 10;
}

/// <summary>
/// Handler for generating QR codes
/// </summary>
public class GenerateQRCodeQueryHandler : IQueryHandler<GenerateQRCodeQuery, GenerateQRCodeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IQrCodeService _qrCodeService;
    private readonly ILogger<GenerateQRCodeQueryHandler> _logger;

    public GenerateQRCodeQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IQrCodeService qrCodeService,
        ILogger<GenerateQRCodeQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _qrCodeService = qrCodeService;
        _logger = logger;
    }

    /// <summary>
    /// Access is checked against query.OrganizationId, not the tenant service, so the caller must
    /// supply both ids. Memberships with DeletedAt set do not grant access.
    /// </summary>
    public async Task<GenerateQRCodeResult> HandleAsync(GenerateQRCodeQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate user has access to this organization
            var authz = await _context.OrganizationMemberships
                .AnyAsync(om => 
                    om.OrganizationId == query.OrganizationId && 
                    om.UserId == query.RequestingUserId &&
                    om.DeletedAt == null, 
                    cancellationToken);

            if (!authz)
            {
                throw new UnauthorizedAccessException("You are not authorized to generate QR codes for this organization");
            }

            // Verify rolling stock item exists
            var item = await _context.RollingStocks
                .Where(rs => rs.Id == query.ItemId && rs.OrganizationId == query.OrganizationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (item == null)
            {
                throw new ArgumentException($"Rolling stock item with ID {query.ItemId} not found");
            }

            // Generate QR code data
            var qrCodeData = _qrCodeService.GenerateQrCodeData(query.ItemId, query.IsPublic);

            // Generate QR code image
            var imageBytes = _qrCodeService.GenerateQrCodePng(query.ItemId, query.IsPublic, query.PixelSize);

            _logger.LogInformation(
                "Generated QR code for item {ItemId} with value {QrCodeValue}",
                query.ItemId,
                qrCodeData.QrCodeValue);

            return new GenerateQRCodeResult
            {
                ImageBytes = imageBytes,
                QrCodeValue = qrCodeData.QrCodeValue,
                QrCodeUrl = qrCodeData.QrCodeUrl
            };
        }
        catch (Exception ex)
        {
            // Every failure is logged here and then rethrown unchanged, including the
            // authorization and not-found exceptions.
            _logger.LogError(ex, "Error generating QR code for item {ItemId}", query.ItemId);
            throw;
        }
    }
}
