using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.AssetTransfer
{
    /// <summary>
    /// Executes a resolved wire intent (a <see cref="ResolvedMovementIntent"/>) against the railroad
    /// asset ledger.
    /// </summary>
    public interface IAssetTransferExecutor
    {
        /// <summary>
        /// The organization and block ids are passed apart from the intent, so one resolved intent
        /// can be run against whichever ledger scope the caller picks.
        /// </summary>
        Task<AssetTransferResult> ExecuteAsync(ResolvedMovementIntent intent, Guid organizationId, Guid blockId, CancellationToken cancellationToken);
    }
}
