/*
 * Turns a list of rolling stock ids for one organization into a single PDF of QR codes. The
 * handler rejects an empty organization id and a null or empty id list, then hands both to
 * IQrCodeService. Any exception is logged and returned as a Failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class GenerateBulkQRCodesCommand : ICommand<Result<byte[]>>, ITrackedCommand
{
    /// <summary>
    /// Starts as an empty list, which the handler rejects until at least one id is added.
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();
    public Guid OrganizationId { get; set; }

    // ITrackedCommand — QR PDF generation.
    public string OperationCode => "QR_BULK";
}

public class GenerateBulkQRCodesCommandHandler 
    : ICommandHandler<GenerateBulkQRCodesCommand, Result<byte[]>>
{
    private readonly IQrCodeService _qrCodeService;
    private readonly ILogger<GenerateBulkQRCodesCommandHandler> _logger;

    public GenerateBulkQRCodesCommandHandler(
        IQrCodeService qrCodeService,
        ILogger<GenerateBulkQRCodesCommandHandler> logger)
    {
        _qrCodeService = qrCodeService;
        _logger = logger;
    }

    public async Task<Result<byte[]>> HandleAsync(
        GenerateBulkQRCodesCommand request, 
        CancellationToken cancellationToken)
    {
        try 
        {
            // Checked before the id list, so a request missing both reports only the organization
            // error.
            if (request.OrganizationId == Guid.Empty)
                return Result<byte[]>.Failure("Organization ID is required");

            if (request.RollingStockIds == null || !request.RollingStockIds.Any())
                return Result<byte[]>.Failure("At least one rolling stock ID is required");

            var pdfBytes = await _qrCodeService.GenerateBulkQRCodesPdfAsync(
                request.OrganizationId, 
                request.RollingStockIds);

            return Result<byte[]>.Success(pdfBytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating bulk QR codes PDF for organization {OrganizationId}", request.OrganizationId);
            // Exception messages reach the caller inside the failure text.
            return Result<byte[]>.Failure($"Failed to generate bulk QR codes: {ex.Message}");
        }
    }
}
