using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Details for a new campaign; budget and schedule are optional.
/// </summary>
public class CreateCampaignDto
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DppCampaignObjective Objective { get; set; }
    public DppCampaignType Type { get; set; } = DppCampaignType.Paid;
    public decimal? DailyBudget { get; set; }
    public decimal? TotalBudget { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// Changes to a campaign; null members keep the stored value.
/// </summary>
public class UpdateCampaignDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DppCampaignObjective? Objective { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? TotalBudget { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// Outcome of importing campaigns from one or more ad platforms.
/// </summary>
public class PlatformImportResult
{
    public bool Success { get; set; }
    public int CampaignsImported { get; set; }
    public int CampaignsUpdated { get; set; }
    public int CampaignsSkipped { get; set; }
    public List<ImportedCampaignInfo> ImportedCampaigns { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<PlatformErrorInfo> PlatformErrors { get; set; } = new();
}

/// <summary>
/// A campaign created or refreshed by an import; Status keeps the platform's own string.
/// </summary>
public class ImportedCampaignInfo
{
    public Guid LocalCampaignId { get; set; }
    public string ExternalCampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public string? Status { get; set; }
    public bool IsNew { get; set; }
}

/// <summary>
/// A platform error explained for the user, with the steps that fix it.
/// </summary>
public class PlatformErrorInfo
{
    public DppPlatform Platform { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public PlatformErrorType ErrorType { get; set; }
    public string? ErrorCode { get; set; }
    public string? HelpTitle { get; set; }
    public string? HelpMessage { get; set; }
    public string? HelpUrl { get; set; }
    public List<string> Steps { get; set; } = new();
}
