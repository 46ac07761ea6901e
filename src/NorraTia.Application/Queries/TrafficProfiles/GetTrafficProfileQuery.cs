/*
 * Loads the traffic profile of one layout for the current tenant and reports the outcome in a
 * result object instead of throwing. The handler takes the organization from the tenant service,
 * filters profiles by layout, organization and a null deletion time, and projects the matching row
 * straight into the DTO inside the database query. A missing profile still counts as a success,
 * with Exists false. A missing tenant or any exception gives Success false with a fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.TrafficProfiles;

/// <summary>
/// Query to get a traffic profile for a layout.
/// </summary>
public class GetTrafficProfileQuery : IQuery<GetTrafficProfileResult>
{
    /// <summary>
    /// The layout ID to get the profile for.
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of getting a traffic profile.
/// </summary>
public class GetTrafficProfileResult
{
    /// <summary>
    /// Whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The traffic profile if found.
    /// </summary>
    public LayoutTrafficProfileDto? Profile { get; set; }

    /// <summary>
    /// Whether the profile exists.
    /// </summary>
    public bool Exists { get; set; }

    /// <summary>
    /// Error message if unsuccessful.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for GetTrafficProfileQuery.
/// </summary>
public class GetTrafficProfileQueryHandler : IQueryHandler<GetTrafficProfileQuery, GetTrafficProfileResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the organization that scopes the lookup, because the query itself carries only the
    /// layout ID.
    /// </summary>
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetTrafficProfileQueryHandler> _logger;

    public GetTrafficProfileQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetTrafficProfileQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Callers must check Exists, not just Success, to know whether Profile is set. Success true
    /// can come with a null Profile when no row matches.
    /// </summary>
    public async Task<GetTrafficProfileResult> HandleAsync(
        GetTrafficProfileQuery query,
        CancellationToken cancellationToken = default)
    {
        // The catch below turns every exception into a Success false result, so this method never
        // throws to its caller. That includes an OperationCanceledException raised through the
        // token.
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // With no tenant there is no organization to filter by, so the method stops here
            // before it touches the database.
            if (!tenantId.HasValue)
            {
                return new GetTrafficProfileResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The Select is translated into the SQL, so only the listed columns are read and no
            // entity is tracked. Rows with DeletedAt set are skipped. If several live rows match,
            // FirstOrDefaultAsync returns one of them, with no ordering specified.
            var profile = await _context.LayoutTrafficProfiles
                .Where(p => p.LayoutId == query.LayoutId && p.OrganizationId == tenantId.Value && p.DeletedAt == null)
                .Select(p => new LayoutTrafficProfileDto
                {
                    Id = p.Id,
                    LayoutId = p.LayoutId,
                    TypicalTrainCount = p.TypicalTrainCount,
                    FreightTrainCount = p.FreightTrainCount,
                    PassengerTrainCount = p.PassengerTrainCount,
                    SwitcherCount = p.SwitcherCount,
                    TypicalTrainLengthCars = p.TypicalTrainLengthCars,
                    MaxTrainLengthCars = p.MaxTrainLengthCars,
                    MinMainlineRadiusInches = p.MinMainlineRadiusInches,
                    HandlesIntermodal = p.HandlesIntermodal,
                    HandlesManifest = p.HandlesManifest,
                    HandlesBulkUnit = p.HandlesBulkUnit,
                    HandlesAutorack = p.HandlesAutorack,
                    HandlesTank = p.HandlesTank,
                    HandlesPassenger = p.HandlesPassenger,
                    HandlesCommuter = p.HandlesCommuter,
                    HandlesLocal = p.HandlesLocal,
                    DailyCarCapacity = p.DailyCarCapacity,
                    DailyTrainCapacity = p.DailyTrainCapacity,
                    YardCapacityCars = p.YardCapacityCars,
                    IndustrySpotCount = p.IndustrySpotCount,
                    TrainsPerSession = p.TrainsPerSession,
                    TypicalSessionMinutes = p.TypicalSessionMinutes,
                    PrimaryEra = p.PrimaryEra,
                    EraStartYear = p.EraStartYear,
                    EraEndYear = p.EraEndYear,
                    MaxCarLengthFeet = p.MaxCarLengthFeet,
                    IsConnectedToSharedNetwork = p.IsConnectedToSharedNetwork,
                    SharedNetworkEra = p.SharedNetworkEra,
                    LastOnlineAt = p.LastOnlineAt,
                    OnTimePerformance = p.OnTimePerformance,
                    CustomerSatisfaction = p.CustomerSatisfaction,
                    CarsHandledThisMonth = p.CarsHandledThisMonth,
                    TotalCarsHandledAllTime = p.TotalCarsHandledAllTime,
                    CreatedAt = p.CreatedAt,
                    UpdatedAt = p.UpdatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Exists is derived only from whether the projection found a row.
            return new GetTrafficProfileResult
            {
                Success = true,
                Profile = profile,
                Exists = profile != null
            };
        }
        catch (Exception ex)
        {
            // The full exception and the layout ID go only to the log. The caller gets the generic
            // message below.
            _logger.LogError(ex, "Error getting traffic profile for layout {LayoutId}", query.LayoutId);
            return new GetTrafficProfileResult
            {
                Success = false,
                ErrorMessage = "An error occurred while getting the traffic profile"
            };
        }
    }
}
