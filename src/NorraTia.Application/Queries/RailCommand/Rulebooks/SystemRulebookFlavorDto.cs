namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// One row in the right-panel flavor dropdown. Holds the parsed flavor name (e.g., "Western")
/// plus the linked SystemRulebook's citation, effective window, and process count.
/// </summary>
public sealed record SystemRulebookFlavorDto
{
    /// <summary>
    /// A flavor has exactly one rulebook row, so two Active rulebooks with the same flavor appear
    /// as two separate rows.
    /// </summary>
    public required Guid SystemRulebookId { get; init; }

    /// <summary>Full citation, e.g., "RSP-RC-OR-USA-Western v1.0".</summary>
    public required string Citation { get; init; }

    /// <summary>Parsed flavor segment, e.g., "Western".</summary>
    public required string Flavor { get; init; }

    /// <summary>Aspect paradigm of the rulebook ("ThreeAspect", "FourAspect", etc.).</summary>
    public string? AspectParadigm { get; init; }

    /// <summary>Start of the rulebook's effective window.</summary>
    public DateOnly? EffectiveFrom { get; init; }

    /// <summary>End of the rulebook's effective window (or null when open-ended).</summary>
    public DateOnly? EffectiveTo { get; init; }

    /// <summary>True if this flavor is the country's default — flips the "Default" pill in the UI.</summary>
    public bool IsDefault { get; init; }

    /// <summary>Count of Process rows belonging to this rulebook.</summary>
    public int RuleCount { get; init; }
}
