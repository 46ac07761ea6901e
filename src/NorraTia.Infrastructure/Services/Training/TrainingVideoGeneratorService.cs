/*
 * Turns a certification module's stored video script into generated clips by calling the Vertex AI
 * Veo long-running prediction endpoints, with one request per scene. GenerateModuleVideoAsync
 * loads the module, deserializes its script and builds a text prompt per scene with
 * BuildVideoPromptFromScene. It hands each prompt to GenerateVideoSegmentAsync, which starts an
 * operation through StartVideoGenerationAsync and polls GetVideoFromOperationAsync until the
 * operation reports done or the attempts run out. Links from completed segments are serialized as
 * a JSON array and saved back on the module through the shared TenantDbContext. Most failures
 * become result objects with an error message instead of exceptions.
 * GenerateCertificationVideosAsync repeats the module flow for a whole certification, and
 * GetVideoStatusAsync reports whether each active module has a script and a video.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces.Training;
using NorraTia.Infrastructure.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Veo (Vertex AI) implementation of IVeoVideoService
/// Generates professional training videos using Google's Vertex AI Veo models
///
/// NOTE: Disabled by default. Set Gemini:EnableVideoGeneration=true when:
/// - Gemini:VertexProjectId is configured
/// - Google application default credentials are available
/// </summary>
public class TrainingVideoGeneratorService : IVeoVideoService
{
    /// <summary>
    /// The module loaded in GenerateModuleVideoAsync is changed through SetVideoContent and then
    /// saved with this same instance's SaveChangesAsync.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TrainingVideoGeneratorService> _logger;
    /// <summary>
    /// A new named client is created for each start and poll request, and it is disposed when that
    /// request method returns.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    private const int MaxPollAttempts = 60; // 10 minutes max
    /// <summary>
    /// Each attempt waits this long before it polls, so the waits add up to 60 × 10 = 600 seconds
    /// before a timeout is reported.
    /// </summary>
    private const int PollIntervalSeconds = 10;

    public TrainingVideoGeneratorService(
        TenantDbContext context,
        IConfiguration configuration,
        ILogger<TrainingVideoGeneratorService> logger,
        IHttpClientFactory httpClientFactory)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Returns a result instead of throwing when the module is missing or soft-deleted, when the
    /// script is missing or has no scenes, and for any exception inside the try block. Success is
    /// true when at least one scene produced a video.
    /// </summary>
    public async Task<VideoGenerationResult> GenerateModuleVideoAsync(Guid moduleId, CancellationToken ct = default)
    {
        // Modules with DeletedAt set count as not found. IsActive is not checked here, unlike in
        // GenerateCertificationVideosAsync.
        var module = await _context.CertificationModules
            .Include(m => m.CertificationDefinition)
            .FirstOrDefaultAsync(m => m.Id == moduleId && m.DeletedAt == null, ct);

        if (module == null)
        {
            return new VideoGenerationResult
            {
                ModuleId = moduleId,
                Success = false,
                ErrorMessage = "Module not found"
            };
        }

        var result = new VideoGenerationResult
        {
            ModuleId = module.Id,
            ModuleCode = module.ModuleCode,
            ModuleTitle = module.Title
        };

        try
        {
            if (string.IsNullOrEmpty(module.VideoScriptJson))
            {
                result.Success = false;
                result.ErrorMessage = "Module has no video script. Generate content first.";
                return result;
            }

            // Uses the default System.Text.Json options, so JSON property names must match the
            // casing of VideoScriptData. Malformed JSON throws and is reported through the catch
            // below, and a literal null gives a null script, which the next check rejects.
            var videoScript = JsonSerializer.Deserialize<VideoScriptData>(module.VideoScriptJson);
            if (videoScript?.Scenes == null || videoScript.Scenes.Count == 0)
            {
                result.Success = false;
                result.ErrorMessage = "Video script has no scenes defined.";
                return result;
            }

            _logger.LogInformation("Generating video for module {ModuleCode} with {SceneCount} scenes",
                module.ModuleCode, videoScript.Scenes.Count);

            // Get character settings from script or use defaults
            var charSettings = videoScript.CharacterSettings ?? new CharacterSettings();

            // Build Veo generation options
            var options = new VideoGenerationOptions
            {
                AspectRatio = "16:9",
                Resolution = charSettings.Resolution ?? "1080p",
                MaxDurationSeconds = charSettings.DurationSeconds > 0 ? charSettings.DurationSeconds : 6,
                NegativePrompt = charSettings.NegativePrompt
            };

            // Generate video for each scene
            foreach (var scene in videoScript.Scenes)
            {
                // A cancellation thrown here is caught by the catch block below and stored in
                // ErrorMessage, so the caller gets a failed result instead of an exception.
                ct.ThrowIfCancellationRequested();

                // Build prompt from scene description and character settings
                var prompt = BuildVideoPromptFromScene(scene, module.CertificationDefinition?.Name ?? "Training", charSettings);

                _logger.LogInformation("Generating video segment {Index}: {Title}", scene.Index, scene.Title);

                // Segments run one after another, and each one waits for its own operation to
                // finish or time out. A failed segment is still added, and the loop moves on to
                // the next scene.
                var segment = await GenerateVideoSegmentAsync(prompt, options, ct);
                // Copies the scene's own Index, not the loop position, so SegmentIndex follows the
                // script even when indexes skip or repeat.
                segment.SegmentIndex = scene.Index;
                result.Segments.Add(segment);

                if (segment.Status == VideoOperationStatus.Failed)
                {
                    _logger.LogWarning("Segment {Index} failed: {Error}", scene.Index, segment.ErrorMessage);
                }
            }

            // Only Completed segments count. Partial success still sets Success to true and leaves
            // ErrorMessage empty, and the per-scene errors stay on the failed segments.
            var successfulSegments = result.Segments.Where(s => s.Status == VideoOperationStatus.Completed).ToList();
            result.Success = successfulSegments.Count > 0;
            // Each segment's DurationSeconds is the requested length, not a measured one. Three
            // completed segments at the default 6 seconds give 18.
            result.TotalDurationSeconds = successfulSegments.Sum(s => s.DurationSeconds);
            result.GeneratedAt = DateTime.UtcNow;

            // Nothing is written when no scene succeeded, so existing video content on the module
            // is kept. Saving comes after the loop, so an exception during any scene leaves the
            // module unchanged.
            if (successfulSegments.Count > 0)
            {
                // VideoUri is non-empty for every Completed segment, because
                // GenerateVideoSegmentAsync sets Completed only after that check. The values may
                // be storage URIs or large data URIs.
                var videoUrls = successfulSegments.Select(s => s.VideoUri!).ToList();
                module.SetVideoContent(JsonSerializer.Serialize(videoUrls));
                await _context.SaveChangesAsync(ct);
            }

            _logger.LogInformation("Video generation complete for {ModuleCode}: {Success}/{Total} segments, {Duration}s total",
                module.ModuleCode, successfulSegments.Count, result.Segments.Count, result.TotalDurationSeconds);
        }
        catch (Exception ex)
        {
            // module cannot be null here, because the not-found return happens before the try
            // block.
            _logger.LogError(ex, "Failed to generate video for module {ModuleCode}", module.ModuleCode);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Handles the matching modules one at a time in SequenceOrder. GenerateModuleVideoAsync
    /// reloads each module, and a failed module does not stop the later ones. Modules without a
    /// script are filtered out here, so they get no result entry at all.
    /// </summary>
    public async Task<List<VideoGenerationResult>> GenerateCertificationVideosAsync(Guid certificationId, CancellationToken ct = default)
    {
        var modules = await _context.CertificationModules
            .Include(m => m.CertificationDefinition)
            .Where(m => m.CertificationDefinitionId == certificationId &&
                       m.DeletedAt == null &&
                       m.IsActive &&
                       !string.IsNullOrEmpty(m.VideoScriptJson))
            .OrderBy(m => m.SequenceOrder)
            .ToListAsync(ct);

        var results = new List<VideoGenerationResult>();

        foreach (var module in modules)
        {
            // This check is outside any try block, so a cancellation between modules reaches the
            // caller and the results gathered so far are not returned.
            ct.ThrowIfCancellationRequested();

            var result = await GenerateModuleVideoAsync(module.Id, ct);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Start and poll errors never escape: each outcome becomes a segment result with Status set to
    /// Completed or Failed.
    /// </summary>
    public async Task<VideoSegmentResult> GenerateVideoSegmentAsync(
        string prompt,
        VideoGenerationOptions options,
        CancellationToken ct = default)
    {
        // DurationSeconds is set to the requested maximum before any call, so failed segments
        // carry it too.
        var result = new VideoSegmentResult
        {
            Prompt = prompt,
            DurationSeconds = options.MaxDurationSeconds
        };

        try
        {
            // Start the video generation operation
            var operationName = await StartVideoGenerationAsync(prompt, options, ct);
            // Status becomes Processing only after StartVideoGenerationAsync returns an operation
            // name. If that call throws, for example because generation is disabled, the segment
            // goes straight to Failed with the exception's message.
            result.OperationName = operationName;
            result.Status = VideoOperationStatus.Processing;

            _logger.LogInformation("Started video generation operation: {Operation}", operationName);

            // Poll for completion
            for (int attempt = 0; attempt < MaxPollAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // The delay comes before the first poll, so the earliest result is seen after 10
                // seconds. A cancellation during the delay is caught below and marks the segment
                // Failed.
                await Task.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), ct);

                // A poll whose HTTP call failed comes back as not done, so it is retried on the
                // next attempt instead of ending the loop.
                var (done, videoUri) = await GetVideoFromOperationAsync(operationName, ct);

                if (done)
                {
                    if (!string.IsNullOrEmpty(videoUri))
                    {
                        result.VideoUri = videoUri;
                        result.Status = VideoOperationStatus.Completed;
                        _logger.LogInformation("Video segment completed");
                    }
                    else
                    {
                        result.Status = VideoOperationStatus.Failed;
                        result.ErrorMessage = "Video generation completed but no video returned (possibly content filtered)";
                    }

                    return result;
                }

                _logger.LogDebug("Video generation in progress, attempt {Attempt}/{Max}",
                    attempt + 1, MaxPollAttempts);
            }

            // Reached after 60 polls without done. No cancel request is sent, and the name stays
            // in OperationName for a later CheckOperationStatusAsync call.
            result.Status = VideoOperationStatus.Failed;
            result.ErrorMessage = "Video generation timed out after polling";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Video segment generation failed");
            result.Status = VideoOperationStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Polls once without waiting. Done with a link gives Completed, done without one gives Failed,
    /// and not done gives Processing. A poll whose HTTP call failed also reads as Processing, while
    /// an exception such as a credential error reads as Failed.
    /// </summary>
    public async Task<VideoOperationStatus> CheckOperationStatusAsync(string operationName, CancellationToken ct = default)
    {
        try
        {
            var (done, videoUri) = await GetVideoFromOperationAsync(operationName, ct);

            if (done)
            {
                return string.IsNullOrEmpty(videoUri)
                    ? VideoOperationStatus.Failed
                    : VideoOperationStatus.Completed;
            }

            return VideoOperationStatus.Processing;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check operation status for {Operation}", operationName);
            return VideoOperationStatus.Failed;
        }
    }

    /// <summary>
    /// Takes no cancellation token and covers every active, non-deleted module, whatever its
    /// certification. HasGeneratedVideo is true only when ContentUrl is non-empty and contains the
    /// text veo.
    /// </summary>
    public async Task<List<ModuleVideoStatus>> GetVideoStatusAsync()
    {
        return await _context.CertificationModules
            .Where(m => m.DeletedAt == null && m.IsActive)
            .Select(m => new ModuleVideoStatus
            {
                ModuleId = m.Id,
                ModuleCode = m.ModuleCode,
                ModuleTitle = m.Title,
                HasVideoScript = !string.IsNullOrEmpty(m.VideoScriptJson),
                HasGeneratedVideo = !string.IsNullOrEmpty(m.ContentUrl) &&
                                   m.ContentUrl.Contains("veo"),
                VideoUrl = m.ContentUrl,
                VideoGeneratedAt = m.ContentGeneratedAt
            })
            .ToListAsync();
    }

    #region Veo API Methods

    /// <summary>
    /// Returns the long-running operation name. Every failure path throws, and
    /// GenerateVideoSegmentAsync turns the exception into a failed segment.
    /// </summary>
    private async Task<string> StartVideoGenerationAsync(string prompt, VideoGenerationOptions options, CancellationToken ct)
    {
        // Check if video generation is explicitly enabled
        var enableVideoGeneration = _configuration.GetValue<bool>("Gemini:EnableVideoGeneration", false);

        // GetValue falls back to false when the key is absent, so generation stays off unless it
        // is configured.
        if (!enableVideoGeneration)
        {
            _logger.LogWarning("Video generation disabled. Set Gemini:EnableVideoGeneration=true when Vertex AI is configured");
            throw new InvalidOperationException(
                "Video generation is disabled. Veo requires Vertex AI project configuration.");
        }

        // Vertex AI requires a specific API endpoint
        var projectId = _configuration["Gemini:VertexProjectId"];
        // Location and model fall back to fixed defaults. GetVideoFromOperationAsync repeats these
        // lookups, so start and poll target the same model path only while the configuration stays
        // the same between them.
        var location = _configuration["Gemini:VertexLocation"] ?? "us-central1";
        var model = _configuration["Gemini:VeoModel"] ?? "veo-2.0-generate-001";

        if (string.IsNullOrEmpty(projectId))
        {
            throw new InvalidOperationException(
                "Gemini:VertexProjectId must be configured for video generation");
        }

        // A token is fetched from application default credentials on every call.
        var accessToken = await GetAccessTokenAsync(ct);

        // The headers are cleared and the bearer token is set on this new client instance only.
        using var httpClient = _httpClientFactory.CreateClient("AzureOpenAI");
        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        // For example, location us-central1 with project p gives the host
        // us-central1-aiplatform.googleapis.com and a path under projects/p/locations/us-central1
        // that ends with the model name and :predictLongRunning.
        var endpoint = $"https://{location}-aiplatform.googleapis.com/v1/projects/{projectId}/locations/{location}/publishers/google/models/{model}:predictLongRunning";

        // Sends only the prompt, the aspect ratio, the duration and one sample. The JSON property
        // names are the anonymous type's member names as written.
        var request = new
        {
            instances = new[]
            {
                new { prompt = prompt }
            },
            parameters = new
            {
                aspectRatio = options.AspectRatio ?? "16:9",
                durationSeconds = options.MaxDurationSeconds,
                sampleCount = 1
            }
        };

        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");

        _logger.LogInformation("Calling Vertex AI Veo: {Endpoint}", endpoint);
        var response = await httpClient.PostAsync(endpoint, content, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogError("Vertex AI Veo error: {StatusCode} - {Body}", response.StatusCode, errorBody);
            // The response body goes into the exception text, which ends up in the segment's
            // ErrorMessage.
            throw new HttpRequestException($"Vertex AI returned {response.StatusCode}: {errorBody}");
        }

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A missing name property throws KeyNotFoundException, and a JSON null throws
        // InvalidOperationException. GenerateVideoSegmentAsync catches both.
        return result.GetProperty("name").GetString()
            ?? throw new InvalidOperationException("No operation name returned");
    }

    private async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // Credentials are resolved from the environment on every call, and this class does not
        // cache them.
        var credential = await Google.Apis.Auth.OAuth2.GoogleCredential.GetApplicationDefaultAsync(ct);
        // The cast throws InvalidCastException if the underlying credential does not implement
        // ITokenAccess.
        var scoped = (Google.Apis.Auth.OAuth2.ITokenAccess)credential.UnderlyingCredential;

        return await scoped.GetAccessTokenForRequestAsync(cancellationToken: ct);
    }

    private async Task<(bool Done, string? VideoUri)> GetVideoFromOperationAsync(string operationName, CancellationToken ct)
    {
        // Unlike StartVideoGenerationAsync, this method does not check projectId or the enable
        // flag, so CheckOperationStatusAsync reaches it whatever those settings are.
        var projectId = _configuration["Gemini:VertexProjectId"];
        var location = _configuration["Gemini:VertexLocation"] ?? "us-central1";
        var model = _configuration["Gemini:VeoModel"] ?? "veo-2.0-generate-001";

        var accessToken = await GetAccessTokenAsync(ct);

        using var httpClient = _httpClientFactory.CreateClient("AzureOpenAI");
        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        // Poll the operation via fetchPredictOperation on the same model
        var pollEndpoint = $"https://{location}-aiplatform.googleapis.com/v1/projects/{projectId}/locations/{location}/publishers/google/models/{model}:fetchPredictOperation";

        // The operation name returned by the start call is posted back in the body as
        // operationName.
        var request = new { operationName = operationName };
        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync(pollEndpoint, content, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogError("Vertex AI poll error: {StatusCode} - {Body}", response.StatusCode, errorBody);
            // An HTTP error is logged and reported as not done instead of thrown, so the polling
            // loop keeps trying.
            return (false, null);
        }

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // A missing done property means the operation is still running. GetBoolean throws if done
        // is present but not a boolean, and the callers catch that.
        if (result.TryGetProperty("done", out var doneElem) && doneElem.GetBoolean())
        {
            // Vertex AI returns video in response.videos[0].bytesBase64Encoded or gcsUri
            if (result.TryGetProperty("response", out var responseElem) &&
                responseElem.TryGetProperty("videos", out var videos) &&
                videos.GetArrayLength() > 0)
            {
                // Only the first video is read, which matches the sampleCount of 1 in the start
                // request.
                var video = videos[0];
                // Check for inline base64 first, then GCS URI
                if (video.TryGetProperty("bytesBase64Encoded", out var bytesElem))
                {
                    // The inline base64 payload is returned as a data URI, so VideoUri and the
                    // links saved on the module stay usable links.
                    return (true, $"data:video/mp4;base64,{bytesElem.GetString()}");
                }
                // Inline bytes win: when both fields are present, the storage URI is ignored.
                if (video.TryGetProperty("gcsUri", out var gcsElem))
                {
                    return (true, gcsElem.GetString());
                }
            }
            // A missing videos array, an empty array, or a video with neither field gives a null
            // link, and the callers treat that as failed.
            return (true, null);
        }

        return (false, null);
    }

    /// <summary>
    /// Builds the prompt from sections in a fixed order: base context, scene title, optional
    /// content, optional presenter and setting, then style, lighting and certification context. An
    /// unknown or null style or lighting value falls back to the default text, and matching is
    /// exact, so Cinematic with a capital C gets the default style.
    /// </summary>
    private static string BuildVideoPromptFromScene(SceneData scene, string certificationName, CharacterSettings? settings = null)
    {
        var sb = new StringBuilder();

        // Use custom settings or defaults
        settings ??= new CharacterSettings();

        // Start with base training video context
        sb.Append("Professional training video for railroad industry education. ");

        // Scene title for context
        sb.Append($"Scene: {scene.Title}. ");

        // Extract key action/content (truncate if needed)
        if (!string.IsNullOrEmpty(scene.Content))
        {
            // Content longer than 300 characters keeps its first 300 and gains an ellipsis, so a
            // 450-character text becomes 303 characters. Shorter content is used whole.
            var content = scene.Content.Length > 300
                ? scene.Content[..300] + "..."
                : scene.Content;
            sb.Append($"Content: {content} ");
        }

        // Presenter description from settings
        if (!string.IsNullOrEmpty(settings.PresenterDescription))
        {
            sb.Append($"Presenter: {settings.PresenterDescription}. ");
        }

        // Background and setting
        if (!string.IsNullOrEmpty(settings.BackgroundSetting))
        {
            sb.Append($"Setting: {settings.BackgroundSetting}. ");
        }

        // Visual style with more descriptive options
        var visualStyle = settings.VisualStyle switch
        {
            "educational" => "Educational documentary style with clear explanations",
            "cinematic" => "Cinematic high-end production with dramatic visuals",
            "friendly" => "Friendly and approachable with warm tones",
            "technical" => "Technical training style with precise demonstrations",
            _ => "Professional corporate training style"
        };
        sb.Append($"Style: {visualStyle}. ");

        // Lighting preference
        var lighting = settings.Lighting switch
        {
            "warm" => "Warm, inviting lighting",
            "natural" => "Natural daylight illumination",
            "studio" => "Professional studio lighting setup",
            "dramatic" => "Dramatic cinematic lighting",
            _ => "Bright, clear lighting"
        };
        sb.Append($"Lighting: {lighting}. ");

        // Certification context
        sb.Append($"Context: {certificationName} certification training module for NorraTia University.");

        return sb.ToString();
    }

    #endregion

    #region Internal Classes

    /// <summary>
    /// Shape of the stored VideoScriptJson. A missing Scenes key leaves the empty list from the
    /// initializer, and an explicit null sets it to null; GenerateModuleVideoAsync rejects both.
    /// </summary>
    private class VideoScriptData
    {
        public List<SceneData> Scenes { get; set; } = new();
        public string Script { get; set; } = string.Empty;
        public int EstimatedDurationSeconds { get; set; }
        public CharacterSettings? CharacterSettings { get; set; }
    }

    /// <summary>
    /// Optional overrides per script. In GenerateModuleVideoAsync, a null Resolution becomes 1080p
    /// and a DurationSeconds of zero or less becomes 6.
    /// </summary>
    private class CharacterSettings
    {
        public string? PresenterDescription { get; set; }
        public string? VisualStyle { get; set; }
        public string? BackgroundSetting { get; set; }
        public string? Lighting { get; set; }
        public string? NegativePrompt { get; set; }
        public int DurationSeconds { get; set; }
        public string? Resolution { get; set; }
    }

    private class SceneData
    {
        /// <summary>
        /// Copied to SegmentIndex and used in log messages. It does not order the scenes, which run
        /// in list order.
        /// </summary>
        public int Index { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    #endregion
}
