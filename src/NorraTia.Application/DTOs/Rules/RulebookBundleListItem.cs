namespace NorraTia.Application.DTOs.Rules;

/// <summary>
/// Bundle-admin browser listing entry. One row per
/// blob in the Regulations container, paired with the bundle's
/// most recent canonical (<see cref="UploadedAtUtc"/>) and an
/// optional reference to the job that's currently parsing
/// it (<see cref="PendingPreviewId"/> — null when no preview is in
/// flight or completed for this specific blob hash).
/// </summary>
public sealed record RulebookBundleListItem(
    string BlobName,
    string CitationSlug,
    string DisplayCitation,
    string Version,
    string ContentHash,
    DateTime UploadedAtUtc,
    string UploadedBy,
    long SizeBytes,
    Guid? SystemRulebookId,
    Guid? PendingPreviewId,
    DateTime? PendingPreviewCreatedAtUtc,
    string? AppliedContentHash,
    DateTime? AppliedAtUtc,
    string? AppliedBy,
    RulebookBundleStatus Status,
    RulebookBundleFamily Family);
