/*
 * Mutable data-transfer shape for a rule source document, carrying its descriptive fields, import
 * status and timestamps together with nested section and retrieval lists. Both lists start empty
 * rather than null, so callers can iterate over them or add to them without null checks.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RuleSources;

public class RuleSourceDocumentDto
{
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }

    public string PublicId { get; set; } = string.Empty;

    public string DocumentKey { get; set; } = string.Empty;

    public RuleSourceType SourceType { get; set; }

    public RuleRightsStatus RightsStatus { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Publisher { get; set; }

    public string Jurisdiction { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    /// <summary>
    /// TitleNumber is numeric while PartNumber is text, so part identifiers need not be integers.
    /// </summary>
    public int? TitleNumber { get; set; }

    public string? TitleName { get; set; }

    public string? PartNumber { get; set; }

    public string? PartName { get; set; }

    public string? ApiEndpoint { get; set; }

    public DateOnly? EffectiveDate { get; set; }

    public DateTime RetrievedAt { get; set; }

    public DateTime? LastImportedAt { get; set; }

    public RuleSourceDocumentStatus Status { get; set; }

    /// <summary>
    /// Held as its own value, separate from the Sections list; nothing in this class keeps the two
    /// in step.
    /// </summary>
    public int SectionCount { get; set; }

    public string? ContentHash { get; set; }

    public string? RawMetadataJson { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public List<RuleSourceSectionDto> Sections { get; set; } = [];

    public List<RuleSourceRetrievalDto> Retrievals { get; set; } = [];
}
