namespace NorraTia.Application.DTOs;

/// <summary>
/// Types of reports that can be generated
/// </summary>
public enum ReportType
{
    /// <summary>
    /// Values start at 1, so default(ReportType) is 0 and matches no report type.
    /// </summary>
    Insurance = 1,
    Valuation = 2,
    Inventory = 3,
    Tax = 4,
    Maintenance = 5,
    Activity = 6,
    PhotoCoverage = 7,
    MuseumExhibit = 8,
    ClubMembership = 9,
    MarketplaceSales = 10,
    /// <summary>
    /// Custom is 99, leaving room for new built-in types below it.
    /// </summary>
    Custom = 99
}
