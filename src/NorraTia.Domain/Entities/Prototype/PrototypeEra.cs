/*
 * Catalogs a historical era by name and an optional year range, with descriptive text.
 * ContainsYear tests whether a year falls inside the range.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - Background/era catalog
public class PrototypeEra : NorraTia.SharedKernel.BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public int? StartYear { get; private set; }
    public int? EndYear { get; private set; } // Null = ongoing
    public string? Description { get; private set; }
    public string? KeyCharacteristics { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }

    private PrototypeEra() { }

    public static PrototypeEra Create(string name, int? startYear = null, int? endYear = null)
    {
        return new PrototypeEra
        {
            Name = name,
            StartYear = startYear,
            EndYear = endYear
        };
    }

    /// <summary>
    /// Unlike Create, this requires a start year. Omitting the end marks the era as ongoing.
    /// </summary>
    public void SetYears(int startYear, int? endYear = null)
    {
        StartYear = startYear;
        EndYear = endYear;
    }

    public void SetDescription(string? description)
    {
        Description = description;
    }

    public void SetKeyCharacteristics(string? keyCharacteristics)
    {
        KeyCharacteristics = keyCharacteristics;
    }

    /// <summary>
    /// Both ends are inclusive. For 1940–1960, 1940 and 1960 are inside and 1961 is not. With no
    /// end year, any year from the start onward matches. With no start year, the answer is always
    /// false.
    /// </summary>
    public bool ContainsYear(int year)
    {
        if (!StartYear.HasValue) return false;
        if (year < StartYear.Value) return false;
        if (EndYear.HasValue && year > EndYear.Value) return false;
        return true;
    }
}
