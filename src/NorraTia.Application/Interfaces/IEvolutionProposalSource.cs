/*
 * Asynchronously returns one EvolutionProposal for a given HarnessEvolutionContext.
 */
namespace NorraTia.Application.Interfaces;

public interface IEvolutionProposalSource
{
    Task<EvolutionProposal> GetProposalAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default);
}
