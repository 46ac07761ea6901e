namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of vision (photo) analysis of an item.
/// </summary>
public enum VisionProcessingStatus
{
    Processing = 0,
    Completed = 1,
    NotAnalyzed = 2,
    Pending = 3,
    InlineAnalyzed = 4,
    NotSubmitted = 5,
    Success = 6,
    Queued = 7,
    Unprocessed = 8,
    NotEvaluated = 9,
    Failed = 10
}
