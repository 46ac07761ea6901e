namespace NorraTia.Infrastructure.Services.Casey;

/// <summary>
/// How Casey is portrayed in one era: the era, the portrait medium and the FLUX prompt.
/// </summary>
public sealed record EraPersonaPortraitDefinition
{
    public required string EraCode { get; init; }
    public required string EraDisplayName { get; init; }
    public required string PersonaName { get; init; }
    public required string MediumDescription { get; init; }
    public required string AvatarStyleClassifier { get; init; }
    public required string FluxPromptTemplate { get; init; }
    public string? NegativePrompt { get; init; }
}
