/*
 * Creates a Webb authoring session for a rulebook, organization and user, stages it in the
 * database context and saves it, then returns the new session's id wrapped in a successful Result.
 * The save runs inside the context's system content scope only when the organization is the system
 * organization; otherwise it is a plain save. Argument and invalid-operation exceptions become a
 * failed Result carrying the exception's message, while any other exception propagates to the
 * caller.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Constants;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Webb;

/// <summary>Result of opening a Webb authoring session.</summary>
public sealed record StartWebbAuthoringSessionResult(Guid SessionId);

/// <summary>
/// Opens a new authoring workspace (WebbAuthoringSession) for one rulebook on behalf of a
/// user. The session is scoped to an organization; when that organization is the system
/// organization, the save runs inside BeginSystemContentScope.
/// </summary>
public sealed record StartWebbAuthoringSessionCommand(
    Guid SystemRulebookId,
    Guid OrganizationId,
    Guid UserId) : ICommand<Common.Result<StartWebbAuthoringSessionResult>>;

public sealed class StartWebbAuthoringSessionCommandHandler
    : ICommandHandler<StartWebbAuthoringSessionCommand, Common.Result<StartWebbAuthoringSessionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<StartWebbAuthoringSessionCommandHandler> _logger;

    public StartWebbAuthoringSessionCommandHandler(
        IApplicationDbContext context,
        ILogger<StartWebbAuthoringSessionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Common.Result<StartWebbAuthoringSessionResult>> HandleAsync(
        StartWebbAuthoringSessionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var session = WebbAuthoringSession.Start(command.SystemRulebookId, command.OrganizationId, command.UserId);

            // The session is only staged here; nothing reaches the database until one of the
            // SaveChangesAsync calls below.
            _context.WebbAuthoringSessions.Add(session);

            if (SystemEntityIds.IsSystemOrganization(command.OrganizationId))
            {
                // The using block disposes the scope as soon as the save finishes, so the system
                // content scope covers only this one save.
                using (_context.BeginSystemContentScope())
                {
                    await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // Logged after the save, so a session is reported as started only once it has been
            // persisted.
            _logger.LogInformation(
                "Started Webb authoring session {SessionId} for rulebook {RulebookId} (org {OrgId}, user {UserId})",
                session.Id, command.SystemRulebookId, command.OrganizationId, command.UserId);

            return Common.Result<StartWebbAuthoringSessionResult>.Success(
                new StartWebbAuthoringSessionResult(session.Id));
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
        {
            return Common.Result<StartWebbAuthoringSessionResult>.Failure(ex.Message);
        }
    }
}
