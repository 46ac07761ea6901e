/*
 * Mutable data-transfer shape for one citation; its non-nullable strings default to empty, so a
 * newly created instance holds no null text.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RuleSources;

public class RuleSourceCitationDto
{
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Links the citation to its parent section by that section's identifier.
    /// </summary>
    public Guid RuleSourceSectionId { get; set; }

    public string PublicId { get; set; } = string.Empty;

    public string CitationText { get; set; } = string.Empty;

    public RuleCitationType CitationType { get; set; }

    public string? TargetUrl { get; set; }

    public int SortOrder { get; set; }

    public string? RawMetadataJson { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
