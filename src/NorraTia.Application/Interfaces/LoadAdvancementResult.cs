/*
 * Immutable tally of one load-advancement pass, counting outcomes per stage plus errors and the
 * loads still active.
 */
namespace NorraTia.Application.Interfaces;

public sealed record LoadAdvancementResult
{
    public int LoadsProcessed { get; init; }
    public int LoadsAdvanced { get; init; }
    public int LoadsArrivedAtHub { get; init; }
    public int LoadsDelivered { get; init; }
    public int Errors { get; init; }
    public int ActiveLoadsRemaining { get; init; }
}
