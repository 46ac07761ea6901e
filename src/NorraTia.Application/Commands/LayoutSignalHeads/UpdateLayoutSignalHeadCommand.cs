/*
 * Updates a layout signal head of the current organization in place. The handler loads the head by
 * Id, tenant and a null DeletedAt, then applies system name, user name, signal type and default
 * aspect, followed by names and comment. It sets position and rotation only when both coordinates
 * are given, passes the seven aspect addresses to ConfigureAddresses, and saves once. A missing
 * tenant, no match or any exception each return a failed result with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutSignalHeads;

public class UpdateLayoutSignalHeadCommand : ICommand<UpdateLayoutSignalHeadResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Ignored by the handler; the organization is read from the tenant service.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// SignalType falls back to "Single" and DefaultAspect to "Red" when a caller omits them, so
    /// those values reach Update instead of null.
    /// </summary>
    public string SignalType { get; set; } = "Single";
    public string DefaultAspect { get; set; } = "Red";
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    /// <summary>
    /// Rotation is used only together with X and Y; if it is sent alone it is ignored.
    /// </summary>
    public decimal? Rotation { get; set; }
    public string? GreenAddress { get; set; }
    public string? YellowAddress { get; set; }
    public string? RedAddress { get; set; }
    public string? FlashYellowAddress { get; set; }
    public string? FlashGreenAddress { get; set; }
    public string? DarkAddress { get; set; }
    public string? LunarAddress { get; set; }
}

public class UpdateLayoutSignalHeadResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateLayoutSignalHeadCommandHandler : ICommandHandler<UpdateLayoutSignalHeadCommand, UpdateLayoutSignalHeadResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateLayoutSignalHeadCommandHandler> _logger;

    public UpdateLayoutSignalHeadCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<UpdateLayoutSignalHeadCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutSignalHeadResult> HandleAsync(UpdateLayoutSignalHeadCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // A head of another organization, or one whose DeletedAt is set, is reported as
            // "Signal head not found" just like an unknown Id.
            var signalHead = await _context.LayoutSignalHeads
                .FirstOrDefaultAsync(s =>
                    s.Id == command.Id &&
                    s.OrganizationId == tenantId.Value &&
                    s.DeletedAt == null, cancellationToken);

            if (signalHead == null)
            {
                return new UpdateLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Signal head not found"
                };
            }

            _logger.LogInformation(
                "Updating layout signal head {SignalHeadId} '{SystemName}'",
                command.Id, command.SystemName);

            // Update properties
            signalHead.Update(command.SystemName, command.UserName, command.SignalType, command.DefaultAspect);
            // UserName already went to Update and is passed again here with Comment.
            signalHead.UpdateNames(command.UserName, command.Comment);

            // Example: X = 10, Y = 20, Rotation = null calls SetPosition with a null rotation. X =
            // 10 with Y = null skips SetPosition, so this handler leaves position and rotation
            // unchanged.
            if (command.X.HasValue && command.Y.HasValue)
            {
                signalHead.SetPosition(command.X.Value, command.Y.Value, command.Rotation);
            }

            // The seven addresses are passed by position in the order green, yellow, red, flash
            // yellow, flash green, dark, lunar, nulls included. That order must match the
            // parameter order of ConfigureAddresses.
            signalHead.ConfigureAddresses(
                command.GreenAddress,
                command.YellowAddress,
                command.RedAddress,
                command.FlashYellowAddress,
                command.FlashGreenAddress,
                command.DarkAddress,
                command.LunarAddress);

            // All changes are written together by this one save; an exception here comes back as
            // the result's message.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully updated layout signal head {SignalHeadId}",
                signalHead.Id);

            return new UpdateLayoutSignalHeadResult
            {
                Success = true,
                Id = signalHead.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error updating layout signal head {SignalHeadId}",
                command.Id);

            return new UpdateLayoutSignalHeadResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
