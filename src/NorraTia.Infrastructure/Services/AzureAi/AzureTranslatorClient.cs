/*
 * Translates text through the Translator REST API. TranslateBatchAsync sends one POST per call,
 * with the source and target languages in the query string, the key and any configured region in
 * headers, and the texts as a JSON array. It then turns each returned result into the text of its
 * first translation. TranslateAsync sends a single text as a one-item batch and takes the first
 * entry. All instances share one static HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Calls the Azure Translator v3 REST endpoint (/translate) with the AI services resource key and
/// region. A failed call throws.
/// </summary>
public class AzureTranslatorClient : IAzureTranslatorClient
{
    private static readonly HttpClient Http = new();
    private readonly AzureAiServicesOptions _options;
    private readonly string _apiKey;
    private readonly ILogger<AzureTranslatorClient> _logger;

    public AzureTranslatorClient(IOptions<AzureAiServicesOptions> options, string apiKey, ILogger<AzureTranslatorClient> logger)
    {
        _options = options.Value;
        _apiKey = apiKey;
        _logger = logger;
    }

    public async Task<string> TranslateAsync(string text, string fromLang, string toLang, CancellationToken ct = default) =>
        (await TranslateBatchAsync([text], fromLang, toLang, ct))[0];

    public async Task<IReadOnlyList<string>> TranslateBatchAsync(IEnumerable<string> texts, string fromLang, string toLang, CancellationToken ct = default)
    {
        // A trailing slash on the endpoint is trimmed so the path joins with exactly one slash,
        // and the language codes are escaped because they go into the query string.
        var url = $"{_options.TranslatorEndpoint.TrimEnd('/')}/translate?api-version=3.0"
                  + $"&from={Uri.EscapeDataString(fromLang)}&to={Uri.EscapeDataString(toLang)}";
        // The body is a JSON array with one object per text, each holding a single "Text"
        // property; the input sequence is enumerated once, here.
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(texts.Select(t => new TextItem(t)).ToList()),
        };
        message.Headers.Add("Ocp-Apim-Subscription-Key", _apiKey);
        // A blank region leaves this header out entirely.
        if (!string.IsNullOrWhiteSpace(_options.Region))
            message.Headers.Add("Ocp-Apim-Subscription-Region", _options.Region);

        using var response = await Http.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogError("Translator call failed: {Status} {Error}", (int)response.StatusCode, error);
            throw new HttpRequestException($"Translator call failed with {(int)response.StatusCode}: {error}", null, response.StatusCode);
        }

        // A null JSON body becomes an empty list. Each result maps to its first translation's
        // text, or to an empty string when it has none, so the output has one entry per result in
        // the order received.
        var results = await response.Content.ReadFromJsonAsync<List<TranslationResult>>(ct).ConfigureAwait(false) ?? [];
        return results.Select(r => r.Translations.FirstOrDefault()?.Text ?? string.Empty).ToList();
    }

    private sealed record TextItem([property: JsonPropertyName("Text")] string Text);

    private sealed class TranslationResult
    {
        [JsonPropertyName("translations")]
        public List<Translation> Translations { get; set; } = [];
    }

    private sealed class Translation
    {
        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;
    }
}
