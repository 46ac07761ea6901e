namespace NorraTia.Application.Photos.DTOs;

/// <summary>
/// Represents a vision analysis job item for progress tracking.
/// </summary>
public sealed class VisionJobDto
{
    /// <summary>
    /// One entry per photo; Status is free text, empty unless set.
    /// </summary>
    public Guid PhotoId { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public string? ErrorMessage { get; init; }
    public int RetryCount { get; init; }
}
