/*
 * Builds insurance PDF exports once a subscription check for the current tenant allows them. With
 * a RollingStockId it produces a single-item report. Without one it loads the current organization
 * and all of its rolling stock and builds a collection report, either customised through Options
 * or through the older collection method. When Options asks for a verification QR code, it stores
 * the finished PDF's SHA-256 hash, a new verification id and the collection's total value in a
 * GeneratedDocument record and returns those ids with the file. A plan denial comes back as a
 * flagged result, while a missing tenant, item or organization throws.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Integrations;
using NorraTia.Application.Common.Exceptions;
using NorraTia.Application.DTOs.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace NorraTia.Application.Commands.Documents;

/// <summary>
/// Handler for generating insurance reports
/// Supports single-item PDF and collection-level insurance reports with optional valuations
/// Optionally creates a GeneratedDocument record with verification data when Options are provided
/// </summary>
public class GenerateInsurancePDFHandler : ICommandHandler<GenerateInsurancePDFCommand, ExportFileResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IInsurancePdfService _pdfService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GenerateInsurancePDFHandler> _logger;

    public GenerateInsurancePDFHandler(
        IApplicationDbContext context,
        IInsurancePdfService pdfService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ICurrentUserService currentUserService,
        ILogger<GenerateInsurancePDFHandler> logger)
    {
        _context = context;
        _pdfService = pdfService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ExportFileResult> HandleAsync(
        GenerateInsurancePDFCommand command,
        CancellationToken cancellationToken)
    {
        // Check subscription gating for insurance reports
        var organizationId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context");

        // The subscription check runs before any rolling stock is read, so a denied tenant causes
        // no report queries.
        var insuranceReportCheck = await _subscriptionEnforcement.CanGenerateInsuranceReportAsync(
            organizationId, cancellationToken);

        if (!insuranceReportCheck.IsAllowed)
        {
            _logger.LogWarning(
                "Insurance report feature not available for organization {OrganizationId}: {DenialReason}",
                organizationId, insuranceReportCheck.DenialReason);

            // Neither Content nor FileName is set here, so callers must detect this case through
            // FeatureNotAvailable. A null DenialReason falls back to the generic plan message.
            return new ExportFileResult
            {
                FeatureNotAvailable = true,
                ErrorMessage = insuranceReportCheck.DenialReason
                    ?? "Insurance reports are not available on your current plan",
                SuggestedUpgradeTier = insuranceReportCheck.SuggestedUpgradeTier
            };
        }

        // RollingStockId is logged as is, so it shows as null for collection reports.
        _logger.LogInformation("Generating insurance PDF for rolling stock {Id}", command.RollingStockId);

        if (command.RollingStockId.HasValue)
        {
            // Single-item insurance report
            var rollingStock = await _context.RollingStocks
                .AsNoTracking()
                .Include(rs => rs.MaintenanceRecords)
                .FirstOrDefaultAsync(rs => rs.Id == command.RollingStockId.Value, cancellationToken)
                ?? throw new NotFoundException($"Rolling stock {command.RollingStockId} not found");

            // MaintenanceRecords are eagerly included in the query above so the PDF service can
            // read them, and AsNoTracking keeps these read-only entities out of the change
            // tracker.
            var pdfBytes = await _pdfService.GenerateSingleItemReportAsync(
                rollingStock,
                command.IncludePhotos,
                command.IncludeValuations,
                cancellationToken);

            // The name joins the item's reporting mark, road number and the UTC date. For example,
            // mark ABC and number 1234 give Insurance_Report_ABC_1234_ followed by the yyyyMMdd
            // date and .pdf.
            return new ExportFileResult
            {
                FileName = $"Insurance_Report_{rollingStock.ReportingMark}_{rollingStock.RoadNumber}_{DateTime.UtcNow:yyyyMMdd}.pdf",
                Content = pdfBytes,
                ContentType = "application/pdf"
            };
        }
        else
        {
            // Collection-level insurance report
            var organization = await _context.Organizations
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == _context.CurrentTenantId, cancellationToken)
                ?? throw new NotFoundException("Organization not found");

            // Every rolling stock row of the organization is loaded into memory with its
            // maintenance records, and an empty list is passed on unchanged to the PDF service.
            var rollingStocks = await _context.RollingStocks
                .AsNoTracking()
                .Include(rs => rs.MaintenanceRecords)
                .Where(rs => rs.OrganizationId == organization.Id)
                .ToListAsync(cancellationToken);

            // verificationId and generatedDocumentId stay null unless the QR-code branch runs, so
            // both fields are null in the result for legacy and non-QR reports.
            byte[] pdfBytes;
            string? verificationId = null;
            Guid? generatedDocumentId = null;

            // If we have advanced options, generate customized report
            if (command.Options != null)
            {
                _logger.LogInformation("Generating customized insurance report with options for {Organization}", organization.Name);
                pdfBytes = await _pdfService.GenerateInsuranceReportAsync(
                    organization,
                    rollingStocks,
                    command.Options,
                    cancellationToken);

                // If verification QR code is enabled, create a GeneratedDocument record
                if (command.Options.IncludeVerificationQrCode)
                {
                    // The hash is taken over the exact bytes that are returned below, so the
                    // stored hash matches the delivered file only if those bytes are not changed
                    // afterwards.
                    verificationId = GeneratedDocument.GenerateVerificationId();
                    var contentHash = ComputeSha256Hash(pdfBytes);
                    // Each item contributes CurrentValue, else PurchasePrice, else 0. For example,
                    // items with CurrentValue 200, with only PurchasePrice 150, and with neither
                    // give a total of 350.
                    var totalValue = rollingStocks.Sum(rs => rs.CurrentValue ?? rs.PurchasePrice ?? 0);

                    // The file name built here uses the same format as the returned FileName, and
                    // recordCount is the number of rolling stock rows loaded above.
                    var generatedDoc = GeneratedDocument.Create(
                        organizationId: organizationId,
                        userId: _currentUserService.UserId,
                        reportType: "Insurance",
                        format: "Pdf",
                        fileName: $"Insurance_Report_Collection_{DateTime.UtcNow:yyyyMMdd}.pdf",
                        contentType: "application/pdf",
                        fileSizeBytes: pdfBytes.Length,
                        recordCount: rollingStocks.Count,
                        customTitle: command.Options.ReportTitle,
                        expirationDays: 365);

                    generatedDoc.SetVerificationData(verificationId, contentHash, totalValue);

                    _context.GeneratedDocuments.Add(generatedDoc);
                    // The save comes after the PDF is built, so if it throws, no file is returned
                    // even though generation succeeded.
                    await _context.SaveChangesAsync(cancellationToken);

                    generatedDocumentId = generatedDoc.Id;
                    _logger.LogInformation(
                        "Created GeneratedDocument {DocumentId} with verification ID {VerificationId}",
                        generatedDoc.Id, verificationId);
                }
            }
            else
            {
                // Legacy behavior - use existing method
                pdfBytes = await _pdfService.GenerateCollectionReportAsync(
                    organization,
                    rollingStocks,
                    command.IncludePhotos,
                    command.IncludeValuations,
                    cancellationToken: cancellationToken);
            }

            return new ExportFileResult
            {
                FileName = $"Insurance_Report_Collection_{DateTime.UtcNow:yyyyMMdd}.pdf",
                Content = pdfBytes,
                ContentType = "application/pdf",
                VerificationId = verificationId,
                GeneratedDocumentId = generatedDocumentId
            };
        }
    }

    /// <summary>
    /// Returns the 64-character lowercase hex form of the 32-byte SHA-256 digest.
    /// </summary>
    private static string ComputeSha256Hash(byte[] data)
    {
        var hashBytes = SHA256.HashData(data);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
