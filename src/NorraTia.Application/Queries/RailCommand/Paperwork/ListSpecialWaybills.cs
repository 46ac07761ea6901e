/*
 * Lists the special waybills whose car card is on the requested layout, within the current
 * organization, and leaves out soft-deleted waybills. By default it keeps only waybills not yet
 * completed. The layout is tested on the related car card, not on the waybill row. The handler
 * builds the filter in two stages, then projects each waybill with the car's reporting marks and
 * the optional origin and destination industry names. A missing tenant or any exception returns
 * Success false with a fixed message, and exceptions are logged with the layout id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Paperwork;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListSpecialWaybillsQuery : IQuery<ListSpecialWaybillsResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Defaults to false, so unless it is set only waybills with no CompletedAt are listed.
    /// </summary>
    public bool IncludeCompleted { get; set; }
}

public class ListSpecialWaybillsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Empty by default, so failure results never expose a null list.
    /// </summary>
    public List<SpecialWaybillListDto> Waybills { get; set; } = new();
}

public class ListSpecialWaybillsQueryHandler : IQueryHandler<ListSpecialWaybillsQuery, ListSpecialWaybillsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListSpecialWaybillsQueryHandler> _logger;

    public ListSpecialWaybillsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListSpecialWaybillsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListSpecialWaybillsResult> HandleAsync(ListSpecialWaybillsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // With no tenant the handler returns a failure and never queries waybills.
            if (!tenantId.HasValue)
            {
                return new ListSpecialWaybillsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Layout membership goes through w.CarCard.LayoutId, so a waybill is listed under
            // whichever layout its car card belongs to.
            var dbQuery = _context.SpecialWaybills
                .Where(w =>
                    w.OrganizationId == tenantId.Value &&
                    w.CarCard.LayoutId == query.LayoutId &&
                    w.DeletedAt == null);

            // The completed filter is appended only when completed waybills are excluded.
            if (!query.IncludeCompleted)
            {
                dbQuery = dbQuery.Where(w => w.CompletedAt == null);
            }

            // Origin and destination industries may be absent, and then their names come back
            // null. IsActive repeats the CompletedAt == null test, so with IncludeCompleted false
            // every returned row has IsActive true.
            var waybills = await dbQuery
                .OrderByDescending(w => w.IssuedAt)
                .Select(w => new SpecialWaybillListDto
                {
                    Id = w.Id,
                    CarCardId = w.CarCardId,
                    CarCardReportingMarks = w.CarCard.ReportingMarks,
                    OriginIndustryId = w.OriginIndustryId,
                    OriginIndustryName = w.OriginIndustry != null ? w.OriginIndustry.Name : null,
                    DestinationIndustryId = w.DestinationIndustryId,
                    DestinationIndustryName = w.DestinationIndustry != null ? w.DestinationIndustry.Name : null,
                    Commodity = w.Commodity,
                    Reason = w.Reason,
                    IssuedAt = w.IssuedAt,
                    CompletedAt = w.CompletedAt,
                    IsActive = w.CompletedAt == null
                })
                .ToListAsync(cancellationToken);

            return new ListSpecialWaybillsResult
            {
                Success = true,
                Waybills = waybills
            };
        }
        catch (Exception ex)
        {
            // Every exception is logged with the layout id and becomes a generic failure result.
            _logger.LogError(ex, "Error listing special waybills for layout {LayoutId}", query.LayoutId);
            return new ListSpecialWaybillsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing special waybills"
            };
        }
    }
}
