namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Import status of a content bundle.
/// </summary>
public enum ContentBundleStatus
{
    NotImported = 0,
    PendingReview = 1,
    Imported = 2,
    Outdated = 3
}
