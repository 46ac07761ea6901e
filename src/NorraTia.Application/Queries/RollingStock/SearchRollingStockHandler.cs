/*
 * Runs a paged, filtered search of rolling stock for the current organization. The handler
 * resolves the tenant and clamps the paging values. It packs the query into a
 * RollingStockSearchCriteria and passes each field of that to the repository's
 * SearchWithCriteriaAsync. It then maps the returned entities to list DTOs and works out the
 * paging metadata from the total count. With no tenant it logs a warning and returns an empty
 * result. Any exception is logged and rethrown.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class SearchRollingStockHandler : IQueryHandler<SearchRollingStockQuery, SearchRollingStockResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRollingStockRepository _rollingStockRepository;
    private readonly IMapper _mapper;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SearchRollingStockHandler> _logger;

    public SearchRollingStockHandler(
        IUnitOfWork unitOfWork,
        IRollingStockRepository rollingStockRepository,
        IMapper mapper,
        ITenantService tenantService,
        ILogger<SearchRollingStockHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _rollingStockRepository = rollingStockRepository;
        _mapper = mapper;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SearchRollingStockResult> HandleAsync(SearchRollingStockQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // An empty Guid means there is no organization context, so an empty default result is
            // returned without querying.
            if (organizationId == Guid.Empty)
            {
                _logger.LogWarning("No organization context available for rolling stock search");
                return new SearchRollingStockResult();
            }

            // Ensure valid pagination parameters
            var page = Math.Max(1, query.Page);
            // Keeps the page at least 1 and the size between 1 and 100, e.g. a page of -3 becomes
            // 1, a size of 0 becomes 1 and a size of 250 becomes 100.
            var pageSize = Math.Max(1, Math.Min(100, query.PageSize));

            // Gathers the clamped and defaulted values in one place, and SortBy falls back to
            // "CreatedAt" when it is null.
            var searchCriteria = new RollingStockSearchCriteria
            {
                OrganizationId = organizationId,
                SearchTerm = query.SearchTerm,
                Type = query.Type,
                Scale = query.Scale,
                Manufacturer = query.Manufacturer,
                Condition = query.Condition,
                LocationId = query.LocationId,
                Tags = query.Tags,
                MinValue = query.MinValue,
                MaxValue = query.MaxValue,
                HasPhotos = query.HasPhotos,
                HasDcc = query.HasDcc,
                HasSound = query.HasSound,
                Page = page,
                PageSize = pageSize,
                SortBy = query.SortBy ?? "CreatedAt",
                SortDescending = query.SortDescending
            };

            var (rollingStock, totalCount) = await _rollingStockRepository.SearchWithCriteriaAsync(
                searchCriteria.OrganizationId,
                searchCriteria.SearchTerm,
                searchCriteria.Type,
                searchCriteria.Scale,
                searchCriteria.Manufacturer,
                searchCriteria.Condition,
                searchCriteria.LocationId,
                searchCriteria.Tags,
                searchCriteria.MinValue,
                searchCriteria.MaxValue,
                searchCriteria.HasPhotos,
                searchCriteria.HasDcc,
                searchCriteria.HasSound,
                searchCriteria.Page,
                searchCriteria.PageSize,
                searchCriteria.SortBy,
                searchCriteria.SortDescending,
                cancellationToken);

            var items = _mapper.Map<List<DTOs.RollingStock.RollingStockListDto>>(rollingStock);
            // Rounds up, e.g. 45 matches at 20 per page gives 3 pages. No matches gives 0 pages,
            // so HasNextPage is false.
            var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // A page beyond the last one still returns a result, with no items expected,
            // HasNextPage false and HasPreviousPage true.
            var result = new SearchRollingStockResult
            {
                Items = items,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize,
                TotalPages = totalPages,
                HasNextPage = page < totalPages,
                HasPreviousPage = page > 1
            };

            _logger.LogInformation("Rolling stock search completed: {TotalCount} items found", totalCount);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching rolling stock");
            // The bare throw keeps the original stack trace, so callers still see the failure
            // after it is logged.
            throw;
        }
    }
}

/// <summary>
/// Pairs a list of domain entities with a total match count, the same two parts the repository
/// search returns.
/// </summary>
public class RollingStockSearchResult
{
    public List<Domain.Entities.RollingStock> Items { get; set; } = new();
    public int TotalCount { get; set; }
}
