/*
 * Defines a command carrying a locomotive's decoder settings, its result type, and the handler
 * that saves them. The handler first confirms the rolling stock exists, is not soft-deleted and
 * belongs to the given organization. It then refuses if a non-deleted configuration already exists
 * for that locomotive. Otherwise it builds the entity and applies each settings group only when at
 * least one field of that group was supplied, optionally records a programming session, and saves
 * once. Both refusals come back as a result with Success false rather than as exceptions.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Decoders;

/// <summary>
/// Creates a new decoder configuration record for a locomotive
/// </summary>
public class CreateDecoderConfigurationCommand : ICommand<CreateDecoderConfigurationResult>
{
    /// <summary>
    /// OrganizationId and RollingStockId together scope both lookups in the handler, so a valid
    /// locomotive id paired with another organization is reported as not found.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }

    // Decoder Identity
    public string? DecoderFamily { get; set; }
    public string? DecoderModel { get; set; }
    public string? DecoderComment { get; set; }
    /// <summary>
    /// Each nullable identity field counts toward whether the identity group is applied; if all
    /// five are null, SetDecoderIdentity is never called.
    /// </summary>
    public int? ManufacturerId { get; set; }
    public int? DecoderVersion { get; set; }

    // DCC Address
    public int? PrimaryAddress { get; set; }
    public int? ExtendedAddress { get; set; }
    /// <summary>
    /// UseLongAddress is passed to SetDccAddress even when both addresses are null.
    /// </summary>
    public bool UseLongAddress { get; set; }

    // Speed Control
    public int? StartVoltage { get; set; }
    /// <summary>
    /// When any speed field is set, the others in this group are passed to SetSpeedControl as null
    /// rather than skipped.
    /// </summary>
    public int? MidVoltage { get; set; }
    public int? MaxVoltage { get; set; }
    public int? AccelerationRate { get; set; }
    public int? DecelerationRate { get; set; }

    // Configuration data
    public string? CvValuesJson { get; set; }
    /// <summary>
    /// Both JSON strings are handed to the entity as given; the handler does not parse or check
    /// them.
    /// </summary>
    public string? FunctionLabelsJson { get; set; }

    // Who is creating this
    public Guid? UserId { get; set; }
}

/// <summary>
/// On failure DecoderConfigurationId stays Guid.Empty and ErrorMessage holds the reason; on success
/// ErrorMessage is null.
/// </summary>
public class CreateDecoderConfigurationResult
{
    public bool Success { get; set; }
    public Guid DecoderConfigurationId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateDecoderConfigurationCommandHandler : ICommandHandler<CreateDecoderConfigurationCommand, CreateDecoderConfigurationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateDecoderConfigurationCommandHandler> _logger;

    public CreateDecoderConfigurationCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateDecoderConfigurationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// A missing locomotive or an existing configuration yields a failed result, while database
    /// errors from the queries or the save propagate as exceptions.
    /// </summary>
    public async Task<CreateDecoderConfigurationResult> HandleAsync(
        CreateDecoderConfigurationCommand command,
        CancellationToken cancellationToken = default)
    {
        // Validate locomotive exists and belongs to the organization
        var rollingStock = await _context.RollingStocks
            .Where(r => r.Id == command.RollingStockId
                     && r.OrganizationId == command.OrganizationId
                     && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing id, a row owned by another organization and a soft-deleted row all produce
        // this same message.
        if (rollingStock == null)
        {
            return new CreateDecoderConfigurationResult
            {
                Success = false,
                ErrorMessage = "Locomotive not found or does not belong to your organization"
            };
        }

        // Check for existing configuration
        var existing = await _context.DecoderConfigurations
            .Where(d => d.RollingStockId == command.RollingStockId
                     && d.OrganizationId == command.OrganizationId
                     && d.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Configurations with DeletedAt set are ignored by the query above, so a locomotive whose
        // earlier configuration was deleted can receive a new one.
        if (existing != null)
        {
            return new CreateDecoderConfigurationResult
            {
                Success = false,
                ErrorMessage = "A decoder configuration already exists for this locomotive. Update it instead."
            };
        }

        // Create the configuration
        var config = DecoderConfiguration.Create(
            command.OrganizationId,
            command.RollingStockId,
            command.PrimaryAddress,
            command.ExtendedAddress);

        // Apply DCC address
        config.SetDccAddress(command.PrimaryAddress, command.ExtendedAddress, command.UseLongAddress);

        // Apply decoder identity
        if (command.DecoderFamily != null || command.DecoderModel != null
            || command.ManufacturerId.HasValue || command.DecoderVersion.HasValue
            || command.DecoderComment != null)
        {
            // Reached when any one identity field is non-null. For example, with only
            // ManufacturerId = 145 set, the call still happens and the other four arguments are
            // null.
            config.SetDecoderIdentity(
                command.DecoderFamily,
                command.DecoderModel,
                command.ManufacturerId,
                command.DecoderVersion,
                command.DecoderComment);
        }

        // Apply speed control
        if (command.StartVoltage.HasValue || command.MidVoltage.HasValue
            || command.MaxVoltage.HasValue || command.AccelerationRate.HasValue
            || command.DecelerationRate.HasValue)
        {
            // Same rule as the identity group: a single supplied value, such as StartVoltage
            // alone, triggers the call with the rest passed as null.
            config.SetSpeedControl(
                command.StartVoltage,
                command.MidVoltage,
                command.MaxVoltage,
                command.AccelerationRate,
                command.DecelerationRate);
        }

        // Set configuration data
        if (command.CvValuesJson != null)
            config.SetCvValues(command.CvValuesJson);

        // A null label string leaves the entity's labels as Create set them.
        if (command.FunctionLabelsJson != null)
            config.SetFunctionLabels(command.FunctionLabelsJson);

        // Record who created this
        if (command.UserId.HasValue)
        {
            // Skipped when UserId is null; the session note text is fixed.
            config.RecordProgrammingSession(command.UserId.Value, "Decoder configuration created");
        }

        // Nothing is written until SaveChangesAsync, and config.Id is read only after the save,
        // for both the log entry and the result.
        await _context.DecoderConfigurations.AddAsync(config, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created decoder configuration {ConfigId} for locomotive {RollingStockId}",
            config.Id, command.RollingStockId);

        return new CreateDecoderConfigurationResult
        {
            Success = true,
            DecoderConfigurationId = config.Id
        };
    }
}
