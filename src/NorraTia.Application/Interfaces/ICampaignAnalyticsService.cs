/*
 * Immutable records that carry email campaign analytics: delivery and engagement counts, derived
 * rates and send times, with optional breakdowns by variant, link and device.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The last three parameters default to null, so a caller can build the summary from the counts
/// alone and leave the breakdowns out.
/// </summary>
public record CampaignAnalytics(
    Guid CampaignId,
    string CampaignName,
    EmailCampaignStatus Status,
    int TotalRecipients,
    int TotalSent,
    int TotalDelivered,
    int TotalOpened,
    int TotalClicked,
    int TotalBounced,
    int TotalUnsubscribed,
    int TotalSpamReports,
    decimal OpenRate,
    decimal ClickRate,
    decimal BounceRate,
    decimal UnsubscribeRate,
    DateTime? SentAt,
    DateTime? CompletedAt,
    List<VariantAnalytics>? VariantStats = null,
    List<LinkClickStats>? TopLinks = null,
    DeviceBreakdown? DeviceStats = null
);

/// <summary>
/// Each variant has its own sent, opened and clicked counts and rates, and IsWinner marks a chosen
/// variant.
/// </summary>
public record VariantAnalytics(
    Guid VariantId,
    char VariantLetter,
    string VariantName,
    int TotalSent,
    int TotalOpened,
    int TotalClicked,
    decimal OpenRate,
    decimal ClickRate,
    bool IsWinner
);

/// <summary>
/// Holds two click counts for one URL: ClickCount and UniqueClicks.
/// </summary>
public record LinkClickStats(
    string Url,
    int ClickCount,
    int UniqueClicks
);
