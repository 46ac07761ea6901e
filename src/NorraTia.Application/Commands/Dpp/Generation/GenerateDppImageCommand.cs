/*
 * Creates and saves a pending AI image generation job for the current tenant; it does not produce
 * any images itself. HandleAsync resolves the tenant from ITenantService and builds a
 * DppGenerationJob from the command. It attaches the size, style and negative prompt as JSON, then
 * stores the job through IApplicationDbContext. Callers get back a GenerateDppImageResult carrying
 * the new job's id and status. Every failure comes back as a result with Success false, never as
 * an exception.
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
/// Command to generate AI images.
/// </summary>
public class GenerateDppImageCommand : ICommand<GenerateDppImageResult>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public string? NegativePrompt { get; set; }
    public DppGenerationProvider Provider { get; set; }
    public string? Style { get; set; }
    public Guid? SourceAssetId { get; set; }
    public Guid? CampaignId { get; set; }
    /// <summary>
    /// Fixed operation code reported through ITrackedCommand; it is the same for every instance and
    /// cannot be set.
    /// </summary>
    public string OperationCode => "DPP_AI_IMAGE";
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Width, Height and Count default to 1024, 1024 and 1, so an empty request asks for one
    /// 1024x1024 image.
    /// </summary>
    public int Width { get; set; } = 1024;
    public int Height { get; set; } = 1024;
    public int Count { get; set; } = 1;
}

/// <summary>
/// Result of an image generation request.
/// </summary>
public class GenerateDppImageResult
{
    public bool Success { get; set; }
    public Guid JobId { get; set; }
    public DppGenerationStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
    public List<Guid> AssetIds { get; set; } = new List<Guid>();
}

/// <summary>
/// Handler for GenerateDppImageCommand.
/// Creates an image generation job.
/// </summary>
public class GenerateDppImageCommandHandler : ICommandHandler<GenerateDppImageCommand, GenerateDppImageResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GenerateDppImageCommandHandler> _logger;

    public GenerateDppImageCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GenerateDppImageCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Runs four steps in order: tenant check, job creation, parameter attachment, then a single
    /// save. The returned JobId is the id of the saved job.
    /// </summary>
    public async Task<GenerateDppImageResult> HandleAsync(
        GenerateDppImageCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The job's owner is taken from the tenant service; a missing tenant ends the call
            // with a failure result before anything is created or logged.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId is null)
            {
                return new GenerateDppImageResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating DPP image generation job for organization {OrganizationId}",
                tenantId.Value);

            // Create the generation job
            var job = DppGenerationJob.Create(
                tenantId.Value,
                DppGenerationType.ImageGeneration,
                command.Provider,
                command.Prompt,
                command.Count);

            // Store generation parameters as JSON
            var parameters = new Dictionary<string, object>
            {
                ["width"] = command.Width,
                ["height"] = command.Height,
                ["count"] = command.Count,
                ["style"] = command.Style ?? "",
                ["negativePrompt"] = command.NegativePrompt ?? ""
            };
            // Null Style and NegativePrompt are stored as empty strings, so the JSON always has
            // all five keys. For example, 1024x768 with no style gives "style":"" next to
            // "width":1024 and "height":768.
            job.SetInputParameters(JsonSerializer.Serialize(parameters));
            // Target size is the same width and height formatted as "WIDTHxHEIGHT", e.g.
            // "1024x768"; the first target setting is passed as null.
            job.SetTargetSettings(null, $"{command.Width}x{command.Height}");

            // A source asset is linked only when one was supplied; otherwise the job has none.
            if (command.SourceAssetId.HasValue)
            {
                job.SetSourceAsset(command.SourceAssetId.Value);
            }

            await _context.DppGenerationJobs.AddAsync(job, cancellationToken);
            // The single SaveChangesAsync persists the job; job.Id is read after it for logging
            // and the result.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created DPP image generation job {JobId} for organization {OrganizationId}",
                job.Id, tenantId.Value);

            // Status is whatever state the job holds right after creation and save.
            return new GenerateDppImageResult
            {
                Success = true,
                JobId = job.Id,
                Status = job.Status
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation of the token, is logged with its details and
            // turned into a generic failure message rather than rethrown.
            _logger.LogError(ex, "Error creating DPP image generation job");
            return new GenerateDppImageResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the image generation job"
            };
        }
    }
}
