/*
 * Deletes a rule import preview by id, failing if none exists or it has already been applied, and
 * saves the removal inside a system content scope when the preview belongs to the system
 * organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

public sealed record DiscardRuleImportPreviewCommand(Guid PreviewId)
    : ICommand<Result<bool>>;

public sealed class DiscardRuleImportPreviewCommandHandler : ICommandHandler<DiscardRuleImportPreviewCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DiscardRuleImportPreviewCommandHandler> _logger;

    public DiscardRuleImportPreviewCommandHandler(
        IApplicationDbContext context,
        ILogger<DiscardRuleImportPreviewCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(
        DiscardRuleImportPreviewCommand command,
        CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters drops any global query filters, so the lookup can match a preview
        // whatever its organization.
        var preview = await _context.RuleImportPreviews
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                p => p.Id == command.PreviewId,
                cancellationToken)
            .ConfigureAwait(false);

        if (preview is null)
        {
            return Result<bool>.Failure($"Preview {command.PreviewId} not found");
        }

        // Applied previews are kept; a discard is refused once AppliedAt holds a value.
        if (preview.AppliedAt.HasValue)
        {
            return Result<bool>.Failure(
                $"Preview {command.PreviewId} has already been applied at {preview.AppliedAt:O}; cannot discard");
        }

        _context.RuleImportPreviews.Remove(preview);

        // For the system organization the save runs inside BeginSystemContentScope, which is
        // disposed at the end of the if block, after the save completes.
        if (Domain.Constants.SystemEntityIds.IsSystemOrganization(preview.OrganizationId))
        {
            using var scope = _context.BeginSystemContentScope();
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // preview is still usable here because the removed entity object stays in memory after
        // saving.
        _logger.LogInformation(
            "Discarded rule import preview {PreviewId} for rulebook {RulebookId}",
            command.PreviewId, preview.SystemRulebookId);

        return Result<bool>.Success(true);
    }
}
