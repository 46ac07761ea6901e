/*
 * Declares five report kinds: inventory, valuation, museum exhibits, club membership and
 * marketplace sales. Each comes as a typed data object and as PDF and Excel byte arrays. All
 * except club membership are scoped by organization id with an optional filter of their own type.
 * None of the methods take a cancellation token.
 */
namespace NorraTia.Application.Services;

public interface IReportService
{
    Task<InventoryReportData> GenerateInventoryReportAsync(Guid organizationId, InventoryReportFilter? filter = null);

    /// <summary>
    /// The PDF and Excel variants take the same arguments as their data method and return the file
    /// content as bytes.
    /// </summary>
    Task<byte[]> GenerateInventoryReportPdfAsync(Guid organizationId, InventoryReportFilter? filter = null);

    Task<byte[]> GenerateInventoryReportExcelAsync(Guid organizationId, InventoryReportFilter? filter = null);

    Task<ValuationReportData> GenerateValuationReportAsync(Guid organizationId, ValuationReportFilter? filter = null);

    Task<byte[]> GenerateValuationReportPdfAsync(Guid organizationId, ValuationReportFilter? filter = null);

    Task<byte[]> GenerateValuationReportExcelAsync(Guid organizationId, ValuationReportFilter? filter = null);

    Task<MuseumExhibitsReportData> GenerateMuseumExhibitsReportAsync(Guid organizationId, MuseumExhibitsReportFilter? filter = null);

    Task<byte[]> GenerateMuseumExhibitsReportPdfAsync(Guid organizationId, MuseumExhibitsReportFilter? filter = null);

    Task<byte[]> GenerateMuseumExhibitsReportExcelAsync(Guid organizationId, MuseumExhibitsReportFilter? filter = null);

    /// <summary>
    /// Club membership has no filter type and is keyed by clubId rather than organizationId.
    /// </summary>
    Task<ClubMembershipReportData> GenerateClubMembershipReportAsync(Guid clubId);

    Task<byte[]> GenerateClubMembershipReportPdfAsync(Guid clubId);

    Task<byte[]> GenerateClubMembershipReportExcelAsync(Guid clubId);

    Task<MarketplaceSalesReportData> GenerateMarketplaceSalesReportAsync(Guid organizationId, MarketplaceSalesReportFilter? filter = null);

    Task<byte[]> GenerateMarketplaceSalesReportPdfAsync(Guid organizationId, MarketplaceSalesReportFilter? filter = null);

    Task<byte[]> GenerateMarketplaceSalesReportExcelAsync(Guid organizationId, MarketplaceSalesReportFilter? filter = null);
}
