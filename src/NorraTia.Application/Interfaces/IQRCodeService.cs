using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating and managing QR codes for rolling stock
/// </summary>
public interface IQrCodeService
{
    /// <summary>
    /// Generate QR code data (payload) for rolling stock
    /// </summary>
    /// <param name="rollingStockId">ID of the rolling stock</param>
    /// <param name="isPublic">Whether the QR code should point to public or private URL</param>
    /// <returns>QR code data with payload and metadata</returns>
    QrCodeDto GenerateQrCodeData(Guid rollingStockId, bool isPublic = false);

    /// <summary>
    /// Generate QR code as PNG image
    /// </summary>
    /// <param name="rollingStockId">ID of the rolling stock</param>
    /// <param name="isPublic">Whether the QR code should point to public or private URL</param>
    /// <param name="pixelsPerModule">Size of each QR code module in pixels (default: 10)</param>
    /// <returns>PNG image as byte array</returns>
    byte[] GenerateQrCodePng(Guid rollingStockId, bool isPublic = false, int pixelsPerModule = 10);

    /// <summary>
    /// Generate QR code as SVG
    /// </summary>
    /// <param name="rollingStockId">ID of the rolling stock</param>
    /// <param name="isPublic">Whether the QR code should point to public or private URL</param>
    /// <param name="pixelsPerModule">Size of each QR code module in pixels (default: 10)</param>
    /// <returns>SVG as string</returns>
    string GenerateQrCodeSvg(Guid rollingStockId, bool isPublic = false, int pixelsPerModule = 10);

    /// <summary>
    /// Generate bulk QR codes for multiple rolling stock items
    /// </summary>
    /// <param name="rollingStockIds">Collection of rolling stock IDs</param>
    /// <param name="isPublic">Whether the QR codes should point to public or private URLs</param>
    /// <param name="format">Output format (PNG or SVG)</param>
    /// <param name="pixelsPerModule">Size of QR code modules (PNG only)</param>
    /// <returns>Collection of QR code results</returns>
    Task<IEnumerable<QrCodeBulkResult>> GenerateBulkQrCodes(
        IEnumerable<Guid> rollingStockIds,
        bool isPublic = false,
        QrCodeFormat format = QrCodeFormat.Png,
        int pixelsPerModule = 10);

    /// <summary>
    /// Validate if a string is a valid QR code ID format
    /// </summary>
    /// <param name="qrCodeId">QR code ID to validate</param>
    /// <returns>True if valid GUID format</returns>
    bool IsValidQrCodeId(string qrCodeId);

    /// <summary>
    /// Extract rolling stock ID from a QR code URL
    /// </summary>
    /// <param name="qrCodeUrl">QR code URL</param>
    /// <returns>Rolling stock ID if found, null otherwise</returns>
    Guid? ExtractRollingStockIdFromUrl(string qrCodeUrl);

    // ==================== CLEAN DTO-BASED METHODS ====================

    /// <summary>
    /// Generate QR code for a rolling stock item via the QrCode domain entity.
    /// URL pattern: {appBaseUrl}/verify/{organizationId}/{uniqueValue}
    /// </summary>
    Task<QrCode> GenerateQRCodeAsync(
        Guid rollingStockId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get raw PNG bytes for a QR code by its unique value.
    /// </summary>
    Task<byte[]> GetQRCodeImageAsync(
        string qrCodeValue,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Look up a QR code record by its unique value.
    /// </summary>
    Task<QrCode?> GetQRCodeByValueAsync(
        string qrCodeValue,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Record a scan event: increment scan count and update LastScannedAt.
    /// </summary>
    Task RecordQRCodeScanAsync(
        string qrCodeValue,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all QR codes for an organization.
    /// </summary>
    Task<IEnumerable<QrCode>> GetQRCodesByOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivate a QR code by ID. The QR remains scannable but returns "inactive" on lookup.
    /// </summary>
    Task DeactivateQRCodeAsync(
        Guid qrCodeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate a Syncfusion PDF document containing QR codes for all specified rolling stock
    /// items. Each page includes the QR code image, item name, scale, road number, and category.
    /// </summary>
    Task<byte[]> GenerateBulkQRCodesPdfAsync(
        Guid organizationId,
        IEnumerable<Guid> rollingStockIds,
        QrBulkPdfOptions? options = null,
        CancellationToken cancellationToken = default);
}
