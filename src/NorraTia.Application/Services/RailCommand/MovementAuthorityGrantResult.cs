using Microsoft.Extensions.Logging;
using NorraTia.Domain.RailCommand.Movement;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Result of attempting to grant a movement authority for a candidate route.
/// Callers should check <see cref="Granted"/> to learn whether the grant
/// succeeded.
/// </summary>
public sealed record MovementAuthorityGrantResult
{
    /// <summary>
    /// Whether the candidate route was granted.
    /// </summary>
    public required bool Granted { get; init; }

    /// <summary>
    /// The authority that was granted on success, or the attempted
    /// authority on conflict.
    /// </summary>
    public required MovementAuthority Authority { get; init; }

    /// <summary>
    /// Id of the conflicting route that blocked the grant, if
    /// <see cref="Granted"/> is <c>false</c>.
    /// </summary>
    public Guid? ConflictingRouteId { get; init; }

    /// <summary>
    /// Human-readable reason the grant was refused.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>Build a successful grant result.</summary>
    public static MovementAuthorityGrantResult Success(MovementAuthority authority) =>
        new()
        {
            Granted = true,
            Authority = authority
        };

    /// <summary>Build a conflict (grant refused) result.</summary>
    public static MovementAuthorityGrantResult Conflict(
            MovementAuthority authority,
            Guid? conflictingRouteId,
            string reason) =>
        new()
        {
            Granted = false,
            Authority = authority,
            ConflictingRouteId = conflictingRouteId,
            Reason = reason
        };
}
