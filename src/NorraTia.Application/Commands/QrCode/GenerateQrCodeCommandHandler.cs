/*
 * Produces a QR code for one rolling stock item of the current tenant, returning its code data
 * and, depending on the requested format, a PNG, an SVG or both. The item is first looked up by id
 * within the tenant's organization, and the QR code service is called only after that check
 * passes. Nothing is written to the database. Every exception is caught and returned as a failed
 * result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Result of generating a QR code
/// </summary>
public class GenerateQrCodeResult
{
    /// <summary>
    /// QrCode is filled on success; ImageData holds the PNG bytes and SvgData the SVG text, and
    /// either or both stay null according to the format.
    /// </summary>
    public QrCodeDto? QrCode { get; set; }
    public byte[]? ImageData { get; set; }
    public string? SvgData { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for generating QR codes for rolling stock items
/// </summary>
public class GenerateQrCodeCommandHandler : ICommandHandler<GenerateQrCodeCommand, GenerateQrCodeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IQrCodeService _qrCodeService;

    public GenerateQrCodeCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IQrCodeService qrCodeService)
    {
        _context = context;
        _tenantService = tenantService;
        _qrCodeService = qrCodeService;
    }

    public async Task<GenerateQrCodeResult> HandleAsync(GenerateQrCodeCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();

            // Verify the rolling stock item exists and belongs to the organization
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(rs =>
                    rs.Id == command.RollingStockId &&
                    rs.OrganizationId == organizationId,
                    cancellationToken);

            // A missing item and an item in another organization give the same message, so the
            // caller cannot tell which case occurred.
            if (rollingStock == null)
            {
                return new GenerateQrCodeResult
                {
                    Success = false,
                    ErrorMessage = "Rolling stock item not found or access denied"
                };
            }

            // Generate QR code data
            var qrCode = _qrCodeService.GenerateQrCodeData(command.RollingStockId, command.IsPublic);

            byte[]? imageData = null;
            string? svgData = null;

            // Generate image or SVG based on requested format
            switch (command.Format)
            {
                case QrCodeFormat.Png:
                    imageData = _qrCodeService.GenerateQrCodePng(command.RollingStockId, command.IsPublic, command.PixelsPerModule);
                    break;
                case QrCodeFormat.Svg:
                    svgData = _qrCodeService.GenerateQrCodeSvg(command.RollingStockId, command.IsPublic, command.PixelsPerModule);
                    break;
                case QrCodeFormat.Both:
                    imageData = _qrCodeService.GenerateQrCodePng(command.RollingStockId, command.IsPublic, command.PixelsPerModule);
                    svgData = _qrCodeService.GenerateQrCodeSvg(command.RollingStockId, command.IsPublic, command.PixelsPerModule);
                    break;
            }

            return new GenerateQrCodeResult
            {
                QrCode = qrCode,
                ImageData = imageData,
                SvgData = svgData,
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Failures in the tenant lookup, the query or the service calls surface only as
            // Success false with ex.Message, never as a thrown exception.
            return new GenerateQrCodeResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
