/*
 * Declares the contract for a yard patrol assessment and the context record it returns, which
 * holds era, game time, patrol area and lists of alerts and incidents.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Autonomous capability managing yard security patrols and monitoring security events.
/// </summary>
public interface IPoliceCapabilityService
{
    Task<PoliceContext> PerformAssessmentAsync(
        Guid layoutId, 
        string? patrolArea = null, 
        int credits = 5, 
        CancellationToken ct = default);
}

/// <summary>
/// Has no success flag or error message, and both lists start empty rather than null.
/// </summary>
public record PoliceContext
{
    public Guid LayoutId { get; init; }
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    public string PatrolArea { get; init; } = string.Empty;
    public List<string> ActiveAlerts { get; init; } = new();
    public List<string> RecentIncidents { get; init; } = new();
}
