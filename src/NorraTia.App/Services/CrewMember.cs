using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>
/// RailCommand operations read model — one entry in the rostered crew pool.
/// </summary>
/// <param name="Id">Crew member identifier.</param>
/// <param name="Name">Display name.</param>
/// <param name="Callsign">Short radio callsign, e.g. "R89".</param>
/// <param name="Status">Current availability posture.</param>
/// <param name="IsAvailable">
/// True when the crew member can be picked for a new assignment.
/// </param>
/// <param name="QualifiedRoles">Roles this crew member is certified to perform.</param>
/// <param name="ActiveAssignmentId">Identifier of the active assignment, or null when none.</param>
public sealed record CrewMember(
    Guid Id,
    string Name,
    string? Callsign,
    CrewStatus Status,
    bool IsAvailable,
    IReadOnlyList<string> QualifiedRoles,
    Guid? ActiveAssignmentId);
