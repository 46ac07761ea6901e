/*
 * Converts crew domain entities into DTOs through three ToDto overloads, chosen by argument type:
 * crew members, crew assignments and crew change points. Each one copies fields one to one into a
 * new DTO. The only values that take any work are the copied role and territory lists and the
 * assignment's crew name and callsign.
 */
using NorraTia.Application.DTOs.Crew;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mapping.Crew;

/// <summary>
/// Static mapping helpers between Crew entities and DTOs.
/// </summary>
public static class CrewMappings
{
    /// <summary>
    /// The two qualification lists are copied into new List instances, so adding to or removing
    /// from the DTO's lists leaves the entity's collections unchanged, and the reverse also holds.
    /// </summary>
    public static CrewMemberDto ToDto(CrewMember crew) => new()
    {
        Id = crew.Id,
        PublicId = crew.PublicId,
        OrganizationId = crew.OrganizationId,
        Name = crew.Name,
        Callsign = crew.Callsign,
        QualifiedRoles = new List<string>(crew.QualifiedRoles),
        QualifiedTerritories = new List<string>(crew.QualifiedTerritories),
        SeniorityDate = crew.SeniorityDate,
        Status = crew.Status,
        ConnectedThrottleId = crew.ConnectedThrottleId,
        ActiveAssignmentId = crew.ActiveAssignmentId,
        UserId = crew.UserId,
        Notes = crew.Notes,
        CreatedAt = crew.CreatedAt,
        UpdatedAt = crew.UpdatedAt,
    };

    /// <summary>
    /// Crew name and callsign come from the crew argument when one is given, otherwise from the
    /// assignment's loaded CrewMember. Each field falls back on its own, so a passed crew with a
    /// null Name still takes the name from assignment.CrewMember, and when both are missing the
    /// field is null.
    /// </summary>
    public static CrewAssignmentDto ToDto(CrewAssignment assignment, CrewMember? crew = null)
    {
        return new CrewAssignmentDto
        {
            Id = assignment.Id,
            PublicId = assignment.PublicId,
            OrganizationId = assignment.OrganizationId,
            CrewMemberId = assignment.CrewMemberId,
            TrainId = assignment.TrainId,
            CrewChangePointId = assignment.CrewChangePointId,
            DccAddress = assignment.DccAddress,
            ConnectionId = assignment.ConnectionId,
            Role = assignment.Role,
            AssignedByUserId = assignment.AssignedByUserId,
            AssignedAtUtc = assignment.AssignedAtUtc,
            ReleasedAtUtc = assignment.ReleasedAtUtc,
            Status = assignment.Status,
            StatusReason = assignment.StatusReason,
            CrewMemberName = crew?.Name ?? assignment.CrewMember?.Name,
            CrewMemberCallsign = crew?.Callsign ?? assignment.CrewMember?.Callsign,
            DurationMinutes = assignment.DurationMinutes,
        };
    }

    /// <summary>
    /// This is a straight field copy, so MinCrewRestMinutes, ScheduledTime and IsEnabled pass
    /// through unchanged with no checks here.
    /// </summary>
    public static CrewChangePointDto ToDto(CrewChangePoint point) => new()
    {
        Id = point.Id,
        PublicId = point.PublicId,
        OrganizationId = point.OrganizationId,
        LayoutId = point.LayoutId,
        BlockId = point.BlockId,
        StationName = point.StationName,
        Name = point.Name,
        ScheduledTime = point.ScheduledTime,
        MinCrewRestMinutes = point.MinCrewRestMinutes,
        IsEnabled = point.IsEnabled,
        Notes = point.Notes,
        CreatedAt = point.CreatedAt,
        UpdatedAt = point.UpdatedAt,
    };
}
