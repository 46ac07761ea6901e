/*
 * Adds a participant to an operations session. The session must belong to the organization and not
 * be soft-deleted. Any status other than Closed is accepted, so joining is looser than issuing
 * warrants or orders, which require Active.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class JoinOpsSessionCommand : ICommand<JoinOpsSessionResult>
{
    public Guid OpsSessionId { get; set; }
    public Guid OrganizationId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ParticipantType ParticipantType { get; set; }
    public AuthorityLevel AuthorityLevel { get; set; }
}

public class JoinOpsSessionResult
{
    public Guid ParticipantId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class JoinOpsSessionCommandHandler : ICommandHandler<JoinOpsSessionCommand, JoinOpsSessionResult>
{
    private readonly IApplicationDbContext _context;

    public JoinOpsSessionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<JoinOpsSessionResult> HandleAsync(JoinOpsSessionCommand command, CancellationToken cancellationToken = default)
    {
        // Verify session is not closed and belongs to the org
        var sessionIsActive = await _context.OpsSessions
            .AnyAsync(s => s.Id == command.OpsSessionId && s.OrganizationId == command.OrganizationId && s.Status != OpsSessionStatus.Closed && s.DeletedAt == null, cancellationToken);

        // A closed, deleted, missing or other-organization session all produce this same failure
        // message.
        if (!sessionIsActive)
        {
            return new JoinOpsSessionResult 
            { 
                Success = false, 
                ErrorMessage = "No active operations session found." 
            };
        }

        // OrganizationId is used only for the session check and is not passed to Create. No lookup
        // is made for an existing participant with the same UserId, so each successful call adds
        // another participant.
        var participant = OpsSessionParticipant.Create(
            command.OpsSessionId,
            command.UserId,
            command.DisplayName,
            command.ParticipantType,
            command.AuthorityLevel);

        _context.OpsSessionParticipants.Add(participant);

        await _context.SaveChangesAsync(cancellationToken);

        // The new participant's Id is returned for use as IssuedByParticipantId in warrant and
        // order commands.
        return new JoinOpsSessionResult 
        { 
            ParticipantId = participant.Id, 
            Success = true 
        };
    }
}
