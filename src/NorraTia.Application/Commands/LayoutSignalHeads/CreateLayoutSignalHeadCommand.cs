/*
 * Creates a signal head on a layout that belongs to the caller's organization and stores it. The
 * handler reads the tenant from the tenant service and rejects a blank system name. It then checks
 * that the layout belongs to that tenant, builds the entity through its factory and optional
 * setters, and adds and saves it in one SaveChangesAsync call. On success the result carries the
 * new Id and system name. Every failure, including any exception thrown inside the try block,
 * comes back as a result with Success false and a message rather than as a thrown exception.
 */
using CQRSHandler = NorraTia.SharedKernel.ICommandHandler<NorraTia.Application.Commands.LayoutSignalHeads.CreateLayoutSignalHeadCommand, NorraTia.Application.Commands.LayoutSignalHeads.CreateLayoutSignalHeadResult>;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.LayoutSignalHeads;

/// <summary>
/// Command to create a new layout signal head (DCC Accessory signal controller)
/// </summary>
public class CreateLayoutSignalHeadCommand : ICommand<CreateLayoutSignalHeadResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }

    /// <summary>
    /// JMRI system name (e.g., CT4, CT10501). Used as unique identifier.
    /// </summary>
    public string SystemName { get; set; } = string.Empty;

    /// <summary>
    /// User-assigned name (e.g., CTC2, CTC3)
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// User comment
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>
    /// Signal type
    /// </summary>
    public string SignalType { get; set; } = "Single";

    /// <summary>
    /// Aspect-to-address mappings
    /// </summary>
    public string? GreenAddress { get; set; }
    public string? YellowAddress { get; set; }
    public string? RedAddress { get; set; }
    public string? FlashYellowAddress { get; set; }
    public string? FlashGreenAddress { get; set; }
    public string? DarkAddress { get; set; }
    public string? LunarAddress { get; set; }

    /// <summary>
    /// Default aspect at startup
    /// </summary>
    public string DefaultAspect { get; set; } = "Red";

    /// <summary>
    /// Position on track plan canvas
    /// </summary>
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    public decimal? Rotation { get; set; }

    /// <summary>
    /// Original JMRI element identifier
    /// </summary>
    public string? JmriImportId { get; set; }
}

/// <summary>
/// Result of creating a layout signal head
/// </summary>
public class CreateLayoutSignalHeadResult
{
    /// <summary>
    /// When Success is false, Id keeps its default Guid.Empty and SystemName stays null, so callers
    /// should check Success before using either.
    /// </summary>
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? SystemName { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating layout signal heads
/// </summary>
public class CreateLayoutSignalHeadCommandHandler : CQRSHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLayoutSignalHeadCommandHandler> _logger;

    public CreateLayoutSignalHeadCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateLayoutSignalHeadCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutSignalHeadResult> HandleAsync(
        CreateLayoutSignalHeadCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing tenant stops the call before any validation or database access happens.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Whitespace-only input such as "  " counts as missing, the same as null or empty.
            if (string.IsNullOrWhiteSpace(command.SystemName))
            {
                return new CreateLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "System name is required"
                };
            }

            // Filtering on OrganizationId as well as Id makes a layout of another organization
            // look the same as one that doesn't exist, which is why the message covers both cases.
            var layoutExists = await _context.Layouts
                .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value, cancellationToken);

            if (!layoutExists)
            {
                return new CreateLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found or access denied"
                };
            }

            _logger.LogInformation("Creating layout signal head '{SystemName}' for layout {LayoutId}",
                command.SystemName, command.LayoutId);

            // The factory takes the layout, the tenant's organization, both names and the signal
            // type; the remaining command values are applied afterwards by separate calls on the
            // new entity.
            var signalHead = LayoutSignalHead.Create(
                command.LayoutId,
                tenantId.Value,
                command.SystemName,
                command.UserName,
                command.SignalType);

            // The factory has no comment parameter, so a comment goes in through UpdateNames,
            // which receives the same UserName again; a null or empty Comment skips this call
            // entirely.
            if (!string.IsNullOrEmpty(command.Comment))
                signalHead.UpdateNames(command.UserName, command.Comment);

            // All seven addresses are passed exactly as given, nulls included.
            signalHead.ConfigureAddresses(
                command.GreenAddress, command.YellowAddress, command.RedAddress,
                command.FlashYellowAddress, command.FlashGreenAddress,
                command.DarkAddress, command.LunarAddress);

            // A position needs both X and Y; with only one of them set, or only Rotation, no
            // position is stored at all.
            if (command.X.HasValue && command.Y.HasValue)
                signalHead.SetPosition(command.X.Value, command.Y.Value, command.Rotation);

            // A null or empty import id leaves the entity without one.
            if (!string.IsNullOrEmpty(command.JmriImportId))
                signalHead.SetJmriImportId(command.JmriImportId);

            // Nothing reaches the database until SaveChangesAsync; if either call throws, the
            // catch below turns the exception message into the result.
            await _context.LayoutSignalHeads.AddAsync(signalHead, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully created layout signal head {SignalHeadId} '{SystemName}'",
                signalHead.Id, signalHead.SystemName);

            return new CreateLayoutSignalHeadResult
            {
                Success = true,
                Id = signalHead.Id,
                SystemName = signalHead.SystemName
            };
        }
        catch (Exception ex)
        {
            // The log uses command.LayoutId because the signal head may not exist yet when the
            // exception is thrown.
            _logger.LogError(ex, "Error creating layout signal head for layout {LayoutId}", command.LayoutId);
            return new CreateLayoutSignalHeadResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
