/*
 * Declares the contract for responding to a reported security incident on a layout, which costs 15
 * credits by default. The result reports the action chosen, whether the area was secured, whether
 * authorities were notified, and the credits charged.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Autonomous robotic capability managing cybersecurity defense and DCC intrusion detection.
/// </summary>
public interface ISecurityCapabilityService
{
    Task<SecurityResponseResult> PerformResponseAsync(Guid layoutId, SecurityIncident incident, int credits = 15, CancellationToken ct = default);
}

public record SecurityIncident
{
    public SecurityIncidentType Type { get; init; }
    public string Location { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 3 when unset, and the record applies no range check.
    /// </summary>
    public int SeverityLevel { get; init; } = 3;
    public DateTime ReportedAt { get; init; }
}

public record SecurityResponseResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string ResponseAction { get; init; } = string.Empty;
    public bool AreaSecured { get; init; }
    public bool ExternalAuthoritiesNotified { get; init; }
    public List<string> ActionsTaken { get; init; } = new();
    public string NarrativeSummary { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Failure shortcut that sets only Success and ErrorMessage, so both flags stay false and
    /// CreditsCharged is zero.
    /// </summary>
    public static SecurityResponseResult Error(string message) => new() { Success = false, ErrorMessage = message };
}
