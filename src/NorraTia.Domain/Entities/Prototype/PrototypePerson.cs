/*
 * Catalogs a historical person with a name, role, life dates, biography and a reference link. All
 * fields are set directly, without validation, by Create and the setters.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - People catalog
public class PrototypePerson : NorraTia.SharedKernel.BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public DateTime? BirthDate { get; private set; }
    public DateTime? DeathDate { get; private set; }
    public string? Role { get; private set; } // President, Engineer, Official, etc.
    public string? Biography { get; private set; }
    public string? WikipediaUrl { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }
    public string? PersonType { get; private set; }

    private PrototypePerson() { }

    public static PrototypePerson Create(string name, string? role = null)
    {
        return new PrototypePerson
        {
            Name = name,
            Role = role
        };
    }

    /// <summary>
    /// The two dates are stored as given, are not compared, and either may be null.
    /// </summary>
    public void SetDates(DateTime? birthDate, DateTime? deathDate)
    {
        BirthDate = birthDate;
        DeathDate = deathDate;
    }

    public void SetBiography(string? biography)
    {
        Biography = biography;
    }

    public void SetWikipediaUrl(string? url)
    {
        WikipediaUrl = url;
    }
}
