namespace NorraTia.Application.Services.AssetTransfer;

using NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Result of an Asset Transfer generation operation.
/// </summary>
/// <param name="MovementEventId">The movement event these assets moved on.</param>
/// <param name="AssetTransfers">All generated Asset Transfers.</param>
public sealed record AssetTransferResult(
    Guid MovementEventId,
    IReadOnlyList<Domain.Entities.RailCommand.AssetTransfer> AssetTransfers);
