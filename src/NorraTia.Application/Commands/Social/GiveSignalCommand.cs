/*
 * Records a user's reaction to a wire. HandleAsync first requires a resolved tenant equal to the
 * command's OrganizationId. It then loads the wire across tenants and keeps it only if
 * IsWireVisibleTo allows the actor's organization, so a wire the actor cannot see reads as not
 * found. A live signal by the same user on the same wire is updated in place; otherwise a new
 * Signal is added, the wire's SignalCount is raised, and the giver's and the author's progress
 * counters are bumped in a second save. Failures come back as a GiveSignalResult and are never
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Social;

public class GiveSignalCommand : ICommand<GiveSignalResult>
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// The handler parses this into ReactionType; a string that names no member falls back to
    /// ReactionType.Signal.
    /// </summary>
    public string ReactionType { get; set; } = "Signal";
}

public class GiveSignalResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set on success to the id of the new signal, or to the id of the existing one when the user
    /// had already reacted.
    /// </summary>
    public Guid? SignalId { get; set; }
}

public class GiveSignalCommandHandler : ICommandHandler<GiveSignalCommand, GiveSignalResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GiveSignalCommandHandler> _logger;

    public GiveSignalCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GiveSignalCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GiveSignalResult> HandleAsync(
        GiveSignalCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Require a resolved tenant and assert the command's OrganizationId matches it.
            var tenantId = _tenantService.CurrentTenantId;
            // A null tenant id and Guid.Empty both count as having no organization context.
            if (tenantId == null || tenantId == Guid.Empty)
                return new GiveSignalResult { Success = false, ErrorMessage = "Organization context not found" };

            if (command.OrganizationId != tenantId.Value)
            {
                // The warning logs both the claimed and the resolved organization ids, plus the
                // wire and user, before the request is rejected.
                _logger.LogWarning("GiveSignalCommandHandler: rejected tenant mismatch — command OrgId={CommandOrgId} != current tenant {TenantId} (WireId={WireId}, UserId={UserId})",
                    command.OrganizationId, tenantId.Value, command.WireId, command.UserId);
                return new GiveSignalResult { Success = false, ErrorMessage = "Organization mismatch" };
            }

            _logger.LogInformation("GiveSignalCommandHandler: WireId={WireId}, UserId={UserId}, OrgId={OrgId}", command.WireId, command.UserId, command.OrganizationId);
            // Check if wire exists (no tenant filter — a Public wire must be signalable cross-tenant).
            var wire = await _context.Wires
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(w => w.Id == command.WireId && w.DeletedAt == null,
                    cancellationToken);

            // For a private wire, hide its existence from other tenants (not-found).
            if (wire == null || !IsWireVisibleTo(wire, command.OrganizationId))
            {
                // Example: a wire of organization A requested by organization B passes only if it
                // is an Exo wire with Public privacy; any other cross-organization request gets
                // this same answer as a missing wire.
                return new GiveSignalResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // Check if already signaled
            var existingSignal = await _context.Signals
                .FirstOrDefaultAsync(s => s.WireId == command.WireId &&
                                        s.UserId == command.UserId &&
                                        s.DeletedAt == null,
                    cancellationToken);

            // A repeated signal adds no row and leaves SignalCount and the progress counters
            // alone. It only changes the reaction, and it saves only when the parsed type differs
            // from the stored one, so resending the same type succeeds without writing anything.
            if (existingSignal != null)
            {
                // Update existing reaction
                if (!Enum.TryParse<ReactionType>(command.ReactionType, out var newReactionType))
                    newReactionType = ReactionType.Signal;
                if (existingSignal.ReactionType != newReactionType)
                {
                    existingSignal.ReactionType = newReactionType;
                    existingSignal.SignaledAt = DateTime.UtcNow;
                    await _context.SaveChangesAsync(cancellationToken);
                }

                return new GiveSignalResult
                {
                    Success = true,
                    SignalId = existingSignal.Id
                };
            }

            // Create new signal
            if (!Enum.TryParse<ReactionType>(command.ReactionType, out var reactionType))
                reactionType = ReactionType.Signal;
            var signal = Signal.Create(
                command.WireId,
                command.UserId,
                command.OrganizationId,
                reactionType);

            await _context.Signals.AddAsync(signal, cancellationToken);

            // Update wire signal count
            wire.SignalCount++;

            // This first save writes the new signal and the incremented SignalCount together. The
            // progress counters below are saved separately, so an exception there leaves the
            // signal recorded while the result reports failure.
            await _context.SaveChangesAsync(cancellationToken);

            // A missing progress row is skipped without error. When users signal their own wire,
            // giver and receiver resolve to the same tracked row, which then gets both increments.
            var giverProgress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.UserId, cancellationToken);
            if (giverProgress != null)
            {
                giverProgress.TotalSignalsGiven++;
            }

            var receiverProgress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == wire.UserId, cancellationToken);
            if (receiverProgress != null)
            {
                receiverProgress.TotalSignalsReceived++;
            }

            await _context.SaveChangesAsync(cancellationToken);

            return new GiveSignalResult
            {
                Success = true,
                SignalId = signal.Id
            };
        }
        catch (Exception ex)
        {
            return new GiveSignalResult
            {
                Success = false,
                ErrorMessage = $"Failed to give signal: {ex.Message}"
            };
        }
    }

    // A wire is visible to its own tenant, and to every tenant when it is a public Exo wire.
    internal static bool IsWireVisibleTo(Wire wire, Guid actorOrgId)
        => wire.OrganizationId == actorOrgId
           || (wire.WireType == WireType.Exo && wire.PrivacyLevel == PrivacyLevel.Public);
}
