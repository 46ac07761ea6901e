using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.RailCommand.Groups;

/// <summary>
/// Builds the canonical Movement OperationsEvent — the one shape every
/// Movement writer calls — from the payload, the asset transfers, the
/// layout/session pair and the acting user.
/// </summary>
public interface IMovementEventWriter
{
    /// <summary>
    /// The transfers delegate is given a Guid and yields the asset transfers for it; sessionId and
    /// userId are optional and may stay null for calls that run with no session or user.
    /// </summary>
    Task<OperationsEvent> WriteAsync(
        Guid organizationId,
        Guid layoutId,
        MovementEventPayload payload,
        Func<Guid, IEnumerable<AssetTransfer>> transfers,
        Guid? sessionId = null,
        string? userId = null,
        CancellationToken ct = default);
}
