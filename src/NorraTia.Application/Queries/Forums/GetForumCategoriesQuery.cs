/*
 * Reads an organization's forum categories for listing. The handler builds one database query in
 * stages: first the organization and soft-delete filter, then an optional private filter, then
 * ordering and projection into DTOs. ToListAsync runs the query once at the end. The handler keeps
 * no state beyond the injected context.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Forums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Forums;

/// <summary>
/// Query to get all forum categories for an organization.
/// </summary>
public class GetForumCategoriesQuery : IQuery<GetForumCategoriesResult>
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Defaults to false, so a query that leaves it unset returns only categories whose IsPrivate
    /// is false.
    /// </summary>
    public bool IncludePrivate { get; set; } = false;
}

/// <summary>
/// Result of getting forum categories.
/// </summary>
public class GetForumCategoriesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ForumCategoryDto> Categories { get; set; } = new();
}

/// <summary>
/// Handler for GetForumCategoriesQuery.
/// </summary>
public class GetForumCategoriesQueryHandler : IQueryHandler<GetForumCategoriesQuery, GetForumCategoriesResult>
{
    private readonly IApplicationDbContext _context;

    public GetForumCategoriesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetForumCategoriesResult> HandleAsync(
        GetForumCategoriesQuery query,
        CancellationToken cancellationToken = default)
    {

        // Rows with a DeletedAt value count as removed and are never returned, whatever
        // IncludePrivate is.
        var categoriesQuery = _context.ForumCategories
            .Where(c => c.OrganizationId == query.OrganizationId && c.DeletedAt == null);

        if (!query.IncludePrivate)
        {
            categoriesQuery = categoriesQuery.Where(c => !c.IsPrivate);
        }

        // The Select is translated into the database query, so only the listed columns are read.
        // An organization with no matching rows yields an empty list, and Success is still true.
        var categories = await categoriesQuery
            .OrderBy(c => c.DisplayOrder)
            .Select(c => new ForumCategoryDto
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                Slug = c.Slug,
                DisplayOrder = c.DisplayOrder,
                IsPrivate = c.IsPrivate,
                Icon = c.Icon,
                Color = c.Color,
                ThreadCount = c.ThreadCount,
                PostCount = c.PostCount,
                LastActivityAt = c.LastActivityAt,
                CreatedAt = c.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Success is set to true on every path, and this handler always leaves ErrorMessage null.
        return new GetForumCategoriesResult
        {
            Success = true,
            Categories = categories
        };
    }
}
