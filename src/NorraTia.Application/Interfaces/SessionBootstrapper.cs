using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Configurable options for controlling which bootstrapper steps run.
/// By default initial waybills are generated and only freight cars are distributed.
/// </summary>
public record SessionBootstrapOptions
{
    /// <summary>
    /// Session to bootstrap. When null, a random starter session is selected.
    /// </summary>
    public Guid? SessionId { get; init; }

    /// <summary>
    /// When <c>true</c>, creates initial <see cref="Waybill"/> records.
    /// Default <c>true</c>.
    /// </summary>
    public bool GenerateInitialWaybills { get; init; } = true;

    /// <summary>
    /// When <c>true</c>, randomizes map positions of car cards instead of using AAR-based distribution.
    /// </summary>
    public bool RandomizeCarLocations { get; init; }

    /// <summary>
    /// When <c>true</c>, skips passenger-designed cars during distribution.
    /// Default <c>true</c>.
    /// </summary>
    public bool FreightCarsOnly { get; init; } = true;
}

/// <summary>
/// Summary of the side-effects produced by a session bootstrap run.
/// </summary>
public record SessionBootstrapResult
{
    /// <summary>Number of car cards created this run.</summary>
    public int CarCardsCreated { get; init; }

    /// <summary>Number of rolling-stock cars skipped (already had a car card or no reporting marks).</summary>
    public int CarCardsSkipped { get; init; }

    /// <summary>Number of waybills created.</summary>
    public int WaybillsGenerated { get; init; }

    /// <summary>Number of cars placed on the map layout.</summary>
    public int CarsDistributed { get; init; }

    /// <summary>Human-readable non-fatal warnings encountered during the run.</summary>
    public List<string> Warnings { get; init; } = new();
}
