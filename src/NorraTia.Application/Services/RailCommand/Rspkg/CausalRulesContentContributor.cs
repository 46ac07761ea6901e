using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Spine 05 contributor 5.3 — writes the neutral causal rule definitions + per-layout variant
/// overrides + live accumulator values INTO the layout engine package (.rspkg), under the
/// additive <c>causal-rules/</c> section of spec 04 CONTRACTS §4. The contributor interface is
/// write-only; <see cref="ReadBundleAsync"/> reads the same paths back.
/// </summary>
public sealed class CausalRulesContentContributor : IRspkgContentContributor
{
    public const int CausalSchemaVersion = 1;
    public const string EngineMinVersion = "1.0";

    /// <summary>
    /// The same options serve writing and reading, so camel-case names and null omission stay
    /// symmetric; changing them breaks existing archives.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IApplicationDbContext _db;

    public CausalRulesContentContributor(IApplicationDbContext db) => _db = db;

    public string Section => "causal-rules";
    public int Order => 6;

    public async Task ContributeAsync(
        ZipArchive archive,
        Guid layoutId,
        Guid organizationId,
        CancellationToken ct)
    {
        // Only the organization id scopes the export; layoutId is not used, so every layout of the
        // org gets the same rule set.
        var bundle = await BuildBundleAsync(organizationId, ct);
        await WriteBundleAsync(archive, bundle, ct);
    }

    /// <summary>Exports THE organization's non-deleted, active rules + overrides + live accumulators.</summary>
    public async Task<CausalRuleBundle> BuildBundleAsync(Guid organizationId, CancellationToken ct)
    {
        // NORRATIA_2026 Spine 09 Law 8 PAIR: the org =
        // GLOBAL (NULL OrganizationId) seed rules its tenants consume FLOW into the .rspkg via this
        // OrOmitted read-filter bypass (the tenant filter on the config side alone would EXCLUDE the
        // globals) — the filter is NOT the isolation boundary (this explicit scopes are: non-NULL =
        // the importer's; NULL = global consumed), and the ORG leg STAYS the importer's
        // (`r.OrganizationId == organizationId`, NEVER another org's — distinct pinned test).
        var rules = await _db.CausalRules.IgnoreQueryFilters()
            .Where(r => r.DeletedAt == null
                        && r.Status == NorraTia.Domain.Enums.RailCommand.CausalRuleStatus.Active
                        && (r.OrganizationId == null || r.OrganizationId == organizationId))
            .OrderBy(r => r.Id)
            .Select(r => new CausalRuleExport(
                r.Id, r.Slug, r.Version, r.PublisherCode,
                r.BridgeKind.ToString(),
                r.EraMin == null ? null : r.EraMin.ToString(),
                r.EraMax == null ? null : r.EraMax.ToString(),
                r.AppliesToJson, r.TriggerKind.ToString(), r.TriggerSpecJson,
                r.Probability, r.ProbabilityConditionJson, r.BehaviorTreeJson,
                r.Transparency.ToString(), r.ResetPolicy.ToString(),
                r.Description, r.CitationJson, r.OrganizationId))
            .ToListAsync(ct);

        // Tenant scope is the explicit Where above; IgnoreQueryFilters bypasses only the residual
        // OrganizationId tenant filter so THE org's rows always flow (all-variant export, PR-5 §3.4).
        var overrides = await _db.CausalRuleOverrides.IgnoreQueryFilters()
            .Where(o => o.DeletedAt == null && o.TenantId == organizationId)
            .OrderBy(o => o.Id)
            .Select(o => new CausalRuleOverrideExport(
                o.Id, o.TenantId, o.BaseCausalRuleId, o.ScopeKindCode, o.ScopeRefId,
                o.BehaviorTreeJsonOverride, o.ProbabilityOverride, o.DisabledFlag, o.Note))
            .ToListAsync(ct);

        // Accumulators include global rows and the org's own, across all layouts, with no status
        // filter.
        var accumulators = await _db.AccumulatorStates.IgnoreQueryFilters()
            .Where(a => a.DeletedAt == null
                        && (a.OrganizationId == null || a.OrganizationId == organizationId))
            .OrderBy(a => a.Id)
            .Select(a => new AccumulatorStateExport(
                a.Id, a.OrganizationId, a.Key, a.Scope.ToString(), a.EntityId, a.EntityType,
                a.LayoutId, a.CarrierId, a.Value, a.LastUpdatedSimTime, a.HistoryJson))
            .ToListAsync(ct);

        // Manifest counts come from the export lists, so a reader can check them against what it
        // reads back.
        return new CausalRuleBundle(
            new CausalManifest(CausalSchemaVersion, EngineMinVersion, rules.Count, overrides.Count, accumulators.Count),
            rules, overrides, accumulators);
    }

    public static async Task WriteBundleAsync(ZipArchive archive, CausalRuleBundle bundle, CancellationToken ct)
    {
        foreach (var rule in bundle.Rules)
        {
            // Rules sit one level under a BridgeKind folder; ReadBundleAsync recognises them by
            // that extra slash, so top-level files are never taken for rules.
            var path = $"causal-rules/{rule.BridgeKind}/{rule.Id}.json";
            await AddJsonAsync(archive, path, rule, ct);
        }

        // The manifest is written last; ReadBundleAsync throws when it is absent, but entry order
        // is not relied on when reading.
        await AddJsonAsync(archive, "causal-rules/overrides.json", bundle.Overrides, ct);
        await AddJsonAsync(archive, "causal-rules/accumulators.json", bundle.Accumulators, ct);
        await AddJsonAsync(archive, "causal-rules/manifest.json", bundle.Manifest, ct);
    }

    /// <summary>Reads a causal bundle back out of an <c>.rspkg</c> archive. Throws
    /// <see cref="InvalidOperationException"/> when the archive carries no <c>causal-rules/manifest.json</c>.</summary>
    public static async Task<CausalRuleBundle> ReadBundleAsync(ZipArchive archive, CancellationToken ct)
    {
        var manifest = await ReadJsonAsync<CausalManifest>(archive, "causal-rules/manifest.json", ct)
                       ?? throw new InvalidOperationException("causal-rules/manifest.json missing from bundle");

        var rules = new List<CausalRuleExport>();
        foreach (var entry in archive.Entries)
        {
            // Any .json at least one folder deep under causal-rules/ is parsed as a rule, so an
            // unrelated nested file there would be deserialized as one.
            if (entry.FullName.StartsWith("causal-rules/", StringComparison.Ordinal)
                && entry.FullName.EndsWith(".json", StringComparison.Ordinal)
                && entry.FullName["causal-rules/".Length..].Contains('/'))
            {
                var rule = await ReadEntryAsync<CausalRuleExport>(entry, ct);
                // Entries that deserialize to JSON null are skipped rather than failing the whole
                // read.
                if (rule is not null) rules.Add(rule);
            }
        }

        // Missing overrides or accumulators files yield empty lists; only the manifest is
        // mandatory.
        var overrides = await ReadJsonAsync<List<CausalRuleOverrideExport>>(archive, "causal-rules/overrides.json", ct)
                        ?? new List<CausalRuleOverrideExport>();
        var accumulators = await ReadJsonAsync<List<AccumulatorStateExport>>(archive, "causal-rules/accumulators.json", ct)
                           ?? new List<AccumulatorStateExport>();

        // Sorting by Id gives the same order as the export queries, regardless of zip entry order.
        return new CausalRuleBundle(
            manifest,
            rules.OrderBy(r => r.Id).ToList(),
            overrides.OrderBy(o => o.Id).ToList(),
            accumulators.OrderBy(a => a.Id).ToList());
    }

    private static async Task AddJsonAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        // CreateEntry does not check for duplicates, so calling WriteBundleAsync twice on one
        // archive creates duplicate paths.
        var entry = archive.CreateEntry(path);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, JsonOptions, ct);
    }

    private static async Task<T?> ReadJsonAsync<T>(ZipArchive archive, string path, CancellationToken ct)
    {
        var entry = archive.GetEntry(path);
        return entry is null ? default : await ReadEntryAsync<T>(entry, ct);
    }

    private static async Task<T?> ReadEntryAsync<T>(ZipArchiveEntry entry, CancellationToken ct)
    {
        await using var stream = entry.Open();
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct);
    }
}
