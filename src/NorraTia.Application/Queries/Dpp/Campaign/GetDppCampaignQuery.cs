/*
 * Describes a request for one campaign within an organization, with two flags asking for optional
 * metrics and platform data, plus a per-platform status record.
 */
using NorraTia.Application.DTOs.Dpp;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Campaign;

public class GetDppCampaignQuery : IQuery<GetDppCampaignResult>
{
    public Guid OrganizationId { get; set; }
    public Guid CampaignId { get; set; }
    public bool IncludeMetrics { get; set; }
    public bool IncludePlatforms { get; set; }
}

public class CampaignPlatformInfo
{
    public DppPlatformDto Platform { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public string? ExternalCampaignId { get; set; }
}
