/*
 * Maps rule source entities (documents, their sections, citations on sections, and retrieval
 * records) to transfer objects, and declares the section and retrieval shapes. Each ToDto overload
 * copies fields one to one, with no transformation, lookup or validation, and the compiler picks
 * the overload from the argument's static type. Sections and citations are mapped separately: the
 * section mapping leaves Citations empty, so a caller that wants nested citations maps them with
 * the citation overload and adds them itself.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.RuleSources;

public static class RuleSourceDtoMapper
{
    /// <summary>
    /// Copies stored document values unchanged, including SectionCount and ContentHash, which are
    /// not recalculated from sections here. A null argument throws NullReferenceException on the
    /// first property read.
    /// </summary>
    public static RuleSourceDocumentDto ToDto(RuleSourceDocument document) => new()
    {
        Id = document.Id,
        PublicId = document.PublicId,
        OrganizationId = document.OrganizationId,
        DocumentKey = document.DocumentKey,
        Title = document.Title,
        SourceType = document.SourceType,
        RightsStatus = document.RightsStatus,
        Jurisdiction = document.Jurisdiction,
        Publisher = document.Publisher,
        TitleNumber = document.TitleNumber,
        TitleName = document.TitleName,
        PartNumber = document.PartNumber,
        PartName = document.PartName,
        SourceUrl = document.SourceUrl,
        ApiEndpoint = document.ApiEndpoint,
        EffectiveDate = document.EffectiveDate,
        RetrievedAt = document.RetrievedAt,
        LastImportedAt = document.LastImportedAt,
        Status = document.Status,
        SectionCount = document.SectionCount,
        ContentHash = document.ContentHash,
        RawMetadataJson = document.RawMetadataJson,
        ErrorMessage = document.ErrorMessage,
        CreatedAt = document.CreatedAt,
        UpdatedAt = document.UpdatedAt
    };

    /// <summary>
    /// Citations is not assigned in this initializer, so the result always carries the empty list
    /// from RuleSourceSectionDto's own initializer.
    /// </summary>
    public static RuleSourceSectionDto ToDto(RuleSourceSection section) => new()
    {
        Id = section.Id,
        PublicId = section.PublicId,
        OrganizationId = section.OrganizationId,
        RuleSourceDocumentId = section.RuleSourceDocumentId,
        SectionKey = section.SectionKey,
        SectionNumber = section.SectionNumber,
        Heading = section.Heading,
        SubpartKey = section.SubpartKey,
        SubpartHeading = section.SubpartHeading,
        SortOrder = section.SortOrder,
        SourceUrl = section.SourceUrl,
        EffectiveDate = section.EffectiveDate,
        FullText = section.FullText,
        HtmlContent = section.HtmlContent,
        ContentHash = section.ContentHash,
        IsReserved = section.IsReserved,
        IsAppendix = section.IsAppendix,
        RawMetadataJson = section.RawMetadataJson,
        CreatedAt = section.CreatedAt,
        UpdatedAt = section.UpdatedAt
    };

    /// <summary>
    /// RuleSourceSectionId links the citation back to its section, and SortOrder is copied
    /// unchanged so callers can order citations within a section.
    /// </summary>
    public static RuleSourceCitationDto ToDto(RuleSourceCitation citation) => new()
    {
        Id = citation.Id,
        PublicId = citation.PublicId,
        OrganizationId = citation.OrganizationId,
        RuleSourceSectionId = citation.RuleSourceSectionId,
        CitationType = citation.CitationType,
        CitationText = citation.CitationText,
        TargetUrl = citation.TargetUrl,
        SortOrder = citation.SortOrder,
        RawMetadataJson = citation.RawMetadataJson,
        CreatedAt = citation.CreatedAt,
        UpdatedAt = citation.UpdatedAt
    };

    /// <summary>
    /// Copies the outcome of one fetch. Success and HttpStatusCode are taken separately from the
    /// entity, so a result can carry a status code with Success false, or no status code at all.
    /// </summary>
    public static RuleSourceRetrievalDto ToDto(RuleSourceRetrieval retrieval) => new()
    {
        Id = retrieval.Id,
        PublicId = retrieval.PublicId,
        OrganizationId = retrieval.OrganizationId,
        RuleSourceDocumentId = retrieval.RuleSourceDocumentId,
        SourceUrl = retrieval.SourceUrl,
        ApiEndpoint = retrieval.ApiEndpoint,
        RetrievedAt = retrieval.RetrievedAt,
        HttpStatusCode = retrieval.HttpStatusCode,
        Success = retrieval.Success,
        ResponseBytes = retrieval.ResponseBytes,
        ContentHash = retrieval.ContentHash,
        RawResponseMetadataJson = retrieval.RawResponseMetadataJson,
        ErrorMessage = retrieval.ErrorMessage,
        CreatedAt = retrieval.CreatedAt,
        UpdatedAt = retrieval.UpdatedAt
    };
}

public class RuleSourceSectionDto
{
    public Guid Id { get; set; }

    public string PublicId { get; set; } = string.Empty;

    public Guid OrganizationId { get; set; }

    public Guid RuleSourceDocumentId { get; set; }

    public string SectionKey { get; set; } = string.Empty;

    public string SectionNumber { get; set; } = string.Empty;

    public string Heading { get; set; } = string.Empty;

    public string? SubpartKey { get; set; }

    public string? SubpartHeading { get; set; }

    public int SortOrder { get; set; }

    public string? SourceUrl { get; set; }

    /// <summary>
    /// DateOnly, so the effective date carries no time of day, unlike CreatedAt and UpdatedAt.
    /// </summary>
    public DateOnly? EffectiveDate { get; set; }

    public string FullText { get; set; } = string.Empty;

    public string? HtmlContent { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    public bool IsReserved { get; set; }

    public bool IsAppendix { get; set; }

    public string? RawMetadataJson { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public List<RuleSourceCitationDto> Citations { get; set; } = [];
}

public class RuleSourceRetrievalDto
{
    public Guid Id { get; set; }

    public string PublicId { get; set; } = string.Empty;

    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Nullable, so a retrieval record can exist without being tied to a document.
    /// </summary>
    public Guid? RuleSourceDocumentId { get; set; }

    public string SourceUrl { get; set; } = string.Empty;

    public string ApiEndpoint { get; set; } = string.Empty;

    public DateTime RetrievedAt { get; set; }

    public int? HttpStatusCode { get; set; }

    public bool Success { get; set; }

    /// <summary>
    /// Nullable long, so the response size can be absent, for example when the entity has none.
    /// </summary>
    public long? ResponseBytes { get; set; }

    public string? ContentHash { get; set; }

    public string? RawResponseMetadataJson { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
