/*
 * Request to grant a train movement authority over an ordered list of blocks.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

public sealed record MovementAuthorityRequest
{
    /// <summary>
    /// Each new instance gets a fresh identifier unless the caller sets one.
    /// </summary>
    public Guid AuthorityId { get; init; } = Guid.NewGuid();
    public required Guid TrainId { get; init; }
    public required IReadOnlyList<Guid> BlockOrder { get; init; }
    public DetectionMode DetectionMode { get; init; }
    public AutomationLevel AutomationLevel { get; init; }
}
