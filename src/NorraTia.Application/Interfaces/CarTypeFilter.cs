namespace NorraTia.Application.Interfaces;

/// <summary>
/// Brand-specific filtering criteria for car type determination.
/// </summary>
public record CarTypeFilter
{
    /// <summary>AAR car type code (e.g. "XM", "G", "C") extracted from reporting marks. Null if not extracted.</summary>
    public string? AarType { get; init; }

    /// <summary>
    /// Brand-specific type description used to select the rulebook.
    /// </summary>
    public string? TypeOverrideDescription { get; init; }

    /// <summary>When true, restricts to freight cars only.</summary>
    public bool? FreightCarsOnly { get; init; }
}
