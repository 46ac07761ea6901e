/*
 * Resumes a suspended plant session within an organization. The handler looks the session up by
 * id, organization and non-deleted state. A missing or non-suspended session gets a failure result
 * with a message rather than an exception; otherwise the handler calls Resume on the entity and
 * saves.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.RailCommand;

public class ResumePlantSessionCommand : ICommand<ResumePlantSessionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid PlantSessionId { get; set; }
}

public class ResumePlantSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ResumePlantSessionCommandHandler : ICommandHandler<ResumePlantSessionCommand, ResumePlantSessionResult>
{
    private readonly IApplicationDbContext _context;

    public ResumePlantSessionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ResumePlantSessionResult> HandleAsync(ResumePlantSessionCommand command, CancellationToken cancellationToken = default)
    {
        // Because OrganizationId is in the filter too, an id from another organization reads as
        // not found, and soft-deleted rows are skipped.
        var session = await _context.PlantSessions
            .FirstOrDefaultAsync(s => s.Id == command.PlantSessionId && s.OrganizationId == command.OrganizationId
                && s.DeletedAt == null, cancellationToken);

        if (session == null)
        {
            return new ResumePlantSessionResult { Success = false, ErrorMessage = "Plant session not found." };
        }

        if (session.Status != PlantSessionStatus.Suspended)
        {
            return new ResumePlantSessionResult { Success = false, ErrorMessage = "Only suspended sessions can be resumed." };
        }

        session.Resume();
        // SaveChangesAsync persists what Resume changed on the tracked session; without it the
        // resume would not be stored.
        await _context.SaveChangesAsync(cancellationToken);

        return new ResumePlantSessionResult { Success = true };
    }
}
