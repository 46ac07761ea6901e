/*
 * Sends text as SSML to the regional text-to-speech endpoint and returns the audio bytes, and
 * posts a WAV stream to the regional short-audio recognizer and returns the recognized text. Both
 * paths build their URL from the configured region, which RequireRegion checks on every call. Both
 * go through SendAsync, which adds the subscription key and turns a failure status into a logged
 * HttpRequestException. One static HttpClient is shared by all instances.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.AzureAi;

/// <summary>
/// Calls the Azure Speech REST endpoints of the resource's region: text-to-speech
/// ({region}.tts.speech.microsoft.com) and short-audio speech-to-text
/// ({region}.stt.speech.microsoft.com, 16 kHz mono PCM WAV). A failed call throws.
/// </summary>
public class AzureSpeechClient : IAzureSpeechClient
{
    /// <summary>
    /// Shared by all instances; the key and other per-call headers go on each request message, so
    /// the client's default headers never change.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly AzureAiServicesOptions _options;
    private readonly string _apiKey;
    private readonly ILogger<AzureSpeechClient> _logger;

    public AzureSpeechClient(IOptions<AzureAiServicesOptions> options, string apiKey, ILogger<AzureSpeechClient> logger)
    {
        _options = options.Value;
        _apiKey = apiKey;
        _logger = logger;
    }

    public async Task<byte[]> SynthesizeSpeechAsync(string text, string voiceName, string outputFormat = "audio-24khz-48kbitrate-mono-mp3", CancellationToken ct = default)
    {
        // The voice name starts with its locale, e.g. en-US-JennyNeural.
        var locale = string.Join('-', voiceName.Split('-').Take(2));
        // Escaping turns characters such as <, & and quotes in the text and voice name into
        // entities, so they cannot break the SSML document.
        var ssml = $"<speak version='1.0' xml:lang='{locale}'><voice name='{SecurityElement.Escape(voiceName)}'>"
                   + $"{SecurityElement.Escape(text)}</voice></speak>";
        using var message = new HttpRequestMessage(HttpMethod.Post, $"https://{RequireRegion()}.tts.speech.microsoft.com/cognitiveservices/v1")
        {
            Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml"),
        };
        // Selects the audio encoding of the response; the default asks for 24 kHz mono MP3.
        message.Headers.Add("X-Microsoft-OutputFormat", outputFormat);
        message.Headers.UserAgent.Add(new ProductInfoHeaderValue("NorraTia", "1.0"));

        using var response = await SendAsync(message, "Speech synthesis", ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> TranscribeAsync(Stream audioStream, string language = "en-US", CancellationToken ct = default)
    {
        var url = $"https://{RequireRegion()}.stt.speech.microsoft.com/speech/recognition/conversation/cognitiveservices/v1"
                  + $"?language={Uri.EscapeDataString(language)}&format=simple";
        using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StreamContent(audioStream) };
        // Declares the body as 16 kHz PCM WAV, the form the short-audio endpoint is called with
        // here.
        message.Content.Headers.TryAddWithoutValidation("Content-Type", "audio/wav; codecs=audio/pcm; samplerate=16000");

        using var response = await SendAsync(message, "Speech recognition", ct).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync<RecognitionResult>(ct).ConfigureAwait(false);
        // A missing body or any status other than Success throws, so callers never receive an
        // empty success.
        if (result?.RecognitionStatus != "Success")
        {
            throw new InvalidOperationException($"Speech recognition returned {result?.RecognitionStatus ?? "nothing"}.");
        }
        // A successful result with no DisplayText yields an empty string rather than null.
        return result.DisplayText ?? string.Empty;
    }

    /// <summary>
    /// Checked when a request is built, not in the constructor, so a missing region fails only when
    /// Speech is used.
    /// </summary>
    private string RequireRegion() => string.IsNullOrWhiteSpace(_options.Region)
        ? throw new InvalidOperationException("Azure Speech is not configured: set AzureAiServices:Region.")
        : _options.Region;

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, string what, CancellationToken ct)
    {
        // The key is added here, so both request paths send it.
        message.Headers.Add("Ocp-Apim-Subscription-Key", _apiKey);
        var response = await Http.SendAsync(message, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;

        // The error body is read before the response is disposed, so it can be logged and included
        // in the exception.
        var error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        _logger.LogError("{What} failed: {Status} {Error}", what, (int)response.StatusCode, error);
        response.Dispose();
        // The status code is carried on the exception, so callers can react to it without parsing
        // the message.
        throw new HttpRequestException($"{what} failed with {(int)response.StatusCode}: {error}", null, response.StatusCode);
    }

    /// <summary>
    /// Only the two fields used above are bound from the recognition JSON; other fields are
    /// ignored.
    /// </summary>
    private sealed class RecognitionResult
    {
        public string? RecognitionStatus { get; set; }
        public string? DisplayText { get; set; }
    }
}
