/*
 * Declares analytics reads for cloud costs, visitor traffic over a date range and attribution by
 * source, plus log export to on-premises storage and page-view tracking with UTM fields.
 */
namespace NorraTia.Application.Services;

public interface IAnalyticsService
{
    Task<DTOs.Analytics.GCPCostData> GetGCPCostsAsync();
    Task<DTOs.Analytics.VisitorAnalytics> GetVisitorAnalyticsAsync(DateTime startDate, DateTime endDate);
    Task<DTOs.Analytics.AttributionData> GetAttributionDataAsync(string source);
    Task ExportLogsToOnPremAsync();
    Task<string> GetLogExportStatusAsync(string exportId);
    void TrackPageView(string path, string referrer, string utmSource, string utmMedium, string utmCampaign);
}
