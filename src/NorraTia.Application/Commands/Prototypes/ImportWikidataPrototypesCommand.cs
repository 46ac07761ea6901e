using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Prototypes;

/// <summary>
/// Import prototype data from Wikidata via SPARQL queries
/// Imports museum locomotives
///
/// Feature flag: EnableWikidataImport
/// </summary>
public class ImportWikidataPrototypesCommand : ICommand<ImportWikidataPrototypesResult>
{
    // No properties needed - imports all available data from Wikidata
}

/// <summary>
/// Result of importing Wikidata prototypes
/// </summary>
public class ImportWikidataPrototypesResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set together with Success = true when the import was skipped by the flag, so callers must
    /// check this to tell a skip from an empty import.
    /// </summary>
    public bool FeatureFlagDisabled { get; set; }

    public int LocomotivesImported { get; set; }
    public int FreightCarsImported { get; set; }
    public int PassengerCarsImported { get; set; }

    /// <summary>
    /// Only locomotives are filled by the handler, so freight and passenger counts stay zero and
    /// the total equals the locomotive count.
    /// </summary>
    public int TotalImported => LocomotivesImported + FreightCarsImported + PassengerCarsImported;
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}
