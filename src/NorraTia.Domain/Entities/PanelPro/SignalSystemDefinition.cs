using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// A named signal system (aspects and their appearances), built in or imported from JMRI.
/// </summary>
public class SignalSystemDefinition : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? Country { get; private set; }

    /// <summary>0 when the year is unknown.</summary>
    public int Year { get; private set; }
    public bool IsBuiltIn { get; private set; }

    public virtual ICollection<SignalAspectDefinition> Aspects { get; private set; } = new List<SignalAspectDefinition>();
    public virtual ICollection<SignalAppearanceMap> AppearanceMaps { get; private set; } = new List<SignalAppearanceMap>();

    // Private constructor for EF Core
    private SignalSystemDefinition() { }

    public static SignalSystemDefinition Create(string name, string? description, string? country, int year, bool isBuiltIn)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Signal system name is required", nameof(name));

        return new SignalSystemDefinition
        {
            Name = name,
            Description = description,
            Country = country,
            Year = year,
            IsBuiltIn = isBuiltIn,
            CreatedAt = DateTime.UtcNow
        };
    }
}
