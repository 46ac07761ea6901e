/*
 * Carries the input for changing an existing crew member, identified by CrewMemberId, covering
 * name, callsign, qualifications, seniority date and notes.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Updates a crew member's identity and qualification metadata.
/// </summary>
public class UpdateCrewMemberCommand : ICommand<Result<CrewMemberDto>>
{
    public Guid CrewMemberId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Callsign { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the create command, both qualification lists here are nullable and have no default,
    /// so a caller that omits them sends null rather than an empty list.
    /// </summary>
    public List<CrewRole>? QualifiedRoles { get; set; }
    public List<string>? QualifiedTerritories { get; set; }
    public DateTime? SeniorityDate { get; set; }
    public string? Notes { get; set; }
}
