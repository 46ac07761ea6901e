/*
 * Records for asking for a train's power consist and reporting the outcome, with factory methods
 * for the two outcomes where no consist is built: an error or a shortfall.
 */
namespace NorraTia.Application.Interfaces;

public record PowerConsistRequest
{
    public string TrainSymbol { get; init; } = string.Empty;
    public int UnitsRequired { get; init; } = 1;
    public int HorsepowerRequired { get; init; }
}

public record PowerConsistResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    public bool ConsistBuilt { get; init; }
    public List<string> UnitsInOrder { get; init; } = new();
    public int TotalHorsepower { get; init; }
    public string? ShortfallReason { get; init; }

    public string Narrative { get; init; } = string.Empty;

    public int CreditsCharged { get; init; }

    /// <summary>
    /// Sets only Success and ErrorMessage, so ConsistBuilt stays false and Narrative stays empty.
    /// </summary>
    public static PowerConsistResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };

    /// <summary>
    /// A shortfall counts as a successful call with no consist built, so callers must check
    /// ConsistBuilt as well as Success; the reason is also copied into Narrative.
    /// </summary>
    public static PowerConsistResult Shortfall(string reason) => new()
    {
        Success = true,
        ConsistBuilt = false,
        ShortfallReason = reason,
        Narrative = reason,
    };
}
