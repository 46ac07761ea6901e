/*
 * Defines the request and the paged result shape for listing an organization's exhibits, with
 * optional status and search filters, sorting, and page defaults.
 */
namespace NorraTia.Application.Queries.Exhibits;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Shared;
using NorraTia.SharedKernel;

public class GetExhibitsListQuery : IQuery<Result<GetExhibitsListResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public ExhibitStatus? Status { get; set; }
    public string? SearchTerm { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; } = "Name";
    public bool SortDescending { get; set; }
}

public class GetExhibitsListResult
{
    public List<ExhibitListDto> Exhibits { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so a partial page counts as a page: 45 exhibits at PageSize 20 gives 2.25, hence 3
    /// pages; zero exhibits gives 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
}
