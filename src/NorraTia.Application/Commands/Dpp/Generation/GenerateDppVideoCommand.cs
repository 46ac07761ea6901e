/*
 * Creates and saves a pending AI video generation job for the current tenant without rendering
 * anything. HandleAsync reads the tenant from ITenantService and creates a video-synthesis
 * DppGenerationJob with a count of one. It records duration, aspect ratio, style, voice and music
 * settings as JSON and lists any source assets as a comma-separated string. The job is then saved
 * through IApplicationDbContext. The caller receives the job id and status on success, or a result
 * with Success false and a message on any failure.
 */
namespace NorraTia.Application.Commands.Dpp.Generation;

using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Command to generate an AI video.
/// </summary>
public class GenerateDppVideoCommand : ICommand<GenerateDppVideoResult>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public string? Style { get; set; }
    public string? VoiceoverText { get; set; }
    public string? VoiceId { get; set; }
    public string? BackgroundMusicStyle { get; set; }
    public Guid? CampaignId { get; set; }
    /// <summary>
    /// Constant operation code exposed through ITrackedCommand; not settable by callers.
    /// </summary>
    public string OperationCode => "DPP_AI_VIDEO_AVATAR";
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Defaults give a 15-second, 16:9 video from the HeyGen provider when the caller sets only a
    /// prompt.
    /// </summary>
    public DppGenerationProvider Provider { get; set; } = DppGenerationProvider.HeyGen;
    public int DurationSeconds { get; set; } = 15;
    public string AspectRatio { get; set; } = "16:9";
    public List<Guid> SourceAssetIds { get; set; } = new List<Guid>();
}

/// <summary>
/// Result of a video generation request.
/// </summary>
public class GenerateDppVideoResult
{
    public bool Success { get; set; }
    public Guid JobId { get; set; }
    public DppGenerationStatus Status { get; set; }
    public Guid? AssetId { get; set; }
    public int? EstimatedWaitSeconds { get; set; }
    public string? ErrorMessage { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// Handler for GenerateDppVideoCommand.
/// Creates a video generation job.
/// </summary>
public class GenerateDppVideoCommandHandler : ICommandHandler<GenerateDppVideoCommand, GenerateDppVideoResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GenerateDppVideoCommandHandler> _logger;

    public GenerateDppVideoCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GenerateDppVideoCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Follows the same order as the image handler: tenant check, job creation, parameters,
    /// optional input assets, one save, result.
    /// </summary>
    public async Task<GenerateDppVideoResult> HandleAsync(
        GenerateDppVideoCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId is null)
            {
                return new GenerateDppVideoResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating DPP video generation job for organization {OrganizationId}",
                tenantId.Value);

            // Create the generation job
            var job = DppGenerationJob.Create(
                tenantId.Value,
                DppGenerationType.VideoSynthesis,
                command.Provider,
                command.Prompt,
                1);

            // Store video-specific parameters as JSON
            var parameters = new Dictionary<string, object>
            {
                ["duration"] = command.DurationSeconds,
                ["aspectRatio"] = command.AspectRatio,
                ["style"] = command.Style ?? "",
                ["voiceoverText"] = command.VoiceoverText ?? "",
                ["voiceId"] = command.VoiceId ?? "",
                ["backgroundMusicStyle"] = command.BackgroundMusicStyle ?? ""
            };
            // Null optional settings become empty strings so all six keys are always present;
            // duration is stored under "duration" as a whole number of seconds.
            job.SetInputParameters(JsonSerializer.Serialize(parameters));

            // Input assets are set only for a non-empty list, so a job with no sources leaves that
            // field as the job created it.
            if (command.SourceAssetIds.Count > 0)
            {
                // Ids are joined in list order with plain commas and no spaces, e.g. two ids give
                // "id1,id2" in standard hyphenated Guid form; duplicates are kept.
                var sourceAssetIds = string.Join(",", command.SourceAssetIds);
                job.SetInputAssets(sourceAssetIds);
            }

            await _context.DppGenerationJobs.AddAsync(job, cancellationToken);
            // This save persists the job and its parameters together; JobId is read afterwards.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created DPP video generation job {JobId} for organization {OrganizationId}",
                job.Id, tenantId.Value);

            // Status reflects the job's state right after creation; no video exists yet.
            return new GenerateDppVideoResult
            {
                Success = true,
                JobId = job.Id,
                Status = job.Status
            };
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and reported as a generic failure
            // instead of propagating.
            _logger.LogError(ex, "Error creating DPP video generation job");
            return new GenerateDppVideoResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the video generation job"
            };
        }
    }
}
