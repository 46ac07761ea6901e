/*
 * Immutable record of one generated persona avatar for an era. It holds where the image is stored,
 * which model and prompt produced it, and when it was generated.
 */
namespace NorraTia.Application.DTOs.Casey;

/// <summary>
/// A generated persona avatar for an era.
/// </summary>
public sealed class EraPersonaAvatarDto
{
    public string EraCode { get; init; } = string.Empty;
    public string EraDisplayName { get; init; } = string.Empty;
    public string PersonaName { get; init; } = string.Empty;
    public string MediumDescription { get; init; } = string.Empty;
    public string AvatarStyleClassifier { get; init; } = string.Empty;
    public string BlobUri { get; init; } = string.Empty;
    public string GenerationModel { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an avatar need not belong to any organization.
    /// </summary>
    public Guid? OrganizationId { get; init; }
    public DateTime GeneratedAt { get; init; }
    public bool IsCurrent { get; init; }
}
