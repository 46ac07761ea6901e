/*
 * Runs a harness evolution request and returns its result.
 */
namespace NorraTia.Application.Interfaces;

public interface IHarnessEvolver
{
    Task<HarnessEvolutionResult> EvolveAsync(HarnessEvolutionRequest request, CancellationToken cancellationToken = default);
}
