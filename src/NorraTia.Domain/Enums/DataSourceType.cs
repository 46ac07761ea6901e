/*
 * Names the kinds of source that data can come from.
 */
namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of data source.
/// </summary>
public enum DataSourceType
{
    /// <summary>
    /// Numbering starts at 1, so a default or unset value of 0 matches no named member.
    /// </summary>
    Internal = 1,
    OfficialApi = 2,
    CommercialProvider = 3,
    WebScraper = 4,
    Community = 5,
    PartnerApi = 6,
    Ecommerce = 7,
    BarcodeLookup = 8,
    EbayApi = 9,
    MarketplaceListings = 10,
    RapidApi = 11,
    ApiAggregator = 12,
    Amazon = 13,
    Scraping = 14,
    SearchEngine = 15
}
