/*
 * Turns a certification module into an avatar-narrated video job. It gets a script from
 * ITrainingScriptGeneratorService, wraps it in optional branded intro and outro lines, and submits
 * it through IDppVideoGenerationService under the system organization. Each module yields a
 * TrainingVideoResult whose Status moves from GeneratingScript to GeneratingVideo to Processing,
 * or to Failed on any error. The video itself is not awaited: callers poll GetVideoStatusAsync
 * with the returned JobId, which maps the job status onto TrainingVideoStatus. Avatar and voice
 * catalogues are passed through with a recommendation flag added.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Application.Interfaces.Training;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Service for generating training videos using Creatify AI
/// </summary>
public class TrainingVideoGenerationService : ICreatifyVideoService
{
    private readonly ITrainingScriptGeneratorService _scriptGenerator;
    private readonly IDppVideoGenerationService _videoService;
    private readonly ILogger<TrainingVideoGenerationService> _logger;

    // Default avatar/voice - can be overridden in options
    private const string DefaultAvatarId = "professional_male_01";
    /// <summary>
    /// These defaults are used whenever the options leave AvatarId or VoiceId null.
    /// </summary>
    private const string DefaultVoiceId = "en-US-GuyNeural";

    public TrainingVideoGenerationService(
        ITrainingScriptGeneratorService scriptGenerator,
        IDppVideoGenerationService videoService,
        ILogger<TrainingVideoGenerationService> logger)
    {
        _scriptGenerator = scriptGenerator;
        _videoService = videoService;
        _logger = logger;
    }

    public async Task<TrainingVideoResult> GenerateModuleVideoAsync(
        CertificationModule module,
        CertificationDefinition certification,
        TrainingVideoOptions? options = null,
        CancellationToken ct = default)
    {
        // A null options argument means all defaults, so the rest of the method reads options
        // without null checks.
        options ??= new TrainingVideoOptions();

        // JobId starts as a random Guid and is replaced by the real job id only after submission
        // succeeds. A Failed result keeps the random id.
        var result = new TrainingVideoResult
        {
            JobId = Guid.NewGuid(), // Will be replaced with actual job ID
            ModuleId = module.Id,
            ModuleCode = module.ModuleCode,
            Status = TrainingVideoStatus.GeneratingScript,
            CreatedAt = DateTime.UtcNow
        };

        try
        {
            // Step 1: Generate the script
            _logger.LogInformation("Generating script for module {ModuleCode}", module.ModuleCode);
            var scriptResult = await _scriptGenerator.GenerateModuleScriptAsync(module, certification, ct);

            // Script failures come back as a result rather than an exception. The reason is
            // carried over with a prefix, and no video is requested.
            if (!scriptResult.IsSuccessful)
            {
                result.Status = TrainingVideoStatus.Failed;
                result.ErrorMessage = "Script generation failed: " + scriptResult.ErrorMessage;
                return result;
            }

            result.ScriptResult = scriptResult;
            result.Status = TrainingVideoStatus.GeneratingVideo;

            // Step 2: Build the script text for Creatify
            var scriptText = FormatScriptForVideo(scriptResult, module, certification, options);

            // Step 3: Submit to Creatify via DPP video service
            _logger.LogInformation("Sending script to Creatify for module {ModuleCode}", module.ModuleCode);

            // Every job is filed under the system organization. Dimensions, captions, background
            // and template come straight from the options.
            var videoRequest = new AvatarVideoRequest
            {
                OrganizationId = SystemEntityIds.SystemOrganization,
                Script = scriptText,
                AvatarId = options.AvatarId ?? DefaultAvatarId,
                VoiceId = options.VoiceId ?? DefaultVoiceId,
                Width = options.Width,
                Height = options.Height,
                IncludeCaptions = options.IncludeCaptions,
                BackgroundColor = options.BackgroundColor,
                TemplateId = options.TemplateId
            };

            var job = await _videoService.CreateAvatarVideoAsync(videoRequest, ct);
            result.JobId = job.Id;

            // Only the job is created here. Completion is learned later by polling
            // GetVideoStatusAsync with JobId.
            result.Status = TrainingVideoStatus.Processing;

            _logger.LogInformation(
                "Video generation started for module {ModuleCode}, job {JobId}",
                module.ModuleCode, job.Id);
        }
        catch (Exception ex)
        {
            // As with script generation, cancellation and service errors end as a Failed result
            // instead of an exception.
            _logger.LogError(ex, "Failed to generate video for module {ModuleCode}", module.ModuleCode);
            result.Status = TrainingVideoStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<List<TrainingVideoResult>> GenerateCertificationVideosAsync(
        CertificationDefinition certification,
        TrainingVideoOptions? options = null,
        CancellationToken ct = default)
    {
        var results = new List<TrainingVideoResult>();
        _logger.LogInformation("Starting video generation for certification {Code} with {ModuleCount} modules",
            certification.Code, certification.Modules.Count);

        // Modules are submitted one after another in SequenceOrder, and each runs the full
        // script-then-submit path.
        foreach (var module in certification.Modules.OrderBy(m => m.SequenceOrder))
        {
            // Because GenerateModuleVideoAsync catches cancellation itself, a cancelled token
            // first appears as a Failed entry. This check, or the delay, then throws on the next
            // pass, and the list is lost.
            ct.ThrowIfCancellationRequested();

            var result = await GenerateModuleVideoAsync(module, certification, options, ct);
            results.Add(result);

            // Delay between submissions to avoid overwhelming Creatify
            if (result.Status != TrainingVideoStatus.Failed)
            {
                // The 2-second pause follows only submissions that did not fail, so after a
                // failure the loop moves straight to the next module.
                await Task.Delay(2000, ct);
            }
        }

        // Success here means submitted, not finished, because these jobs are still Processing.
        var successCount = results.Count(r => r.Status != TrainingVideoStatus.Failed);
        _logger.LogInformation(
            "Certification video generation complete: {Success}/{Total} successful",
            successCount, results.Count);

        return results;
    }

    public async Task<TrainingVideoResult?> GetVideoStatusAsync(Guid jobId, CancellationToken ct = default)
    {
        // Returns null when the video service has no job for the id. The result carries only id,
        // dates, status, URL and error, and its module fields stay unset.
        var status = await _videoService.GetJobStatusAsync(jobId, ct);
        if (status == null) return null;

        var result = new TrainingVideoResult
        {
            JobId = status.Id,
            CreatedAt = status.CreatedAt
        };

        // Any status not mapped below is reported as Processing, so callers keep polling.
        result.Status = status.Status switch
        {
            Domain.Enums.DppGenerationStatus.Queued => TrainingVideoStatus.Pending,
            Domain.Enums.DppGenerationStatus.Processing => TrainingVideoStatus.Processing,
            Domain.Enums.DppGenerationStatus.Completed => TrainingVideoStatus.Completed,
            Domain.Enums.DppGenerationStatus.Failed => TrainingVideoStatus.Failed,
            _ => TrainingVideoStatus.Processing
        };

        // A URL is taken only from the first result of a completed job. The temporary URL is
        // preferred, with the stored asset's blob URL as the fallback, and either may be null.
        if (status.Status == Domain.Enums.DppGenerationStatus.Completed && status.Results.Any())
        {
            var resultItem = status.Results.First();
            result.VideoUrl = resultItem.TemporaryUrl ?? resultItem.Asset?.BlobUrl;
            result.CompletedAt = status.CompletedAt;
        }

        if (status.Status == Domain.Enums.DppGenerationStatus.Failed)
        {
            result.ErrorMessage = status.ErrorMessage;
        }

        return result;
    }

    public async Task<List<TrainingAvatar>> GetAvailableAvatarsAsync(CancellationToken ct = default)
    {
        var avatars = await _videoService.GetAvatarsAsync(ct);
        // Avatars map one-to-one, and only IsRecommended is computed here.
        return avatars.Select(a => new TrainingAvatar
        {
            Id = a.Id,
            Name = a.Name,
            Gender = a.Gender,
            PreviewUrl = a.PreviewUrl,
            Category = a.Category,
            IsRecommended = IsRecommendedAvatar(a)
        }).ToList();
    }

    public async Task<List<TrainingVoice>> GetAvailableVoicesAsync(CancellationToken ct = default)
    {
        var voices = await _videoService.GetVoicesAsync(ct);
        return voices.Select(v => new TrainingVoice
        {
            Id = v.Id,
            Name = v.Name,
            Language = v.Language,
            Accent = v.Accent,
            Gender = v.Gender,
            PreviewUrl = v.PreviewUrl,
            IsRecommended = IsRecommendedVoice(v)
        }).ToList();
    }

    #region Private Methods

    private string FormatScriptForVideo(
        TrainingScriptResult script,
        CertificationModule module,
        CertificationDefinition certification,
        TrainingVideoOptions options)
    {
        // The body is the parsed full script, which still contains the [VISUAL CUE] and [KNOWLEDGE
        // CHECK] marker lines but not the ### headers. Branding adds fixed spoken sentences before
        // and after it that name the module and certification.
        var sb = new System.Text.StringBuilder();

        // Add intro branding
        if (options.IncludeBranding)
        {
            sb.AppendLine("Welcome to NorraTia University.");
            sb.AppendLine();
            sb.AppendLine($"This is {module.Title}, module {module.ModuleCode},");
            sb.AppendLine($"part of the {certification.Name} certification program.");
            sb.AppendLine();
            sb.AppendLine("Let's get started.");
            sb.AppendLine();
        }

        // Add main script content
        sb.AppendLine(script.Script);

        // Add outro
        if (options.IncludeBranding)
        {
            sb.AppendLine();
            sb.AppendLine("That concludes this module.");
            sb.AppendLine();
            sb.AppendLine("Now it's time to put what you've learned into practice.");
            sb.AppendLine("Head over to the Operations Gaming section in NorraTia");
            // The certification name is lower-cased so it reads naturally mid-sentence.
            sb.AppendLine($"to practice your {certification.Name.ToLowerInvariant()} skills in realistic scenarios.");
            sb.AppendLine();
            sb.AppendLine("Good luck, and we'll see you in the next module!");
        }

        return sb.ToString();
    }

    private static bool IsRecommendedAvatar(CreatifyAvatar avatar)
    {
        // Recommend professional avatars for training content
        var recommendedCategories = new[] { "professional", "business", "corporate" };
        // The match is a case-insensitive substring test, so a category such as 'Business Casual'
        // counts as recommended.
        return recommendedCategories.Any(c =>
            avatar.Category.Contains(c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any language code starting with 'en', such as en-US or en-GB, qualifies, but premium voices
    /// are excluded even when they are English.
    /// </summary>
    private static bool IsRecommendedVoice(CreatifyVoice voice)
    {
        // Recommend clear, professional English voices
        return voice.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) &&
               !voice.IsPremium;
    }

    #endregion
}
