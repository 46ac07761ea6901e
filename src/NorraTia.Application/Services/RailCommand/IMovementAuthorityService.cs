/*
 * Takes a movement authority from request to grant, then extends it block by block, frees single
 * blocks, or revokes it. Each step is checked against the LayoutState passed in. After the
 * request, every call names the authority by its id.
 */
using NorraTia.Domain.RailCommand.Movement;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Requests, grants, extends, releases and revokes movement authorities against live layout state.
/// </summary>
public interface IMovementAuthorityService
{
    Task<MovementAuthority> RequestAuthorityAsync(MovementAuthorityRequest request, LayoutState state, CancellationToken cancellationToken = default);
    /// <summary>
    /// lookAheadBlocks is 2 when the caller gives none.
    /// </summary>
    Task<MovementAuthorityGrantResult> GrantAuthorityAsync(Guid authorityId, LayoutState state, int lookAheadBlocks = 2, CancellationToken cancellationToken = default);
    Task<MovementAuthority> AllocateNextBlockAsync(Guid authorityId, LayoutState state, CancellationToken cancellationToken = default);
    Task<MovementAuthority> ReleaseBlockAsync(Guid authorityId, Guid blockId, LayoutState state, CancellationToken cancellationToken = default);
    Task<MovementAuthority> RevokeAuthorityAsync(Guid authorityId, LayoutState state, string reason, CancellationToken cancellationToken = default);
}
