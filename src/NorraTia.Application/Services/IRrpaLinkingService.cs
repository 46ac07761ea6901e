/*
 * Builds URL strings for searches, a reporting mark's roster, the location browser and rolling
 * stock types, and checks a reporting mark and road number pair.
 */
namespace NorraTia.Application.Services;

public interface IRrpaLinkingService
{
    string BuildSearchUrl(string? reportingMark = null, string? roadNumber = null, string? modelType = null);

    string BuildRosterUrl(string reportingMark);

    string BuildLocationBrowserUrl();

    string BuildRollingStockTypesUrl();

    bool IsValidSearch(string reportingMark, string roadNumber);
}
