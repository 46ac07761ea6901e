using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Reads-plus-writes against the organization crew roster. Writes (create / assign /
/// release) are push-only online; the cache-backed implementation is read-only.
/// </summary>
public interface ICrewCatalog
{
    /// <summary>Every crew member in the organization, including releases.</summary>
    Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default);

    /// <summary>All assignments (active and closed) across the organization.</summary>
    Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>Add a crew member (dispatcher / ops_admin). Offline stores reject.</summary>
    Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default);

    /// <summary>Put a member on a consist/session (dispatcher / ops_admin). Offline stores reject.</summary>
    Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default);

    /// <summary>Close an assignment without deleting history. Offline stores reject.</summary>
    Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string? reason, CancellationToken cancellationToken = default);
}
