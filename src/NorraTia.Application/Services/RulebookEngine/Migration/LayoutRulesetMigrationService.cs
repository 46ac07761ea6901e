using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.RulebookEngine.Migration
{
    /// <summary>
    /// Backfills <c>LayoutRule</c> rows from the JSON blob carried by each
    /// <see cref="LayoutRuleset.RulesetJson"/> value.
    ///
    /// The semantics implemented here:
    ///   1. Skip <c>LayoutRuleset</c> rows that are already migrated
    ///      (<c>MigratedAt IS NOT NULL</c>).
    ///   2. Parse <c>RulesetJson</c> as JSON; extract an array (any of
    ///      <c>EventRules</c>, <c>eventRules</c>, <c>rules</c>, <c>Rules</c>).
    ///   3. Each inner rule object is mapped to a <c>LayoutRule</c> via
    ///      alias property-name matching (Name, name, RuleNumber, etc.).
    ///      Rigid fields: <c>Trigger</c>/<c>Action</c> may also come from the legacy
    ///      <c>TriggerType</c>/<c>ActionType</c>; the legacy <c>Tier</c>,
    ///      <c>ConflictPolicy</c> and <c>AppliesTo</c> fields are stashed
    ///      into <c>LayoutRule.CaseyMetadata</c>.
    ///   4. Each new LayoutRule emits a <c>RuleChangeEvent (Created)</c>
    ///      with actor <c>"migration:rulesetjson-to-layoutrule"</c>.
    ///   5. The transaction includes the <c>MigratedAt = UtcNow</c> idempotency
    ///      marker. If any step fails, the entire transaction rolls back so no
    ///      half-migrated state is ever observed.
    /// </summary>
    public sealed class LayoutRulesetMigrationService : ILayoutRulesetMigrationService
    {
        /// <summary>The actor name stamped on every persisted <c>RuleChangeEvent</c>.</summary>
        public const string MigrationActor = "migration:rulesetjson-to-layoutrule";

        /// <summary>Free-form notes string stamped on every persisted <c>RuleChangeEvent</c>.</summary>
        public const string MigrationNotes = "Plan B Phase 0.7 migration";

        private static readonly JsonSerializerOptions ParseOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private static readonly JsonSerializerOptions WriteOptions = new()
        {
            WriteIndented = false
        };

        private readonly IApplicationDbContext _db;
        private readonly ILogger<LayoutRulesetMigrationService> _logger;

        public LayoutRulesetMigrationService(IApplicationDbContext db, ILogger<LayoutRulesetMigrationService> logger)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<MigrationResult> MigrateOneAsync(Guid layoutRulesetId, CancellationToken ct)
        {
            // An empty id is rejected up front because no row could match it, and the caller would
            // otherwise get a "not found" result that hides the bad argument.
            if (layoutRulesetId == Guid.Empty)
            {
                throw new ArgumentException("LayoutRulesetId is required", nameof(layoutRulesetId));
            }

            // This lookup keeps the context's query filters, so it finds only rows visible to the
            // current scope. It also does not exclude soft-deleted rows, unlike the batch query.
            var ruleset = await _db.LayoutRulesets
                .FirstOrDefaultAsync(r => r.Id == layoutRulesetId, ct)
                .ConfigureAwait(false);

            if (ruleset is null)
            {
                // LayoutId stays Guid.Empty here because no row was loaded to read it from.
                return new MigrationResult
                {
                    LayoutRulesetId = layoutRulesetId,
                    LayoutId = Guid.Empty,
                    Outcome = MigrationOutcome.Failed,
                    Errors = new[] { $"LayoutRuleset {layoutRulesetId} not found" }
                };
            }

            return await MigrateRulesetAsync(ruleset, ct).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<MigrationBatchResult> MigrateAllAsync(CancellationToken ct)
        {
            // Pull every candidate ruleset that has not yet been migrated.
            // Note: IgnoreQueryFilters is applied via the DbSet below so that
            // every tenant-scoped LayoutRuleset row is considered, not just the
            // rows belonging to the caller's organization. This is required for
            // the batch migration because there is no caller org about which to scope.
            var candidates = await _db.LayoutRulesets
                .IgnoreQueryFilters<LayoutRuleset>()
                .Where(r => r.MigratedAt == null)
                .Where(r => r.DeletedAt == null)
                .OrderBy(r => r.CreatedAt)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Results keep the CreatedAt order of the candidates, one entry per ruleset, including
            // failures.
            var results = new List<MigrationResult>(candidates.Count);

            foreach (var ruleset in candidates)
            {
                // Cancellation is checked between rulesets, so a ruleset that has already
                // committed stays migrated when the batch stops.
                ct.ThrowIfCancellationRequested();

                try
                {
                    var outcome = await MigrateRulesetAsync(ruleset, ct).ConfigureAwait(false);
                    results.Add(outcome);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A non-cancellation failure on one ruleset must not abort
                    // the whole batch; record and continue.
                    _logger.LogError(ex,
                        "Unexpected failure migrating LayoutRuleset {LayoutRulesetId}; continuing batch.",
                        ruleset.Id);

                    results.Add(new MigrationResult
                    {
                        LayoutRulesetId = ruleset.Id,
                        LayoutId = ruleset.LayoutId,
                        Outcome = MigrationOutcome.Failed,
                        Errors = new[] { ex.Message }
                    });
                }
            }

            // Every result has exactly one outcome, so the three totals add up to Results.Count.
            return new MigrationBatchResult
            {
                Results = results,
                TotalSucceeded = results.Count(r => r.Outcome == MigrationOutcome.Migrated),
                TotalSkipped = results.Count(r => r.Outcome == MigrationOutcome.Skipped),
                TotalFailed = results.Count(r => r.Outcome == MigrationOutcome.Failed)
            };
        }

        /// <summary>
        /// Process one ruleset: parse JSON, synthesize LayoutRules + RuleChangeEvents,
        /// set MigratedAt, persist atomically. Idempotent: subsequent calls return
        /// Skipped without re-processing.
        /// </summary>
        private async Task<MigrationResult> MigrateRulesetAsync(LayoutRuleset ruleset, CancellationToken ct)
        {
            // The idempotency check is on the loaded entity. The batch query already excludes
            // migrated rows, so this mainly matters for MigrateOneAsync.
            if (ruleset.MigratedAt is not null)
            {
                return new MigrationResult
                {
                    LayoutRulesetId = ruleset.Id,
                    LayoutId = ruleset.LayoutId,
                    Outcome = MigrationOutcome.Skipped,
                    SkipReason = "already migrated"
                };
            }

            // A null or whitespace RulesetJson means there's nothing to migrate
            // (no rules to parse). This is NOT a failure: mark as migrated so
            // the operator doesn't see it again on subsequent runs.
            if (string.IsNullOrWhiteSpace(ruleset.RulesetJson))
            {
                // There is no transaction here: the only change is the marker, so a single
                // SaveChanges is already atomic.
                ruleset.MarkMigrated();
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);

                return new MigrationResult
                {
                    LayoutRulesetId = ruleset.Id,
                    LayoutId = ruleset.LayoutId,
                    Outcome = MigrationOutcome.Skipped,
                    SkipReason = "RulesetJson is null or whitespace"
                };
            }

            ParsedRules parsed;
            try
            {
                // A parse failure returns before any write, so MigratedAt stays null and the row
                // is offered again on the next run.
                parsed = ParseRules(ruleset.RulesetJson!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to parse RulesetJson for LayoutRuleset {LayoutRulesetId}",
                    ruleset.Id);

                return new MigrationResult
                {
                    LayoutRulesetId = ruleset.Id,
                    LayoutId = ruleset.LayoutId,
                    Outcome = MigrationOutcome.Failed,
                    Errors = new[] { "RulesetJson parse error: " + ex.Message }
                };
            }

            // Zero rules also covers a non-object root, an unknown root shape, or an array holding
            // no objects. All of these are marked migrated and will not be retried.
            if (parsed.Rules.Count == 0)
            {
                // Empty array → just mark migrated with no events. Still counted as "skipped"
                // from the row-count perspective is fine; the caller sees Outcome=Skipped.
                ruleset.MarkMigrated();
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);

                return new MigrationResult
                {
                    LayoutRulesetId = ruleset.Id,
                    LayoutId = ruleset.LayoutId,
                    Outcome = MigrationOutcome.Skipped,
                    SkipReason = "no rules in RulesetJson"
                };
            }

            var errors = new List<string>();
            int created = 0;
            var addedRules = new List<LayoutRule>();
            var addedEvents = new List<RuleChangeEvent>();

            try
            {
                // The transaction wrapper rolls back automatically if the
                // delegate throws, so an unexpected error mid-migration leaves
                // zero LayoutRule rows behind and the LayoutRuleset.MigratedAt
                // remains unset (so the operator can retry once the underlying
                // issue is fixed).
                await _db.ExecuteInTransactionAsync(async innerCt =>
                {
                    // Everything from here to the SaveChanges runs inside the transaction. A throw
                    // from NormalizeRequired on any rule discards the whole ruleset, not just that
                    // rule.
                    var rules = new List<LayoutRule>(parsed.Rules.Count);
                    // Rule numbers are checked ordinally, so "r1" and "R1" count as distinct.
                    var seenRuleNumbers = new HashSet<string>(StringComparer.Ordinal);

                    for (int i = 0; i < parsed.Rules.Count; i++)
                    {
                        var src = parsed.Rules[i];
                        var ruleNumber = SynthesizeRuleNumber(src, i, seenRuleNumbers);
                        // The number is recorded only after it is chosen, so later rules collide
                        // against the final suffixed value, not the raw source value.
                        seenRuleNumbers.Add(ruleNumber);

                        var rule = LayoutRule.CreateLocal(
                            organizationId: ruleset.OrganizationId,
                            layoutId: ruleset.LayoutId,
                            ruleNumber: ruleNumber,
                            name: NormalizeName(src.Name, ruleNumber),
                            triggerType: NormalizeRequired(src.Trigger, nameof(LayoutRule.TriggerType)),
                            actionType: NormalizeRequired(src.Action, nameof(LayoutRule.ActionType)),
                            conditionExpressionText: NormalizeCondition(src.Condition),
                            description: src.Description,
                            effectiveFrom: null,
                            effectiveTo: null,
                            priority: src.Priority,
                            actionParamsJson: SerializeActionParams(src.ActionParams),
                            caseyMetadataJson: SerializeCaseyMetadata(src)
                        );

                        // Deactivate runs before the row is added, so the disabled state goes out
                        // in the same insert.
                        if (!src.Enabled)
                        {
                            // Deactivate immediately so we preserve source state.
                            rule.Deactivate();
                        }

                        rules.Add(rule);
                    }

                    // Persist all LayoutRules in a single AddRange / SaveChangesAsync
                    // call. Then layer in the RuleChangeEvents. Both go through
                    // _db.LayoutRules / _db.RuleChangeEvents so the same EF context
                    // tracks the entire write set.
                    _db.LayoutRules.AddRange(rules);
                    addedRules.AddRange(rules);

                    foreach (var rule in rules)
                    {
                        var evt = RuleChangeEvent.Record(
                            organizationId: ruleset.OrganizationId,
                            entityType: RuleChangeEntityType.LayoutRule,
                            entityId: rule.Id,
                            changeType: RuleChangeEventType.Created,
                            changedFieldsJson: null,
                            changedBy: MigrationActor,
                            notes: MigrationNotes
                        );
                        _db.RuleChangeEvents.Add(evt);
                        addedEvents.Add(evt);
                    }

                    // The marker is set inside the same transaction and SaveChanges as the new
                    // rows, so either both commit or neither does.
                    ruleset.MarkMigrated();

                    await _db.SaveChangesAsync(innerCt).ConfigureAwait(false);
                    // created is assigned only after a successful save, so it stays 0 on any
                    // failure path.
                    created = rules.Count;
                    return;
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The transaction has rolled back at this point; record the failure.
                _logger.LogError(ex,
                    "Failed to persist migrated LayoutRules for LayoutRuleset {LayoutRulesetId}; transaction rolled back.",
                    ruleset.Id);

                // Cancellation is not caught here and propagates to the caller after the
                // transaction wrapper has finished.
                errors.Add(ex.Message);

                // Stop tracking this ruleset's pending writes so later saves on the shared
                // context do not carry them.
                foreach (var rule in addedRules)
                {
                    _db.LayoutRules.Entry(rule).State = EntityState.Detached;
                }
                foreach (var evt in addedEvents)
                {
                    _db.RuleChangeEvents.Entry(evt).State = EntityState.Detached;
                }
                var rulesetEntry = _db.LayoutRulesets.Entry(ruleset);
                rulesetEntry.CurrentValues.SetValues(rulesetEntry.OriginalValues);
                rulesetEntry.State = EntityState.Unchanged;

                return new MigrationResult
                {
                    LayoutRulesetId = ruleset.Id,
                    LayoutId = ruleset.LayoutId,
                    Outcome = MigrationOutcome.Failed,
                    RulesParsed = parsed.Rules.Count,
                    LayoutRulesCreated = 0,
                    Errors = errors
                };
            }

            _logger.LogInformation(
                "Migrated LayoutRuleset {LayoutRulesetId} (layout {LayoutId}): {RulesCreated} LayoutRule rows created.",
                ruleset.Id, ruleset.LayoutId, created);

            return new MigrationResult
            {
                LayoutRulesetId = ruleset.Id,
                LayoutId = ruleset.LayoutId,
                Outcome = MigrationOutcome.Migrated,
                RulesParsed = parsed.Rules.Count,
                LayoutRulesCreated = created
            };
        }

        /// <summary>
        /// Parse a <c>LayoutRuleset.RulesetJson</c> value into a typed list.
        /// The format is intentionally permissive: the root object may use any
        /// of the legacy property names (<c>EventRules</c>, <c>eventRules</c>,
        /// <c>rules</c>, <c>Rules</c>) for the rule array, and individual rule objects
        /// may use camelCase properties (<c>name</c>, <c>triggerType</c>, etc.).
        ///
        /// The check has two layers:
        ///   1. The structural shape: an outer object containing an inner array.
        ///   2. For each rule object, possible legacy aliases for every property.
        /// </summary>
        private static ParsedRules ParseRules(string json)
        {
            // These options match ParseOptions: comments are skipped and trailing commas are
            // accepted, so hand-edited legacy JSON still parses.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });

            var root = doc.RootElement;

            // Only an object root carrying a rule array is recognized.
            if (root.ValueKind != JsonValueKind.Object)
            {
                // A bare top-level array such as [ {...} ] is not read as rules; it yields zero
                // rules and gets marked migrated.
                return new ParsedRules(Array.Empty<ParsedRule>());
            }

            // Look for the array under any of the candidate names. This lets us
            // accept {"EventRules":[...]}, {"eventRules":[...]},
            // {"rules":[...]} and {"Rules":[...]}.
            if (!TryFindArray(root, out var arrayElement, "EventRules", "eventRules", "rules", "Rules"))
            {
                // Not a known RulesetJson shape. We treat both {} and {"foo":1}
                // as zero rules.
                return new ParsedRules(Array.Empty<ParsedRule>());
            }

            // Because the first present name wins, {"EventRules":null,"rules":[...]} yields zero
            // rules and the "rules" array is never read.
            if (arrayElement.ValueKind != JsonValueKind.Array)
            {
                // Property exists but is not an array (e.g. RulesetJson == {"EventRules":null}).
                // Treat as zero rules — same as above.
                return new ParsedRules(Array.Empty<ParsedRule>());
            }

            var rules = new List<ParsedRule>(arrayElement.GetArrayLength());
            foreach (var ruleElement in arrayElement.EnumerateArray())
            {
                // Non-object entries such as strings or numbers are dropped silently. They do not
                // consume a LEGACY index, because the index comes from the filtered list.
                if (ruleElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                rules.Add(ParseOneRule(ruleElement));
            }

            return new ParsedRules(rules);
        }

        /// <summary>
        /// Returns true on the first candidate name that exists, whatever its value kind. The
        /// caller checks for an array itself.
        /// </summary>
        private static bool TryFindArray(JsonElement root, out JsonElement array, params string[] candidateNames)
        {
            foreach (var name in candidateNames)
            {
                if (root.TryGetProperty(name, out array))
                {
                    return true;
                }
            }

            array = default;
            return false;
        }

        private static ParsedRule ParseOneRule(JsonElement el)
        {
            // Missing Enabled defaults to true and missing Priority defaults to 100, so omitted
            // fields produce active rules with priority 100.
            return new ParsedRule
            {
                RuleNumber = ReadString(el, "RuleNumber", "ruleNumber"),
                Name = ReadString(el, "Name", "name") ?? string.Empty,
                Description = ReadString(el, "Description", "description"),
                Trigger = ReadString(el, "Trigger", "trigger", "TriggerType", "triggerType"),
                Action = ReadString(el, "Action", "action", "ActionType", "actionType"),
                Condition = ReadString(el, "Condition", "condition", "ConditionExpression", "conditionExpression"),
                ActionParams = ReadObject(el, "ActionParams", "actionParams"),
                Tier = ReadString(el, "Tier", "tier"),
                ConflictPolicy = ReadString(el, "ConflictPolicy", "conflictPolicy"),
                AppliesTo = ReadString(el, "AppliesTo", "appliesTo"),
                Enabled = ReadBool(el, "Enabled", "enabled", "IsActive", "isActive") ?? true,
                Priority = ReadInt(el, "Priority", "priority") ?? 100
            };
        }

        /// <summary>
        /// Read a string property by trying several legacy alias names in order.
        /// Returns null when none of the aliases is present.
        /// </summary>
        private static string? ReadString(JsonElement el, params string[] names)
        {
            // Aliases are tried in order and the first present one decides the result, even if it
            // is null. A later alias with a value is then never read.
            foreach (var name in names)
            {
                if (el.TryGetProperty(name, out var v))
                {
                    if (v.ValueKind == JsonValueKind.String)
                    {
                        return v.GetString();
                    }
                    if (v.ValueKind == JsonValueKind.Number)
                    {
                        // Numbers keep their raw text, so 12.50 becomes "12.50", not "12.5".
                        return v.GetRawText();
                    }
                    if (v.ValueKind == JsonValueKind.Null)
                    {
                        return null;
                    }

                    // Other JSON values (object, array, bool) — serialize them back as raw text
                    // into the string field. This preserves the round-trip when, e.g., Trigger
                    // contains an inline expression like {"DayOfWeek":"Tue|Thu"}.
                    return v.GetRawText();
                }
            }

            return null;
        }

        /// <summary>
        /// Only an object value is returned. A present alias holding an array or scalar is ignored,
        /// and the next alias is tried.
        /// </summary>
        private static JsonElement? ReadObject(JsonElement el, params string[] names)
        {
            foreach (var name in names)
            {
                if (el.TryGetProperty(name, out var v))
                {
                    if (v.ValueKind == JsonValueKind.Object)
                    {
                        // Clone so the JsonDocument can be disposed without invalidating the captured element.
                        return v.Clone();
                    }
                    if (v.ValueKind == JsonValueKind.Null)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        private static bool? ReadBool(JsonElement el, params string[] names)
        {
            foreach (var name in names)
            {
                if (el.TryGetProperty(name, out var v))
                {
                    if (v.ValueKind == JsonValueKind.True) return true;
                    if (v.ValueKind == JsonValueKind.False) return false;
                    // String booleans use bool.TryParse, so "true" and "False" are accepted in any
                    // case, but "1" and "yes" are not.
                    if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b))
                    {
                        return b;
                    }
                }
            }

            return null;
        }

        private static int? ReadInt(JsonElement el, params string[] names)
        {
            foreach (var name in names)
            {
                if (el.TryGetProperty(name, out var v))
                {
                    // A number outside the Int32 range, or a non-integer such as 1.5, falls
                    // through to the next alias and finally to the default of 100.
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i))
                    {
                        return i;
                    }
                    if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var l))
                    {
                        return l;
                    }
                }
            }

            return null;
        }

        private static string SynthesizeRuleNumber(ParsedRule src, int index, HashSet<string> existing)
        {
            // Blank numbers are derived from the rule's position: index 0 becomes "LEGACY-001" and
            // index 11 becomes "LEGACY-012".
            var baseNumber = string.IsNullOrWhiteSpace(src.RuleNumber)
                ? $"LEGACY-{index + 1:000}"
                : src.RuleNumber!.Trim();

            if (!existing.Contains(baseNumber))
            {
                return baseNumber;
            }

            // Collision against another rule we synthesized in this same migration —
            // append a numeric suffix so both rows persist.
            for (int n = 2; n < 1000; n++)
            {
                // Suffixes start at 2. If "R1" is taken, the next rule gets "R1-2", then "R1-3".
                var candidate = $"{baseNumber}-{n}";
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }

            // Tail-fail — append a GUID-like suffix. The 1000-rule ceiling is
            // intentionally extremely conservative.
            return $"{baseNumber}-{Guid.NewGuid():N}".Substring(0, Math.Min(64, baseNumber.Length + 9));
        }

        private static string NormalizeName(string? name, string fallbackRuleNumber)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name!.Trim();
            }
            // For example, a rule with no name and number LEGACY-003 is named "Legacy rule
            // LEGACY-003".
            return "Legacy rule " + fallbackRuleNumber;
        }

        private static string NormalizeRequired(string? value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // A rule with no trigger/action is invalid.
                // We use InvalidOperationException because this is a migration data shape
                // error, not a user-facing validation error (programmer / corrupt data
                // path rather than a valid-but-unusual user input).
                throw new InvalidOperationException(
                    $"Legacy rule is missing required field '{fieldName}'");
            }
            // Whitespace-only values are rejected above, so a stored trigger or action is never
            // empty.
            return value!.Trim();
        }

        private static string NormalizeCondition(string? condition)
        {
            if (!string.IsNullOrWhiteSpace(condition))
            {
                return condition!.Trim();
            }
            // Default: "true" matches every event that fires the trigger.
            return "true";
        }

        private static string? SerializeActionParams(JsonElement? actionParams)
        {
            // Only objects are kept; ReadObject already drops other kinds, and a null or absent
            // value stores null.
            if (actionParams is not { ValueKind: JsonValueKind.Object } ap)
            {
                return null;
            }
            return ap.GetRawText();
        }

        private static string? SerializeCaseyMetadata(ParsedRule src)
        {
            // Preserve legacy extra fields we don't have a dedicated column for.
            var extras = new Dictionary<string, object?>
            {
                ["migrationSource"] = "LayoutRuleset.RulesetJson"
            };

            if (src.Tier is not null) extras["tier"] = src.Tier;
            if (src.ConflictPolicy is not null) extras["conflictPolicy"] = src.ConflictPolicy;
            if (src.AppliesTo is not null) extras["appliesTo"] = src.AppliesTo;

            // The "migrationSource" key alone is never written; metadata is stored only when at
            // least one of tier, conflictPolicy or appliesTo is present.
            if (extras.Count <= 1 && src.Tier is null && src.ConflictPolicy is null && src.AppliesTo is null)
            {
                // No legacy extras — don't write an empty metadata blob.
                return null;
            }

            // Insertion order is kept, so the output reads like
            // {"migrationSource":"LayoutRuleset.RulesetJson","tier":"A"}.
            return JsonSerializer.Serialize(extras, WriteOptions);
        }

        // ---- private types ----------------------------------------------

        private sealed record ParsedRules(IReadOnlyList<ParsedRule> Rules);

        /// <summary>
        /// This holds values as read from JSON before normalization. Trimming and defaults for name
        /// and condition are applied later, in the Normalize helpers.
        /// </summary>
        private sealed class ParsedRule
        {
            public string? RuleNumber { get; init; }
            public string Name { get; init; } = string.Empty;
            public string? Description { get; init; }
            public string? Trigger { get; init; }
            public string? Action { get; init; }
            public string? Condition { get; init; }
            public JsonElement? ActionParams { get; init; }
            public string? Tier { get; init; }
            public string? ConflictPolicy { get; init; }
            public string? AppliesTo { get; init; }
            public bool Enabled { get; init; } = true;
            public int Priority { get; init; } = 100;
        }
    }
}
