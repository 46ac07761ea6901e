/*
 * Builds a reviewable preview from an uploaded rule bundle. It rejects blank input and unknown
 * rulebooks, runs the validator, then asks the reconciler for a diff. The raw upload, the diff and
 * the issues are stored as JSON on a new preview entity. A later apply step loads that preview by
 * its id and reads these blobs back.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Validates the uploaded bundle, diffs it against the rulebook's current rules and stores both as a
/// pending preview (AppliedAt unset) for the admin to review. Issues do not stop the upload: the
/// preview carries them. A bundle that is not JSON gets no diff. The signature the record speaks of
/// is not checked: no file describes it and no key to verify it ships.
/// </summary>
public sealed class UploadRuleImportCommandHandler : ICommandHandler<UploadRuleImportCommand, Result<UploadRuleImportResult>>
{
    /// <summary>
    /// Web defaults match the options the apply handler uses to read the diff and validation blobs.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly IApplicationDbContext _context;
    private readonly IRuleImportValidator _validator;
    private readonly IRuleImportDiffReconciler _reconciler;
    private readonly ILogger<UploadRuleImportCommandHandler> _logger;

    public UploadRuleImportCommandHandler(
        IApplicationDbContext context,
        IRuleImportValidator validator,
        IRuleImportDiffReconciler reconciler,
        ILogger<UploadRuleImportCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _reconciler = reconciler;
        _logger = logger;
    }

    public async Task<Result<UploadRuleImportResult>> HandleAsync(
        UploadRuleImportCommand command,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only input is rejected before any database query runs.
        if (string.IsNullOrWhiteSpace(command.UploadedJson))
        {
            return Result<UploadRuleImportResult>.Failure("The uploaded bundle is empty");
        }

        // Query filters are bypassed so the rulebook is found whatever filters the context applies
        // to the caller.
        var rulebookExists = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .AnyAsync(r => r.Id == command.SystemRulebookId, cancellationToken)
            .ConfigureAwait(false);

        if (!rulebookExists)
        {
            return Result<UploadRuleImportResult>.Failure($"System rulebook {command.SystemRulebookId} not found");
        }

        var validation = await _validator.ValidateAsync(command.UploadedJson, cancellationToken).ConfigureAwait(false);
        // Only the "json.invalid" code blocks diffing. Any other issue still lets the reconciler
        // compare the parsed bundle with the current rules.
        IReadOnlyList<RuleDiffEntryDto> diff = validation.Issues.Any(i => i.Code == "json.invalid")
            ? Array.Empty<RuleDiffEntryDto>()
            : await _reconciler.ReconcileAsync(command.SystemRulebookId, validation.Bundle, cancellationToken).ConfigureAwait(false);

        var preview = RuleImportPreview.Create(
            command.SystemRulebookId,
            command.OrganizationId,
            command.SourceKind,
            default,
            command.UploadedJson,
            command.WebbAuthoringSessionId);
        preview.SetDiff(JsonSerializer.Serialize(diff, SerializerOptions));
        preview.SetValidation(JsonSerializer.Serialize(validation.Issues, SerializerOptions));
        _context.RuleImportPreviews.Add(preview);

        // As in the apply handler, system-organization uploads are saved inside a system content
        // scope that is disposed after the save.
        if (SystemEntityIds.IsSystemOrganization(command.OrganizationId))
        {
            using var scope = _context.BeginSystemContentScope();
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Stored rule import preview {PreviewId} for rulebook {RulebookId} uploaded by {UploadedBy}: {Issues} issues, {Entries} diff entries",
            preview.Id, command.SystemRulebookId, command.UploadedBy, validation.Issues.Count, diff.Count);

        // The caller gets the preview id for the later apply, along with the issue and diff-entry
        // counts for display.
        return Result<UploadRuleImportResult>.Success(
            new UploadRuleImportResult(preview.Id, validation.Issues.Count, diff.Count));
    }
}
