/*
 * Records one use of an organization's export template. It loads the template by id within that
 * organization, skipping soft-deleted ones, calls RecordUsage on it and saves. A template that is
 * missing, deleted or owned elsewhere gives a failure Result, as does any exception. Success
 * carries true.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Export;

public class RecordTemplateUsageCommand : ICommand<Result<bool>>
{
    public Guid TemplateId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class RecordTemplateUsageCommandHandler : ICommandHandler<RecordTemplateUsageCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RecordTemplateUsageCommandHandler> _logger;

    public RecordTemplateUsageCommandHandler(
        IApplicationDbContext context,
        ILogger<RecordTemplateUsageCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(RecordTemplateUsageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The OrganizationId condition means a valid template id belonging to another
            // organization is reported as "Template not found".
            var template = await _context.ExportTemplates
                .FirstOrDefaultAsync(t => t.Id == command.TemplateId 
                    && t.OrganizationId == command.OrganizationId 
                    && t.DeletedAt == null, cancellationToken);

            if (template == null)
                return Result<bool>.Failure("Template not found");

            template.RecordUsage();

            // The save persists whatever RecordUsage changed on the tracked entity. The UseCount
            // logged below is read after the save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Template usage recorded: {TemplateId}, UseCount: {UseCount}", 
                command.TemplateId, template.UseCount);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording template usage for {TemplateId}", command.TemplateId);
            return Result<bool>.Failure("Failed to record usage: " + ex.Message);
        }
    }
}
