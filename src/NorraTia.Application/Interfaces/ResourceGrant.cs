/*
 * How much of a demand was granted and whether it was fully met.
 */
namespace NorraTia.Application.Interfaces;

public record ResourceGrant
{
    public required string DemandId { get; init; } = "";
    public int QuantityGranted { get; init; }
    public bool FullyMet { get; init; }
}
