/*
 * Looks up the reporting mark for a road name in try, get and has forms.
 */
namespace NorraTia.Application.Services;

public interface IRoadNameReportingMarkCache
{
    bool TryGetReportingMark(string roadName, out string reportingMark);

    string GetReportingMark(string roadName);

    bool HasReportingMark(string roadName);
}
