/*
 * Answers a paged, filtered car-card listing for one layout in the current tenant. HandleAsync
 * builds an EF Core query step by step: the layout, tenant and soft-delete filter first, then each
 * optional filter only when it is set, then a LIKE text search. It counts the matches, applies
 * ApplySort, then pages and projects straight into CarCardListDto, so only the listed columns are
 * fetched. A missing tenant gives a failure result without touching the database, and any
 * exception is logged and returned as a failed result with a generic message instead of being
 * thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Lists car cards for a layout with filters, search, and sorting.
/// RC.UI.CarCardList.
/// DB-CHK: OrganizationId filter required ?
/// </summary>
public class ListCarCardsQuery : IQuery<ListCarCardsResult>
{
    public Guid LayoutId { get; set; }
    public CarCardStatus? FilterByStatus { get; set; }
    public string? FilterByCarType { get; set; }
    public string? SearchText { get; set; }
    public Guid? FilterByLocationId { get; set; }
    public bool? FilterByForeign { get; set; }
    public bool? FilterByHasWaybill { get; set; }
    /// <summary>
    /// Defaults to reporting marks, the same column the sort's fallback arm uses.
    /// </summary>
    public CarCardSortColumn SortBy { get; set; } = CarCardSortColumn.ReportingMarks;
    public bool SortDescending { get; set; }
    /// <summary>
    /// Page is 1-based: Skip uses (Page - 1) * PageSize, so page 3 with a size of 50 skips 100
    /// rows.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class ListCarCardsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<CarCardListDto> CarCards { get; set; } = new();
    public int TotalCount { get; set; }
}

public class ListCarCardsQueryHandler : IQueryHandler<ListCarCardsQuery, ListCarCardsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListCarCardsQueryHandler> _logger;

    public ListCarCardsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListCarCardsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListCarCardsResult> HandleAsync(
        ListCarCardsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ListCarCardsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Nothing runs against the database until CountAsync; each Where below only adds a
            // predicate, and all of them are ANDed together.
            var cardsQuery = _context.CarCards
                .Where(c => c.LayoutId == query.LayoutId
                         && c.OrganizationId == tenantId.Value
                         && c.DeletedAt == null);

            if (query.FilterByStatus.HasValue)
            {
                cardsQuery = cardsQuery.Where(c => c.Status == query.FilterByStatus.Value);
            }

            // IsNullOrEmpty means a whitespace-only car type is still applied as an exact match,
            // whereas SearchText is skipped when it is only whitespace.
            if (!string.IsNullOrEmpty(query.FilterByCarType))
            {
                cardsQuery = cardsQuery.Where(c => c.AarCarType == query.FilterByCarType);
            }

            if (query.FilterByLocationId.HasValue)
            {
                cardsQuery = cardsQuery.Where(c => c.CurrentLocationId == query.FilterByLocationId.Value);
            }

            if (query.FilterByForeign.HasValue)
            {
                cardsQuery = cardsQuery.Where(c => c.IsForeign == query.FilterByForeign.Value);
            }

            if (query.FilterByHasWaybill.HasValue)
            {
                // True keeps cards that have a current waybill and false keeps those without one;
                // null applies neither.
                cardsQuery = query.FilterByHasWaybill.Value
                    ? cardsQuery.Where(c => c.CurrentWaybill != null)
                    : cardsQuery.Where(c => c.CurrentWaybill == null);
            }

            // Text search — RC.UI.CarCardList search box: "search by reporting marks,
            // road number, caption, commodity type". Match across those columns plus
            // the current waybill's commodity.
            if (!string.IsNullOrWhiteSpace(query.SearchText))
            {
                // The trimmed text is wrapped in % wildcards for a contains match, and any % or _
                // the user typed passes through as a LIKE wildcard too. Case sensitivity follows
                // the database collation.
                var needle = "%" + query.SearchText.Trim() + "%";
                // Nullable columns are null-checked before LIKE; a card matches if any single
                // column matches.
                cardsQuery = cardsQuery.Where(c =>
                    EF.Functions.Like(c.ReportingMarks, needle) ||
                    (c.RoadNumber != null && EF.Functions.Like(c.RoadNumber, needle)) ||
                    EF.Functions.Like(c.AarCarType, needle) ||
                    EF.Functions.Like(c.CarTypeDescription, needle) ||
                    EF.Functions.Like(c.HomeRoad, needle) ||
                    (c.AssignedTrainSymbol != null && EF.Functions.Like(c.AssignedTrainSymbol, needle)) ||
                    (c.CurrentWaybill != null && c.CurrentWaybill.Commodity != null
                        && EF.Functions.Like(c.CurrentWaybill.Commodity!, needle)));
            }

            // Counted after all filters but before sorting and paging, so TotalCount is the full
            // number of matches, not the size of the page.
            var totalCount = await cardsQuery.CountAsync(cancellationToken);

            // Apply sorting — default to ReportingMarks + RoadNumber
            cardsQuery = ApplySort(cardsQuery, query.SortBy, query.SortDescending);

            // Paging must follow ApplySort so Skip and Take slice a fixed order; the projection
            // reads CurrentLocation and CurrentWaybill inside the SQL, so no Include is needed.
            var cards = await cardsQuery
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .Select(c => new CarCardListDto
                {
                    Id = c.Id,
                    ReportingMarks = c.ReportingMarks,
                    AarCarType = c.AarCarType,
                    CarTypeDescription = c.CarTypeDescription,
                    HomeRoad = c.HomeRoad,
                    Status = c.Status,
                    CurrentLocationName = c.CurrentLocation != null
                        ? c.CurrentLocation.Name : null,
                    CurrentLocationDescription = c.CurrentLocationDescription,
                    AssignedTrainSymbol = c.AssignedTrainSymbol,
                    IsForeign = c.IsForeign,
                    TotalCycles = c.TotalCycles,
                    LastMovedAt = c.LastMovedAt,
                    CurrentWaybillId = c.CurrentWaybill != null
                        ? c.CurrentWaybill.Id : null,
                    CurrentWaybillNumber = c.CurrentWaybill != null
                        ? c.CurrentWaybill.WaybillNumber : null,
                    // Cargo name shows on the train card — loaded cars show their
                    // commodity; empties leave this null.
                    CurrentCargo = c.CurrentWaybill != null
                        ? c.CurrentWaybill.Commodity : null
                })
                .ToListAsync(cancellationToken);

            return new ListCarCardsResult
            {
                Success = true,
                CarCards = cards,
                TotalCount = totalCount
            };
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the caller sees just the fixed message.
            _logger.LogError(ex, "Error listing car cards for layout {LayoutId}", query.LayoutId);
            return new ListCarCardsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing car cards"
            };
        }
    }

    /// <summary>
    /// Apply the requested column sort. Falls back to ReportingMarks+RoadNumber when
    /// the column is unknown so we never return a non-deterministic order.
    /// </summary>
    private static IQueryable<CarCard> ApplySort(
        IQueryable<CarCard> q,
        CarCardSortColumn column,
        bool desc)
    {
        // Each column maps to an ascending or descending key. The Location key is the linked
        // location's name, falling back to the free-text description when no location is linked.
        // Any enum value not listed, including ReportingMarks itself, lands in the default arm.
        // The tie-breakers always sort ascending whatever desc says: a ReportingMarks sort adds
        // RoadNumber, and every other column adds ReportingMarks and then RoadNumber.
        IOrderedQueryable<CarCard> ordered = column switch
        {
            CarCardSortColumn.AarCarType => desc
                ? q.OrderByDescending(c => c.AarCarType)
                : q.OrderBy(c => c.AarCarType),
            CarCardSortColumn.Status => desc
                ? q.OrderByDescending(c => c.Status)
                : q.OrderBy(c => c.Status),
            CarCardSortColumn.Location => desc
                ? q.OrderByDescending(c => c.CurrentLocation != null
                    ? c.CurrentLocation.Name
                    : c.CurrentLocationDescription)
                : q.OrderBy(c => c.CurrentLocation != null
                    ? c.CurrentLocation.Name
                    : c.CurrentLocationDescription),
            CarCardSortColumn.TrainSymbol => desc
                ? q.OrderByDescending(c => c.AssignedTrainSymbol)
                : q.OrderBy(c => c.AssignedTrainSymbol),
            CarCardSortColumn.Cycles => desc
                ? q.OrderByDescending(c => c.TotalCycles)
                : q.OrderBy(c => c.TotalCycles),
            CarCardSortColumn.LastMovedAt => desc
                ? q.OrderByDescending(c => c.LastMovedAt)
                : q.OrderBy(c => c.LastMovedAt),
            _ => desc
                ? q.OrderByDescending(c => c.ReportingMarks)
                : q.OrderBy(c => c.ReportingMarks),
        };

        // Tie-breakers keep identical rows from appearing in random order on re-query.
        return column == CarCardSortColumn.ReportingMarks
            ? ordered.ThenBy(c => c.RoadNumber)
            : ordered.ThenBy(c => c.ReportingMarks).ThenBy(c => c.RoadNumber);
    }
}
