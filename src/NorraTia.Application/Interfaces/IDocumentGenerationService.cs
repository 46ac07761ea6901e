using NorraTia.Application.DTOs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating documents in various formats
/// </summary>
public interface IDocumentGenerationService
{
    /// <summary>
    /// Generate a report document from data
    /// </summary>
    /// <param name="request">Report generation request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Export result with document data or error</returns>
    Task<ExportResult> GenerateReportAsync(
        ReportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Export inventory to a specific format
    /// </summary>
    /// <param name="request">Inventory export request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Export result with document data or error</returns>
    Task<ExportResult> ExportInventoryAsync(
        ExportInventoryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Export user's GDPR data package
    /// </summary>
    Task<ExportResult> ExportGdprDataAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Export JMRI roster for an organization
    /// </summary>
    Task<ExportResult> ExportJmriRosterAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get recent generated documents for an organization
    /// </summary>
    Task<IReadOnlyList<GeneratedDocumentInfo>> GetRecentDocumentsAsync(
        Guid organizationId,
        int count = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific document by ID
    /// </summary>
    Task<ExportResult> GetDocumentByIdAsync(
        Guid documentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a document
    /// </summary>
    Task<bool> DeleteDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get available formats for a report type
    /// </summary>
    IReadOnlyList<ExportFormat> GetAvailableFormats(ReportType reportType);

    /// <summary>
    /// Get the catalog of available report types, enriched with per-organization
    /// permission and entitlement state.
    /// </summary>
    Task<IReadOnlyList<ReportTypeInfo>> GetAvailableReportTypesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
