/*
 * Hands player-controlled job assignments back to NPC control once their player has gone idle. The
 * handler loads active player-controlled assignments with a recorded last activity and checks each
 * one against a single captured instant. Idle jobs are marked idle and released to an NPC, and one
 * save runs only if at least one job changed. The number handed off is returned in the result.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Simulation;

public class CheckIdlePlayersCommand : ICommand<CheckIdlePlayersResult>
{
}

public class CheckIdlePlayersResult
{
    public bool Success { get; set; }
    public int IdlePlayersHandedOff { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CheckIdlePlayersCommandHandler : ICommandHandler<CheckIdlePlayersCommand, CheckIdlePlayersResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CheckIdlePlayersCommandHandler> _logger;

    public CheckIdlePlayersCommandHandler(
        IApplicationDbContext context,
        ILogger<CheckIdlePlayersCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CheckIdlePlayersResult> HandleAsync(CheckIdlePlayersCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Captured once, so every assignment in the batch is judged against the same instant.
            var now = DateTime.UtcNow;

            // Jobs with no recorded last activity are excluded here. The idle decision itself is
            // made in memory by IsPlayerIdle.
            var playerJobs = await _context.JobAssignments
                .Where(j => j.Mode == Domain.Enums.JobMode.PlayerControlled &&
                           j.IsActive &&
                           j.PlayerLastActivityAtUtc != null)
                .ToListAsync(cancellationToken);

            int handedOff = 0;

            foreach (var job in playerJobs)
            {
                if (job.IsPlayerIdle(now))
                {
                    _logger.LogInformation("Player {PlayerId} idle on job {JobCode}, handing off to NPC",
                        job.PlayerId, job.JobCode);

                    // MarkIdle runs before ReleaseToNpc. The release reason embeds
                    // IdleTimeoutMinutes, so 15 gives "Auto-handoff due to 15min idle timeout".
                    job.MarkIdle();
                    job.ReleaseToNpc($"Auto-handoff due to {job.IdleTimeoutMinutes}min idle timeout");
                    handedOff++;
                }
            }

            if (handedOff > 0)
            {
                await _context.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("Handed off {Count} idle player jobs to NPC", handedOff);
            }

            return new CheckIdlePlayersResult { Success = true, IdlePlayersHandedOff = handedOff };
        }
        catch (Exception ex)
        {
            // Any exception, including one from the save, is logged and returned as Success false
            // with a fixed message instead of being rethrown.
            _logger.LogError(ex, "Error checking for idle players");
            return new CheckIdlePlayersResult
            {
                Success = false,
                ErrorMessage = "An error occurred while checking for idle players"
            };
        }
    }
}
