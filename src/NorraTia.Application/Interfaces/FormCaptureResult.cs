/*
 * Init-only records for capturing form images. FormImageItem holds one image's bytes and
 * FormCaptureResult one image's outcome and extracted fields, while QrDecodeResult holds a decoded
 * code's parts. BatchFormCaptureResult and BatchProgressUpdate cover a batch of images.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public record FormImageItem
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless one is given; a with-copy keeps the source's id
    /// because initializers do not run again.
    /// </summary>
    public Guid LocalId { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Empty array, not null, when no bytes are set.
    /// </summary>
    public byte[] ImageData { get; init; } = [];
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// JPEG is assumed unless a content type is supplied.
    /// </summary>
    public string ContentType { get; init; } = "image/jpeg";
}

public record FormCaptureResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? QrSerial { get; init; }
    public string? FormType { get; init; }
    public string? FormTypeDisplayName { get; init; }
    public FormExtractedData? ExtractedData { get; init; }
    public double Confidence { get; init; }
    public string? StoredImageUrl { get; init; }
    public long ProcessingTimeMs { get; init; }
}

public record FormExtractedData
{
    public string? FormNumber { get; init; }
    public string? TrainDesignation { get; init; }
    public string? TimeIssued { get; init; }
    public string? DispatcherName { get; init; }
    public string? OperatorName { get; init; }
    public string? BodyText { get; init; }
    public List<string> Locations { get; init; } = [];
    public List<int> CheckedItems { get; init; } = [];
    /// <summary>
    /// Every collection here defaults to an empty, non-null instance, so callers can add to it or
    /// iterate it without a null check.
    /// </summary>
    public Dictionary<string, List<string>> TrackAssignments { get; init; } = [];
    public Dictionary<string, string> TimeSlotEvents { get; init; } = [];
    public Dictionary<string, string> AdditionalFields { get; init; } = [];
    public string? RawAiResponse { get; init; }
}

public record QrDecodeResult
{
    public bool Found { get; init; }
    public string? Serial { get; init; }
    public string? FormTypeCode { get; init; }
    public string? SessionCode { get; init; }
    public int? SequenceNumber { get; init; }
}

public record BatchFormCaptureResult
{
    public int TotalImages { get; init; }
    public int SuccessCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// SuccessCount, FailedCount and TotalImages are stored on their own and are not derived from
    /// this dictionary.
    /// </summary>
    public Dictionary<Guid, FormCaptureResult> Results { get; init; } = [];
    public long TotalProcessingTimeMs { get; init; }
}

public record BatchProgressUpdate
{
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
    public string? CurrentFileName { get; init; }
}
