/*
 * Declares merging the record with loserId into the one with winnerId, returning a MergeOutcome.
 */
namespace NorraTia.Application.Interfaces;

public interface IPrototypeMergeService
{
    Task<MergeOutcome> MergeAsync(Guid loserId, Guid winnerId, CancellationToken ct = default);
}
