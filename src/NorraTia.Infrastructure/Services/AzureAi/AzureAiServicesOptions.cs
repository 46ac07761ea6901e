namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Settings of the Azure AI services resource that Translator, Speech and the FLUX image
/// deployment share, bound from the "AzureAiServices" configuration section. The key is not
/// kept here: it is resolved from AzureAiServices:ApiKey or AzureOpenAI:ApiKey.
/// </summary>
public class AzureAiServicesOptions
{
    /// <summary>
    /// Base address of the resource, e.g. https://{resource}.services.ai.azure.com (FLUX deployments).
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Azure region of the resource, e.g. eastus; names the Speech hosts and is sent to Translator.
    /// </summary>
    public string Region { get; set; } = string.Empty;

    public string TranslatorEndpoint { get; set; } = "https://api.cognitive.microsofttranslator.com";
}
