/*
 * Catalogs a historical railroad company with names, type, dates, headquarters, description and a
 * reference link. Create requires nothing beyond a name value and does not validate it. The
 * setters overwrite fields directly, with no checks and no UpdatedAt stamp.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - Railroad companies and parent entities
public class PrototypeCompany : NorraTia.SharedKernel.BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? ShortName { get; private set; }
    public string? CompanyType { get; private set; } // Class I, Class III, Interurban, etc.
    public DateTime? FoundedDate { get; private set; }
    public DateTime? DissolvedDate { get; private set; }
    public string? Headquarters { get; private set; }
    public string? Description { get; private set; }
    public string? WikipediaUrl { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }

    private PrototypeCompany() { }

    public static PrototypeCompany Create(string name, string? shortName = null, string? companyType = null)
    {
        return new PrototypeCompany
        {
            Name = name,
            ShortName = shortName,
            CompanyType = companyType
        };
    }

    /// <summary>
    /// The dates are not compared with each other, so a dissolution date before the founding date
    /// is accepted.
    /// </summary>
    public void SetDates(DateTime? founded, DateTime? dissolved)
    {
        FoundedDate = founded;
        DissolvedDate = dissolved;
    }

    public void SetHeadquarters(string? headquarters)
    {
        Headquarters = headquarters;
    }

    public void SetDescription(string? description)
    {
        Description = description;
    }

    public void SetWikipediaUrl(string? url)
    {
        WikipediaUrl = url;
    }

    /// <summary>
    /// Depends only on whether a dissolution date is set. A null date means the company counts as
    /// still existing.
    /// </summary>
    public bool IsDefunct => DissolvedDate.HasValue;
}
