namespace NorraTia.Infrastructure.Services.Integration;

/// <summary>
/// Builds and checks deep links to Rail Road Picture Archives (RRPA).
/// </summary>
public interface IRRPALinkingService
{
    string BuildSearchUrl(string reportingMark, string roadNumber, string? model = null);

    string BuildRosterUrl(string railroadCode);

    string BuildLocationUrl(string location);

    bool IsValidRRPAUrl(string? url);
}
