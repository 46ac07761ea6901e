/*
 * Builds an inventory PDF for one organization and returns its bytes. It loads the organization,
 * then narrows that organization's rolling stock that has no DeletedAt to the optional location,
 * scale and type filters. It loads each item's maintenance records that have no DeletedAt, orders
 * the items by name and hands them to the PDF service with the photo, valuation and column
 * options. A missing organization or an empty match yields a failure Result rather than an empty
 * document. Exceptions are logged and returned as failure Results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Export;

public class GenerateInventoryPdfCommandHandler : ICommandHandler<GenerateInventoryPdfCommand, Result<byte[]>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInsurancePdfService _pdfService;
    private readonly ILogger<GenerateInventoryPdfCommandHandler> _logger;

    public GenerateInventoryPdfCommandHandler(
        IApplicationDbContext context,
        IInsurancePdfService pdfService,
        ILogger<GenerateInventoryPdfCommandHandler> logger)
    {
        _context = context;
        _pdfService = pdfService;
        _logger = logger;
    }

    public async Task<Result<byte[]>> HandleAsync(
        GenerateInventoryPdfCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get organization details
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == command.OrganizationId, cancellationToken);

            if (organization == null)
            {
                return Result<byte[]>.Failure("Organization not found");
            }

            // Build query with filters
            var query = _context.RollingStocks
                .Where(rs => rs.OrganizationId == command.OrganizationId && rs.DeletedAt == null);

            // A null or empty filter adds no condition, so a command with all filters empty
            // selects every rolling stock item of the organization that has no DeletedAt.
            if (!string.IsNullOrEmpty(command.LocationFilter))
            {
                query = query.Where(rs => rs.StorageLocation == command.LocationFilter);
            }

            if (!string.IsNullOrEmpty(command.ScaleFilter))
            {
                query = query.Where(rs => rs.Scale == command.ScaleFilter);
            }

            // A TypeFilter that Enum.TryParse cannot match to RollingStockType is dropped rather
            // than rejected, so the type condition is skipped. TryParse is case-sensitive here and
            // also accepts numeric strings.
            if (!string.IsNullOrEmpty(command.TypeFilter) && 
                Enum.TryParse<RollingStockType>(command.TypeFilter, out var typeEnum))
            {
                query = query.Where(rs => rs.Type == typeEnum);
            }

            // Fetch rolling stocks with related data
            var rollingStocks = await query
                .Include(rs => rs.MaintenanceRecords.Where(m => m.DeletedAt == null))
                .OrderBy(rs => rs.Name)
                .ToListAsync(cancellationToken);

            // This check runs after filtering, so an organization with items of which none match
            // also fails, with a message distinct from the missing-organization case.
            if (rollingStocks.Count == 0)
            {
                return Result<byte[]>.Failure("No inventory items found matching the criteria");
            }

            _logger.LogInformation(
                "Generating PDF report for {Count} items in organization {OrgId}",
                rollingStocks.Count,
                command.OrganizationId);

            // Generate PDF
            var pdfBytes = await _pdfService.GenerateCollectionReportAsync(
                organization,
                rollingStocks,
                command.IncludePhotos,
                command.IncludeValuations,
                command.IncludedColumns,
                cancellationToken);

            _logger.LogInformation(
                "Generated PDF report: {Size} bytes for organization {OrgId}",
                pdfBytes.Length,
                command.OrganizationId);

            return Result<byte[]>.Success(pdfBytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating inventory PDF for organization {OrgId}", command.OrganizationId);
            // Unlike the not-found failures, this message carries the organization id and the
            // exception's own message to the caller.
            return Result<byte[]>.Failure($"Failed to generate PDF report for organization {command.OrganizationId}: {ex.Message}");
        }
    }
}
