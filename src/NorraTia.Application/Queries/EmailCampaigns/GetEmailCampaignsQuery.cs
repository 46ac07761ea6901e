/*
 * Carries optional status, type and search filters plus paging and sort settings for listing email
 * campaigns, defaulting to page 1, 20 per page, sorted by CreatedAt descending.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EmailCampaigns;

public class GetEmailCampaignsQuery : IQuery<GetEmailCampaignsResult>
{
    public EmailCampaignStatus? Status { get; init; }
    public EmailCampaignType? CampaignType { get; init; }
    public string? SearchTerm { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public string SortBy { get; init; } = "CreatedAt";
    public bool SortDescending { get; init; } = true;
}
