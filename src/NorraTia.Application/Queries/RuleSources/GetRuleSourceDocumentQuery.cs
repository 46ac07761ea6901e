using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RuleSources;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RuleSources;

/// <summary>
/// Get a RuleSource document by document identifier, including
/// its sections, citations, and retrieval history.
/// </summary>
public class GetRuleSourceDocumentQuery : IQuery<Result<RuleSourceDocumentDto?>>
{
    /// <summary>
    /// Held as text so either constructor form ends up in one field. It stays empty when the
    /// parameterless constructor is used.
    /// </summary>
    public string DocumentId { get; set; } = string.Empty;

    /// <summary>Whether to include sections in the response.</summary>
    public bool IncludeSections { get; set; } = true;

    /// <summary>Whether to include citations in the response.</summary>
    public bool IncludeCitations { get; set; } = true;

    /// <summary>Whether to include retrieval history in the response.</summary>
    public bool IncludeRetrievals { get; set; } = true;

    public GetRuleSourceDocumentQuery()
    {
    }

    public GetRuleSourceDocumentQuery(string documentId)
    {
        DocumentId = documentId;
    }

    public GetRuleSourceDocumentQuery(Guid documentId)
    {
        // Guid.ToString() gives the hyphenated 36-character form, so Guid callers and string
        // callers share one representation.
        DocumentId = documentId.ToString();
    }
}
