/*
 * Creates a QR code for one rolling stock item through IQrCodeService and maps the returned entity
 * onto QRCodeDto. The handler uses two error paths. An InvalidOperationException passes its
 * message through unchanged, while any other exception is logged and returned with a "Failed to
 * generate QR code" prefix.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class GenerateQRCodeCommand : ICommand<Result<QRCodeDto>>
{
    public Guid RollingStockId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// A flat copy of the generated QR code's fields. ImageUrl and LastScannedAt are nullable, so they
/// may be absent in the result.
/// </summary>
public class QRCodeDto
{
    public Guid Id { get; set; }
    public string QrCodeValue { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; }
    public DateTime GeneratedAt { get; set; }
    public int ScanCount { get; set; }
    public DateTime? LastScannedAt { get; set; }
}

public class GenerateQRCodeCommandHandler 
    : ICommandHandler<GenerateQRCodeCommand, Result<QRCodeDto>>
{
    private readonly IQrCodeService _qrCodeService;
    private readonly ILogger<GenerateQRCodeCommandHandler> _logger;

    public GenerateQRCodeCommandHandler(
        IQrCodeService qrCodeService,
        ILogger<GenerateQRCodeCommandHandler> logger)
    {
        _qrCodeService = qrCodeService;
        _logger = logger;
    }

    public async Task<Result<QRCodeDto>> HandleAsync(
        GenerateQRCodeCommand request, 
        CancellationToken cancellationToken)
    {
        try 
        {
            var qrCode = await _qrCodeService.GenerateQRCodeAsync(
                request.RollingStockId, 
                request.OrganizationId,
                default);

            // The entity's QrCodeImageUrl is renamed to ImageUrl here. The other fields copy
            // across one to one.
            return Result<QRCodeDto>.Success(new QRCodeDto
            {
                Id = qrCode.Id,
                QrCodeValue = qrCode.QrCodeValue,
                ImageUrl = qrCode.QrCodeImageUrl,
                IsActive = qrCode.IsActive,
                GeneratedAt = qrCode.GeneratedAt,
                ScanCount = qrCode.ScanCount,
                LastScannedAt = qrCode.LastScannedAt
            });
        }
        catch (InvalidOperationException ex)
        {
            // This catch must stay before the general Exception catch, because the first matching
            // catch wins. Its message is returned as-is without a prefix.
            _logger.LogError(ex, "Invalid operation generating QR code for rolling stock {RollingStockId}", request.RollingStockId);
            return Result<QRCodeDto>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is wrapped with a prefix that includes its message.
            _logger.LogError(ex, "Error generating QR code for rolling stock {RollingStockId}", request.RollingStockId);
            return Result<QRCodeDto>.Failure($"Failed to generate QR code: {ex.Message}");
        }
    }
}
