/*
 * Holds a research document's bibliographic details, an optional link to another record by entity
 * type name and id, and an optional stored copy with its extracted text. The private constructor
 * means instances come from the two factories. Create fills the publication fields and leaves the
 * entity link empty. CreateForEntity fills the link and source id but no author, publisher or
 * date. The setters below add storage, ISBN and DOI after creation.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Research;

public class ResearchDocument : BaseEntity
{
    public string Title { get; private set; } = string.Empty;
    public string? EntityType { get; private set; }
    public Guid? EntityId { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DocumentType { get; private set; }
    public string? Author { get; private set; }
    public string? Publisher { get; private set; }
    public DateTime? PublicationDate { get; private set; }
    public string? Isbn { get; private set; }
    public string? Doi { get; private set; }
    public string? LocalStorageUrl { get; private set; }
    public string? ExtractedText { get; private set; }
    public ResearchSource? Source { get; private set; }
    public Guid? ResearchSourceId { get; private set; }
    public virtual ResearchSource? ResearchSource { get; private set; }

    /// <summary>
    /// Private, so code outside the class must build instances through Create or CreateForEntity;
    /// the base constructor still runs first.
    /// </summary>
    private ResearchDocument() : base() { }

    public static ResearchDocument Create(
        string title,
        string? documentType = null,
        string? author = null,
        string? publisher = null,
        DateTime? publicationDate = null)
    {
        return new ResearchDocument
        {
            Title = title,
            DocumentType = documentType,
            Author = author,
            Publisher = publisher,
            PublicationDate = publicationDate
        };
    }

    public static ResearchDocument CreateForEntity(
        string entityType,
        Guid entityId,
        string title,
        Guid? sourceId = null,
        string? documentType = null)
    {
        return new ResearchDocument
        {
            EntityType = entityType,
            EntityId = entityId,
            Title = title,
            SourceId = sourceId,
            DocumentType = documentType
        };
    }

    /// <summary>
    /// Only the type is checked, so entityId may be Guid.Empty. Type and id are replaced together,
    /// so the link never pairs an old type with a new id.
    /// </summary>
    public void RepointEntity(string entityType, Guid entityId)
    {
        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("Entity type cannot be empty", nameof(entityType));

        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Calling without extractedText sets ExtractedText to null and discards any text stored
    /// earlier.
    /// </summary>
    public void SetLocalStorage(string localStorageUrl, string? extractedText = null)
    {
        LocalStorageUrl = localStorageUrl;
        ExtractedText = extractedText;
    }

    public void SetIsbn(string? isbn)
    {
        Isbn = isbn;
    }

    public void SetDoi(string? doi)
    {
        Doi = doi;
    }
}
