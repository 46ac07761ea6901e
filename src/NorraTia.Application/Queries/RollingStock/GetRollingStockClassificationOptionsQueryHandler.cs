/*
 * Builds the classification picker data with two queries and an in-memory join. Active categories
 * are projected straight to DTOs in display order, then by name. All active subtypes are loaded in
 * one query in the same order, and each category then receives the subtypes whose CategoryId
 * matches its id. A subtype whose category is inactive or absent appears nowhere in the result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Handler for GetRollingStockClassificationOptionsQuery.
/// </summary>
public class GetRollingStockClassificationOptionsQueryHandler
    : IQueryHandler<GetRollingStockClassificationOptionsQuery, RollingStockClassificationOptionsDto>
{
    private readonly IApplicationDbContext _context;

    public GetRollingStockClassificationOptionsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The active categories with their active subtypes, each list in display order (then name).
    /// </summary>
    public async Task<RollingStockClassificationOptionsDto> HandleAsync(
        GetRollingStockClassificationOptionsQuery query,
        CancellationToken cancellationToken = default)
    {
        var categories = await _context.RollingStockCategories
            .Where(c => c.IsActive)
            .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name)
            .Select(c => new CategoryOptionDto
            {
                Id = c.Id,
                Code = c.Code,
                Name = c.Name,
                Description = c.Description,
                DisplayOrder = c.DisplayOrder
            })
            .ToListAsync(cancellationToken);

        // One query for all active subtypes avoids a query per category. Loading whole entities is
        // what makes the in-memory mapping below possible.
        var subTypes = await _context.RollingStockSubTypes
            .Where(s => s.IsActive)
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name)
            .ToListAsync(cancellationToken);

        // Each category scans the whole subtype list. Where keeps the database order, so each
        // SubTypes list stays in display order, then by name. A category with no active subtypes
        // gets an empty list, not null.
        foreach (var category in categories)
        {
            category.SubTypes = subTypes
                .Where(s => s.CategoryId == category.Id)
                .Select(s => new SubTypeOptionDto
                {
                    Id = s.Id,
                    Code = s.Code,
                    Name = s.Name,
                    Description = s.Description,
                    AarCode = s.AarCode,
                    UicCode = s.UicCode,
                    Region = s.Region,
                    DisplayOrder = s.DisplayOrder
                })
                .ToList();
        }

        return new RollingStockClassificationOptionsDto { Categories = categories };
    }
}
