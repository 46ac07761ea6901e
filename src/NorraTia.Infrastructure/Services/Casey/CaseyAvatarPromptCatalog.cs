namespace NorraTia.Infrastructure.Services.Casey;

/// <summary>
/// The seven eras Casey is portrayed in (the era lookup values seeded by LookupService), in
/// their display order, each with the portrait medium of its time.
/// </summary>
public static class CaseyAvatarPromptCatalog
{
    private const string NegativePrompt = "text, lettering, logos, watermark";

    public static IReadOnlyList<EraPersonaPortraitDefinition> All { get; } = new[]
    {
        Define("PIONEER", "Pioneer Era", "1830-1860, early railroads", "Daguerreotype photograph", "daguerreotype"),
        Define("CIVIL_WAR", "Civil War Era", "1860-1890, expansion and conflict", "Tintype photograph", "tintype"),
        Define("GOLDEN_AGE", "Golden Age", "1890-1920, peak passenger service", "Sepia cabinet-card photograph", "sepia"),
        Define("STEAM", "Steam Era", "1920-1950, large steam locomotives", "Black-and-white press photograph", "black-and-white"),
        Define("TRANSITION", "Transition Era", "1950-1970, steam to diesel transition", "Kodachrome color slide", "kodachrome"),
        Define("MODERN", "Modern Era", "1990-2010, modern freight operations", "Color film photograph", "color-film"),
        Define("CONTEMPORARY", "Contemporary Era", "2010-present, current operations", "Digital color photograph", "digital"),
    };

    /// <summary>
    /// Finds an era's definition, ignoring case; an unknown code throws <see cref="ArgumentException"/>.
    /// </summary>
    public static EraPersonaPortraitDefinition GetByEra(string eraCode)
    {
        return All.FirstOrDefault(d => string.Equals(d.EraCode, eraCode, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException(
                   $"Unknown era code '{eraCode}'. Known eras: {string.Join(", ", All.Select(d => d.EraCode))}.",
                   nameof(eraCode));
    }

    // Casey as the AI assistant's prompt describes it: named after Casey Jones, a warm,
    // approachable expert on railroading.
    private static EraPersonaPortraitDefinition Define(
        string eraCode, string eraDisplayName, string period, string medium, string styleClassifier) => new()
    {
        EraCode = eraCode,
        EraDisplayName = eraDisplayName,
        PersonaName = "Casey",
        MediumDescription = medium,
        AvatarStyleClassifier = styleClassifier,
        FluxPromptTemplate = $"Head-and-shoulders portrait of Casey, a warm, approachable railroad expert named after "
                             + $"Casey Jones, dressed as a railroader of the {eraDisplayName} ({period}). "
                             + $"{medium}, with clothing and railroad setting true to the period.",
        NegativePrompt = NegativePrompt,
    };
}
