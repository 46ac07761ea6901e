namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Settings of the FLUX image-generation deployment on Azure AI Foundry, bound from the
/// "FluxImageGeneration" configuration section.
/// </summary>
public class FluxImageGenerationOptions
{
    /// <summary>
    /// Base address of the Azure AI services resource, e.g. https://{resource}.services.ai.azure.com.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Key of the Azure AI services resource; sent as the api-key header.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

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
