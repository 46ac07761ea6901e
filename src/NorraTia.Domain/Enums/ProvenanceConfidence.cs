namespace NorraTia.Domain.Enums;

/// <summary>
/// Confidence in the provenance of a piece of data.
/// </summary>
public enum ProvenanceConfidence
{
    Unknown = 0,
    Verified = 1,
    Estimated = 2,
    Curated = 3,
    Synthesized = 4,
    CurrentSynthesis = 5,
    Official = 6,
    Attested = 7,
    Published = 8,
    Medium = 9,
    Real = 10
}
