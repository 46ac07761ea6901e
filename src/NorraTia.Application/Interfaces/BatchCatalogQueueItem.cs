namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents an item to be processed in a batch catalog job.
/// </summary>
public record BatchCatalogQueueItem(
    Guid ItemId,
    Guid JobId,
    Guid OrganizationId,
    Guid PhotoId,
    int SequenceNumber,
    string? OriginalFileName = null,
    int Priority = 5
);
