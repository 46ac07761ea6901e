/*
 * Lists the industries of one layout for the current organization, sorted by name, as small
 * LayoutIndustryDto rows wrapped in a result with Success and ErrorMessage. The handler reads the
 * tenant inside its try block and returns a failure with its own message when none is set.
 * Otherwise it filters by layout id, tenant and a null DeletedAt. Exceptions are logged with the
 * layout id and reported as a generic failure.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.LayoutIndustries;

/// <summary>
/// Query to list industries for a layout
/// </summary>
public class ListLayoutIndustriesQuery : IQuery<ListLayoutIndustriesResult>
{
    /// <summary>
    /// Not checked against existing layouts: an unknown id, or one from another organization, gives
    /// Success true with an empty list.
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of listing layout industries
/// </summary>
public class ListLayoutIndustriesResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts empty so failure results still carry a non-null list.
    /// </summary>
    public List<LayoutIndustryDto> Industries { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// DTO for industry data
/// </summary>
public class LayoutIndustryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Filled with "Unknown" when the stored value is null.
    /// </summary>
    public string IndustryType { get; set; } = string.Empty;
    public int SpotCapacity { get; set; }
    public int CurrentCarCount { get; set; }
}

/// <summary>
/// Handler for listing layout industries
/// </summary>
public class ListLayoutIndustriesQueryHandler : IQueryHandler<ListLayoutIndustriesQuery, ListLayoutIndustriesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListLayoutIndustriesQueryHandler> _logger;

    public ListLayoutIndustriesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListLayoutIndustriesQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListLayoutIndustriesResult> HandleAsync(ListLayoutIndustriesQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                // This is the only failure that reports a specific cause; everything else goes
                // through the catch below.
                return new ListLayoutIndustriesResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The projection runs in the database, so only the five mapped columns are read.
            var industries = await _context.LayoutIndustries
                .Where(i => i.LayoutId == query.LayoutId && i.OrganizationId == tenantId.Value && i.DeletedAt == null)
                .OrderBy(i => i.Name)
                .Select(i => new LayoutIndustryDto
                {
                    Id = i.Id,
                    Name = i.Name,
                    IndustryType = i.IndustryType ?? "Unknown",
                    SpotCapacity = i.SpotCapacity,
                    CurrentCarCount = i.CurrentCarCount
                })
                .ToListAsync(cancellationToken);

            return new ListLayoutIndustriesResult
            {
                Success = true,
                Industries = industries
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing industries for layout {LayoutId}", query.LayoutId);
            return new ListLayoutIndustriesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing industries"
            };
        }
    }
}
