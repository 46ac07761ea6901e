/*
 * Generates one image from a FLUX deployment. GenerateAsync checks that the endpoint, key and
 * deployment name are all set and folds any negative prompt into the prompt text. It then posts a
 * JSON body to the deployment's images/generations path and decodes the first base64 image in the
 * answer. The result carries a content type derived from the requested format, the prompt actually
 * sent, the seed and how long the call took. The endpoint comes from the shared AI services
 * options and the deployment settings from the FLUX options.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Calls a FLUX deployment on Azure AI Foundry through its images/generations endpoint and
/// returns the decoded image. A failed call throws; nothing is generated locally.
/// </summary>
public class FluxImageGenerationClient : IFluxImageGenerationClient
{
    private readonly HttpClient _httpClient;
    private readonly string _endpoint;
    private readonly FluxImageGenerationOptions _options;
    private readonly string _apiKey;
    private readonly ILogger<FluxImageGenerationClient> _logger;

    public FluxImageGenerationClient(
        HttpClient httpClient,
        IOptions<AzureAiServicesOptions> aiServicesOptions,
        IOptions<FluxImageGenerationOptions> options,
        string apiKey,
        ILogger<FluxImageGenerationClient> logger)
    {
        _httpClient = httpClient;
        _endpoint = aiServicesOptions.Value.Endpoint;
        _options = options.Value;
        _apiKey = apiKey;
        _logger = logger;
    }

    public async Task<FluxImageGenerationResult> GenerateAsync(FluxImageGenerationRequest request, CancellationToken ct = default)
    {
        // All three settings are checked before any request is built, so a missing one fails at
        // once with a single message naming them.
        if (string.IsNullOrWhiteSpace(_endpoint)
            || string.IsNullOrWhiteSpace(_apiKey)
            || string.IsNullOrWhiteSpace(_options.DeploymentName))
        {
            throw new InvalidOperationException(
                "FLUX image generation is not configured: set AzureAiServices:Endpoint, the AI services key and FluxImageGeneration:DeploymentName.");
        }

        // FLUX takes no negative prompt, so what to leave out is stated in the prompt itself.
        var prompt = string.IsNullOrWhiteSpace(request.NegativePrompt)
            ? request.Prompt
            : $"{request.Prompt} Avoid: {request.NegativePrompt}.";
        // The deployment name and API version are escaped into the path and query, and a trailing
        // slash on the endpoint is trimmed.
        var url = $"{_endpoint.TrimEnd('/')}/openai/deployments/{Uri.EscapeDataString(_options.DeploymentName)}"
                  + $"/images/generations?api-version={Uri.EscapeDataString(_options.ApiVersion)}";

        // The body asks for exactly one image (n = 1) and carries the combined prompt: for
        // example, "Casey portrait" with the negative "text, logos" is sent as "Casey portrait
        // Avoid: text, logos.".
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new GenerationBody(prompt, 1, request.Size, request.Format, request.Seed)),
        };
        message.Headers.Add("api-key", _apiKey);

        // Elapsed is read only when the result is built, so the duration covers sending, reading
        // the body and decoding the image.
        var stopwatch = Stopwatch.StartNew();
        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogError("FLUX generation failed: {Status} {Error}", (int)response.StatusCode, error);
            throw new HttpRequestException(
                $"FLUX generation failed with {(int)response.StatusCode}: {error}", null, response.StatusCode);
        }

        var body = await response.Content.ReadFromJsonAsync<GenerationResponse>(ct).ConfigureAwait(false);
        // Only the first returned image is used; a missing body, a missing list or an empty base64
        // string all throw rather than return an empty result.
        var image = body?.Data?.FirstOrDefault()?.B64Json;
        if (string.IsNullOrEmpty(image))
        {
            throw new InvalidOperationException("FLUX generation returned no image.");
        }

        // The content type follows the requested format: "jpeg" or "jpg", in any case, gives
        // image/jpeg, otherwise image/png.
        return new FluxImageGenerationResult
        {
            ImageBytes = Convert.FromBase64String(image),
            ContentType = request.Format.Equals("jpeg", StringComparison.OrdinalIgnoreCase)
                          || request.Format.Equals("jpg", StringComparison.OrdinalIgnoreCase)
                ? "image/jpeg"
                : "image/png",
            Prompt = prompt,
            DeploymentName = _options.DeploymentName,
            Seed = request.Seed,
            GenerationDuration = stopwatch.Elapsed,
            GeneratedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The seed is omitted from the JSON when null rather than sent as null.
    /// </summary>
    private sealed record GenerationBody(
        [property: JsonPropertyName("prompt")] string Prompt,
        [property: JsonPropertyName("n")] int N,
        [property: JsonPropertyName("size")] string Size,
        [property: JsonPropertyName("output_format")] string OutputFormat,
        [property: JsonPropertyName("seed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Seed);

    private sealed class GenerationResponse
    {
        [JsonPropertyName("data")]
        public List<GeneratedImage>? Data { get; set; }
    }

    private sealed class GeneratedImage
    {
        [JsonPropertyName("b64_json")]
        public string? B64Json { get; set; }
    }
}
