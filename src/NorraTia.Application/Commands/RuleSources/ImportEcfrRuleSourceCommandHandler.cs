/*
 * Imports one regulatory part from the eCFR into the current organization's rule-source tables.
 * HandleAsync fetches the part through the client and records a retrieval row when the fetch
 * fails. Otherwise it hands the raw response to the parser and, unless this is a dry run,
 * reconciles the parsed result against stored rows. The document is upserted first, then its
 * sections, then each section's citations; counters on the shared result object accumulate as they
 * go. A fetch failure or any exception is reported inside a successful Result, so callers must
 * check the result's own Success flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RuleSources;
using NorraTia.Application.Services.RuleSources;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

public sealed class ImportEcfrRuleSourceCommandHandler : ICommandHandler<ImportEcfrRuleSourceCommand, Result<ImportEcfrRuleSourceResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IEcfrRuleSourceClient _client;
    private readonly IEcfrPartParser _parser;
    private readonly ILogger<ImportEcfrRuleSourceCommandHandler> _logger;

    public ImportEcfrRuleSourceCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IEcfrRuleSourceClient client,
        IEcfrPartParser parser,
        ILogger<ImportEcfrRuleSourceCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _client = client;
        _parser = parser;
        _logger = logger;
    }

    /// <summary>
    /// The result starts out optimistic and is flipped to Success = false on a fetch failure or
    /// exception. A missing tenant is the only case returned as a failed Result.
    /// </summary>
    public async Task<Result<ImportEcfrRuleSourceResult>> HandleAsync(ImportEcfrRuleSourceCommand command, CancellationToken cancellationToken = default)
    {
        var result = new ImportEcfrRuleSourceResult
        {
            Success = true,
            DryRun = command.DryRun
        };

        var organizationId = _tenantService.CurrentTenantId;
        // An empty Guid is treated the same as having no tenant, so no rows are ever written under
        // Guid.Empty.
        if (!organizationId.HasValue || organizationId.Value == Guid.Empty)
        {
            return Result<ImportEcfrRuleSourceResult>.Failure("No organization context available");
        }

        var request = new EcfrPartRequest
        {
            TitleNumber = command.TitleNumber,
            PartNumber = command.PartNumber,
            EffectiveDate = command.EffectiveDate
        };

        // Set before the fetch so the key appears in the result even when the fetch fails or an
        // exception is caught.
        result.DocumentKey = request.DocumentKey;

        try
        {
            var response = await _client.FetchPartAsync(request, cancellationToken);
            if (!response.Success)
            {
                // A failed fetch is still recorded as a retrieval row with no document link, and
                // it is saved right away because the method returns before the final save.
                var retrieval = RuleSourceRetrieval.Create(
                    organizationId: organizationId.Value,
                    sourceUrl: response.SourceUrl,
                    apiEndpoint: response.ApiEndpoint,
                    success: false,
                    retrievedAt: response.RetrievedAt,
                    httpStatusCode: response.HttpStatusCode,
                    responseBytes: response.ResponseBytes,
                    contentHash: response.ContentHash,
                    rawResponseMetadataJson: response.RawResponseMetadataJson,
                    errorMessage: response.ErrorMessage);
                _context.RuleSourceRetrievals.Add(retrieval);
                await _context.SaveChangesAsync(cancellationToken);

                result.Success = false;
                result.ErrorMessage = response.ErrorMessage ?? "eCFR request failed";
                result.RetrievalId = retrieval.Id;

                // The fetch failure goes back inside a successful Result whose payload has Success
                // = false, ErrorMessage set and RetrievalId pointing at the failure record.
                return Result<ImportEcfrRuleSourceResult>.Success(result);
            }

            // SectionsParsed is filled even for a dry run, so a preview reports how many sections
            // an import would touch.
            var parsed = _parser.Parse(response, request);
            result.SectionsParsed = parsed.Sections.Count;

            // A dry run stops after parsing. The DTO is built from parsed data only, no entity is
            // added or saved, and DocumentId, PublicId and RetrievalId stay unset.
            if (command.DryRun)
            {
                result.Document = new RuleSourceDocumentDto
                {
                    OrganizationId = organizationId.Value,
                    DocumentKey = parsed.DocumentKey,
                    Title = parsed.Title,
                    SourceType = RuleSourceType.Ecfr,
                    RightsStatus = RuleRightsStatus.PublicDomain,
                    Jurisdiction = parsed.Jurisdiction,
                    Publisher = parsed.Publisher,
                    TitleNumber = parsed.TitleNumber,
                    TitleName = parsed.TitleName,
                    PartNumber = parsed.PartNumber,
                    PartName = parsed.PartName,
                    SourceUrl = parsed.SourceUrl,
                    ApiEndpoint = parsed.ApiEndpoint,
                    EffectiveDate = parsed.EffectiveDate,
                    RetrievedAt = response.RetrievedAt,
                    Status = RuleSourceDocumentStatus.Imported,
                    SectionCount = parsed.Sections.Count,
                    ContentHash = parsed.ContentHash,
                    RawMetadataJson = parsed.RawMetadataJson
                };

                return Result<ImportEcfrRuleSourceResult>.Success(result);
            }

            // The document is upserted first because its Id is needed to link the retrieval record
            // and to scope the section upsert.
            var document = await UpsertDocumentAsync(organizationId.Value, parsed, response, cancellationToken);
            var retrievalRecord = RuleSourceRetrieval.Create(
                organizationId: organizationId.Value,
                sourceUrl: response.SourceUrl,
                apiEndpoint: response.ApiEndpoint,
                success: true,
                retrievedAt: response.RetrievedAt,
                ruleSourceDocumentId: document.Id,
                httpStatusCode: response.HttpStatusCode,
                responseBytes: response.ResponseBytes,
                contentHash: response.ContentHash,
                rawResponseMetadataJson: response.RawResponseMetadataJson);
            _context.RuleSourceRetrievals.Add(retrievalRecord);

            // The section and citation upserts only stage changes in the context, and the single
            // SaveChangesAsync below writes them together with the document and retrieval.
            // MarkImported runs after the sections so it receives the final section count and
            // hash.
            await UpsertSectionsAsync(organizationId.Value, document.Id, parsed, result, cancellationToken);
            document.MarkImported(parsed.Sections.Count, parsed.ContentHash);
            await _context.SaveChangesAsync(cancellationToken);

            result.DocumentId = document.Id;
            result.PublicId = document.PublicId;
            result.RetrievalId = retrievalRecord.Id;
            result.Document = RuleSourceDtoMapper.ToDto(document);

            _logger.LogInformation(
                "Imported eCFR rule source {DocumentKey}: parsed={Parsed}, created={Created}, updated={Updated}, deleted={Deleted}",
                parsed.DocumentKey,
                result.SectionsParsed,
                result.SectionsCreated,
                result.SectionsUpdated,
                result.SectionsDeleted);

            return Result<ImportEcfrRuleSourceResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to import eCFR Title {TitleNumber} Part {PartNumber} effective {EffectiveDate}",
                command.TitleNumber,
                command.PartNumber,
                command.EffectiveDate);

            result.Success = false;
            result.ErrorMessage = ex.Message;
            return Result<ImportEcfrRuleSourceResult>.Success(result);
        }
    }

    /// <summary>
    /// Matches on organization plus DocumentKey, ignoring soft-deleted rows. A match has its
    /// metadata refreshed in place; otherwise a new public-domain eCFR document is created and
    /// added. In both cases MarkRetrieved then stamps the retrieval time, content hash and
    /// metadata.
    /// </summary>
    private async Task<RuleSourceDocument> UpsertDocumentAsync(
        Guid organizationId,
        EcfrPartDocument parsed,
        EcfrPartRawResponse response,
        CancellationToken cancellationToken)
    {
        var existing = await _context.RuleSourceDocuments
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId && d.DocumentKey == parsed.DocumentKey && d.DeletedAt == null, cancellationToken);

        if (existing is null)
        {
            existing = RuleSourceDocument.Create(
                organizationId: organizationId,
                documentKey: parsed.DocumentKey,
                title: parsed.Title,
                sourceType: RuleSourceType.Ecfr,
                rightsStatus: RuleRightsStatus.PublicDomain,
                jurisdiction: parsed.Jurisdiction,
                sourceUrl: parsed.SourceUrl,
                apiEndpoint: parsed.ApiEndpoint,
                effectiveDate: parsed.EffectiveDate,
                publisher: parsed.Publisher,
                titleNumber: parsed.TitleNumber,
                titleName: parsed.TitleName,
                partNumber: parsed.PartNumber,
                partName: parsed.PartName,
                rawMetadataJson: parsed.RawMetadataJson);
            _context.RuleSourceDocuments.Add(existing);
        }
        else
        {
            existing.RefreshMetadata(
                title: parsed.Title,
                jurisdiction: parsed.Jurisdiction,
                sourceUrl: parsed.SourceUrl,
                apiEndpoint: parsed.ApiEndpoint,
                effectiveDate: parsed.EffectiveDate,
                publisher: parsed.Publisher,
                titleNumber: parsed.TitleNumber,
                titleName: parsed.TitleName,
                partNumber: parsed.PartNumber,
                partName: parsed.PartName,
                rawMetadataJson: parsed.RawMetadataJson);
        }

        existing.MarkRetrieved(response.RetrievedAt, parsed.ContentHash, parsed.RawMetadataJson);
        return existing;
    }

    /// <summary>
    /// Reconciles stored sections with the parsed ones by SectionKey, ignoring case. For example,
    /// stored keys {A, B} and parsed keys {b, C} soft-delete A and its citations, refresh B
    /// (SectionsUpdated = 1) and create C (SectionsCreated = 1). Each surviving or new section then
    /// has its citations reconciled.
    /// </summary>
    private async Task UpsertSectionsAsync(
        Guid organizationId,
        Guid documentId,
        EcfrPartDocument parsed,
        ImportEcfrRuleSourceResult result,
        CancellationToken cancellationToken)
    {
        // Only live sections of this document in this organization are loaded, so soft-deleted
        // sections are never revived and a matching key re-created later becomes a new row.
        var existingSections = await _context.RuleSourceSections
            .Where(s => s.OrganizationId == organizationId && s.RuleSourceDocumentId == documentId && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var existingByKey = existingSections.ToDictionary(s => s.SectionKey, StringComparer.OrdinalIgnoreCase);
        var parsedKeys = parsed.Sections.Select(s => s.SectionKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Obsolete sections are soft-deleted by timestamp rather than removed. Their live
        // citations are soft-deleted too and counted in CitationsDeleted, so no live citation is
        // left pointing at a deleted section.
        foreach (var obsoleteSection in existingSections.Where(s => !parsedKeys.Contains(s.SectionKey)))
        {
            obsoleteSection.DeletedAt = DateTime.UtcNow;

            var citations = await _context.RuleSourceCitations
                .Where(c => c.OrganizationId == organizationId && c.RuleSourceSectionId == obsoleteSection.Id && c.DeletedAt == null)
                .ToListAsync(cancellationToken);
            foreach (var citation in citations)
            {
                citation.DeletedAt = DateTime.UtcNow;
                result.CitationsDeleted++;
            }

            result.SectionsDeleted++;
        }

        foreach (var parsedSection in parsed.Sections)
        {
            // Key lookup uses the case-insensitive dictionary, so a parsed key differing only in
            // case refreshes the stored section instead of creating a duplicate.
            if (existingByKey.TryGetValue(parsedSection.SectionKey, out var existingSection))
            {
                existingSection.Refresh(
                    sectionNumber: parsedSection.SectionNumber,
                    heading: parsedSection.Heading,
                    sortOrder: parsedSection.SortOrder,
                    fullText: parsedSection.FullText,
                    contentHash: parsedSection.ContentHash,
                    htmlContent: parsedSection.HtmlContent,
                    sourceUrl: parsedSection.SourceUrl,
                    effectiveDate: parsedSection.EffectiveDate,
                    subpartKey: parsedSection.SubpartKey,
                    subpartHeading: parsedSection.SubpartHeading,
                    isReserved: parsedSection.IsReserved,
                    isAppendix: parsedSection.IsAppendix,
                    rawMetadataJson: parsedSection.RawMetadataJson);
                result.SectionsUpdated++;
            }
            else
            {
                existingSection = RuleSourceSection.Create(
                    organizationId: organizationId,
                    ruleSourceDocumentId: documentId,
                    sectionKey: parsedSection.SectionKey,
                    sectionNumber: parsedSection.SectionNumber,
                    heading: parsedSection.Heading,
                    sortOrder: parsedSection.SortOrder,
                    fullText: parsedSection.FullText,
                    contentHash: parsedSection.ContentHash,
                    htmlContent: parsedSection.HtmlContent,
                    sourceUrl: parsedSection.SourceUrl,
                    effectiveDate: parsedSection.EffectiveDate,
                    subpartKey: parsedSection.SubpartKey,
                    subpartHeading: parsedSection.SubpartHeading,
                    isReserved: parsedSection.IsReserved,
                    isAppendix: parsedSection.IsAppendix,
                    rawMetadataJson: parsedSection.RawMetadataJson);
                _context.RuleSourceSections.Add(existingSection);
                result.SectionsCreated++;
            }

            // Runs for both refreshed and newly created sections, using the Id of whichever entity
            // this iteration holds.
            await UpsertCitationsAsync(organizationId, existingSection.Id, parsedSection.Citations, result, cancellationToken);
        }
    }

    /// <summary>
    /// Same reconciliation pattern as sections, keyed on citation type plus trimmed text, ignoring
    /// case. Stored citations whose key is absent from the parse are soft-deleted. Parsed citations
    /// then either refresh the stored row with that key (sort order, target URL, metadata) or
    /// create a new one.
    /// </summary>
    private async Task UpsertCitationsAsync(
        Guid organizationId,
        Guid sectionId,
        IReadOnlyCollection<EcfrPartCitation> parsedCitations,
        ImportEcfrRuleSourceResult result,
        CancellationToken cancellationToken)
    {
        var existingCitations = await _context.RuleSourceCitations
            .Where(c => c.OrganizationId == organizationId && c.RuleSourceSectionId == sectionId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Stored citations are keyed by their enum type, while parsed ones go through
        // ParseCitationType. Both therefore produce the same key format, such as "Unknown|ABC 1".
        var existingByKey = existingCitations.ToDictionary(c => CreateCitationKey(c), StringComparer.OrdinalIgnoreCase);
        var parsedKeys = parsedCitations.Select(CreateCitationKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Stale citations are removed before new ones are added, so a citation created below is
        // never soft-deleted in the same pass.
        foreach (var citation in existingCitations.Where(c => !parsedKeys.Contains(CreateCitationKey(c))))
        {
            citation.DeletedAt = DateTime.UtcNow;
            result.CitationsDeleted++;
        }

        foreach (var parsedCitation in parsedCitations)
        {
            // An unrecognized or missing type string falls back to Unknown, the same mapping
            // ParseCitationType applies, so this key agrees with the one built for parsedKeys.
            if (!Enum.TryParse<RuleCitationType>(parsedCitation.CitationType, true, out var citationType))
            {
                citationType = RuleCitationType.Unknown;
            }

            var key = CreateCitationKey(citationType, parsedCitation.CitationText);
            // A parsed citation repeating a key already seen in this pass matches the same
            // existing row and refreshes it again, and each pass adds to CitationsUpdated. If the
            // key is new, the first adds a row and later repeats refresh that row.
            if (existingByKey.TryGetValue(key, out var existingCitation))
            {
                existingCitation.Refresh(parsedCitation.SortOrder, parsedCitation.TargetUrl, parsedCitation.RawMetadataJson);
                result.CitationsUpdated++;
                continue;
            }

            var citation = RuleSourceCitation.Create(
                organizationId: organizationId,
                ruleSourceSectionId: sectionId,
                citationType: citationType,
                citationText: parsedCitation.CitationText,
                sortOrder: parsedCitation.SortOrder,
                targetUrl: parsedCitation.TargetUrl,
                rawMetadataJson: parsedCitation.RawMetadataJson);
            _context.RuleSourceCitations.Add(citation);
            existingByKey[key] = citation;
            result.CitationsCreated++;
        }
    }

    private static string CreateCitationKey(RuleSourceCitation citation)
        => CreateCitationKey(citation.CitationType, citation.CitationText);

    private static string CreateCitationKey(EcfrPartCitation citation)
        => CreateCitationKey(ParseCitationType(citation.CitationType), citation.CitationText);

    /// <summary>
    /// Enum.TryParse with ignoreCase true accepts type names in any letter case. Anything it
    /// rejects becomes Unknown, so every parsed citation gets a usable type.
    /// </summary>
    private static RuleCitationType ParseCitationType(string? citationType)
        => Enum.TryParse<RuleCitationType>(citationType, true, out var parsedType) ? parsedType : RuleCitationType.Unknown;

    /// <summary>
    /// Only the text is trimmed, so " ABC 1 " and "ABC 1" share a key. The type is written by its
    /// enum name, which keeps stored and parsed keys comparable.
    /// </summary>
    private static string CreateCitationKey(RuleCitationType citationType, string citationText)
        => $"{citationType}|{citationText.Trim()}";
}
