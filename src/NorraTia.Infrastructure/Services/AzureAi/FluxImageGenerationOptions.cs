namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Settings of the FLUX image-generation deployment on Azure AI Foundry, bound from the
/// "FluxImageGeneration" configuration section; the resource's address and key are those of
/// <see cref="AzureAiServicesOptions"/>.
/// </summary>
public class FluxImageGenerationOptions
{
    /// <summary>
    /// Name of the FLUX model deployment; recorded as the generation model of each image.
    /// </summary>
    public string DeploymentName { get; set; } = string.Empty;

    public string ApiVersion { get; set; } = "2025-04-01-preview";

    /// <summary>
    /// Blob container the Casey avatars are uploaded to; blank means "casey-avatars".
    /// </summary>
    public string AvatarContainerName { get; set; } = "casey-avatars";
}
