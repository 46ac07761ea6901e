/*
 * Generates inventory PDFs for an organization: a list, one item's detail, or a batch of item
 * details sharing one set of detail options, each returned as a print result.
 */
using NorraTia.Application.DTOs.Print;

namespace NorraTia.Application.Interfaces;

public interface IInventoryPrintService
{
    Task<PrintResultDto> GenerateListPdfAsync(Guid organizationId, InventoryListPrintOptions options, CancellationToken cancellationToken = default);
    Task<PrintResultDto> GenerateDetailPdfAsync(Guid organizationId, Guid itemId, ItemDetailPrintOptions options, CancellationToken cancellationToken = default);
    Task<PrintResultDto> GenerateBatchDetailPdfAsync(Guid organizationId, List<Guid> itemIds, ItemDetailPrintOptions options, CancellationToken cancellationToken = default);
}
