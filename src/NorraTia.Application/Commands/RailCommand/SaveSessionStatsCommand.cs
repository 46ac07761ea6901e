/*
 * Handles the end of an operations session for the current tenant. The handler requires a tenant
 * id and finds the session within that organization. It then calls Complete on the session and
 * saves, and logs the session's duration, train count and turnout count taken from the command.
 * Every failure comes back as a result with Success false and a message, not as an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class SaveSessionStatsCommand : ICommand<SaveSessionStatsResult>
{
    public Guid SessionId { get; set; }
    public decimal DurationMinutes { get; set; }
    public int TurnoutsThrown { get; set; }
    public int RoutesSet { get; set; }
    public int TrainsOperated { get; set; }
    public decimal TotalScaleMiles { get; set; }
}

public class SaveSessionStatsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SaveSessionStatsCommandHandler : ICommandHandler<SaveSessionStatsCommand, SaveSessionStatsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SaveSessionStatsCommandHandler> _logger;

    public SaveSessionStatsCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SaveSessionStatsCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SaveSessionStatsResult> HandleAsync(SaveSessionStatsCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // A missing tenant and an all-zero Guid both count as no organization context, so the
        // session query never runs without a tenant filter.
        if (!tenantId.HasValue || tenantId == Guid.Empty)
        {
            return new SaveSessionStatsResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        // Filtering on OrganizationId as well as Id makes a session that belongs to another tenant
        // look the same as one that does not exist.
        var session = await _context.OpsSessions
            .FirstOrDefaultAsync(s => s.Id == command.SessionId && s.OrganizationId == tenantId.Value, cancellationToken);

        if (session == null)
        {
            return new SaveSessionStatsResult
            {
                Success = false,
                ErrorMessage = "Session not found"
            };
        }

        // Mark session as completed
        session.Complete();
        // Saving comes before logging, so the log line is written only after the completion has
        // been persisted. An exception from SaveChangesAsync skips the log line entirely.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Saved stats for OpsSession {SessionId}: {Duration}min, {Trains} trains, {Turnouts} turnouts",
            session.Id, command.DurationMinutes, command.TrainsOperated, command.TurnoutsThrown);

        return new SaveSessionStatsResult { Success = true };
    }
}
