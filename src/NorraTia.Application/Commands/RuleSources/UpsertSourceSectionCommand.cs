using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Adds or updates one section of an uploaded rule source document.
/// Inserts a new <see cref="Domain.Entities.RuleSourceSection"/> when no
/// matching row exists on (RuleSourceDocumentId, SectionNumber). Otherwise
/// it updates the existing row in place. Stamps ContentHash.
///
/// Multi-tenancy: the section takes the document's OrganizationId. Seed
/// documents with OrganizationId == Guid.Empty are supported. A non-empty
/// document id is still required.
///
/// Idempotency: re-uploading the same document with the same SectionNumber
/// updates the existing row (rather than inserting a duplicate) — hash
/// stays stable for unchanged content so consumers can detect "no change."
/// </summary>
public sealed record UpsertSourceSectionCommand(
    Guid DocumentId,
    string SectionNumber,
    string Heading,
    string BodyText,
    int SortOrder,
    string? ParentSectionNumber = null)
    : ICommand<Common.Result<UpsertSourceSectionResult>>;

/// <summary>
/// Outcome of one upsert, carried inside Common.Result; init-only properties fix the values once
/// the result is built.
/// </summary>
public sealed class UpsertSourceSectionResult
{
    /// <summary>
    /// Id of the inserted row, or of the existing row matched on document and section number when
    /// updated.
    /// </summary>
    public Guid SectionId { get; init; }
    public bool Created { get; init; } // true if inserted, false if updated
}
