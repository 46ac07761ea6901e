/*
 * One evolution pass, identified by kind, returning text.
 */
namespace NorraTia.Application.Interfaces;

public interface IHarnessEvolutionPass
{
    EvolutionPassKind Kind { get; }
    Task<string> ExecuteAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default);
}
