using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Command to update a crew member's availability status
/// </summary>
public class UpdateCrewStatusCommand : ICommand<Result<CrewMemberDto>>
{
    /// <summary>
    /// Crew member ID
    /// </summary>
    public Guid CrewMemberId { get; set; }

    /// <summary>
    /// New status
    /// </summary>
    public Domain.Enums.RailCommand.CrewStatus NewStatus { get; set; }
}
