/*
 * Lists the rulebook bundle blobs in storage and tags each with its import state. The handler
 * first reads all blobs, then loads the system organization's rulebooks and keys them by a slug of
 * their citation. It then loads live previews and apply audits for those rulebooks, keeping the
 * newest of each per rulebook. Each blob is matched to a rulebook by slug, given a status from the
 * preview and a SHA-256 hash comparison, and given a family from its slug prefix. Status counts
 * are logged before the list is returned.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Rulebooks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System.Security.Cryptography;

namespace NorraTia.Application.Queries.Rules;

public sealed class ListRulebookBundlesQueryHandler
    : IQueryHandler<ListRulebookBundlesQuery, IReadOnlyList<RulebookBundleListItem>>
{
    private readonly IApplicationDbContext _context;
    private readonly IRulebookBlobStorage _storage;
    private readonly ILogger<ListRulebookBundlesQueryHandler> _logger;

    public ListRulebookBundlesQueryHandler(
        IApplicationDbContext context,
        IRulebookBlobStorage storage,
        ILogger<ListRulebookBundlesQueryHandler> logger)
    {
        _context = context;
        _storage = storage;
        _logger = logger;
    }

    public async Task<IReadOnlyList<RulebookBundleListItem>> HandleAsync(
        ListRulebookBundlesQuery query,
        CancellationToken cancellationToken = default)
    {
        // 1. Enumerate the bundle blobs — the authoritative list of importable rulebooks.
        var blobs = await _storage.ListAllAsync(cancellationToken).ConfigureAwait(false);
        if (blobs.Count == 0)
        {
            // Returning early here means no database queries run when storage holds no blobs.
            return Array.Empty<RulebookBundleListItem>();
        }

        // 2. Resolve those rulebooks (slug -> SystemRulebook). Case-insensitive slug match.
        var rulebooks = await _context.SystemRulebooks.IgnoreQueryFilters().AsNoTracking()
            .Where(r => r.OrganizationId == SystemEntityIds.SystemOrganization)
            .Select(r => new { r.Id, r.Citation, r.OrganizationId })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Grouping first keeps ToDictionary from throwing when two citations slugify to the same
        // key. In that case an arbitrary one is kept, since the query has no ordering. Blank
        // citations and citations that fail to slugify all share the empty-string key.
        var rulebookBySlug = rulebooks
            .GroupBy(r => SlugForCitation(r.Citation), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var rulebookIds = rulebooks.Select(r => r.Id).ToList();

        // 3. Live preview per rulebook (newest non-expired).
        List<PreviewProjection> previewRows;
        // The query is skipped when no system rulebooks exist, so the Contains filter never gets
        // an empty id list.
        if (rulebookIds.Count == 0)
        {
            previewRows = new List<PreviewProjection>();
        }
        else
        {
            // Only previews that are not yet applied and have not expired count as live.
            // Newest-first ordering is what lets the later First() pick the most recent one.
            previewRows = await _context.RuleImportPreviews.IgnoreQueryFilters().AsNoTracking()
                .Where(p => rulebookIds.Contains(p.SystemRulebookId) && p.AppliedAt == null && p.ExpiresAt > DateTime.UtcNow)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new PreviewProjection(p.Id, p.SystemRulebookId, p.CreatedAt))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        // Keep only the newest live preview per rulebook (rows arrive newest-first).
        var previewByRulebook = previewRows
            .GroupBy(p => p.SystemRulebookId)
            .ToDictionary(g => g.Key, g => g.First());

        // 4. Most recent apply audit per rulebook.
        List<AuditProjection> auditRows;
        if (rulebookIds.Count == 0)
        {
            auditRows = new List<AuditProjection>();
        }
        else
        {
            // Ordering by AppliedAt descending lets the grouping's First() pick the latest apply
            // for each rulebook.
            auditRows = await _context.RuleImportAudits.IgnoreQueryFilters().AsNoTracking()
                .Where(a => rulebookIds.Contains(a.SystemRulebookId))
                .OrderByDescending(a => a.AppliedAt)
                .Select(a => new AuditProjection(a.SystemRulebookId, a.JsonArchiveBlob, a.AppliedAt, a.AppliedBy))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        var auditByRulebook = auditRows
            .GroupBy(a => a.SystemRulebookId)
            .ToDictionary(g => g.Key, g => g.First());

        // 5. Compose one item per blob.
        var items = new List<RulebookBundleListItem>(blobs.Count);
        foreach (var blob in blobs)
        {
            var slug = blob.CitationSlug;
            // The dictionary compares case-insensitively, so a blob slug differing only in case
            // still matches. On a miss, rulebook stays null, and preview and audit stay null too.
            rulebookBySlug.TryGetValue(slug, out var rulebook);

            PreviewProjection? preview = null;
            AuditProjection? audit = null;
            if (rulebook is not null)
            {
                previewByRulebook.TryGetValue(rulebook.Id, out preview);
                auditByRulebook.TryGetValue(rulebook.Id, out audit);
            }

            // The applied hash is recomputed from the archived JSON text rather than stored.
            // Imported versus Outdated therefore depends on this digest equalling
            // blob.ContentHash.
            var appliedHash = audit is null ? null : ComputeHash(audit.JsonArchiveBlob);
            var status = ResolveStatus(rulebook is not null, preview is not null, blob.ContentHash, appliedHash);

            items.Add(new RulebookBundleListItem(
                BlobName: blob.BlobName,
                CitationSlug: slug,
                DisplayCitation: rulebook?.Citation ?? slug,  // slug used as a low-fidelity fallback
                Version: blob.Version,
                ContentHash: blob.ContentHash,
                UploadedAtUtc: blob.UploadedAtUtc,
                UploadedBy: blob.UploadedBy,
                SizeBytes: blob.SizeBytes,
                SystemRulebookId: rulebook?.Id,
                PendingPreviewId: preview?.Id,
                PendingPreviewCreatedAtUtc: preview?.CreatedAt,
                AppliedContentHash: appliedHash,
                AppliedAtUtc: audit?.AppliedAt,
                AppliedBy: audit?.AppliedBy,
                Status: status,
                Family: ResolveFamily(slug)));
        }

        _logger.LogInformation(
            "ListRulebookBundlesQuery returned {Count} items ({NotImported} not imported, {Pending} pending, {Imported} imported, {Outdated} outdated)",
            items.Count,
            items.Count(i => i.Status == RulebookBundleStatus.NotImported),
            items.Count(i => i.Status == RulebookBundleStatus.PendingReview),
            items.Count(i => i.Status == RulebookBundleStatus.Imported),
            items.Count(i => i.Status == RulebookBundleStatus.Outdated));

        return items;
    }

    /// <summary>
    /// A citation that is empty or whitespace, or one that makes Slugify throw ArgumentException,
    /// maps to the empty string instead of failing the whole listing.
    /// </summary>
    private static string SlugForCitation(string? citation)
    {
        if (string.IsNullOrWhiteSpace(citation))
        {
            return string.Empty;
        }

        try
        {
            return RulebookNaming.Slugify(citation);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    private static string ComputeHash(string content)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The checks run in priority order. Without a rulebook the result is NotImported. A live
    /// preview wins over any audit and gives PendingReview. A rulebook with no audit hash is also
    /// NotImported. Otherwise the hashes are compared ignoring case, so a blob hash "AB12…" and an
    /// applied hash "ab12…" give Imported.
    /// </summary>
    private static RulebookBundleStatus ResolveStatus(
        bool hasRulebook, bool hasPendingPreview, string blobHash, string? appliedHash)
    {
        if (!hasRulebook)
        {
            return RulebookBundleStatus.NotImported;
        }
        if (hasPendingPreview)
        {
            return RulebookBundleStatus.PendingReview;
        }
        if (string.IsNullOrEmpty(appliedHash))
        {
            return RulebookBundleStatus.NotImported;
        }
        return string.Equals(blobHash, appliedHash, StringComparison.OrdinalIgnoreCase)
            ? RulebookBundleStatus.Imported
            : RulebookBundleStatus.Outdated;
    }

    /// <summary>
    /// The slug is checked against fixed prefixes. For example, "rsp-rc-or-etcs-x" has the tail
    /// "etcs-x" and is an overlay, while "rsp-rc-or-de" becomes a country bundle. "NORAC-1" matches
    /// the heritage prefixes regardless of case, and anything else falls through to Other.
    /// </summary>
    private static RulebookBundleFamily ResolveFamily(string slug)
    {
        if (slug.StartsWith("rsp-rc-or-", StringComparison.OrdinalIgnoreCase))
        {
            var tail = slug["rsp-rc-or-".Length..];
            return IsOverlayToken(tail)
                ? RulebookBundleFamily.RspRcOrOverlay
                : RulebookBundleFamily.RspRcOrCountry;
        }

        if (slug.StartsWith("ccor", StringComparison.OrdinalIgnoreCase) ||
            slug.StartsWith("scor", StringComparison.OrdinalIgnoreCase) ||
            slug.StartsWith("gcor", StringComparison.OrdinalIgnoreCase) ||
            slug.StartsWith("norac", StringComparison.OrdinalIgnoreCase))
        {
            return RulebookBundleFamily.Heritage;
        }

        return RulebookBundleFamily.Other;
    }

    private static bool IsOverlayToken(string tail)
    {
        // The tail is lowercased so the lowercase prefixes below match regardless of the slug's
        // casing, just as the outer prefix check ignores case.
        var lower = tail.ToLowerInvariant();
        return lower.StartsWith("ptc-")
            || lower.StartsWith("etcs-")
            || lower.StartsWith("cbtc-")
            || lower.StartsWith("ctcs-")
            || lower.StartsWith("atc-atsp-")
            || lower.StartsWith("atp-au-")
            || lower.StartsWith("kavach-");
    }

    /// <summary>
    /// These records carry only the columns the listing needs. This keeps the projected queries
    /// narrow and lets the rows be grouped without loading full entities.
    /// </summary>
    private sealed record PreviewProjection(Guid Id, Guid SystemRulebookId, DateTime CreatedAt);
    private sealed record AuditProjection(Guid SystemRulebookId, string JsonArchiveBlob, DateTime AppliedAt, string AppliedBy);
}
