/*
 * Lists the current tenant's collaborators that have no DeletedAt value, one page at a time.
 * Optional filters narrow the set first, and the total is counted after the filters but before
 * paging. A second query then loads outreach contacts for only the collaborators on that page.
 * Each list item combines a collaborator's own fields with a count of its active, unpaused
 * contacts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Collaborator;

public class ListDppCollaboratorsQueryHandler : IQueryHandler<ListDppCollaboratorsQuery, ListDppCollaboratorsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListDppCollaboratorsQueryHandler> _logger;

    public ListDppCollaboratorsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListDppCollaboratorsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListDppCollaboratorsResult> HandleAsync(ListDppCollaboratorsQuery query, CancellationToken cancellationToken = default)
    {
        // The tenant comes from the tenant service, not from the query, so only the current
        // tenant's rows are counted and returned.
        var tenantId = _tenantService.CurrentTenantId;

        var dbQuery = _context.DppCollaborators
            .Where(c => c.OrganizationId == tenantId && c.DeletedAt == null);

        // Apply filters
        if (query.CreatorType.HasValue)
            dbQuery = dbQuery.Where(c => c.Type == query.CreatorType.Value);

        if (query.Status.HasValue)
            dbQuery = dbQuery.Where(c => c.Status == query.Status.Value);

        if (!string.IsNullOrWhiteSpace(query.Platform))
            dbQuery = dbQuery.Where(c => c.Platform == query.Platform);

        // Search lowers both sides, so it ignores case. A row matches if its name, email or handle
        // contains the text, and null fields are skipped.
        if (!string.IsNullOrWhiteSpace(query.SearchQuery))
        {
            var search = query.SearchQuery.ToLower();
            dbQuery = dbQuery.Where(c =>
                (c.Name != null && c.Name.ToLower().Contains(search)) ||
                (c.Email != null && c.Email.ToLower().Contains(search)) ||
                (c.PlatformHandle != null && c.PlatformHandle.ToLower().Contains(search)));
        }

        // The bound is inclusive: MinFollowers 1000 keeps a collaborator with exactly 1000
        // followers.
        if (query.MinFollowers.HasValue)
            dbQuery = dbQuery.Where(c => c.FollowerCount >= query.MinFollowers.Value);

        // Get paginated results
        var totalCount = await dbQuery.CountAsync();

        // Page is 1-based: page 1 skips 0 rows and page 3 with size 20 skips 40. Rows are ordered
        // by Id before Skip/Take, so page boundaries stay stable between calls.
        var collaborators = await dbQuery
            .OrderBy(c => c.Id)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

        // Limiting the contact lookup to this page's ids keeps the second query as small as the
        // page.
        var collaboratorIds = collaborators.Select(c => c.Id).ToList();

        // Get active campaign counts
        var activeStatuses = new[] { DppOutreachStatus.Queued, DppOutreachStatus.Sent, DppOutreachStatus.Opened, DppOutreachStatus.Clicked, DppOutreachStatus.Replied };
        // All contacts for the page come back in one query and are grouped in memory. A
        // collaborator with no contacts gets no dictionary entry.
        var contactsByCollaborator = (await _context.DppOutreachContacts
            .Where(oc => collaboratorIds.Contains(oc.CollaboratorId))
            .ToListAsync())
            .GroupBy(oc => oc.CollaboratorId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var items = collaborators.Select(c =>
        {
            // A missing entry falls back to an empty list, so ActiveCampaigns becomes 0 rather
            // than failing.
            var contacts = contactsByCollaborator.GetValueOrDefault(c.Id, new List<DppOutreachContact>());
            // A contact counts as an active campaign only if its status is in activeStatuses and
            // it is not paused. Tags are split on commas without trimming, so "a, b" yields "a"
            // and " b". EmailsClicked is filled from LinksClicked.
            return new DppCollaboratorListItem
            {
                Id = c.Id,
                Name = c.Name,
                CollaboratorType = c.Type.ToString(),
                Status = c.Status.ToString(),
                Platform = c.Platform,
                Handle = c.PlatformHandle,
                FollowerCount = c.FollowerCount,
                EmailsSent = c.EmailsSent,
                EmailsOpened = c.EmailsOpened,
                EmailsClicked = c.LinksClicked,
                ActiveCampaigns = contacts.Count(oc => activeStatuses.Contains(oc.Status) && !oc.IsPaused),
                Tags = string.IsNullOrEmpty(c.Tags) ? new List<string>() : c.Tags.Split(',').ToList(),
                CreatedAt = c.CreatedAt,
                LastContactedAt = c.LastContactedAt
            };
        }).ToList();

        // Page and PageSize echo the request, so callers can compute page counts from TotalCount.
        return new ListDppCollaboratorsResult
        {
            Collaborators = items,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }
}
