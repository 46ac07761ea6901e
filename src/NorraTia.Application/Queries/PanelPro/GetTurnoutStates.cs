/*
 * Lists a layout's turnouts for the current organization, ordered by Name, as TurnoutStateDto
 * values that carry lock state, position confirmation, last-thrown time and DCC address. It runs
 * the same sequence as the sensor query. It reads CurrentTenantId, fails early when that id is
 * null, runs one filtered and projected query, then wraps either the list or a generic error in
 * the result object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Query to get turnout states for a layout
/// </summary>
public class GetTurnoutStatesQuery : IQuery<GetTurnoutStatesResult>
{
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Turnout state information
/// </summary>
public class TurnoutStateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike the sensor DTO's state, so a turnout with no recorded state comes through
    /// as null rather than a default text.
    /// </summary>
    public string? CurrentState { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Copied straight from the stored turnout, because the projection applies no time-zone
    /// conversion.
    /// </summary>
    public DateTime? LastThrownAt { get; set; }
    public bool PositionConfirmed { get; set; }
    public int? DccAddress { get; set; }
}

/// <summary>
/// Result of getting turnout states
/// </summary>
public class GetTurnoutStatesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<TurnoutStateDto> Turnouts { get; set; } = new();
}

/// <summary>
/// Handler for getting turnout states
/// </summary>
public class GetTurnoutStatesQueryHandler : IQueryHandler<GetTurnoutStatesQuery, GetTurnoutStatesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetTurnoutStatesQueryHandler> _logger;

    public GetTurnoutStatesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetTurnoutStatesQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetTurnoutStatesResult> HandleAsync(
        GetTurnoutStatesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // A null tenant returns a failed result before any query runs, so turnouts are never
            // read without the organization filter.
            if (tenantId == null)
            {
                return new GetTurnoutStatesResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // tenantId.Value is reached only after the null check above, so it cannot throw here.
            // The DeletedAt test leaves soft-deleted turnouts out of the list.
            var turnouts = await _context.LayoutTurnouts
                .Where(t => t.LayoutId == query.LayoutId &&
                           t.OrganizationId == tenantId.Value &&
                           t.DeletedAt == null)
                .OrderBy(t => t.Name)
                .Select(t => new TurnoutStateDto
                {
                    Id = t.Id,
                    Name = t.Name,
                    CurrentState = t.CurrentState,
                    IsLocked = t.IsLocked,
                    LastThrownAt = t.LastThrownAt,
                    PositionConfirmed = t.PositionConfirmed,
                    DccAddress = t.DccAddress
                })
                .ToListAsync(cancellationToken);

            return new GetTurnoutStatesResult
            {
                Success = true,
                Turnouts = turnouts
            };
        }
        catch (Exception ex)
        {
            // Failures, including a cancelled token, are logged with the layout id and turned into
            // a failed result instead of being rethrown.
            _logger.LogError(ex, "Error getting turnout states for layout {LayoutId}", query.LayoutId);
            return new GetTurnoutStatesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving turnout states"
            };
        }
    }
}
