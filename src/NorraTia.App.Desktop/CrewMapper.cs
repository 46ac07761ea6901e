/*
 * Maps crew DTOs to the roster and assignment records. The list methods return empty for null
 * input and reuse the single-item mappers.
 */
using NorraTia.App.Services;
using NorraTia.Application.DTOs.Crew;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>DTO → operator-vocabulary mapper for the My Crew roster.</summary>
internal static class CrewMapper
{
    public static IReadOnlyList<CrewMember> ToMembers(IEnumerable<CrewMemberDto>? dtos)
        => dtos?.Select(ToMember).ToList() ?? [];

    /// <summary>
    /// A blank or whitespace-only name is shown as "Crew", and null QualifiedRoles becomes an empty
    /// collection.
    /// </summary>
    public static CrewMember ToMember(CrewMemberDto d)
        => new(d.Id, string.IsNullOrWhiteSpace(d.Name) ? "Crew" : d.Name, d.Callsign, d.Status,
            d.IsAvailableForAssignment, d.QualifiedRoles ?? [], d.ActiveAssignmentId);

    public static IReadOnlyList<CrewAssignment> ToAssignments(IEnumerable<CrewAssignmentDto>? dtos)
        => dtos?.Select(ToAssignment).ToList() ?? [];

    /// <summary>
    /// CrewMemberName is passed through as it is, without the "Crew" fallback.
    /// </summary>
    public static CrewAssignment ToAssignment(CrewAssignmentDto d)
        => new(d.Id, d.CrewMemberId, d.CrewMemberName, d.TrainId, d.DccAddress, d.Role, d.Status, d.DurationMinutes);
}
