/*
 * Describes a request for one page of an organization's social posts, narrowed by optional status,
 * platform, campaign, scheduling-window and search filters and ordered by a sort field and
 * direction. It is paired with a result carrying that page's items together with the counts needed
 * to page through the rest.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.SocialPost;

public class ListDppSocialPostsQuery : IQuery<ListDppSocialPostsResult>
{
    public Guid OrganizationId { get; set; }

    // --- Filters (all optional) ---
    public DppPostStatus? Status { get; set; }
    public DppPlatform? Platform { get; set; }
    public Guid? CampaignId { get; set; }
    public DateTime? ScheduledFrom { get; set; }
    public DateTime? ScheduledTo { get; set; }
    public string? SearchTerm { get; set; }

    // --- Paging & sorting ---
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; } = "CreatedAt";
    public bool SortDescending { get; set; } = true;
}

public class ListDppSocialPostsResult
{
    public List<DppSocialPostListItem> Posts { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so a partial last page still counts, e.g. TotalCount 45 with PageSize 20 gives 45
    /// / 20.0 = 2.25, ceiling 3.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
}
