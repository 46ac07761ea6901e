/*
 * Works out which of five fixed report types can be offered for a layout. It checks whether the
 * given organization has any non-deleted operating sessions, switchlists, industries, trains and
 * waybills for that layout. Each check is its own existence query, awaited one after another on
 * the same context. Each report type's availability is taken from one or two of these flags. A
 * successful result lists all five types whether available or not. On any exception, the error is
 * logged and a failed result with an empty list is returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to determine which report types are available for a layout based on data availability.
/// </summary>
public class GetAvailableReportTypesQuery : IQuery<GetAvailableReportTypesResult>
{
    /// <summary>
    /// Both ids are used as given in every existence check; nothing here reads a tenant from
    /// elsewhere.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of available report types query.
/// </summary>
public class GetAvailableReportTypesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The list starts empty, so a failed result still carries a non-null ReportTypes.
    /// </summary>
    public List<AvailableReportType> ReportTypes { get; set; } = new();
}

/// <summary>
/// Describes a report type and its availability.
/// </summary>
public class AvailableReportType
{
    /// <summary>
    /// TypeId is a fixed identifier such as "SessionSummary", kept apart from the display Name.
    /// Icon holds an icon name string such as "truck".
    /// </summary>
    public string TypeId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// When this is false, the type is still returned, only marked as having no data behind it.
    /// </summary>
    public bool IsAvailable { get; set; }
    public string Icon { get; set; } = string.Empty;
}

/// <summary>
/// Handler for GetAvailableReportTypesQuery.
/// </summary>
public class GetAvailableReportTypesQueryHandler : IQueryHandler<GetAvailableReportTypesQuery, GetAvailableReportTypesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAvailableReportTypesQueryHandler> _logger;

    public GetAvailableReportTypesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAvailableReportTypesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetAvailableReportTypesResult> HandleAsync(GetAvailableReportTypesQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Each AnyAsync only asks whether a matching row exists, scoped by organization,
            // layout and DeletedAt being null. No rows are loaded.
            var hasSessions = await _context.OperatingSessions
                .AnyAsync(s => s.OrganizationId == query.OrganizationId
                    && s.LayoutId == query.LayoutId
                    && s.DeletedAt == null, cancellationToken);

            var hasSwitchlists = await _context.SwitchLists
                .AnyAsync(s => s.OrganizationId == query.OrganizationId
                    && s.LayoutId == query.LayoutId
                    && s.DeletedAt == null, cancellationToken);

            var hasIndustries = await _context.LayoutIndustries
                .AnyAsync(i => i.OrganizationId == query.OrganizationId
                    && i.LayoutId == query.LayoutId
                    && i.DeletedAt == null, cancellationToken);

            var hasTrains = await _context.Trains
                .AnyAsync(t => t.OrganizationId == query.OrganizationId
                    && t.LayoutId == query.LayoutId
                    && t.DeletedAt == null, cancellationToken);

            var hasWaybills = await _context.Waybills
                .AnyAsync(w => w.OrganizationId == query.OrganizationId
                    && w.LayoutId == query.LayoutId
                    && w.DeletedAt == null, cancellationToken);

            // The order of this list is the order callers receive. Every type depends on one flag
            // except IndustryService, which needs both industries and switchlists. For example, a
            // layout with industries but no switchlists gets IndustryService unavailable, and
            // CarMovement is unavailable as well.
            var reportTypes = new List<AvailableReportType>
            {
                new()
                {
                    TypeId = "SessionSummary",
                    Name = "Session Summary",
                    Description = "Overview of operating sessions, participants, scores, and switchlist completion.",
                    IsAvailable = hasSessions,
                    Icon = "clipboard-list"
                },
                new()
                {
                    TypeId = "CarMovement",
                    Name = "Car Movement",
                    Description = "Car movement analytics by AAR type and commodity, with cycle time analysis.",
                    IsAvailable = hasSwitchlists,
                    Icon = "truck"
                },
                new()
                {
                    TypeId = "IndustryService",
                    Name = "Industry Service",
                    Description = "Industry-level analysis of cars spotted, pulled, and dwell times.",
                    IsAvailable = hasIndustries && hasSwitchlists,
                    Icon = "building-2"
                },
                new()
                {
                    TypeId = "LocomotiveUtilization",
                    Name = "Locomotive Utilization",
                    Description = "Locomotive usage statistics including hours in service and mileage.",
                    IsAvailable = hasTrains,
                    Icon = "gauge"
                },
                new()
                {
                    TypeId = "RevenueTonMiles",
                    Name = "Revenue Ton-Miles",
                    Description = "Profitability analysis by commodity and route with revenue estimates.",
                    IsAvailable = hasWaybills,
                    Icon = "dollar-sign"
                }
            };

            // Success is reported even when every flag is false; all five types then come back
            // marked unavailable.
            return new GetAvailableReportTypesResult
            {
                Success = true,
                ReportTypes = reportTypes
            };
        }
        catch (Exception ex)
        {
            // A failure in any one of the five checks fails the whole result. No partial list is
            // returned.
            _logger.LogError(ex, "Error checking available report types for layout {LayoutId}", query.LayoutId);
            return new GetAvailableReportTypesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while checking available report types"
            };
        }
    }
}
