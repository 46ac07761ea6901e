/*
 * Describes a filtered, paged request for collaborators and the rows it returns. Each filter is
 * nullable or a nullable string, so any of them can be left unset, while paging defaults to page 1
 * with 20 items per page. The result carries the page, page size and a total count next to the
 * list of items.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Collaborator;

public class ListDppCollaboratorsQuery : IQuery<ListDppCollaboratorsResult>
{
    // --- Filters (all optional) ---
    public DppCollaboratorType? CreatorType { get; set; }
    public DppOutreachStatus? Status { get; set; }
    public string? Platform { get; set; }
    public string? SearchQuery { get; set; }
    public int? MinFollowers { get; set; }

    // --- Paging ---
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class ListDppCollaboratorsResult
{
    public List<DppCollaboratorListItem> Collaborators { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class DppCollaboratorListItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Type and status are plain strings here, whereas the query filters on the enum types.
    /// </summary>
    public string CollaboratorType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string? Handle { get; set; }
    public int? FollowerCount { get; set; }
    public int EmailsSent { get; set; }
    public int EmailsOpened { get; set; }
    public int EmailsClicked { get; set; }
    public int ActiveCampaigns { get; set; }
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? LastContactedAt { get; set; }
}
