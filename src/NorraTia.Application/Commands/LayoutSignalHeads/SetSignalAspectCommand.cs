/*
 * Changes the current aspect of a signal head and reports both the old and the new aspect. The
 * handler checks the tenant, then validates the requested aspect against a fixed set before
 * touching the database. Next it loads the head scoped to the tenant and excluding deleted ones,
 * records the current aspect, calls SetAspect and saves. Failures return Success false with a
 * message instead of throwing.
 */
using CQRSHandler = NorraTia.SharedKernel.ICommandHandler<NorraTia.Application.Commands.LayoutSignalHeads.SetSignalAspectCommand, NorraTia.Application.Commands.LayoutSignalHeads.SetSignalAspectResult>;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.LayoutSignalHeads;

/// <summary>
/// Command to set the current aspect of a layout signal head
/// </summary>
public class SetSignalAspectCommand : ICommand<SetSignalAspectResult>
{
    public Guid SignalHeadId { get; set; }

    /// <summary>
    /// The new aspect to set. Valid values: Dark, Red, Yellow, Green, FlashRed, FlashYellow, FlashGreen, Lunar
    /// </summary>
    public string Aspect { get; set; } = string.Empty;
}

/// <summary>
/// Result of setting a signal aspect
/// </summary>
public class SetSignalAspectResult
{
    public bool Success { get; set; }
    /// <summary>
    /// On any failure SignalHeadId keeps Guid.Empty and both aspect fields stay null.
    /// </summary>
    public Guid SignalHeadId { get; set; }
    public string? PreviousAspect { get; set; }
    public string? NewAspect { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for setting signal head aspects
/// </summary>
public class SetSignalAspectCommandHandler : CQRSHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SetSignalAspectCommandHandler> _logger;

    /// <summary>
    /// The comparer ignores case, so "red" or "FLASHRED" pass this check while the text still
    /// reaches SetAspect exactly as sent. The error message below lists the same names and needs to
    /// change along with this set.
    /// </summary>
    private static readonly HashSet<string> ValidAspects = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dark", "Red", "Yellow", "Green",
        "FlashRed", "FlashYellow", "FlashGreen", "Lunar"
    };

    public SetSignalAspectCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SetSignalAspectCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SetSignalAspectResult> HandleAsync(
        SetSignalAspectCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SetSignalAspectResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The default empty Aspect fails here, so no query runs for a command that never set
            // it.
            if (!ValidAspects.Contains(command.Aspect))
            {
                return new SetSignalAspectResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid aspect '{command.Aspect}'. Valid aspects are: Dark, Red, Yellow, Green, FlashRed, FlashYellow, FlashGreen, Lunar"
                };
            }

            var signalHead = await _context.LayoutSignalHeads
                .FirstOrDefaultAsync(s => s.Id == command.SignalHeadId
                    && s.OrganizationId == tenantId.Value
                    && s.DeletedAt == null, cancellationToken);

            if (signalHead == null)
            {
                return new SetSignalAspectResult
                {
                    Success = false,
                    ErrorMessage = "Signal head not found"
                };
            }

            // This is read before SetAspect so that the result can report the value it replaced.
            var previousAspect = signalHead.CurrentAspect;

            _logger.LogInformation("Setting signal head {SignalHeadId} aspect from '{PreviousAspect}' to '{NewAspect}'",
                signalHead.Id, previousAspect, command.Aspect);

            signalHead.SetAspect(command.Aspect);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully set signal head {SignalHeadId} aspect to '{NewAspect}'",
                signalHead.Id, command.Aspect);

            // NewAspect is read back from the entity after SetAspect rather than echoing
            // command.Aspect, so it shows what the entity actually holds.
            return new SetSignalAspectResult
            {
                Success = true,
                SignalHeadId = signalHead.Id,
                PreviousAspect = previousAspect,
                NewAspect = signalHead.CurrentAspect
            };
        }
        catch (Exception ex)
        {
            // The log uses command.SignalHeadId because signalHead may not have been loaded when
            // the exception occurs.
            _logger.LogError(ex, "Error setting signal head {SignalHeadId} aspect", command.SignalHeadId);
            return new SetSignalAspectResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
