namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of data source.
/// </summary>
public enum DataSourceType
{
    /// <summary>
    /// Starts at 1, so default(DataSourceType) is 0 and matches no named member.
    /// </summary>
    Internal = 1,
    OfficialApi = 2,
    CommercialProvider = 3,
    WebScraper = 4,
    Community = 5,
    PartnerApi = 6
}
