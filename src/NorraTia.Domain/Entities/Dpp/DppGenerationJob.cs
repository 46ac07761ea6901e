/*
 * Tracks one content generation request for an organization from creation through processing to
 * completion or failure. Create requires a non-blank prompt and starts the job as Pending. Setters
 * then attach input parameters, assets, a brand kit and target settings. StartProcessing moves the
 * job to Processing, resets Progress to 0 and records StartedAt and an optional external job id,
 * and UpdateProgress moves the percentage within 0 to 100. Complete and Fail close the job by
 * stamping CompletedAt. Start, MarkCompleted and MarkFailed route through those same methods, and
 * ExternalId reads the field that SetExternalId writes. Transitions are applied whatever the
 * current status is.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Tracks AI content generation jobs.
/// </summary>
public class DppGenerationJob : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; private set; }

    public DppGenerationType GenerationType { get; private set; }
    public DppGenerationProvider Provider { get; private set; }
    public DppGenerationStatus Status { get; private set; }

    public string Prompt { get; private set; } = string.Empty;
    public string? InputParametersJson { get; private set; }
    /// <summary>
    /// A single string: SetInputAssets stores it as given, and SetSourceAsset replaces it with the
    /// text of one id.
    /// </summary>
    public string? InputAssetIds { get; private set; }
    public Guid? BrandKitId { get; private set; }
    public virtual DppBrandKit? BrandKit { get; private set; }

    /// <summary>
    /// Create passes its variationCount through without a range check.
    /// </summary>
    public int VariationCount { get; private set; } = 1;

    public DppPlatform? TargetPlatform { get; private set; }
    public string? TargetDimensions { get; private set; }

    public string? ExternalJobId { get; private set; }
    public string? ErrorMessage { get; private set; }

    public int Progress { get; private set; }

    public DateTime? StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }

    public decimal? Cost { get; private set; }

    public virtual ICollection<DppGenerationResult> Results { get; private set; } = new List<DppGenerationResult>();

    public DppGenerationJob()
    {
    }

    public static DppGenerationJob Create(
        Guid organizationId,
        DppGenerationType generationType,
        DppGenerationProvider provider,
        string prompt,
        int variationCount = 1)
    {
        // Whitespace-only prompts are rejected as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("Prompt is required", nameof(prompt));

        return new DppGenerationJob
        {
            OrganizationId = organizationId,
            GenerationType = generationType,
            Provider = provider,
            Prompt = prompt,
            VariationCount = variationCount,
            Status = DppGenerationStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetInputParameters(string parametersJson)
    {
        InputParametersJson = parametersJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetInputAssets(string assetIds)
    {
        InputAssetIds = assetIds;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetBrandKit(Guid brandKitId)
    {
        BrandKitId = brandKitId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTargetSettings(DppPlatform? platform, string? dimensions)
    {
        TargetPlatform = platform;
        TargetDimensions = dimensions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void StartProcessing(string? externalJobId = null)
    {
        Status = DppGenerationStatus.Processing;
        StartedAt = DateTime.UtcNow;
        // Calling without an id clears any id stored earlier through SetExternalId.
        ExternalJobId = externalJobId;
        Progress = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Start()
    {
        StartProcessing();
    }

    public void SetExternalId(string externalId)
    {
        ExternalJobId = externalId;
        UpdatedAt = DateTime.UtcNow;
    }

    public string? ExternalId => ExternalJobId;

    public void SetSourceAsset(Guid assetId)
    {
        InputAssetIds = assetId.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProgress(int progress)
    {
        // Out-of-range values are pinned, e.g. 150 becomes 100 and -5 becomes 0.
        Progress = Math.Clamp(progress, 0, 100);
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(decimal? cost = null)
    {
        Status = DppGenerationStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        Progress = 100;
        // A null cost overwrites any cost recorded before.
        Cost = cost;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Fail(string errorMessage)
    {
        Status = DppGenerationStatus.Failed;
        // Progress is left where it was, so a failed job can show partial progress; CompletedAt
        // holds the failure time.
        ErrorMessage = errorMessage;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public string? OutputUrl { get; private set; }

    public void MarkCompleted(string outputUrl)
    {
        OutputUrl = outputUrl;
        // OutputUrl is set before Complete runs, and Complete is called without a cost, so Cost
        // becomes null.
        Complete();
    }

    public void MarkFailed(string errorMessage)
    {
        Fail(errorMessage);
    }
}
