/*
 * A grounding source, keyed by tier, that gathers a payload.
 */
namespace NorraTia.Application.Interfaces;

public interface IGroundingSourceProvider
{
    string TierKey { get; }
    Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct);
}
