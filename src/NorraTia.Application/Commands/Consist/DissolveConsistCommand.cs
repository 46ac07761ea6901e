/*
 * Dissolves one consist of an organization in a single unit of work. The handler loads the
 * non-deleted consist scoped to the organization, marks each active member removed and dissolves
 * the consist. It can also clear the consist address on the matching decoder configurations, and
 * it persists all of this with one SaveChangesAsync call. A missing consist returns a failed
 * result before anything is changed. The result reports the member count, the freed rolling stock
 * ids and how many decoder configurations were cleared.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Consist;

/// <summary>
/// Command to dissolve a consist and release all member locomotives.
/// </summary>
public class DissolveConsistCommand : ICommand<DissolveConsistResult>
{
    /// <summary>
    /// Both ids must match: a consist owned by another organization is treated as not found, and
    /// decoder configurations are filtered by this id as well.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid ConsistId { get; set; }

    /// <summary>Also clears CV19 consist address on affected decoders.</summary>
    public bool ClearDecoderConsistAddress { get; set; } = true;
}

public class DissolveConsistResult
{
    public bool Success { get; set; }
    public string? ConsistName { get; set; }
    public int LocomotivesReleased { get; set; }
    public string? ErrorMessage { get; set; }
    public List<Guid> ReleasedLocomotiveIds { get; set; } = new();
    /// <summary>
    /// Zero when the flag is off, when the consist had no members, or when no matching
    /// configuration carried a consist address.
    /// </summary>
    public int DecoderConfigsCleared { get; set; }
}

public class DissolveConsistCommandHandler : ICommandHandler<DissolveConsistCommand, DissolveConsistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DissolveConsistCommandHandler> _logger;

    public DissolveConsistCommandHandler(
        IApplicationDbContext context,
        ILogger<DissolveConsistCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DissolveConsistResult> HandleAsync(DissolveConsistCommand command, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Dissolving consist {ConsistId} for organization {OrgId}",
            command.ConsistId, command.OrganizationId);

        var consist = await _context.LocomotiveConsists
            .Where(c => c.Id == command.ConsistId)
            .Where(c => c.OrganizationId == command.OrganizationId)
            .Where(c => c.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Returns a failure without saving, so the caller gets a result rather than an exception
        // for a wrong id or organization.
        if (consist == null)
        {
            _logger.LogWarning("Consist {ConsistId} not found for organization {OrgId}",
                command.ConsistId, command.OrganizationId);

            return new DissolveConsistResult
            {
                Success = false,
                ErrorMessage = "Consist not found or does not belong to your organization"
            };
        }

        // Get all members
        var members = await _context.LocomotiveConsistMembers
            .Where(m => m.ConsistId == command.ConsistId)
            .Where(m => m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Ids and name are taken before the members and the consist are changed, so the result and
        // the log lines use the values as loaded.
        var locomotiveIds = members.Select(m => m.RollingStockId).ToList();
        var consistName = consist.Name;

        _logger.LogInformation("Dissolving consist '{Name}' with {Count} members",
            consistName, members.Count);

        // Soft delete all members
        foreach (var member in members)
        {
            member.Remove();
        }

        // Dissolve the consist
        consist.Dissolve();

        // Optionally clear consist addresses on affected decoders (CV19)
        var decoderConfigsCleared = 0;
        // The empty-list check skips the decoder query entirely for a consist without members.
        // Example: three members whose decoders include two with a consist address give
        // LocomotivesReleased 3 and DecoderConfigsCleared 2.
        if (command.ClearDecoderConsistAddress && locomotiveIds.Count > 0)
        {
            // Only configurations that still hold an address are loaded, so the counter below
            // equals the number of rows actually changed. Contains over the id list becomes an IN
            // filter in the query.
            var configs = await _context.DecoderConfigurations
                .Where(d => locomotiveIds.Contains(d.RollingStockId))
                .Where(d => d.OrganizationId == command.OrganizationId)
                .Where(d => d.DeletedAt == null)
                .Where(d => d.ConsistAddress != null)
                .ToListAsync(cancellationToken);

            foreach (var config in configs)
            {
                config.SetConsistAddress(null); // Clear consist address
                decoderConfigsCleared++;
            }

            if (decoderConfigsCleared > 0)
            {
                _logger.LogInformation("Cleared CV19 consist address from {Count} decoder configurations", decoderConfigsCleared);
            }
        }

        // Member removals, the dissolve and the decoder changes are all saved here, so an
        // exception or cancellation before this point leaves none of them persisted.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Consist '{Name}' dissolved successfully. Released {Count} locomotives",
            consistName, members.Count);

        return new DissolveConsistResult
        {
            Success = true,
            ConsistName = consistName,
            LocomotivesReleased = members.Count,
            ReleasedLocomotiveIds = locomotiveIds,
            DecoderConfigsCleared = decoderConfigsCleared
        };
    }
}
