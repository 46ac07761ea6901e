using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Emits the rulebook block of an RSPKG package:
///   rules/manifest.json                  — version + counts
///   rules/system_rulebooks/*.json        — one file per referenced SystemRulebook
///   rules/system_rules/*.json            — one file per rule of those rulebooks
///   rules/layout_bindings.json           — all active bindings for the layout
///   rules/operating_sessions.json        — the organization's system session row
///   rules/overrides.json                 — overrides belonging to the system session
///
/// Reads from the app DB and writes entries into a zip archive whose lifetime
/// is owned by the caller.
/// </summary>
public sealed class RulebookContentContributor : IRspkgContentContributor
{
    /// <summary>
    /// Written into the manifest so a reader can tell which set of files to expect.
    /// </summary>
    public const int RulesSchemaVersion = 1;     // bump when the file set changes
    public const int RuleEngineMinVersion = 1;   // the contributor's engine floor

    private readonly IApplicationDbContext _db;

    public RulebookContentContributor(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// "rules" names this contributor's section, and every entry it writes sits under the rules/
    /// folder.
    /// </summary>
    public string Section => "rules";
    public int Order => 5;

    public async Task ContributeAsync(
        ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // The bundle is fully built from the database before anything is written, so a failed
        // query leaves no rules entries in the archive.
        var bundle = await BuildBundleAsync(layoutId, organizationId, ct);
        await WriteBundleAsync(archive, bundle, ct);
    }

    /// <summary>Package the identifiable rulebook content for a layout.</summary>
    public async Task<RulebookBundle> BuildBundleAsync(Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // 1. Org-scoped operating session: the system session (SessionType=0)
        //    of this organization.
        var orgSystemSession = await _db.RuleOverrideSessions
            .IgnoreQueryFilters()
            .Where(s => s.OrganizationId == organizationId
                && s.SessionType == NorraTia.Domain.Enums.RailCommand.RuleOverrideSessionType.OrgSystem
                && s.DeletedAt == null)
            .OrderBy(s => s.Id)
            .Select(s => new SessionExport(s.Id, s.OrganizationId, s.SessionType.ToString(),
                s.Name, s.StartedAt))
            .FirstOrDefaultAsync(ct);

        // 2. Layout bindings — all non-deleted bindings; effective dates are
        //    exported as-is.
        var bindings = await _db.LayoutRulesetBindings
            .IgnoreQueryFilters()
            .Where(b => b.LayoutId == layoutId && b.DeletedAt == null)
            .OrderBy(b => b.Order)
            .ThenBy(b => b.Id)
            .Select(b => new BindingExport(b.Id, b.LayoutId, b.SystemRulebookId, b.Order,
                b.EffectiveFrom, b.EffectiveTo, b.Reason))
            .ToListAsync(ct);

        // 3. The rulebooks the bindings reference.
        var boundRulebookIds = bindings.Select(b => b.SystemRulebookId).Distinct().ToList();
        // With no bindings the rulebook and rule queries are skipped entirely, so a layout without
        // bindings exports an empty rulebook block that still has a manifest.
        var rulebooks = boundRulebookIds.Count == 0 ? [] : await _db.SystemRulebooks
            .IgnoreQueryFilters()
            .Where(r => boundRulebookIds.Contains(r.Id) && r.DeletedAt == null)
            .OrderBy(r => r.Id)
            .Select(r => new RulebookExport(r.Id, r.OrganizationId, r.Name, r.Edition,
                r.Citation, r.Era.ToString(), r.Jurisdiction, r.AspectParadigm.ToString(),
                r.EffectiveFrom, r.EffectiveTo, r.Status.ToString()))
            .ToListAsync(ct);

        // 4. All SystemRules under those rulebooks (soft-deleted excluded).
        var rules = boundRulebookIds.Count == 0 ? [] : await _db.SystemRules
            .IgnoreQueryFilters()
            .Where(r => boundRulebookIds.Contains(r.SystemRulebookId) && r.DeletedAt == null)
            .OrderBy(r => r.Id)
            .Select(r => new RuleExport(
                r.Id, r.SystemRulebookId, r.RuleNumber, r.Name, r.Description,
                r.TriggerType, r.ActionType, r.EffectiveFrom, r.EffectiveTo,
                r.Priority, r.IsActive,
                r.ConditionExpressionText, r.ActionParamsJson, r.AppliesToJson))
            .ToListAsync(ct);

        // 5. Overrides belonging to the system session (SessionId narrows the scope).
        var sysSessionId = orgSystemSession?.Id ?? Guid.Empty;
        // When the organization has no system session, no query runs and the bundle carries no
        // overrides; the Guid.Empty fallback above is never used as a filter.
        var overrides = orgSystemSession is null ? [] : await _db.RuleOverrides
            .IgnoreQueryFilters()
            .Where(o => o.SessionId == sysSessionId && o.DeletedAt == null)
            .OrderBy(o => o.Id)
            .Select(o => new OverrideExport(
                o.Id, o.SystemRuleId, o.LayoutId, o.DivisionId, o.SubdivisionId, o.DistrictId,
                o.CellId, o.ElementInstanceId, o.ElementClass, o.OverrideExpression,
                o.IsDisabled, o.EffectiveFrom, o.EffectiveTo, o.Description))
            .ToListAsync(ct);

        // GeneratedAt is taken at build time, so two bundles built from identical data still differ
        // in their manifests and do not compare equal.
        var manifest = new ManifestExport(
            SchemaVersion: RulesSchemaVersion,
            GeneratedAt: DateTime.UtcNow,
            RuleEngineMinVersion: RuleEngineMinVersion,
            RulebookCount: rulebooks.Count,
            RuleCount: rules.Count,
            BindingCount: bindings.Count,
            OverrideCount: overrides.Count,
            HasOrgSystemSession: orgSystemSession is not null);

        // The session list holds at most one row: the organization's system session, or nothing.
        return new RulebookBundle(
            Manifest: manifest,
            Rulebooks: rulebooks,
            Rules: rules,
            Bindings: bindings,
            Sessions: orgSystemSession is null ? [] : [orgSystemSession],
            Overrides: overrides);
    }

    /// <summary>
    /// Writes a rulebook bundle into the ZipArchive. File layout:
    ///   rules/manifest.json
    ///   rules/system_rulebooks/{id}.json
    ///   rules/system_rules/{id}.json
    ///   rules/layout_bindings.json
    ///   rules/operating_sessions.json
    ///   rules/overrides.json
    /// </summary>
    public static async Task WriteBundleAsync(ZipArchive archive, RulebookBundle bundle, CancellationToken ct)
    {
        // manifest.json — written last-inserted (order doesn't matter inside a zip).
        foreach (var rb in bundle.Rulebooks)
            await AddJsonAsync(archive, $"rules/system_rulebooks/{rb.Id}.json", rb, ct);
        // Each rule gets its own entry named by its id, so the reader finds rules by the
        // rules/system_rules/ prefix and .json suffix rather than by a list in the manifest.
        foreach (var r in bundle.Rules)
            await AddJsonAsync(archive, $"rules/system_rules/{r.Id}.json", r, ct);
        await AddJsonAsync(archive, "rules/layout_bindings.json", bundle.Bindings, ct);
        await AddJsonAsync(archive, "rules/operating_sessions.json", bundle.Sessions, ct);
        await AddJsonAsync(archive, "rules/overrides.json", bundle.Overrides, ct);
        // The manifest counts are taken from the built lists, so they describe what was written.
        // The reader does not check them against the entries it finds.
        await AddJsonAsync(archive, "rules/manifest.json", bundle.Manifest, ct);
    }

    /// <summary>
    /// Read a rulebook bundle back out of an RSPKG zip archive.
    /// </summary>
    public static async Task<RulebookBundle> ReadBundleAsync(ZipArchive archive, CancellationToken ct)
    {
        // The manifest is the only required entry; a missing manifest stops the read, while the
        // other list files fall back to empty lists below.
        var manifest = await ReadJsonAsync<ManifestExport>(archive, "rules/manifest.json", ct)
            ?? throw new InvalidOperationException("rules/manifest.json missing from bundle");

        // Rulebooks and rules are collected in archive entry order and only sorted when the bundle
        // is assembled.
        var rulebooks = new List<RulebookExport>();
        var rules = new List<RuleExport>();
        foreach (var entry in archive.Entries)
        {
            // Ordinal prefix checks keep the two folders apart: "rules/system_rules/" is not a
            // prefix of "rules/system_rulebooks/", so no entry is read as both kinds.
            if (entry.FullName.StartsWith("rules/system_rulebooks/", StringComparison.Ordinal)
                && entry.FullName.EndsWith(".json", StringComparison.Ordinal))
            {
                var rb = await ReadEntryAsync<RulebookExport>(entry, ct);
                // An entry whose JSON is the literal null is skipped instead of adding a null to
                // the list.
                if (rb is not null) rulebooks.Add(rb);
            }
            else if (entry.FullName.StartsWith("rules/system_rules/", StringComparison.Ordinal)
                     && entry.FullName.EndsWith(".json", StringComparison.Ordinal))
            {
                var r = await ReadEntryAsync<RuleExport>(entry, ct);
                if (r is not null) rules.Add(r);
            }
        }

        // An absent or null-valued file yields an empty list, so older or partial packages still
        // load.
        var bindings = await ReadJsonAsync<List<BindingExport>>(archive, "rules/layout_bindings.json", ct)
            ?? [];
        var sessions = await ReadJsonAsync<List<SessionExport>>(archive, "rules/operating_sessions.json", ct)
            ?? [];
        var overrides = await ReadJsonAsync<List<OverrideExport>>(archive, "rules/overrides.json", ct)
            ?? [];

        // Every list is re-sorted with the same keys the export queries used, so a round-tripped
        // bundle compares equal to the built one even though zip entry order is not relied on.
        return new RulebookBundle(
            Manifest: manifest,
            Rulebooks: rulebooks.OrderBy(r => r.Id).ToList(),
            Rules: rules.OrderBy(r => r.Id).ToList(),
            Bindings: bindings.OrderBy(b => b.Order).ThenBy(b => b.Id).ToList(),
            Sessions: sessions.OrderBy(s => s.Id).ToList(),
            Overrides: overrides.OrderBy(o => o.Id).ToList());
    }

    private static async Task AddJsonAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        // CreateEntry does not check for existing names, so writing the same path twice would
        // leave duplicate entries in the archive.
        var entry = archive.CreateEntry(path);
        // The entry stream has to be disposed before another entry is created in the same archive,
        // which is why each write opens and closes its own stream.
        await using var s = entry.Open();
        await JsonSerializer.SerializeAsync(s, data, JsonOptions, ct);
    }

    private static async Task<T?> ReadJsonAsync<T>(ZipArchive archive, string path, CancellationToken ct)
    {
        var entry = archive.GetEntry(path);
        return entry is null ? default : await ReadEntryAsync<T>(entry, ct);
    }

    private static async Task<T?> ReadEntryAsync<T>(ZipArchiveEntry entry, CancellationToken ct)
    {
        await using var s = entry.Open();
        return await JsonSerializer.DeserializeAsync<T>(s, JsonOptions, ct);
    }

    /// <summary>
    /// These options are shared by writing and reading, so the camel-case names written are the
    /// ones expected on read. Null properties are left out when writing and come back as null on
    /// read.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Deserialized rulebook bundle from an RSPKG archive.</summary>
public sealed record RulebookBundle(
    ManifestExport Manifest,
    IReadOnlyList<RulebookExport> Rulebooks,
    IReadOnlyList<RuleExport> Rules,
    IReadOnlyList<BindingExport> Bindings,
    IReadOnlyList<SessionExport> Sessions,
    IReadOnlyList<OverrideExport> Overrides)
{
    // Lists compare by content so that a bundle read back equals the one written.
    public bool Equals(RulebookBundle? other) =>
        other is not null
        && Manifest == other.Manifest
        && Rulebooks.SequenceEqual(other.Rulebooks)
        && Rules.SequenceEqual(other.Rules)
        && Bindings.SequenceEqual(other.Bindings)
        && Sessions.SequenceEqual(other.Sessions)
        && Overrides.SequenceEqual(other.Overrides);

    /// <summary>
    /// Hashes every list element in order to stay consistent with the content-based Equals above;
    /// two bundles that are equal therefore hash the same.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Manifest);
        foreach (var rulebook in Rulebooks) hash.Add(rulebook);
        foreach (var rule in Rules) hash.Add(rule);
        foreach (var binding in Bindings) hash.Add(binding);
        foreach (var session in Sessions) hash.Add(session);
        foreach (var ruleOverride in Overrides) hash.Add(ruleOverride);
        return hash.ToHashCode();
    }
}
