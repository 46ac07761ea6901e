/*
 * Turns a stored rule-import preview into rule changes. It loads the preview, rebuilds its diff
 * and validation issues from the stored JSON blobs, and indexes two sets of rules by rule number:
 * the rulebook's open rules and the uploaded bundle's rules. It then walks the diff and stages
 * each change on the shared context. Nothing is persisted until the single SaveChangesAsync at the
 * end, so an early failure return leaves this run's staged changes unsaved. The helpers Incoming
 * and Current signal a missing rule number with ArgumentException, which the outer catch turns
 * into a failed Result.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Services.Rules;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Applies a pending, unexpired preview entry by entry. An entry with no decision, or one not to
/// apply, is skipped. The change kind is the decision's override, else the diff's hint: Add/Added
/// adds the bundle's rule; Supersedes/Semantic closes the current rule the day before the new one
/// starts (or at the hinted end) and adds the bundle's rule; Keep/Cosmetic rewrites the current
/// rule's text in place; Retire/Retired closes the current rule (override, hint, else today).
/// Date overrides set the window of the rule written or retired. The rules, the audit row and the
/// preview's applied mark are saved together; any entry that cannot be applied fails the whole run.
/// </summary>
public sealed class ApplyRuleImportPreviewCommandHandler : ICommandHandler<ApplyRuleImportPreviewCommand, Result<ApplyRuleImportPreviewResult>>
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading. The same options read the
    /// stored blobs and write the decisions back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly IApplicationDbContext _context;
    private readonly ILogger<ApplyRuleImportPreviewCommandHandler> _logger;

    public ApplyRuleImportPreviewCommandHandler(
        IApplicationDbContext context,
        ILogger<ApplyRuleImportPreviewCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ApplyRuleImportPreviewResult>> HandleAsync(
        ApplyRuleImportPreviewCommand command,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // Query filters are bypassed so the preview is found whatever filters the context applies
        // to the caller.
        var preview = await _context.RuleImportPreviews
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.Id == command.PreviewId, cancellationToken)
            .ConfigureAwait(false);

        if (preview is null)
            return Result<ApplyRuleImportPreviewResult>.Failure($"Preview {command.PreviewId} not found");
        // The applied check runs before the expiry check, so an applied preview reports its
        // applied time even if it has also expired.
        if (preview.AppliedAt.HasValue)
            return Result<ApplyRuleImportPreviewResult>.Failure($"Preview {command.PreviewId} has already been applied at {preview.AppliedAt:O}");
        // Expiry is compared in UTC, so a preview past ExpiresAt cannot be applied whatever
        // decisions are sent.
        if (preview.ExpiresAt < DateTime.UtcNow)
            return Result<ApplyRuleImportPreviewResult>.Failure($"Preview {command.PreviewId} expired at {preview.ExpiresAt:O}");

        // A null or empty blob yields an empty list. A preview with no diff therefore changes no
        // rules but still writes an audit row and is marked applied.
        var diff = Deserialize<RuleDiffEntryDto>(preview.DiffJsonBlob);
        var issues = Deserialize<RuleValidationIssueDto>(preview.ValidationJsonBlob);
        // New rules are created under the rulebook's own organization, which may differ from the
        // preview's OrganizationId used for the audit and the save scope.
        var rulebookOrganizationId = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .Where(r => r.Id == preview.SystemRulebookId)
            .Select(r => r.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // Only open rules (EffectiveTo null) count as current, and this query keeps the context's
        // query filters. Grouping keeps the first row when several open rules share a number, so
        // ToDictionary never throws on duplicates.
        var current = (await _context.SystemRules
                .Where(r => r.SystemRulebookId == preview.SystemRulebookId && r.EffectiveTo == null)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .GroupBy(r => r.RuleNumber).ToDictionary(g => g.Key, g => g.First());
        // The bundle is parsed only when there is something to apply. Duplicates are handled the
        // same first-wins way.
        var incoming = diff.Count == 0
            ? new Dictionary<string, RuleDto>()
            : SystemRuleSeeder.ParseRules(preview.UploadedJsonBlob).GroupBy(r => r.RuleNumber).ToDictionary(g => g.Key, g => g.First());
        // Today is taken as the UTC calendar date and is the last fallback for start and
        // retirement dates.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        int added = 0, cosmetic = 0, semantic = 0, retired = 0, skipped = 0;

        try
        {
            foreach (var entry in diff)
            {
                // Decisions are keyed by rule number. A diff entry with no decision, or with Apply
                // false, only raises the skipped count.
                if (!command.PerRuleDecisions.TryGetValue(entry.RuleNumber, out var decision) || !decision.Apply)
                {
                    skipped++;
                    continue;
                }

                // An override wins over the hint. For example, a hint of "Semantic" with an
                // override of "Keep" rewrites the rule in place instead of superseding it.
                switch (decision.ChangeKindOverride ?? entry.ChangeKindHint)
                {
                    case "Add" or "Added":
                        // The decision's date overrides, when given, replace the bundle rule's own
                        // EffectiveFrom and EffectiveTo.
                        _context.SystemRules.Add(NewRule(rulebookOrganizationId, preview.SystemRulebookId, Incoming(incoming, entry),
                            decision.EffectiveFromOverride, decision.EffectiveToOverride));
                        added++;
                        break;
                    case "Supersedes" or "Supersede" or "Semantic":
                        var replacement = Incoming(incoming, entry);
                        // The start date is the override, else the bundle rule's EffectiveFrom,
                        // else today.
                        var startsOn = decision.EffectiveFromOverride ?? replacement.EffectiveFrom ?? today;
                        // By default the old rule closes the day before the new one starts, so a
                        // rule starting on day D ends its predecessor on D-1 and the two windows
                        // do not overlap. The decision's EffectiveToOverride does not touch the
                        // old rule; it goes to the new one.
                        Current(current, entry).CloseEffectiveTo(entry.SupersedesEffectiveToHint ?? startsOn.AddDays(-1));
                        // startsOn is passed explicitly, so NewRule's fallback to the bundle's
                        // EffectiveFrom is not used here.
                        _context.SystemRules.Add(NewRule(rulebookOrganizationId, preview.SystemRulebookId, replacement,
                            startsOn, decision.EffectiveToOverride));
                        semantic++;
                        break;
                    case "Keep" or "KeepActive" or "Cosmetic":
                        var text = Incoming(incoming, entry);
                        // Only name, description, condition text and action parameters change.
                        // Trigger type, action type, priority and dates stay as they are, and date
                        // overrides are ignored in this branch.
                        Current(current, entry).UpdateContent(text.Name!, text.Description, text.ConditionExpressionText!, text.ActionParams?.GetRawText());
                        cosmetic++;
                        break;
                    case "Retire" or "Retired":
                        // The retirement date is the decision's EffectiveToOverride, else the
                        // diff's RetiredAtHint, else today.
                        Current(current, entry).CloseEffectiveTo(decision.EffectiveToOverride ?? entry.RetiredAtHint ?? today);
                        retired++;
                        break;
                    default:
                        // An unknown kind returns before the save, so nothing staged by earlier
                        // entries is written by this call.
                        return Result<ApplyRuleImportPreviewResult>.Failure(
                            $"Rule {entry.RuleNumber}: unknown change kind '{decision.ChangeKindOverride ?? entry.ChangeKindHint}'");
                }
            }

            // The audit stores the four change counts, the skip count, the number of
            // warning-severity issues and the elapsed time, truncated to whole milliseconds.
            var audit = RuleImportAudit.Create(
                preview.SystemRulebookId,
                preview.OrganizationId,
                preview.Id,
                preview.SourceKind,
                preview.PayloadMode,
                preview.UploadedJsonBlob,
                added,
                cosmetic,
                semantic,
                retired,
                skipped,
                issues.Count(i => i.Severity == RuleImportValidationSeverity.Warning),
                preview.ValidationJsonBlob,
                (int)stopwatch.ElapsedMilliseconds,
                command.AppliedBy);
            _context.RuleImportAudits.Add(audit);
            // The decisions are stored exactly as submitted, so the preview records what this run
            // applied.
            preview.SetPerRuleDecisions(JsonSerializer.Serialize(command.PerRuleDecisions, SerializerOptions));
            // Once marked, a second apply of the same preview fails the already-applied check.
            preview.MarkApplied();

            // Previews owned by the system organization are saved inside a system content scope.
            // The scope is disposed when this block ends, after the save.
            if (SystemEntityIds.IsSystemOrganization(preview.OrganizationId))
            {
                using var scope = _context.BeginSystemContentScope();
                await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            _logger.LogInformation(
                "Applied rule import preview {PreviewId}: {Added} added, {Cosmetic} cosmetic, {Semantic} semantic, {Retired} retired, {Skipped} skipped",
                preview.Id, added, cosmetic, semantic, retired, skipped);

            return Result<ApplyRuleImportPreviewResult>.Success(
                new ApplyRuleImportPreviewResult(audit.Id, added, cosmetic, semantic, retired, skipped));
        }
        catch (ArgumentException ex)
        {
            // ArgumentException thrown while staging changes, such as a rule number missing from
            // the bundle or the current rules, becomes a failed Result carrying its message.
            return Result<ApplyRuleImportPreviewResult>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Looks up the bundle rule for the entry's number and throws ArgumentException when the upload
    /// lacks it.
    /// </summary>
    private static RuleDto Incoming(Dictionary<string, RuleDto> incoming, RuleDiffEntryDto entry) =>
        incoming.TryGetValue(entry.RuleNumber, out var rule)
            ? rule
            : throw new ArgumentException($"Rule {entry.RuleNumber} is not in the uploaded bundle");

    /// <summary>
    /// Only open rules are in this dictionary, so a rule that is already closed cannot be
    /// superseded, rewritten or retired again.
    /// </summary>
    private static SystemRule Current(Dictionary<string, SystemRule> current, RuleDiffEntryDto entry) =>
        current.TryGetValue(entry.RuleNumber, out var rule)
            ? rule
            : throw new ArgumentException($"Rule {entry.RuleNumber} is not a current rule of the rulebook");

    /// <summary>
    /// Explicit dates win over the bundle's. The bundle's Name, TriggerType, ActionType and
    /// ConditionExpressionText are passed as non-null, and AppliesTo is stored through
    /// ToStorageJson.
    /// </summary>
    private static SystemRule NewRule(Guid organizationId, Guid systemRulebookId, RuleDto rule, DateOnly? effectiveFrom, DateOnly? effectiveTo) =>
        SystemRule.Create(
            organizationId, systemRulebookId, rule.RuleNumber, rule.Name!, rule.TriggerType!, rule.ActionType!,
            rule.ConditionExpressionText!, rule.Description, effectiveFrom: effectiveFrom ?? rule.EffectiveFrom,
            effectiveTo: effectiveTo ?? rule.EffectiveTo, priority: rule.Priority, actionParamsJson: rule.ActionParams?.GetRawText(),
            appliesToJson: rule.AppliesTo?.ToStorageJson(), caseyMetadataJson: rule.CaseyMetadataJson);

    /// <summary>
    /// A null or empty string, or a JSON null literal, all yield an empty array instead of null.
    /// </summary>
    private static IReadOnlyList<T> Deserialize<T>(string? json) =>
        string.IsNullOrEmpty(json)
            ? Array.Empty<T>()
            : JsonSerializer.Deserialize<T[]>(json, SerializerOptions) ?? Array.Empty<T>();
}
