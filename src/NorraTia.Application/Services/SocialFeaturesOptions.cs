namespace NorraTia.Application.Services;

/// <summary>
/// Configuration options for social features.
/// </summary>
public class SocialFeaturesOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "SocialFeatures";

    public ExternalVideoOptions ExternalVideo { get; set; } = new();
}

/// <summary>
/// External video links; only the providers listed (e.g. "YouTube", "Vimeo") are accepted.
/// </summary>
public class ExternalVideoOptions
{
    public string[]? AllowedProviders { get; set; }
}
