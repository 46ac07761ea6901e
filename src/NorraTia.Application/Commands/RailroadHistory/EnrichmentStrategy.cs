/*
 * Three enrichment choices, implicitly numbered 0 to 2, so Standard is the default.
 */
namespace NorraTia.Application.Commands.RailroadHistory;

public enum EnrichmentStrategy
{
    Standard,
    Premium,
    HybridResearchAndWrite
}
