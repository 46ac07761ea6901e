/*
 * Soft-deletes one export template on behalf of the user who owns it. The handler first loads the
 * template with a query limited to the given organization and to rows whose DeletedAt is null. A
 * template in another organization, one already deleted and an unknown id therefore all give the
 * same "Template not found" failure. Only then is the stored UserId compared with the caller,
 * after which the entity is marked and saved. Every outcome, a thrown exception included, comes
 * back as a Result.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Export;

/// <summary>
/// Command to delete custom export template
/// </summary>
public class DeleteExportTemplateCommand : ICommand<Result<bool>>
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// Handler for DeleteExportTemplateCommand
/// </summary>
public class DeleteExportTemplateCommandHandler : ICommandHandler<DeleteExportTemplateCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteExportTemplateCommandHandler> _logger;

    public DeleteExportTemplateCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteExportTemplateCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(
        DeleteExportTemplateCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var template = await _context.ExportTemplates
                .FirstOrDefaultAsync(t => t.Id == command.Id && 
                    t.OrganizationId == command.OrganizationId && 
                    t.DeletedAt == null,
                    cancellationToken);

            if (template == null)
            {
                return Result<bool>.Failure("Template not found");
            }

            if (template.UserId != command.UserId)
            {
                return Result<bool>.Failure("You can only delete your own templates");
            }

            // SoftDelete only changes the tracked entity. Nothing reaches the database until
            // SaveChangesAsync below, so the log entry and the Success result follow a completed
            // save.
            template.SoftDelete();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Export template deleted: {TemplateId} by user {UserId}",
                command.Id, command.UserId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting export template {TemplateId}", command.Id);
            return Result<bool>.Failure($"Failed to delete template: {ex.Message}");
        }
    }
}
