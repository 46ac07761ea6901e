/*
 * Issues a numbered track warrant inside an operations session. The handler first requires a
 * matching session that belongs to the organization, is Active and is not soft-deleted. It then
 * rejects the request if an active warrant in that session touches either requested endpoint
 * block. Finally it numbers the warrant one past the session's highest number, applies any expiry
 * and saves. Every rejection returns Success false with a message, and nothing is written in those
 * cases.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class IssueTrackWarrantCommand : ICommand<IssueTrackWarrantResult>
{
    public Guid OrganizationId { get; set; }

    public Guid OpsSessionId { get; set; }

    public Guid IssuedByParticipantId { get; set; }

    public Guid FromBlockId { get; set; }

    public Guid ToBlockId { get; set; }

    public TimeSpan IssuedAtOpsTime { get; set; }

    public TimeSpan? ExpiresAtOpsTime { get; set; }

    public string TrainName { get; set; } = string.Empty;
}

public class IssueTrackWarrantResult
{
    public Guid TrackWarrantId { get; set; }

    public int WarrantNumber { get; set; }

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}

public class IssueTrackWarrantCommandHandler : ICommandHandler<IssueTrackWarrantCommand, IssueTrackWarrantResult>
{
    private readonly IApplicationDbContext _context;

    public IssueTrackWarrantCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IssueTrackWarrantResult> HandleAsync(IssueTrackWarrantCommand command, CancellationToken cancellationToken = default)
    {
        // Validate the operations session is active
        var sessionIsActive = await _context.OpsSessions
            .AnyAsync(s => s.Id == command.OpsSessionId 
                && s.OrganizationId == command.OrganizationId 
                && s.Status == NorraTia.Domain.Enums.RailCommand.OpsSessionStatus.Active 
                && s.DeletedAt == null, cancellationToken);
        
        if (!sessionIsActive)
        {
            return new IssueTrackWarrantResult { Success = false, ErrorMessage = "An active operations session is required to issue a track warrant." };
        }

        // Validate blocks don't have overlapping warrants
        var existingWarrant = await _context.TrackWarrants
            .AnyAsync(w => w.OpsSessionId == command.OpsSessionId 
                && w.Status == TrackWarrantStatus.Active 
                && w.DeletedAt == null 
                && ((w.FromBlockId == command.FromBlockId || w.ToBlockId == command.ToBlockId) 
                    || (w.FromBlockId == command.ToBlockId || w.ToBlockId == command.FromBlockId)), cancellationToken);

        if (existingWarrant)
        {
            return new IssueTrackWarrantResult { Success = false, ErrorMessage = "An active warrant already exists for this track segment." };
        }

        // The maximum counts warrants of every status that are not soft-deleted. Casting to int?
        // makes an empty session give null, and so 0, so the first warrant is number 1. Existing
        // numbers 1, 2 and 5 give 6. A deleted warrant that held the top number frees that number
        // for reuse.
        var warrantNumberCounter = await _context.TrackWarrants
            .Where(w => w.OpsSessionId == command.OpsSessionId && w.DeletedAt == null)
            .MaxAsync(w => (int?)w.WarrantNumber, cancellationToken) ?? 0;
        
        int nextWarrantNumber = warrantNumberCounter + 1;

        var warrant = TrackWarrant.Create(
            command.OrganizationId,
            command.OpsSessionId,
            nextWarrantNumber,
            command.TrainName,
            command.IssuedByParticipantId,
            command.FromBlockId,
            command.ToBlockId,
            command.IssuedAtOpsTime);

        // Expiry is optional and is set only when supplied; otherwise whatever Create leaves stays
        // in place.
        if (command.ExpiresAtOpsTime.HasValue)
            warrant.SetExpiresAtOpsTime(command.ExpiresAtOpsTime.Value);

        _context.TrackWarrants.Add(warrant);

        // This single save is the only write, so the result is returned only after the warrant is
        // stored.
        await _context.SaveChangesAsync(cancellationToken);

        return new IssueTrackWarrantResult
        {
            TrackWarrantId = warrant.Id,
            WarrantNumber = nextWarrantNumber,
            Success = true
        };
    }
}
