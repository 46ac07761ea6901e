/*
 * Records an analytics entry when a QR code is scanned and returns what the scanning client needs
 * to show the item. The QR code id is validated through the QR code service and then matched
 * against rolling stock. On a match, a QrScan entity is built from the command, filled with the
 * optional fields, marked as a view conversion and saved. The response carries a summary of the
 * item, whose detail fields are filled only when the code is public or the scanner is identified.
 * It also carries a redirect path chosen by the command's public-scan flag.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Result of recording a QR code scan
/// </summary>
public class RecordQrScanResult
{
    /// <summary>
    /// QrScanId is the key the update session command uses to attach duration and signup data to
    /// this scan later.
    /// </summary>
    public Guid? QrScanId { get; set; }
    public Guid? RollingStockId { get; set; }
    public string? RedirectUrl { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public RollingStockScanInfo? RollingStockInfo { get; set; }
}

/// <summary>
/// Rolling stock information returned when scanning a QR code
/// </summary>
public class RollingStockScanInfo
{
    public Guid Id { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string? ReportingMark { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? PublicDescription { get; set; }
    /// <summary>
    /// Tells the client whether Manufacturer, ModelNumber and PublicDescription were populated;
    /// when it is false they stay null.
    /// </summary>
    public bool CanViewDetails { get; set; }
}

/// <summary>
/// Handler for recording QR code scans
/// </summary>
public class RecordQrScanCommandHandler : ICommandHandler<RecordQrScanCommand, RecordQrScanResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IQrCodeService _qrCodeService;

    public RecordQrScanCommandHandler(
        IApplicationDbContext context,
        IQrCodeService qrCodeService)
    {
        _context = context;
        _qrCodeService = qrCodeService;
    }

    public async Task<RecordQrScanResult> HandleAsync(RecordQrScanCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate QR code ID format
            if (!_qrCodeService.IsValidQrCodeId(command.QrCodeId))
            {
                return new RecordQrScanResult
                {
                    Success = false,
                    ErrorMessage = "Invalid QR code format"
                };
            }

            // Find the rolling stock item by QR code
            var rollingStock = await _context.RollingStocks
                .Include(rs => rs.Organization)
                .FirstOrDefaultAsync(rs => rs.QrCodeId == command.QrCodeId, cancellationToken);

            if (rollingStock == null)
            {
                return new RecordQrScanResult
                {
                    Success = false,
                    ErrorMessage = "QR code not found or invalid"
                };
            }

            // Create QR scan record for analytics
            var rollingStockId = command.RollingStockId ?? rollingStock.Id;
            // The scan stores command.RollingStockId when supplied and the found item's id
            // otherwise, while the response always reports the found item's id, so the two can
            // differ.
            var qrScan = Domain.Entities.QrScan.Create(
                rollingStock.OrganizationId,
                rollingStockId,
                command.QrCodeId,
                command.ScannerIpAddress,
                command.ScannerUserAgent,
                command.ScannedByUserId,
                command.IsPublicScan,
                command.ScanSource);

            // Update additional information if provided
            if (!string.IsNullOrEmpty(command.ScannerLocation))
            {
                // Null and empty strings are both skipped, so location, device info and referrer
                // are set on the entity only when the client sent a value.
                qrScan.UpdateLocation(command.ScannerLocation);
            }

            if (!string.IsNullOrEmpty(command.DeviceInfo))
            {
                qrScan.UpdateDeviceInfo(command.DeviceInfo);
            }

            if (!string.IsNullOrEmpty(command.ScanReferrer))
            {
                qrScan.SetReferrer(command.ScanReferrer);
            }

            // Save the scan record
            _context.QrScans.Add(qrScan);
            // This is called after Add but before SaveChangesAsync, so the conversion mark goes
            // into the same insert as the rest of the scan.
            qrScan.RecordViewConversion(); // Mark as converted since they successfully viewed the item
            await _context.SaveChangesAsync(cancellationToken);

            // Determine whether details may be shown based on access level and user authentication
            var canViewDetails = rollingStock.IsPublicQr ||
                               command.ScannedByUserId.HasValue;

            // Example: an item with IsPublicQr false, scanned with no ScannedByUserId, gives
            // CanViewDetails false and only the road, type and scale fields; supplying a user id
            // turns it true.
            var scanInfo = new RollingStockScanInfo
            {
                Id = rollingStock.Id,
                RoadName = rollingStock.RoadName,
                RoadNumber = rollingStock.RoadNumber,
                ReportingMark = rollingStock.ReportingMark,
                Type = rollingStock.Type.ToString(),
                Scale = rollingStock.Scale,
                CanViewDetails = canViewDetails
            };

            // Include additional details if user has access
            if (canViewDetails)
            {
                scanInfo.Manufacturer = rollingStock.Manufacturer;
                scanInfo.ModelNumber = rollingStock.ModelNumber;
                scanInfo.PublicDescription = rollingStock.PublicDescription;
            }

            // Determine redirect URL
            var redirectUrl = command.IsPublicScan 
                ? $"/public/item/{rollingStock.Id}"
                : $"/item/{rollingStock.Id}";

            // RedirectUrl follows IsPublicScan from the command, not the item's IsPublicQr, so a
            // public scan of a non-public code still gets the /public/item path.
            return new RecordQrScanResult
            {
                QrScanId = qrScan.Id,
                RollingStockId = rollingStock.Id,
                RedirectUrl = redirectUrl,
                Success = true,
                RollingStockInfo = scanInfo
            };
        }
        catch (Exception ex)
        {
            // Errors in validation, the query or the save all come back as Success false with the
            // exception message, and no QrScanId is returned.
            return new RecordQrScanResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
