using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>
/// RailCommand operations read model — one crew-member-to-train assignment row.
/// </summary>
/// <param name="Id">Assignment identifier.</param>
/// <param name="CrewMemberId">Identifier of the assigned crew member.</param>
/// <param name="CrewMemberName">Crew member display name.</param>
/// <param name="TrainId">Identifier of the assigned train / consist.</param>
/// <param name="DccAddress">DCC address of the consist.</param>
/// <param name="Role">Operational role the crew member plays for this assignment.</param>
/// <param name="Status">Current assignment lifecycle posture.</param>
/// <param name="DurationMinutes">Assignment time in minutes.</param>
public sealed record CrewAssignment(
    Guid Id,
    Guid CrewMemberId,
    string CrewMemberName,
    Guid TrainId,
    int DccAddress,
    CrewRole Role,
    CrewAssignmentStatus Status,
    double DurationMinutes);
