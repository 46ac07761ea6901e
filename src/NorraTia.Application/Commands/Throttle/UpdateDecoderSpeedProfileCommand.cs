/*
 * Updates a locomotive's decoder speed settings after confirming that the rolling stock belongs to
 * the organization and is not soft-deleted. The handler loads the decoder configuration or creates
 * one, then chooses a 28-entry speed table from a preset, a caller-supplied table or the stored
 * JSON. It checks CV ranges and the step mode, applies only the values supplied, and saves once.
 * Rejections come back as a result with Success false and a message, and the handler returns
 * before SaveChangesAsync is reached.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Throttle;

public class UpdateDecoderSpeedProfileCommand : ICommand<UpdateDecoderSpeedProfileResult>
{
    /// <summary>
    /// The handler looks up both the rolling stock and its configuration by this pair together with
    /// RollingStockId.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }

    // Speed curve CVs (0-255 each, null means no change)
    public int? StartVoltage { get; set; }
    public int? MidVoltage { get; set; }
    public int? MaxVoltage { get; set; }
    public int? AccelerationRate { get; set; }
    public int? DecelerationRate { get; set; }

    // Speed step mode (CV29 bit 1)
    public int? SpeedStepMode { get; set; }  // 14, 28, or 128

    // Speed table for 28-step speed levels (CV67-94)
    public List<int>? SpeedTable { get; set; }

    // Back-EMF enable (CV58 bit 7)
    public bool? BackEMFEnabled { get; set; }

    // Optional preset generation
    public SpeedCurvePreset? ApplyPreset { get; set; }

    /// <summary>
    /// A programming session is recorded only when this is set.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Handlers return this directly, with no Result wrapper; DecoderConfigurationId and
/// AppliedSpeedTable are filled only on success.
/// </summary>
public class UpdateDecoderSpeedProfileResult
{
    public bool Success { get; set; }
    public Guid DecoderConfigurationId { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// True when no non-deleted configuration existed and this call added a new one.
    /// </summary>
    public bool WasCreated { get; set; }

    // The generated/applied speed table for reference
    public List<int>? AppliedSpeedTable { get; set; }
}

public class UpdateDecoderSpeedProfileCommandHandler : ICommandHandler<UpdateDecoderSpeedProfileCommand, UpdateDecoderSpeedProfileResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateDecoderSpeedProfileCommandHandler> _logger;

    public UpdateDecoderSpeedProfileCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateDecoderSpeedProfileCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// All validation comes before any setter runs, so a rejected command leaves the
    /// configuration's fields unchanged. A newly created configuration is already added to the
    /// context by then, but this handler does not save it on that path.
    /// </summary>
    public async Task<UpdateDecoderSpeedProfileResult> HandleAsync(
        UpdateDecoderSpeedProfileCommand command,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Updating speed profile for locomotive {RollingStockId}", command.RollingStockId);

        // Verify rolling stock belongs to organization
        var rollingStock = await _context.RollingStocks
            .Where(r => r.Id == command.RollingStockId && r.OrganizationId == command.OrganizationId && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing, soft-deleted or other-organization locomotive all return this same message.
        if (rollingStock == null)
        {
            return new UpdateDecoderSpeedProfileResult
            {
                Success = false,
                ErrorMessage = "Locomotive not found or does not belong to your organization"
            };
        }

        // Get or create decoder configuration
        var decoderConfig = await _context.DecoderConfigurations
            .Where(d => d.RollingStockId == command.RollingStockId && d.OrganizationId == command.OrganizationId && d.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        var wasCreated = false;
        // WasCreated reports this branch.
        if (decoderConfig == null)
        {
            decoderConfig = DecoderConfiguration.Create(command.OrganizationId, command.RollingStockId);
            await _context.DecoderConfigurations.AddAsync(decoderConfig, cancellationToken);
            wasCreated = true;
            _logger.LogInformation("Created new decoder configuration for {RollingStockId}", command.RollingStockId);
        }

        // Determine speed table to use
        List<int> speedTable;

        // A preset takes priority over a custom table; when both are sent, SpeedTable is ignored.
        if (command.ApplyPreset.HasValue)
        {
            // Generate speed table from preset
            speedTable = GeneratePresetSpeedTable(command.ApplyPreset.Value);
            _logger.LogInformation("Applied {Preset} preset speed table", command.ApplyPreset.Value);
        }
        else if (command.SpeedTable != null)
        {
            // 28 entries matches what GeneratePresetSpeedTable builds and what ParseSpeedTable
            // accepts.
            if (command.SpeedTable.Count != 28)
            {
                return new UpdateDecoderSpeedProfileResult
                {
                    Success = false,
                    ErrorMessage = "Speed table must contain exactly 28 entries"
                };
            }

            // Validate all values are 0-255
            if (command.SpeedTable.Any(v => v < 0 || v > 255))
            {
                return new UpdateDecoderSpeedProfileResult
                {
                    Success = false,
                    ErrorMessage = "Speed table values must be between 0 and 255"
                };
            }
            // The caller's list itself is serialized and returned as AppliedSpeedTable.
            speedTable = command.SpeedTable;
        }
        else
        {
            // Use existing or default
            speedTable = ParseSpeedTable(decoderConfig.SpeedTableJson);
        }

        // Validate speed curve CVs
        if (command.StartVoltage.HasValue && (command.StartVoltage < 0 || command.StartVoltage > 255))
        {
            // These checks run only when a value is present, so null fields pass and later fall
            // back to the stored values.
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Start voltage (CV2) must be between 0 and 255" };
        }

        if (command.MidVoltage.HasValue && (command.MidVoltage < 0 || command.MidVoltage > 255))
        {
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Mid voltage (CV6) must be between 0 and 255" };
        }

        if (command.MaxVoltage.HasValue && (command.MaxVoltage < 0 || command.MaxVoltage > 255))
        {
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Max voltage (CV5) must be between 0 and 255" };
        }

        if (command.AccelerationRate.HasValue && (command.AccelerationRate < 0 || command.AccelerationRate > 255))
        {
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Acceleration rate (CV3) must be between 0 and 255" };
        }

        if (command.DecelerationRate.HasValue && (command.DecelerationRate < 0 || command.DecelerationRate > 255))
        {
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Deceleration rate (CV4) must be between 0 and 255" };
        }

        // Validate speed step mode
        if (command.SpeedStepMode.HasValue && command.SpeedStepMode != 14 && command.SpeedStepMode != 28 && command.SpeedStepMode != 128)
        {
            // Any other value, such as 64, is rejected.
            return new UpdateDecoderSpeedProfileResult { Success = false, ErrorMessage = "Speed step mode must be 14, 28, or 128" };
        }

        // Apply CV updates
        decoderConfig.SetSpeedControl(
            command.StartVoltage ?? decoderConfig.StartVoltage,
            command.MidVoltage ?? decoderConfig.MidVoltage,
            command.MaxVoltage ?? decoderConfig.MaxVoltage,
            command.AccelerationRate ?? decoderConfig.AccelerationRate,
            command.DecelerationRate ?? decoderConfig.DecelerationRate);

        // Step mode and back-EMF are changed only when supplied; null leaves the stored setting
        // alone.
        if (command.SpeedStepMode.HasValue)
        {
            decoderConfig.SetSpeedStepMode(command.SpeedStepMode.Value);
        }

        if (command.BackEMFEnabled.HasValue)
        {
            decoderConfig.SetBackEMFEnabled(command.BackEMFEnabled.Value);
        }

        // Save speed table
        var speedTableJson = JsonSerializer.Serialize(speedTable);
        // The table is written on every successful call. With no preset and no table, the stored
        // one is written back, so a missing or invalid stored table is replaced by the Linear
        // default.
        decoderConfig.SetSpeedTable(speedTableJson);

        // Record the update
        if (command.UserId.HasValue)
        {
            decoderConfig.RecordProgrammingSession(command.UserId.Value, "Speed profile updated");
        }

        // Runs on every successful update, whether or not any value actually changed.
        decoderConfig.MarkAsModified();

        // One save stores a newly created configuration along with every change above.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Speed profile updated for locomotive {RollingStockId}. ConfigId: {ConfigId}",
            command.RollingStockId,
            decoderConfig.Id);

        return new UpdateDecoderSpeedProfileResult
        {
            Success = true,
            DecoderConfigurationId = decoderConfig.Id,
            WasCreated = wasCreated,
            AppliedSpeedTable = speedTable
        };
    }

    /// <summary>
    /// Generates a 28-step speed table using the specified curve type
    /// </summary>
    private static List<int> GeneratePresetSpeedTable(SpeedCurvePreset preset)
    {
        // Capacity is preset to the 28 entries the loop adds.
        var table = new List<int>(28);

        // Step i maps to normalized i/27, so the first entry uses 0.0 and the last uses 1.0. For
        // example, Linear step 13 gives 1 + 254 * 13/27 ≈ 123.3, which rounds to 123.
        for (int i = 0; i < 28; i++)
        {
            // i is 0-27 (speed step)
            double normalized = i / 27.0;  // 0.0 to 1.0

            double speed;
            // Every branch yields a double in roughly 1..255 before clamping and rounding.
            // Math.Round uses its default midpoint rule, which rounds a value ending in .5 to the
            // even integer.
            switch (preset)
            {
                case SpeedCurvePreset.Linear:
                    // Step 0 gives 1 and step 27 gives 255.
                    speed = 1 + (254 * normalized);
                    break;

                case SpeedCurvePreset.Logarithmic:
                    // Logarithmic provides better low-speed control (scale models)
                    speed = 1 + (254 * Math.Log10(1 + normalized * 9));
                    break;

                case SpeedCurvePreset.Exponential:
                    // Exponential for prototypes (more linear feel)
                    speed = 1 + (254 * (Math.Exp(normalized * 2) - 1) / (Math.Exp(2) - 1));
                    break;

                case SpeedCurvePreset.SCurve:
                    // S-curve for smooth acceleration
                    var sigmoid = 1 / (1 + Math.Exp(-10 * (normalized - 0.5)));
                    speed = 1 + (254 * sigmoid);
                    break;

                case SpeedCurvePreset.Flat:
                    // Flat curve (all speeds at 50%)
                    speed = 128;
                    break;

                default:
                    // Any other enum value falls back to the Linear formula.
                    speed = 1 + (254 * normalized);
                    break;
            }

            // Clamping to 1..255 keeps every entry a nonzero byte, whichever branch produced it.
            table.Add((int)Math.Round(Math.Clamp(speed, 1, 255)));
        }

        // Always 28 entries, each an integer in 1..255.
        return table;
    }

    /// <summary>
    /// Null, blank, malformed or wrong-length JSON all yield the Linear table rather than an error.
    /// </summary>
    private static List<int> ParseSpeedTable(string? json)
    {
        // Both null and whitespace-only input take the default.
        if (string.IsNullOrWhiteSpace(json))
        {
            return GeneratePresetSpeedTable(SpeedCurvePreset.Linear);
        }

        try
        {
            // Malformed JSON throws JsonException, which is caught below. A literal null yields
            // null and reaches the fallback.
            var table = JsonSerializer.Deserialize<List<int>>(json);
            if (table != null && table.Count == 28)
            {
                // Entries are not range-checked here, so stored values are returned as they are.
                return table;
            }
        }
        catch (JsonException)
        {
            // Invalid JSON, return default
        }

        // Reached for null deserialization, a count other than 28, or a caught parse error.
        return GeneratePresetSpeedTable(SpeedCurvePreset.Linear);
    }
}
