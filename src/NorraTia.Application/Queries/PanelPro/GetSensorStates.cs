/*
 * Returns the sensors of one layout that belong to the caller's organization, ordered by
 * SystemName and projected to SensorStateDto. The organization comes from
 * ITenantService.CurrentTenantId, read when the handler runs. A missing id gives a failed result
 * before the database is touched. Every outcome, exceptions included, comes back as a
 * GetSensorStatesResult whose Success flag the caller must check.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Query to get sensor states for a layout
/// </summary>
public class GetSensorStatesQuery : IQuery<GetSensorStatesResult>
{
    /// <summary>
    /// Matched against LayoutSensors.LayoutId. A layout with no sensors, or whose sensors belong to
    /// another organization, gives a successful empty list rather than an error.
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Sensor state information
/// </summary>
public class SensorStateDto
{
    public Guid Id { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    /// <summary>
    /// This default applies only to instances built outside the handler, since the handler always
    /// assigns the stored sensor's value.
    /// </summary>
    public string CurrentState { get; set; } = "Unknown";
    public string SensorType { get; set; } = string.Empty;
    public Guid? AssociatedBlockId { get; set; }
}

/// <summary>
/// Result of getting sensor states
/// </summary>
public class GetSensorStatesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SensorStateDto> Sensors { get; set; } = new();
}

/// <summary>
/// Handler for getting sensor states
/// </summary>
public class GetSensorStatesQueryHandler : IQueryHandler<GetSensorStatesQuery, GetSensorStatesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetSensorStatesQueryHandler> _logger;

    public GetSensorStatesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetSensorStatesQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetSensorStatesResult> HandleAsync(
        GetSensorStatesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the organization filter below cannot be formed, so the handler
            // stops here instead of returning sensors that are not scoped to an organization.
            if (tenantId == null)
            {
                return new GetSensorStatesResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // A row is returned only when all three conditions hold: it matches the requested
            // layout, it belongs to the same organization as tenantId, and it is not soft-deleted.
            var sensors = await _context.LayoutSensors
                .Where(s => s.LayoutId == query.LayoutId &&
                           s.OrganizationId == tenantId.Value &&
                           s.DeletedAt == null)
                .OrderBy(s => s.SystemName)
                .Select(s => new SensorStateDto
                {
                    Id = s.Id,
                    SystemName = s.SystemName,
                    UserName = s.UserName,
                    CurrentState = s.CurrentState,
                    SensorType = s.SensorType,
                    AssociatedBlockId = s.AssociatedBlockId
                })
                .ToListAsync(cancellationToken);

            return new GetSensorStatesResult
            {
                Success = true,
                Sensors = sensors
            };
        }
        catch (Exception ex)
        {
            // The layout id is logged as a structured property so failures can be traced per
            // layout, while the caller sees only the generic message.
            _logger.LogError(ex, "Error getting sensor states for layout {LayoutId}", query.LayoutId);
            return new GetSensorStatesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving sensor states"
            };
        }
    }
}
