/*
 * Generates QR code data and images for a batch of rolling stock items belonging to the current
 * tenant and reports an outcome for each item. One query loads every requested item scoped to the
 * tenant's organization. Each loaded item is then skipped, generated or marked failed, and every
 * requested id the query did not return gets a failure entry. Counters on the result track these
 * outcomes, and the batch counts as successful only when nothing failed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Handler for bulk generating QR codes for multiple rolling stock items
/// </summary>
public class BulkGenerateQrCodesCommandHandler : ICommandHandler<BulkGenerateQrCodesCommand, BulkGenerateQrCodesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IQrCodeService _qrCodeService;

    public BulkGenerateQrCodesCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IQrCodeService qrCodeService)
    {
        _context = context;
        _tenantService = tenantService;
        _qrCodeService = qrCodeService;
    }

    public async Task<BulkGenerateQrCodesResult> HandleAsync(BulkGenerateQrCodesCommand command, CancellationToken cancellationToken = default)
    {
        // TotalRequested counts the list as given, so a duplicated id counts twice while the query
        // returns its row once; a duplicated missing id yields one failure entry per occurrence.
        var result = new BulkGenerateQrCodesResult
        {
            TotalRequested = command.RollingStockIds.Count
        };

        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();

            // Verify all rolling stock items exist and belong to the organization
            var rollingStockItems = await _context.RollingStocks
                .Where(rs => command.RollingStockIds.Contains(rs.Id) && rs.OrganizationId == organizationId)
                .ToListAsync(cancellationToken);

            // Ids returned by the tenant-scoped query; an id owned by another organization is
            // absent here and is reported exactly like one that does not exist.
            var foundIds = rollingStockItems.Select(rs => rs.Id).ToHashSet();
            var qrCodeResults = new List<QrCodeBulkResult>();

            // Process found items
            foreach (var rollingStock in rollingStockItems)
            {
                // The per-item try keeps one failing generation from aborting the rest of the
                // batch; the exception message is recorded for that item and the loop moves on.
                try
                {
                    // Check if QR code already exists and is not being overwritten
                    if (rollingStock.HasQrCode && !command.OverwriteExisting)
                    {
                        result.SkippedExisting++;
                        qrCodeResults.Add(new QrCodeBulkResult
                        {
                            RollingStockId = rollingStock.Id,
                            Success = true,
                            ErrorMessage = "QR code already exists - skipped"
                        });
                        continue;
                    }

                    // Generate QR code
                    var qrCode = _qrCodeService.GenerateQrCodeData(rollingStock.Id, command.IsPublic);
                    byte[]? imageData = null;
                    string? svgData = null;

                    // Each format is rendered by its own service call from the item id, the public
                    // flag and PixelsPerModule, separately from the QrCode data generated just
                    // above.
                    switch (command.Format)
                    {
                        case QrCodeFormat.Png:
                            imageData = _qrCodeService.GenerateQrCodePng(rollingStock.Id, command.IsPublic, command.PixelsPerModule);
                            break;
                        case QrCodeFormat.Svg:
                            svgData = _qrCodeService.GenerateQrCodeSvg(rollingStock.Id, command.IsPublic, command.PixelsPerModule);
                            break;
                    }

                    qrCodeResults.Add(new QrCodeBulkResult
                    {
                        RollingStockId = rollingStock.Id,
                        QrCode = qrCode,
                        ImageData = imageData,
                        SvgData = svgData,
                        Success = true
                    });

                    result.SuccessfulGenerations++;
                }
                catch (Exception ex)
                {
                    result.FailedGenerations++;
                    qrCodeResults.Add(new QrCodeBulkResult
                    {
                        RollingStockId = rollingStock.Id,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                }
            }

            // Handle items that weren't found
            foreach (var notFoundId in command.RollingStockIds.Where(id => !foundIds.Contains(id)))
            {
                result.FailedGenerations++;
                qrCodeResults.Add(new QrCodeBulkResult
                {
                    RollingStockId = notFoundId,
                    Success = false,
                    ErrorMessage = "Rolling stock item not found or access denied"
                });
            }

            // Save all changes at once
            if (result.SuccessfulGenerations > 0)
            {
                // The commit runs only when at least one item was generated; a batch made up only
                // of skips and failures makes no save call.
                await _context.SaveChangesAsync(cancellationToken);
            }

            result.Results = qrCodeResults;
            // Example: ids A, B and C, where A already has a code and OverwriteExisting is false,
            // B generates and C is missing, give SkippedExisting 1, SuccessfulGenerations 1,
            // FailedGenerations 1 and therefore Success false.
            result.Success = result.FailedGenerations == 0;
        }
        catch (Exception ex)
        {
            // Exceptions outside the per-item try, such as in the tenant lookup, the query or the
            // save, land here; the collected per-item list is then not assigned to Results.
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }
}
