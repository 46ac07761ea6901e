/*
 * Loads one rule import preview by id and turns its two stored JSON text columns into typed lists
 * of diff entries and validation issues. It returns null when no row matches. The handler reads
 * the row without tracking, hands each blob to DeserializeOrEmpty, and passes the diff list to
 * CountBucket once per bucket to fill the summary counts. Both helpers share one static set of
 * serializer options.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Rules;

/// <summary>
/// Returns a preview by id. Preview entries are stored as JSON blobs;
/// this handler deserialises them into <see cref="RuleDiffEntryDto"/>
/// and <see cref="RuleValidationIssueDto"/> for the UI.
/// </summary>
public sealed record GetRuleImportPreviewQuery(System.Guid PreviewId)
    : IQuery<RuleImportPreviewDto?>;

public sealed class GetRuleImportPreviewQueryHandler
    : IQueryHandler<GetRuleImportPreviewQuery, RuleImportPreviewDto?>
{
    private readonly IApplicationDbContext _context;

    public GetRuleImportPreviewQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RuleImportPreviewDto?> HandleAsync(GetRuleImportPreviewQuery query, CancellationToken cancellationToken = default)
    {
        // Any global query filters configured for previews are skipped, so the lookup depends on
        // the id alone. No tracking is needed because the row is only read and mapped.
        var preview = await _context.RuleImportPreviews.IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == query.PreviewId, cancellationToken).ConfigureAwait(false);

        if (preview is null)
            return null;

        // An empty or null blob gives an empty list, so the counts below come out as zero rather
        // than failing.
        var diff = DeserializeOrEmpty<RuleDiffEntryDto>(preview.DiffJsonBlob);
        var issues = DeserializeOrEmpty<RuleValidationIssueDto>(preview.ValidationJsonBlob);

        return new RuleImportPreviewDto(
            preview.Id,
            preview.SystemRulebookId,
            preview.PayloadMode.ToString(),
            preview.ExpiresAt,
            preview.AppliedAt,
            diff,
            issues,
            CountBucket(diff, Domain.Enums.RuleDiffBucket.Unchanged),
            CountBucket(diff, Domain.Enums.RuleDiffBucket.Added),
            CountBucket(diff, Domain.Enums.RuleDiffBucket.Removed),
            CountBucket(diff, Domain.Enums.RuleDiffBucket.Modified),
            CountBucket(diff, Domain.Enums.RuleDiffBucket.Renumbered));
    }

    /// <summary>
    /// Null or empty text and the JSON literal null both give an empty array. Malformed JSON raises
    /// a JsonException that is not caught here and reaches the caller.
    /// </summary>
    private static IReadOnlyList<T> DeserializeOrEmpty<T>(string json)
    {
        if (string.IsNullOrEmpty(json))
            return System.Array.Empty<T>();
        return System.Text.Json.JsonSerializer.Deserialize<T[]>(json, SerializerOptions)
            ?? System.Array.Empty<T>();
    }

    /// <summary>
    /// Counts by a linear scan. For example, entries with buckets Added, Added and Removed give 2
    /// for Added, 1 for Removed and 0 for Unchanged.
    /// </summary>
    private static int CountBucket(IReadOnlyList<RuleDiffEntryDto> entries, Domain.Enums.RuleDiffBucket bucket)
    {
        int count = 0;
        for (int i = 0; i < entries.Count; i++)
            if (entries[i].Bucket == bucket)
                count++;
        return count;
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching when reading the
    /// stored JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
}
