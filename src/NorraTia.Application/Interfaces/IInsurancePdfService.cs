using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Builds insurance report PDFs and returns the document as raw bytes.
/// </summary>
public interface IInsurancePdfService
{
    /// <summary>
    /// Generate insurance report PDF for a single rolling stock item.
    /// </summary>
    Task<byte[]> GenerateSingleItemReportAsync(
        RollingStock item,
        bool includePhotos,
        bool includeValuations,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate insurance report PDF for a collection of rolling stock items.
    /// <paramref name="includedColumns"/> selects which optional columns are rendered
    /// beyond the fixed reporting mark, car type, and road prefix that are always included.
    /// Pass <c>null</c> to render legacy mode (weight, length, year built, color, serial).
    /// </summary>
    Task<byte[]> GenerateCollectionReportAsync(
        Organization organization,
        List<RollingStock> rollingStocks,
        bool includePhotos,
        bool includeValuations,
        IReadOnlyList<string>? includedColumns = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate comprehensive insurance report with selectable fields.
    /// </summary>
    Task<byte[]> GenerateInsuranceReportAsync(
        Organization organization,
        List<RollingStock> items,
        InsuranceReportOptions options,
        CancellationToken cancellationToken = default);
}
