using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>
/// Data for rostering a new crew member.
/// </summary>
public sealed record CrewMemberCreate(
    string Name,
    string? Callsign,
    IReadOnlyList<CrewRole> QualifiedRoles);
