using NorraTia.Application.Commands.Crew;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.Crew;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="ICrewCatalog"/> — dispatches the crew queries and commands and maps to view types.</summary>
internal sealed class DesktopCrewCatalog : ICrewCatalog
{
    private readonly IDispatcher _dispatcher;
    public DesktopCrewCatalog(IDispatcher dispatcher) => _dispatcher = dispatcher;

    public async Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetCrewMembersQuery(), cancellationToken);
        // A failed query shows as an empty list, the same as a crew with no members.
        return result.IsSuccess ? CrewMapper.ToMembers(result.Value) : [];
    }

    public async Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetActiveAssignmentsQuery(), cancellationToken);
        // A failed query shows as an empty list, the same as no active assignments.
        return result.IsSuccess ? CrewMapper.ToAssignments(result.Value) : [];
    }

    /// <summary>
    /// A missing callsign is sent as an empty string. The roles are copied, so later changes to the
    /// request do not reach the command.
    /// </summary>
    public async Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(new CreateCrewMemberCommand
        {
            Name = member.Name,
            Callsign = member.Callsign ?? string.Empty,
            QualifiedRoles = member.QualifiedRoles.ToList(),
        }, cancellationToken), "Couldn't add the crew member.");

    public async Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(new AssignCrewCommand
        {
            CrewMemberId = request.CrewMemberId,
            TrainId = request.TrainId,
            DccAddress = request.DccAddress,
            Role = request.Role,
        }, cancellationToken), "Couldn't assign the crew member.");

    public async Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string? reason, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(
            new ReleaseCrewCommand { AssignmentId = assignmentId, Reason = reason }, cancellationToken),
            "Couldn't release the crew member.");

    /// <summary>
    /// The command's value is discarded. The server's error text wins, and the fallback is used
    /// only when there is none.
    /// </summary>
    private static CrewWriteResult ToWriteResult<T>(Result<T> result, string fallback)
        => result.IsSuccess ? CrewWriteResult.Ok() : CrewWriteResult.Fail(result.Error ?? fallback);
}
