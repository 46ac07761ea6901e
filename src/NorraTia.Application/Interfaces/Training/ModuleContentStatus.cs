namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Content generation status for a module.
/// </summary>
public class ModuleContentStatus
{
    /// <summary>
    /// Module identifier.
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Certification identifier.
    /// </summary>
    public Guid CertificationId { get; set; }

    /// <summary>
    /// Certification name.
    /// </summary>
    public string CertificationName { get; set; } = string.Empty;

    /// <summary>
    /// Module code.
    /// </summary>
    public string ModuleCode { get; set; } = string.Empty;

    /// <summary>
    /// Module title.
    /// </summary>
    public string ModuleTitle { get; set; } = string.Empty;

    /// <summary>
    /// Whether training document exists.
    /// </summary>
    public bool HasDocument { get; set; }

    /// <summary>
    /// Whether video script exists.
    /// </summary>
    public bool HasVideoScript { get; set; }

    /// <summary>
    /// Whether image prompts exist.
    /// </summary>
    public bool HasImagePrompts { get; set; }

    /// <summary>
    /// Whether images have been generated for prompts.
    /// </summary>
    public bool HasGeneratedImages { get; set; }

    /// <summary>
    /// Count of image prompts without generated images.
    /// </summary>
    public int PendingImageCount { get; set; }

    /// <summary>
    /// When content was last generated.
    /// </summary>
    public DateTime? ContentGeneratedAt { get; set; }

    /// <summary>
    /// Hash of source content used for generation.
    /// </summary>
    public string? ContentGenerationHash { get; set; }

    /// <summary>
    /// Whether content needs regeneration (source changed).
    /// </summary>
    public bool NeedsRegeneration { get; set; }
}
