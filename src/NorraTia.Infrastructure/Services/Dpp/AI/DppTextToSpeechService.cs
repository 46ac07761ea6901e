/*
 * Turns plain text or caller-written SSML into audio through Azure Speech or Google Cloud
 * Text-to-Speech, stores the audio as an asset and records the work as a generation job. Each
 * generate method creates and saves a job, marks it started, and dispatches on the request's
 * provider to a private method that builds the HTTP request and returns raw audio bytes. It then
 * uploads those bytes through the asset storage service, adds a result row linked to the asset and
 * completes the job. Exceptions raised after the job is first saved are recorded on the job and
 * logged rather than rethrown, so callers read the outcome from the returned job. Voice listing
 * queries the chosen provider and maps its answer to TtsVoice items. Configuration values are read
 * on each call.
 */
using NorraTia.Application.DTOs.Dpp;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.AI;

/// <summary>
/// DPP Text-to-Speech service implementation.
/// </summary>
public class DppTextToSpeechService : IDppTextToSpeechService
{
    /// <summary>
    /// Jobs and results are tracked on this context and saved in several steps per request, so the
    /// stored job reflects progress before the external calls finish.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IDppAssetStorageService _assetStorage;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DppTextToSpeechService> _logger;

    public DppTextToSpeechService(
        TenantDbContext dbContext,
        IDppAssetStorageService assetStorage,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppTextToSpeechService> logger)
    {
        _dbContext = dbContext;
        _assetStorage = assetStorage;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The job is saved three times: when created, when started, and at the end with either the
    /// completed state plus its result row or the failure message. The method returns the job in
    /// both outcomes.
    /// </summary>
    public async Task<DppGenerationJob> GenerateSpeechAsync(
        TextToSpeechRequest request,
        CancellationToken ct = default)
    {
        // Text must not be null, and this runs before the try block, so an exception here reaches
        // the caller with no job saved. The label keeps at most the first 50 characters and always
        // appends an ellipsis, e.g. "Hello world!" (12 characters) gives "TTS: Hello world!...".
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.TextToSpeech,
            request.Provider,
            $"TTS: {request.Text[..Math.Min(50, request.Text.Length)]}...",
            variationCount: 1);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            // Only GoogleCloud and AzureSpeech are handled; any other provider throws
            // NotSupportedException, which the catch below turns into a failed job.
            byte[] audioData = request.Provider switch
            {
                DppGenerationProvider.GoogleCloud => await GenerateWithGoogleTtsAsync(request, ct),
                DppGenerationProvider.AzureSpeech => await GenerateWithAzureSpeechAsync(request, ct),
                _ => throw new NotSupportedException($"Provider {request.Provider} not supported for TTS")
            };

            // Unrecognized formats fall back to MP3 here and in both provider format mappings, so
            // MIME type, extension and requested encoding stay consistent.
            var mimeType = GetMimeType(request.AudioFormat);
            var extension = GetFileExtension(request.AudioFormat);

            // Upload audio
            using var stream = new MemoryStream(audioData);
            // The "N" format writes the GUID as 32 hex digits without hyphens, giving names such
            // as tts_<32 hex digits>.mp3 that are unique per call.
            var asset = await _assetStorage.UploadAsync(
                stream,
                $"tts_{Guid.NewGuid():N}.{extension}",
                DppAssetType.Audio,
                request.OrganizationId,
                DppAssetCategory.AiGenerated,
                ct);

            var result = DppGenerationResult.Create(job.Id, asset.BlobUrl, mimeType, 0);
            // Links the result to the stored asset's id in addition to the blob URL passed when it
            // was created.
            result.LinkAsset(asset.Id);
            _dbContext.Set<DppGenerationResult>().Add(result);

            // The completed state and the new result row are persisted by the single save after
            // the try/catch.
            job.Complete();
            
            _logger.LogInformation("Generated TTS audio {AssetId} for job {JobId}",
                asset.Id, job.Id);
        }
        catch (Exception ex)
        {
            // Only the message is kept on the job; the full exception, including upload failures
            // and unsupported providers, goes to the log.
            job.Fail(ex.Message);
            _logger.LogError(ex, "TTS generation failed for job {JobId}", job.Id);
        }

        await _dbContext.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// Follows the same job lifecycle as GenerateSpeechAsync, but the caller's SSML is sent
    /// unchanged, so no escaping or prosody building happens here; malformed SSML surfaces as a
    /// provider error recorded on the job.
    /// </summary>
    public async Task<DppGenerationJob> GenerateSpeechFromSsmlAsync(
        SsmlSpeechRequest request,
        CancellationToken ct = default)
    {
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.TextToSpeech,
            request.Provider,
            "TTS from SSML",
            variationCount: 1);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            byte[] audioData = request.Provider switch
            {
                DppGenerationProvider.GoogleCloud => await GenerateSsmlWithGoogleTtsAsync(request, ct),
                DppGenerationProvider.AzureSpeech => await GenerateSsmlWithAzureSpeechAsync(request, ct),
                _ => throw new NotSupportedException($"Provider {request.Provider} not supported for SSML TTS")
            };

            var mimeType = GetMimeType(request.AudioFormat);
            var extension = GetFileExtension(request.AudioFormat);

            using var stream = new MemoryStream(audioData);
            var asset = await _assetStorage.UploadAsync(
                stream,
                $"tts_ssml_{Guid.NewGuid():N}.{extension}",
                DppAssetType.Audio,
                request.OrganizationId,
                DppAssetCategory.AiGenerated,
                ct);

            var result = DppGenerationResult.Create(job.Id, asset.BlobUrl, mimeType, 0);
            result.LinkAsset(asset.Id);
            _dbContext.Set<DppGenerationResult>().Add(result);

            job.Complete();
            
            _logger.LogInformation("Generated SSML TTS audio {AssetId} for job {JobId}",
                asset.Id, job.Id);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            _logger.LogError(ex, "SSML TTS generation failed for job {JobId}", job.Id);
        }

        await _dbContext.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// Providers other than the two supported ones yield an empty list rather than an exception.
    /// The helpers also return empty lists when no key is configured or the HTTP status is not a
    /// success, but a response body of the wrong shape can still throw.
    /// </summary>
    public async Task<List<TtsVoice>> GetVoicesAsync(
        DppGenerationProvider provider,
        string? languageCode = null,
        CancellationToken ct = default)
    {
        return provider switch
        {
            DppGenerationProvider.GoogleCloud => await GetGoogleVoicesAsync(languageCode, ct),
            DppGenerationProvider.AzureSpeech => await GetAzureVoicesAsync(languageCode, ct),
            _ => new List<TtsVoice>()
        };
    }

    /// <summary>
    /// Loads the job with its Results collection eagerly; returns null when no job has that id.
    /// </summary>
    public async Task<DppGenerationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppGenerationJob>()
            .Include(j => j.Results)
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
    }

    #region Azure Speech

    private async Task<byte[]> GenerateWithAzureSpeechAsync(
        TextToSpeechRequest request,
        CancellationToken ct)
    {
        // Endpoint and key are required and throw InvalidOperationException when absent, which the
        // public method records as a failed job; the region falls back to eastus.
        var endpoint = _configuration["AzureSpeech:Endpoint"]
            ?? throw new InvalidOperationException("Azure Speech endpoint not configured");
        var apiKey = _configuration["AzureSpeech:ApiKey"]
            ?? throw new InvalidOperationException("Azure Speech API key not configured");
        var region = _configuration["AzureSpeech:Region"] ?? "eastus";

        // Builds the SSML document from the plain text and prosody settings before the shared HTTP
        // call.
        var ssml = BuildAzureSsml(request);
        return await CallAzureSpeechApiAsync(endpoint, apiKey, region, ssml, request.AudioFormat, ct);
    }

    private async Task<byte[]> GenerateSsmlWithAzureSpeechAsync(
        SsmlSpeechRequest request,
        CancellationToken ct)
    {
        var endpoint = _configuration["AzureSpeech:Endpoint"]
            ?? throw new InvalidOperationException("Azure Speech endpoint not configured");
        var apiKey = _configuration["AzureSpeech:ApiKey"]
            ?? throw new InvalidOperationException("Azure Speech API key not configured");
        var region = _configuration["AzureSpeech:Region"] ?? "eastus";

        return await CallAzureSpeechApiAsync(endpoint, apiKey, region, request.Ssml, request.AudioFormat, ct);
    }

    /// <summary>
    /// Adds the key and output-format headers to the client returned by the factory, posts the SSML
    /// and returns the response body bytes as the audio.
    /// </summary>
    private async Task<byte[]> CallAzureSpeechApiAsync(
        string endpoint,
        string apiKey,
        string region,
        string ssml,
        TtsAudioFormat format,
        CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient("AzureSpeech");
        client.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", apiKey);
        client.DefaultRequestHeaders.Add("X-Microsoft-OutputFormat", GetAzureOutputFormat(format));

        var content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml");

        // Use regional endpoint
        var ttsEndpoint = endpoint.Contains("cognitiveservices")
            ? $"{endpoint}/cognitiveservices/v1"
            : $"https://{region}.tts.speech.microsoft.com/cognitiveservices/v1";

        var response = await client.PostAsync(ttsEndpoint, content, ct);
        // A non-success status throws HttpRequestException, which the public method stores as the
        // job's failure message.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Prosody attributes are emitted only for values that differ from neutral (rate 1.0, pitch 0,
    /// volume 0), and the prosody element is left out when none differ. Example: rate 1.25, pitch
    /// -3, volume 0 gives &lt;prosody rate="1.25" pitch="-3%"&gt;escaped text&lt;/prosody&gt;. Only
    /// the text is XML-escaped before insertion.
    /// </summary>
    private string BuildAzureSsml(TextToSpeechRequest request)
    {
        var prosodyAttrs = "";
        if (request.SpeakingRate != 1.0)
            prosodyAttrs += $" rate=\"{request.SpeakingRate:F2}\"";
        if (request.Pitch != 0)
            prosodyAttrs += $" pitch=\"{request.Pitch:+0;-0}%\"";
        if (request.VolumeGainDb != 0)
            prosodyAttrs += $" volume=\"{request.VolumeGainDb:+0;-0}dB\"";

        var content = !string.IsNullOrEmpty(prosodyAttrs)
            ? $"<prosody{prosodyAttrs}>{EscapeXml(request.Text)}</prosody>"
            : EscapeXml(request.Text);

        return $@"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{request.LanguageCode}'>
    <voice name='{request.VoiceId}'>
        {content}
    </voice>
</speak>";
    }

    /// <summary>
    /// Unlike generation, a missing key returns an empty list instead of throwing. The configured
    /// endpoint is not used here; the list URL is always built from the region.
    /// </summary>
    private async Task<List<TtsVoice>> GetAzureVoicesAsync(
        string? languageCode,
        CancellationToken ct)
    {
        var apiKey = _configuration["AzureSpeech:ApiKey"];
        var region = _configuration["AzureSpeech:Region"] ?? "eastus";
        if (string.IsNullOrEmpty(apiKey)) return new List<TtsVoice>();

        var client = _httpClientFactory.CreateClient("AzureSpeech");
        client.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", apiKey);
        var url = $"https://{region}.tts.speech.microsoft.com/cognitiveservices/voices/list";
        var response = await client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) return new List<TtsVoice>();

        var result = await response.Content.ReadFromJsonAsync<List<AzureVoiceResponse>>(ct) ?? new();
        // Filtering is a case-insensitive prefix match on the locale, so "en" keeps en-US and
        // en-GB. A VoiceType containing "Neural" maps to Neural, or to MultilingualNeural when it
        // also contains "Multilingual"; anything else becomes Standard.
        return result
            .Where(v => string.IsNullOrEmpty(languageCode) || v.Locale.StartsWith(languageCode, StringComparison.OrdinalIgnoreCase))
            .Select(v => new TtsVoice
            {
                Id = v.ShortName,
                Name = v.ShortName,
                DisplayName = v.DisplayName,
                LanguageCode = v.Locale,
                LanguageName = v.LocaleName,
                Gender = ParseGender(v.Gender),
                VoiceType = v.VoiceType.Contains("Neural", StringComparison.OrdinalIgnoreCase)
                    ? v.VoiceType.Contains("Multilingual", StringComparison.OrdinalIgnoreCase)
                        ? TtsVoiceType.MultilingualNeural
                        : TtsVoiceType.Neural
                    : TtsVoiceType.Standard,
                SampleAudioUrl = v.SampleRateHertz > 0 ? null : null,
                Provider = DppGenerationProvider.AzureSpeech
            })
            .ToList();
    }

    /// <summary>
    /// Gives the value for the output-format header. Every choice is 24 kHz mono, and unknown
    /// formats get the MP3 value.
    /// </summary>
    private static string GetAzureOutputFormat(TtsAudioFormat format) => format switch
    {
        TtsAudioFormat.Mp3 => "audio-24khz-160kbitrate-mono-mp3",
        TtsAudioFormat.Wav => "riff-24khz-16bit-mono-pcm",
        TtsAudioFormat.OggOpus => "ogg-24khz-16bit-mono-opus",
        TtsAudioFormat.WebmOpus => "webm-24khz-16bit-mono-opus",
        _ => "audio-24khz-160kbitrate-mono-mp3"
    };

    #endregion

    #region Google Cloud TTS

    /// <summary>
    /// The key comes from Google:TtsApiKey, then Google:ApiKey, and the method throws when both are
    /// null; it is sent as a query parameter. Rate, pitch and volume pass through unchanged, and
    /// the gender hint comes from the voice id suffix. The audio arrives base64-encoded in
    /// audioContent; if that property is missing, GetProperty throws, and the job fails.
    /// </summary>
    private async Task<byte[]> GenerateWithGoogleTtsAsync(
        TextToSpeechRequest request,
        CancellationToken ct)
    {
        var apiKey = _configuration["Google:TtsApiKey"] 
            ?? _configuration["Google:ApiKey"]
            ?? throw new InvalidOperationException("Google TTS API key not configured");

        var client = _httpClientFactory.CreateClient("Google");
        // The sample rate is fixed at 24000 Hz whatever encoding is requested.
        var payload = new
        {
            input = new { text = request.Text },
            voice = new
            {
                languageCode = request.LanguageCode,
                name = request.VoiceId,
                ssmlGender = GetGoogleGender(request.VoiceId)
            },
            audioConfig = new
            {
                audioEncoding = GetGoogleAudioEncoding(request.AudioFormat),
                speakingRate = request.SpeakingRate,
                pitch = request.Pitch,
                volumeGainDb = request.VolumeGainDb,
                sampleRateHertz = 24000
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var url = $"https://texttospeech.googleapis.com/v1/text:synthesize?key={apiKey}";

        var response = await client.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var audioContent = result.GetProperty("audioContent").GetString()!;
        return Convert.FromBase64String(audioContent);
    }

    /// <summary>
    /// Sends the SSML as input.ssml with the fixed language code en-US, no voice name and no rate,
    /// pitch or volume settings, so those controls have to be written inside the SSML itself.
    /// </summary>
    private async Task<byte[]> GenerateSsmlWithGoogleTtsAsync(
        SsmlSpeechRequest request,
        CancellationToken ct)
    {
        var apiKey = _configuration["Google:TtsApiKey"] 
            ?? _configuration["Google:ApiKey"]
            ?? throw new InvalidOperationException("Google TTS API key not configured");

        var client = _httpClientFactory.CreateClient("Google");
        var payload = new
        {
            input = new { ssml = request.Ssml },
            voice = new
            {
                languageCode = "en-US"
            },
            audioConfig = new
            {
                audioEncoding = GetGoogleAudioEncoding(request.AudioFormat),
                sampleRateHertz = 24000
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var url = $"https://texttospeech.googleapis.com/v1/text:synthesize?key={apiKey}";

        var response = await client.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var audioContent = result.GetProperty("audioContent").GetString()!;
        return Convert.FromBase64String(audioContent);
    }

    /// <summary>
    /// The optional language code is added as a query parameter, so this listing is filtered by the
    /// service rather than locally as in the Azure listing. Each voice is expanded into one
    /// TtsVoice per language code it lists, so a voice with two codes appears twice with the same
    /// Id.
    /// </summary>
    private async Task<List<TtsVoice>> GetGoogleVoicesAsync(
        string? languageCode,
        CancellationToken ct)
    {
        var apiKey = _configuration["Google:TtsApiKey"] ?? _configuration["Google:ApiKey"];
        if (string.IsNullOrEmpty(apiKey)) return new List<TtsVoice>();

        var client = _httpClientFactory.CreateClient("Google");
        var url = $"https://texttospeech.googleapis.com/v1/voices?key={apiKey}";
        if (!string.IsNullOrEmpty(languageCode))
            url += $"&languageCode={languageCode}";

        var response = await client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) return new List<TtsVoice>();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var voices = new List<TtsVoice>();

        if (result.TryGetProperty("voices", out var voicesArray))
        {
            foreach (var voice in voicesArray.EnumerateArray())
            {
                // A missing name or languageCodes property throws KeyNotFoundException out of
                // GetVoicesAsync; a missing ssmlGender defaults to NEUTRAL.
                var name = voice.GetProperty("name").GetString() ?? "";
                var languages = voice.GetProperty("languageCodes").EnumerateArray()
                    .Select(lc => lc.GetString()).ToList();
                var gender = voice.TryGetProperty("ssmlGender", out var g) ? g.GetString() : "NEUTRAL";

                foreach (var lang in languages)
                {
                    // DisplayName swaps hyphens for spaces, e.g. en-US-Wavenet-A becomes "en US
                    // Wavenet A". Names containing Wavenet or Neural are classed as Neural and
                    // names containing Studio as Studio, checked in that order; all others are
                    // Standard. LanguageName holds the code itself, with fallbacks only for a null
                    // code.
                    voices.Add(new TtsVoice
                    {
                        Id = name,
                        Name = name,
                        DisplayName = name.Replace("-", " "),
                        LanguageCode = lang ?? "en-US",
                        LanguageName = lang ?? "English (US)",
                        Gender = ParseGender(gender ?? "NEUTRAL"),
                        VoiceType = name.Contains("Wavenet", StringComparison.OrdinalIgnoreCase) ? TtsVoiceType.Neural :
                                    name.Contains("Neural", StringComparison.OrdinalIgnoreCase) ? TtsVoiceType.Neural :
                                    name.Contains("Studio", StringComparison.OrdinalIgnoreCase) ? TtsVoiceType.Studio : TtsVoiceType.Standard,
                        Provider = DppGenerationProvider.GoogleCloud
                    });
                }
            }
        }

        return voices;
    }

    /// <summary>
    /// Gives the audioEncoding value for the request body. WAV is requested as LINEAR16, and
    /// unknown formats as MP3.
    /// </summary>
    private static string GetGoogleAudioEncoding(TtsAudioFormat format) => format switch
    {
        TtsAudioFormat.Mp3 => "MP3",
        TtsAudioFormat.Wav => "LINEAR16",
        TtsAudioFormat.OggOpus => "OGG_OPUS",
        TtsAudioFormat.WebmOpus => "WEBM_OPUS",
        _ => "MP3"
    };

    /// <summary>
    /// Only the final hyphen and letter are checked, case-insensitively: en-US-Wavenet-C gives
    /// FEMALE and en-US-Wavenet-d gives MALE. The voice id must not be null.
    /// </summary>
    private static string GetGoogleGender(string voiceId)
    {
        // An id ending in none of these letters returns NEUTRAL.
        if (voiceId.EndsWith("-A", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-C", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-E", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-G", StringComparison.OrdinalIgnoreCase))
            return "FEMALE";
        if (voiceId.EndsWith("-B", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-D", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-F", StringComparison.OrdinalIgnoreCase) ||
            voiceId.EndsWith("-H", StringComparison.OrdinalIgnoreCase))
            return "MALE";
        return "NEUTRAL";
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Matching ignores case. Null or any other value maps to Unspecified.
    /// </summary>
    private static TtsVoiceGender ParseGender(string? gender) => gender?.ToUpperInvariant() switch
    {
        "MALE" => TtsVoiceGender.Male,
        "FEMALE" => TtsVoiceGender.Female,
        "NEUTRAL" => TtsVoiceGender.Neutral,
        _ => TtsVoiceGender.Unspecified
    };

    /// <summary>
    /// Sets the MIME type stored on the result row. Unknown formats map to audio/mpeg to match the
    /// MP3 fallbacks elsewhere.
    /// </summary>
    private static string GetMimeType(TtsAudioFormat format) => format switch
    {
        TtsAudioFormat.Mp3 => "audio/mpeg",
        TtsAudioFormat.Wav => "audio/wav",
        TtsAudioFormat.OggOpus => "audio/ogg",
        TtsAudioFormat.WebmOpus => "audio/webm",
        _ => "audio/mpeg"
    };

    /// <summary>
    /// Names the uploaded file, with the same MP3 fallback as the MIME type.
    /// </summary>
    private static string GetFileExtension(TtsAudioFormat format) => format switch
    {
        TtsAudioFormat.Mp3 => "mp3",
        TtsAudioFormat.Wav => "wav",
        TtsAudioFormat.OggOpus => "ogg",
        TtsAudioFormat.WebmOpus => "webm",
        _ => "mp3"
    };

    /// <summary>
    /// The ampersand is replaced first so the entities made by later replacements are not escaped
    /// twice. For example, a&lt;b &amp; c becomes a&amp;lt;b &amp;amp; c; replacing &amp; later
    /// would instead turn &amp;lt; into &amp;amp;lt;.
    /// </summary>
    private static string EscapeXml(string text) =>
        text.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");

    /// <summary>
    /// Mirrors one element of the voice-list JSON array. ReadFromJsonAsync uses web defaults, so
    /// property names bind regardless of case, and absent string fields stay empty rather than
    /// null.
    /// </summary>
    private class AzureVoiceResponse
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string LocalName { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;
        public string LocaleName { get; set; } = string.Empty;
        public string VoiceType { get; set; } = string.Empty;
        public int SampleRateHertz { get; set; }
    }

    #endregion
}
