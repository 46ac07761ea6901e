/*
 * Starts AI video generation jobs through the Creatify API and tracks each one as a persisted
 * DppGenerationJob. Each Create method follows the same sequence: save a new job, mark it started
 * and save, post a JSON body to one video endpoint, store the returned external id, and save
 * again. If anything in that sequence throws, the job is marked failed and returned rather than
 * the exception. GetJobStatusAsync later polls the provider by that external id, copies finished
 * videos into asset storage, and records a result. The catalogue methods list the avatars, voices
 * and templates that callers can pick ids from.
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

public class DppVideoGenerationService : IDppVideoGenerationService
{
    /// <summary>
    /// Shared by every method; each change to a job or result is only persisted by the explicit
    /// SaveChangesAsync calls that follow it.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IDppAssetStorageService _assetStorage;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DppVideoGenerationService> _logger;

    /// <summary>
    /// Every endpoint URL is built by appending a path to this base, so all calls share one API
    /// version.
    /// </summary>
    private const string CreatifyBaseUrl = "https://api.creatify.ai/api/v1";

    public DppVideoGenerationService(
        TenantDbContext dbContext,
        IDppAssetStorageService assetStorage,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppVideoGenerationService> logger)
    {
        _dbContext = dbContext;
        _assetStorage = assetStorage;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<DppGenerationJob> CreateAvatarVideoAsync(
        AvatarVideoRequest request,
        CancellationToken ct = default)
    {
        // The description keeps at most the first 50 characters of the script and always appends
        // "...": a 120-character script gives its first 50 characters plus "...", and a
        // 10-character script gives the whole script plus "...".
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.AvatarVideo,
            DppGenerationProvider.Creatify,
            $"Avatar video: {request.Script[..Math.Min(50, request.Script.Length)]}...",
            variationCount: 1);

        // The job is saved before any provider call, so a record exists even when the request
        // later fails.
        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        // Everything inside this try, including missing configuration in CreateCreatifyClient,
        // ends in the catch, so callers get a failed job back instead of an exception.
        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            var client = CreateCreatifyClient();
            // Property names are written in snake_case here because the anonymous object is
            // serialized as is, with no naming policy.
            var requestBody = new
            {
                script = request.Script,
                avatar_id = request.AvatarId,
                voice_id = request.VoiceId,
                background_url = request.BackgroundUrl,
                background_color = request.BackgroundColor,
                width = request.Width,
                height = request.Height,
                template_id = request.TemplateId,
                include_captions = request.IncludeCaptions,
                caption_style = request.CaptionStyle
            };

            var response = await client.PostAsync(
                $"{CreatifyBaseUrl}/videos/avatar",
                new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json"),
                ct);

            // A non-success status throws here and is turned into a failed job by the catch below.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            // The response must contain an "id" property; if it is absent, GetProperty throws and
            // the job is marked failed.
            var creatifyId = result.GetProperty("id").GetString();
            job.SetExternalId(creatifyId);

            _logger.LogInformation("Started Creatify avatar video job {JobId}, external ID {CreatifyId}",
                job.Id, creatifyId);

            // This save persists the external id that GetJobStatusAsync needs to poll the provider
            // later.
            await _dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // The exception message becomes the job's failure reason, and the job is still
            // returned to the caller.
            job.Fail(ex.Message);
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogError(ex, "Avatar video creation failed for job {JobId}", job.Id);
        }

        return job;
    }

    public async Task<DppGenerationJob> CreateUrlToVideoAsync(
        string url,
        UrlToVideoRequest request,
        CancellationToken ct = default)
    {
        // The full URL is used as the job description, with no truncation.
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.UrlToVideo,
            DppGenerationProvider.Creatify,
            $"URL to video: {url}",
            variationCount: 1);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            var client = CreateCreatifyClient();
            // Both a script and the auto-generate flag are forwarded; which one takes effect is
            // left to the provider.
            var requestBody = new
            {
                url = url,
                script = request.Script,
                auto_generate_script = request.AutoGenerateScript,
                voice_id = request.VoiceId,
                width = request.Width,
                height = request.Height,
                output_format = request.OutputFormat,
                duration_seconds = request.DurationSeconds
            };

            var response = await client.PostAsync(
                $"{CreatifyBaseUrl}/videos/url-to-video",
                new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json"),
                ct);

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            var creatifyId = result.GetProperty("id").GetString();
            job.SetExternalId(creatifyId);

            _logger.LogInformation("Started Creatify URL-to-video job {JobId}, external ID {CreatifyId}",
                job.Id, creatifyId);

            await _dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogError(ex, "URL to video creation failed for job {JobId}", job.Id);
        }

        return job;
    }

    public async Task<DppGenerationJob> CreateAiShortsAsync(
        AiShortsRequest request,
        CancellationToken ct = default)
    {
        // The topic becomes the job description.
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.AiShorts,
            DppGenerationProvider.Creatify,
            $"AI Shorts: {request.Topic}",
            variationCount: 1);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            var client = CreateCreatifyClient();
            var requestBody = new
            {
                topic = request.Topic,
                script = request.Script,
                style = request.Style,
                voice_id = request.VoiceId,
                duration_seconds = request.DurationSeconds,
                width = request.Width,
                height = request.Height,
                add_music = request.AddMusic,
                music_style = request.MusicStyle
            };

            var response = await client.PostAsync(
                $"{CreatifyBaseUrl}/videos/ai-shorts",
                new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json"),
                ct);

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            var creatifyId = result.GetProperty("id").GetString();
            job.SetExternalId(creatifyId);

            _logger.LogInformation("Started Creatify AI Shorts job {JobId}, external ID {CreatifyId}",
                job.Id, creatifyId);

            await _dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogError(ex, "AI Shorts creation failed for job {JobId}", job.Id);
        }

        return job;
    }

    public async Task<DppGenerationJob> CreateTextToVideoAsync(
        TextToVideoRequest request,
        CancellationToken ct = default)
    {
        // The prompt is stored as the description, and the provider comes from the request rather
        // than being fixed to Creatify.
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.TextToVideo,
            request.Provider,
            request.Prompt,
            variationCount: 1);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();
            await _dbContext.SaveChangesAsync(ct);

            // For any provider other than Creatify, no request is sent and no external id is set.
            // The job is logged as started and saved in that state, and GetJobStatusAsync will
            // never poll it because it has no external id.
            if (request.Provider == DppGenerationProvider.Creatify)
            {
                var client = CreateCreatifyClient();
                var requestBody = new
                {
                    prompt = request.Prompt,
                    negative_prompt = request.NegativePrompt,
                    duration_seconds = request.DurationSeconds,
                    width = request.Width,
                    height = request.Height
                };

                var response = await client.PostAsync(
                    $"{CreatifyBaseUrl}/videos/text-to-video",
                    new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json"),
                    ct);

                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
                var creatifyId = result.GetProperty("id").GetString();
                job.SetExternalId(creatifyId);
            }

            _logger.LogInformation("Started text-to-video job {JobId}", job.Id);
            await _dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogError(ex, "Text to video creation failed for job {JobId}", job.Id);
        }

        return job;
    }

    public async Task<DppGenerationJob?> GetJobStatusAsync(Guid jobId, CancellationToken ct = default)
    {
        // Results are loaded eagerly so the returned job carries its result records.
        var job = await _dbContext.Set<DppGenerationJob>()
            .Include(j => j.Results)
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);

        // An unknown id yields null rather than an exception.
        if (job == null)
            return null;

        // Check for updates if still processing
        if (job.Status == DppGenerationStatus.Processing && !string.IsNullOrEmpty(job.ExternalId))
        {
            // Failures while polling are only logged as warnings; the job is returned as loaded
            // and is not marked failed.
            try
            {
                var client = CreateCreatifyClient();
                var response = await client.GetAsync($"{CreatifyBaseUrl}/videos/{job.ExternalId}", ct);

                // A non-success status is ignored silently, leaving the job unchanged until the
                // next poll.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
                    // Only "completed" and "failed" change the job; any other status falls through
                    // to a save with nothing to update.
                    var status = result.GetProperty("status").GetString();

                    if (status == "completed")
                    {
                        // The provider's URL is not stored directly. The video is first copied
                        // into asset storage, and the stored blob URL is recorded instead.
                        var videoUrl = result.GetProperty("video_url").GetString();

                        // Download and store the video
                        var storedAsset = await _assetStorage.UploadFromUrlAsync(
                            videoUrl!,
                            DppAssetType.Video,
                            job.OrganizationId,
                            DppAssetCategory.Generated,
                            ct);

                        // Create result record
                        var genResult = DppGenerationResult.Create(
                            job.Id,
                            storedAsset.BlobUrl,
                            "video/mp4");
                        // Linking the result to the stored asset's id ties the generated result to
                        // the organization's asset library.
                        genResult.LinkAsset(storedAsset.Id);
                        _dbContext.Set<DppGenerationResult>().Add(genResult);

                        // The result is added before Complete, so the single save below persists
                        // both together.
                        job.Complete();

                        _logger.LogInformation("Creatify video completed for job {JobId}, asset {AssetId}",
                            job.Id, storedAsset.Id);
                    }
                    else if (status == "failed")
                    {
                        // If no "error" property is present, the reason is "Unknown error". If the
                        // property is present but holds JSON null, GetString returns null and the
                        // fallback "Video generation failed" is used.
                        var error = result.TryGetProperty("error", out var errorProp)
                            ? errorProp.GetString()
                            : "Unknown error";
                        job.Fail(error ?? "Video generation failed");
                    }

                    // One save covers the new result, the status change, or nothing when the
                    // status was still pending.
                    await _dbContext.SaveChangesAsync(ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check Creatify status for job {JobId}", jobId);
            }
        }

        return job;
    }

    /// <summary>
    /// Unlike the Create methods, this method has no catch, so HTTP errors, missing configuration
    /// and malformed payloads reach the caller as exceptions.
    /// </summary>
    public async Task<List<CreatifyAvatar>> GetAvatarsAsync(CancellationToken ct = default)
    {
        var client = CreateCreatifyClient();
        var response = await client.GetAsync($"{CreatifyBaseUrl}/avatars", ct);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var avatars = new List<CreatifyAvatar>();

        // The response must have a "data" array; each item must have an "id", while missing
        // optional fields become empty strings.
        foreach (var item in result.GetProperty("data").EnumerateArray())
        {
            // IsPremium is false when "is_premium" is absent; GetBoolean throws if the value is
            // not a JSON boolean.
            avatars.Add(new CreatifyAvatar
            {
                Id = item.GetProperty("id").GetString()!,
                Name = item.TryGetProperty("name", out var name) ? name.GetString() : string.Empty,
                Gender = item.TryGetProperty("gender", out var gender) ? gender.GetString() : string.Empty,
                PreviewUrl = item.TryGetProperty("preview_url", out var preview) ? preview.GetString() : string.Empty,
                Category = item.TryGetProperty("category", out var category) ? category.GetString() : string.Empty,
                IsPremium = item.TryGetProperty("is_premium", out var premium) && premium.GetBoolean()
            });
        }

        return avatars;
    }

    /// <summary>
    /// The voice list follows the same parsing rules as the avatar list: the call throws on error,
    /// requires a "data" array and an "id" per item, and uses empty strings for missing text
    /// fields.
    /// </summary>
    public async Task<List<CreatifyVoice>> GetVoicesAsync(CancellationToken ct = default)
    {
        var client = CreateCreatifyClient();
        var response = await client.GetAsync($"{CreatifyBaseUrl}/voices", ct);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var voices = new List<CreatifyVoice>();

        foreach (var item in result.GetProperty("data").EnumerateArray())
        {
            voices.Add(new CreatifyVoice
            {
                Id = item.GetProperty("id").GetString()!,
                Name = item.TryGetProperty("name", out var name) ? name.GetString() : string.Empty,
                Language = item.TryGetProperty("language", out var lang) ? lang.GetString() : string.Empty,
                Accent = item.TryGetProperty("accent", out var accent) ? accent.GetString() : string.Empty,
                Gender = item.TryGetProperty("gender", out var gender) ? gender.GetString() : string.Empty,
                PreviewUrl = item.TryGetProperty("preview_url", out var preview) ? preview.GetString() : string.Empty,
                IsPremium = item.TryGetProperty("is_premium", out var premium) && premium.GetBoolean()
            });
        }

        return voices;
    }

    /// <summary>
    /// Templates are parsed like avatars, with added numeric defaults and a list of required
    /// fields.
    /// </summary>
    public async Task<List<CreatifyTemplate>> GetTemplatesAsync(CancellationToken ct = default)
    {
        var client = CreateCreatifyClient();
        var response = await client.GetAsync($"{CreatifyBaseUrl}/templates", ct);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var templates = new List<CreatifyTemplate>();

        foreach (var item in result.GetProperty("data").EnumerateArray())
        {
            // A missing size falls back to 1080 by 1920, a portrait frame. A present but
            // non-integer value makes GetInt32 throw.
            var template = new CreatifyTemplate
            {
                Id = item.GetProperty("id").GetString()!,
                Name = item.TryGetProperty("name", out var name) ? name.GetString() : string.Empty,
                Category = item.TryGetProperty("category", out var cat) ? cat.GetString() : string.Empty,
                PreviewUrl = item.TryGetProperty("preview_url", out var preview) ? preview.GetString() : string.Empty,
                DefaultWidth = item.TryGetProperty("default_width", out var width) ? width.GetInt32() : 1080,
                DefaultHeight = item.TryGetProperty("default_height", out var height) ? height.GetInt32() : 1920
            };

            // Required fields are added only when the property exists, and it must then be an
            // array of strings.
            if (item.TryGetProperty("required_fields", out var fields))
            {
                foreach (var field in fields.EnumerateArray())
                {
                    template.RequiredFields.Add(field.GetString()!);
                }
            }

            templates.Add(template);
        }

        return templates;
    }

    /// <summary>
    /// Builds a client carrying the two API credential headers. Configuration is read on every
    /// call, so changed settings take effect without a restart.
    /// </summary>
    private HttpClient CreateCreatifyClient()
    {
        // A missing setting throws InvalidOperationException. Inside the Create methods this
        // becomes a failed job; in the status poll it is logged as a warning; in the catalogue
        // methods it reaches the caller.
        var apiId = _configuration["Dpp:Creatify:ApiId"]
            ?? throw new InvalidOperationException("Creatify API ID not configured");
        var apiKey = _configuration["Dpp:Creatify:ApiKey"]
            ?? throw new InvalidOperationException("Creatify API key not configured");

        // The factory hands out a new HttpClient for each call, so adding default headers here
        // does not pile up duplicates across calls.
        var client = _httpClientFactory.CreateClient("Creatify");
        client.DefaultRequestHeaders.Add("X-API-ID", apiId);
        client.DefaultRequestHeaders.Add("X-API-KEY", apiKey);

        return client;
    }
}
