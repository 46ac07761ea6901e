using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// Outcome of analysing a set of photos: the fields read from them, or why no analysis ran
/// (quota or organization context).
/// </summary>
public class VisionAnalysisResultDto
{
    public int PhotosAnalyzed { get; set; }
    public Dictionary<string, string> DetectedInfo { get; set; } = new();
    public bool HasConflicts { get; set; }
    public Dictionary<string, object>? AnalysisMetadata { get; set; }
    public string? PrimaryCarReportingMark { get; set; }
    public string? PrimaryCarRoadNumber { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// One uploaded photo to analyse, with its inventory box position when tagged.
/// </summary>
public class PhotoUploadDto
{
    public Stream Stream { get; set; } = Stream.Null;
    public string FileName { get; set; } = string.Empty;
    public PhotoPosition? Position { get; set; }
}
