namespace NorraTia.Application.Interfaces;

/// <summary>
/// Information about a yardmaster tool available in the period.
/// </summary>
public record YardmasterTool
{
    /// <summary>Tool name (e.g., "Magnet and Key Box").</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Brief description of the tool.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Whether the tool is available in the current era.</summary>
    public bool AvailableInEra { get; init; } = true;
}
