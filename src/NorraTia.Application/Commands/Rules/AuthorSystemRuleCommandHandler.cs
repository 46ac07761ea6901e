/*
 * Creates or updates one system rule inside a rulebook, then records an audit event and drops the
 * cached ruleset for that rulebook. Required fields are checked first, the rulebook is loaded to
 * supply the organization, and the condition text is parsed and validated before anything is
 * written. An optional section number is resolved to a section id within the rulebook's primary
 * source document. A rule is matched by rulebook, trimmed rule number and start date; a match is
 * updated and diffed field by field, otherwise a new rule is added. The rule and its audit row are
 * saved together in a single SaveChanges call inside a system content scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Services.RulebookEngine;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Each HandleAsync call performs one complete authoring write through the injected context, then
/// invalidates the cache for the rulebook it touched.
/// </summary>
public sealed class AuthorSystemRuleCommandHandler
    : ICommandHandler<AuthorSystemRuleCommand, Result<AuthorSystemRuleResult>>
{
    /// <summary>
    /// These values are stamped on every change event this handler records, for both created and
    /// updated rules.
    /// </summary>
    private const string AuditChangedBy = "system:author-system-rule";
    private const string AuditNotes = "Authored via AuthorSystemRuleCommand";

    private readonly IApplicationDbContext _context;
    private readonly ExpressionValidator _expressionValidator;
    private readonly IEffectiveRulesetCache _cache;
    private readonly ILogger<AuthorSystemRuleCommandHandler> _logger;

    public AuthorSystemRuleCommandHandler(
        IApplicationDbContext context,
        ExpressionValidator expressionValidator,
        IEffectiveRulesetCache cache,
        ILogger<AuthorSystemRuleCommandHandler> logger)
    {
        _context = context;
        _expressionValidator = expressionValidator;
        _cache = cache;
        _logger = logger;
    }

    public async Task<Result<AuthorSystemRuleResult>> HandleAsync(
        AuthorSystemRuleCommand command, CancellationToken cancellationToken = default)
    {
        // These checks return Failure before any database access. Whitespace-only strings fail
        // too, so a RuleNumber of "  " is rejected. Description, section number, priority and the
        // JSON fields are not required here.
        if (command.SystemRulebookId == Guid.Empty)
            return Result<AuthorSystemRuleResult>.Failure("SystemRulebookId is required");
        if (string.IsNullOrWhiteSpace(command.RuleNumber))
            return Result<AuthorSystemRuleResult>.Failure("RuleNumber is required");
        if (string.IsNullOrWhiteSpace(command.Name))
            return Result<AuthorSystemRuleResult>.Failure("Name is required");
        if (string.IsNullOrWhiteSpace(command.TriggerType))
            return Result<AuthorSystemRuleResult>.Failure("TriggerType is required");
        if (string.IsNullOrWhiteSpace(command.ActionType))
            return Result<AuthorSystemRuleResult>.Failure("ActionType is required");
        if (string.IsNullOrWhiteSpace(command.ConditionExpressionText))
            return Result<AuthorSystemRuleResult>.Failure("ConditionExpressionText is required");

        // Resolve the rulebook to inherit OrganizationId — pipeline rows are
        // org-scoped by composite FK, so SystemRule must match.
        var rulebook = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.Id == command.SystemRulebookId && r.DeletedAt == null, cancellationToken);
        // Because query filters are ignored, the explicit DeletedAt check is what excludes
        // soft-deleted rulebooks, and a deleted rulebook ends up here as not found.
        if (rulebook is null)
            return Result<AuthorSystemRuleResult>.Failure(
                $"SystemRulebook {command.SystemRulebookId} not found");
        // The organization is taken from the rulebook and never from the command, so the new rule
        // and its audit event always share the rulebook's organization.
        var organizationId = rulebook.OrganizationId;

        // Parse + validate ConditionExpressionText through the expression grammar so
        // Casey-authored rules can't bypass parser invariants.
        var validationErrors = new List<string>();
        var parser = new ExpressionParser();
        // A parse failure contributes exactly one message, with a generic text when the parser
        // reports none. The validator runs only on a tree that parsed and is non-null.
        if (!parser.TryParse(command.ConditionExpressionText, out var ast, out var parseError))
        {
            validationErrors.Add(parseError ?? "Expression failed to parse");
        }
        else if (ast is not null)
        {
            var validation = _expressionValidator.Validate(ast);
            if (!validation.IsValid)
            {
                foreach (var err in validation.Errors)
                    validationErrors.Add(err.Message);
            }
        }

        // Validation problems come back as Success with Created false and an empty id rather than
        // as Failure, so callers must inspect ValidationErrors. Nothing is saved and the cache is
        // left untouched on this path.
        if (validationErrors.Count > 0)
        {
            _logger.LogWarning(
                "Validation failed for rule {RuleNumber} under rulebook {RulebookId}: {ErrorCount} error(s)",
                command.RuleNumber, command.SystemRulebookId, validationErrors.Count);
            return Result<AuthorSystemRuleResult>.Success(new AuthorSystemRuleResult
            {
                SystemRuleId = Guid.Empty,
                Created = false,
                ValidationErrors = validationErrors,
            });
        }

        // Resolve PrimarySourceSection by (document, section_number) — lets
        // Casey cite by section number while the rule entity stores the
        // canonical SectionId.
        Guid? primarySourceSectionId = null;
        // A missing or unmatched section number never fails the command. It only logs a warning
        // and leaves the section id null.
        if (!string.IsNullOrWhiteSpace(command.PrimarySourceSectionNumber))
        {
            if (rulebook.PrimarySourceDocumentId is { } documentId)
            {
                // The number is trimmed before the exact match, so " 4.2 " finds section "4.2".
                var sectionNumber = command.PrimarySourceSectionNumber.Trim();
                var section = await _context.RuleSourceSections
                    .IgnoreQueryFilters()
                    .Where(s => s.RuleSourceDocumentId == documentId
                             && s.SectionNumber == sectionNumber
                             && s.DeletedAt == null)
                    .Select(s => new { s.Id })
                    .FirstOrDefaultAsync(cancellationToken);
                if (section is null)
                {
                    _logger.LogWarning(
                        "Section '{SectionNumber}' not found in document {DocumentId} for rule {RuleNumber}; leaving PrimarySourceSectionId null",
                        sectionNumber, documentId, command.RuleNumber);
                }
                else
                {
                    primarySourceSectionId = section.Id;
                }
            }
            else
            {
                _logger.LogWarning(
                    "Cannot resolve section '{SectionNumber}' for rule {RuleNumber}: rulebook {RulebookId} has no PrimarySourceDocumentId",
                    command.PrimarySourceSectionNumber, command.RuleNumber, command.SystemRulebookId);
            }
        }

        // Find existing row by (rulebook, rule_number, effective_from) so Casey
        // can refine the same rule across calls without forking new rows.
        var ruleNumber = command.RuleNumber.Trim();
        // The match uses the trimmed rule number and the exact EffectiveFrom. Supplying the same
        // number with a different EffectiveFrom therefore creates a separate row instead of
        // updating this one.
        var existing = await _context.SystemRules
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                r => r.SystemRulebookId == command.SystemRulebookId
                  && r.RuleNumber == ruleNumber
                  && r.EffectiveFrom == command.EffectiveFrom
                  && r.DeletedAt == null,
                cancellationToken);

        SystemRule target;
        bool created;
        string? changesJson = null;

        if (existing is null)
        {
            // For creations, changesJson stays null, so the audit event carries no field diff.
            target = SystemRule.Create(
                organizationId: organizationId,
                systemRulebookId: command.SystemRulebookId,
                ruleNumber: ruleNumber,
                name: command.Name,
                triggerType: command.TriggerType,
                actionType: command.ActionType,
                conditionExpressionText: command.ConditionExpressionText,
                description: command.Description,
                primarySourceSectionId: primarySourceSectionId,
                effectiveFrom: command.EffectiveFrom,
                effectiveTo: command.EffectiveTo,
                priority: command.Priority,
                actionParamsJson: command.ActionParamsJson,
                caseyMetadataJson: command.CaseyMetadataJson);
            _context.SystemRules.Add(target);
            created = true;
        }
        else
        {
            // Each diff entry maps a field name to an Old/New pair. Comparisons are ordinal and
            // use trimmed command values, so a command value that differs from the stored one only
            // by surrounding spaces records no change.
            var diff = new Dictionary<string, object>();
            if (!string.Equals(existing.Name, command.Name?.Trim(), StringComparison.Ordinal))
                diff["name"] = new { Old = existing.Name, New = command.Name?.Trim() };

            // A blank description is treated as null, so sending "" against a stored null adds no
            // diff entry.
            var newDescription = string.IsNullOrWhiteSpace(command.Description) ? null : command.Description.Trim();
            if (!string.Equals(existing.Description, newDescription, StringComparison.Ordinal))
                diff["description"] = new { Old = existing.Description, New = newDescription };

            if (!string.Equals(existing.ConditionExpressionText, command.ConditionExpressionText?.Trim(), StringComparison.Ordinal))
                diff["conditionExpressionText"] = new { Old = existing.ConditionExpressionText, New = command.ConditionExpressionText?.Trim() };

            // Action params are compared untrimmed. Only a null or whitespace-only value is
            // normalized, and it becomes null.
            var newActionParams = string.IsNullOrWhiteSpace(command.ActionParamsJson) ? null : command.ActionParamsJson;
            if (!string.Equals(existing.ActionParamsJson, newActionParams, StringComparison.Ordinal))
                diff["actionParamsJson"] = new { Old = existing.ActionParamsJson, New = newActionParams };

            if (!string.Equals(existing.TriggerType, command.TriggerType.Trim(), StringComparison.Ordinal))
                diff["triggerType"] = new { Old = existing.TriggerType, New = command.TriggerType.Trim() };
            if (!string.Equals(existing.ActionType, command.ActionType.Trim(), StringComparison.Ordinal))
                diff["actionType"] = new { Old = existing.ActionType, New = command.ActionType.Trim() };
            // EffectiveFrom never appears in the diff because it is part of the lookup key, so it
            // is always equal here.
            if (existing.EffectiveTo != command.EffectiveTo)
                diff["effectiveTo"] = new { Old = existing.EffectiveTo, New = command.EffectiveTo };
            if (existing.Priority != command.Priority)
                diff["priority"] = new { Old = existing.Priority, New = command.Priority };

            // A null resolved section never clears an existing link. Both this diff entry and the
            // LinkPrimarySource call below require a non-null resolved id, so an unresolved
            // section number leaves the stored link in place.
            if (existing.PrimarySourceSectionId != primarySourceSectionId
                && primarySourceSectionId is not null)
            {
                diff["primarySourceSectionId"] = new { Old = existing.PrimarySourceSectionId, New = primarySourceSectionId };
            }

            // The update methods receive the untrimmed command values, while the diff above
            // compared trimmed ones.
            existing.UpdateContent(
                command.Name,
                command.Description,
                command.ConditionExpressionText,
                command.ActionParamsJson);
            existing.UpdateTriggerActionAndEnd(command.TriggerType, command.ActionType, command.EffectiveTo);
            existing.UpdatePriority(command.Priority);

            if (primarySourceSectionId is not null && existing.PrimarySourceSectionId != primarySourceSectionId)
                existing.LinkPrimarySource(primarySourceSectionId.Value);

            // An update that changes nothing still records an Updated event, with "{}" as its
            // changed fields.
            changesJson = diff.Count == 0 ? "{}" : JsonSerializer.Serialize(diff);
            target = existing;
            created = false;
        }

        // The event type follows the created flag: a new row is recorded as Created and a matched
        // row as Updated.
        var auditEvent = RuleChangeEvent.Record(
            organizationId: organizationId,
            entityType: RuleChangeEntityType.SystemRule,
            entityId: target.Id,
            changeType: created ? RuleChangeEventType.Created : RuleChangeEventType.Updated,
            changedFieldsJson: changesJson,
            changedBy: AuditChangedBy,
            caseyConversationId: command.CaseyConversationId,
            notes: AuditNotes);
        _context.RuleChangeEvents.Add(auditEvent);

        // Authoring writes reference content that the org-RLS policy would
        // otherwise reject; bypass for the single SaveChanges so the rule
        // and its audit row commit in the same transaction.
        using (_context.BeginSystemContentScope())
        {
            // The rule insert or update and the audit row go through this single save, so they
            // succeed or fail together.
            await _context.SaveChangesAsync(cancellationToken);
        }

        // Invalidation runs only after the save completes. If SaveChangesAsync throws, the cached
        // ruleset for this rulebook stays as it was.
        _cache.InvalidateSystemRulebook(command.SystemRulebookId);

        _logger.LogInformation(
            "Authored SystemRule {RuleNumber} (id={RuleId}, created={Created}) under rulebook {RulebookId}",
            ruleNumber, target.Id, created, command.SystemRulebookId);

        // A non-empty id together with an empty error array tells callers the rule was saved. The
        // validation-failure result above carries an empty id instead.
        return Result<AuthorSystemRuleResult>.Success(new AuthorSystemRuleResult
        {
            SystemRuleId = target.Id,
            Created = created,
            ValidationErrors = Array.Empty<string>(),
        });
    }
}
