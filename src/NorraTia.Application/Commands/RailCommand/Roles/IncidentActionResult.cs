using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Commands.RailCommand.Roles;

/// <summary>
/// Read-back of an incident after an enrichment action — the fields the client needs to
/// render the new status without a second round trip.
/// </summary>
public record IncidentActionResult
{
    public Guid IncidentId { get; init; }
    public string Status { get; init; } = string.Empty;
    public double? ResolutionMinutes { get; init; }

    /// <summary>
    /// Status is the enum name as text; ResolutionMinutes stays null until the entity sets it.
    /// </summary>
    internal static IncidentActionResult From(TrainmasterIncident incident) => new()
    {
        IncidentId = incident.Id,
        Status = incident.Status.ToString(),
        ResolutionMinutes = incident.ResolutionMinutes,
    };
}
