/*
 * Catalogs a historical railroad by reporting mark and name, with dates, an optional successor
 * railroad, location text, links and a clamped research score. Create normalizes the reporting
 * mark to upper case. The other setters overwrite their fields without checks. IsDefunct and
 * IsOperating both come from the dissolution date and are always opposites.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - Railroad catalog for prototype/museum scanning
public class PrototypeRailroad : NorraTia.SharedKernel.BaseEntity
{
    public string ReportingMark { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? ShortName { get; private set; }
    public string? Nickname { get; private set; }
    public DateTime? FoundedDate { get; private set; }
    public DateTime? DissolvedDate { get; private set; }
    public Guid? SuccessorId { get; private set; }
    public string? Headquarters { get; private set; }
    public string? OperatingTerritory { get; private set; }
    public string? Description { get; private set; }
    public string? WikipediaUrl { get; private set; }
    public string? HistoricalSocietyName { get; private set; }
    public string? HistoricalSocietyUrl { get; private set; }
    public int ResearchScore { get; private set; }
    public DateTimeOffset? LastResearchedAt { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }

    // Navigation properties
    public PrototypeRailroad? Successor { get; private set; }

    private PrototypeRailroad() { }

    /// <summary>
    /// The mark is upper-cased with invariant culture, so "atsf" is stored as "ATSF". A null mark
    /// throws when ToUpperInvariant is called.
    /// </summary>
    public static PrototypeRailroad Create(string reportingMark, string name, string? shortName = null)
    {
        return new PrototypeRailroad
        {
            ReportingMark = reportingMark.ToUpperInvariant(),
            Name = name,
            ShortName = shortName,
            ResearchScore = 0
        };
    }

    public void SetDates(DateTime? founded, DateTime? dissolved)
    {
        FoundedDate = founded;
        DissolvedDate = dissolved;
    }

    /// <summary>
    /// Takes a non-nullable id, so this method can set or change a successor but cannot clear one.
    /// </summary>
    public void SetSuccessor(Guid successorId)
    {
        SuccessorId = successorId;
    }

    public void SetLocation(string? headquarters, string? operatingTerritory)
    {
        Headquarters = headquarters;
        OperatingTerritory = operatingTerritory;
    }

    public void SetDescription(string? description)
    {
        Description = description;
    }

    public void SetExternalLinks(string? wikipediaUrl, string? historicalSocietyName, string? historicalSocietyUrl)
    {
        WikipediaUrl = wikipediaUrl;
        HistoricalSocietyName = historicalSocietyName;
        HistoricalSocietyUrl = historicalSocietyUrl;
    }

    /// <summary>
    /// Same rule as the other catalog entries: the value is clamped to 0–100 and the research time
    /// is stamped on each call.
    /// </summary>
    public void UpdateResearchScore(int score)
    {
        ResearchScore = Math.Clamp(score, 0, 100);
        LastResearchedAt = DateTimeOffset.UtcNow;
    }

    public bool IsDefunct => DissolvedDate.HasValue;
    public bool IsOperating => !DissolvedDate.HasValue;
}
