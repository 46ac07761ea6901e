/*
 * Describes what one manufacturer's device type can do as four capability flags, and keeps three
 * ordered lists of ConfigStep (configuration, validation and reset) as JSON text. Each Set method
 * serializes its list into its string property, and each Get method parses that string back into a
 * fresh list, so callers never edit the stored JSON directly. A step string that is unset or empty
 * reads back as an empty list.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-manufacturer per-device-type capabilities and configuration guidance,
/// including the configuration, validation and reset steps stored as JSON.
/// </summary>
[ModelerOverride]
public class HardwareCapabilityProfile : BaseEntity
{
    public string DeviceType { get; private set; } = string.Empty;
    public string Manufacturer { get; private set; } = string.Empty;
    public bool SupportsLocalLockout { get; private set; }
    public bool SupportsComputerOnlyMode { get; private set; }
    public bool SupportsRealtimeConfig { get; private set; }
    public bool SupportsReadback { get; private set; }

    public string? ConfigurationStepsJson { get; private set; }
    public string? ValidationStepsJson { get; private set; }
    public string? ManualInstructions { get; private set; }
    public string? ResetStepsJson { get; private set; }

    private HardwareCapabilityProfile() { }

    public static HardwareCapabilityProfile Create(
        string deviceType,
        string manufacturer,
        bool supportsLocalLockout,
        bool supportsComputerOnlyMode,
        bool supportsRealtimeConfig,
        bool supportsReadback,
        string? manualInstructions = null)
    {
        // The three step strings start null and are filled only by the Set methods below.
        return new HardwareCapabilityProfile
        {
            DeviceType = deviceType,
            Manufacturer = manufacturer,
            SupportsLocalLockout = supportsLocalLockout,
            SupportsComputerOnlyMode = supportsComputerOnlyMode,
            SupportsRealtimeConfig = supportsRealtimeConfig,
            SupportsReadback = supportsReadback,
            ManualInstructions = manualInstructions,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetConfigurationSteps(IEnumerable<ConfigStep> steps)
    {
        // The Set methods don't stamp UpdatedAt. A null steps argument serializes to the JSON
        // literal null, which the matching Get method turns into an empty list.
        ConfigurationStepsJson = JsonSerializer.Serialize(steps);
    }

    public void SetValidationSteps(IEnumerable<ConfigStep> steps)
    {
        ValidationStepsJson = JsonSerializer.Serialize(steps);
    }

    public void SetResetSteps(IEnumerable<ConfigStep> steps)
    {
        ResetStepsJson = JsonSerializer.Serialize(steps);
    }

    public IReadOnlyList<ConfigStep> GetConfigurationSteps()
    {
        if (string.IsNullOrEmpty(ConfigurationStepsJson)) return [];
        // Deserialize returns null for the JSON text null, hence the fallback. Each call builds a
        // new list, so changing the returned list does not change the stored JSON.
        return JsonSerializer.Deserialize<List<ConfigStep>>(ConfigurationStepsJson) ?? [];
    }

    public IReadOnlyList<ConfigStep> GetValidationSteps()
    {
        if (string.IsNullOrEmpty(ValidationStepsJson)) return [];
        return JsonSerializer.Deserialize<List<ConfigStep>>(ValidationStepsJson) ?? [];
    }

    public IReadOnlyList<ConfigStep> GetResetSteps()
    {
        if (string.IsNullOrEmpty(ResetStepsJson)) return [];
        return JsonSerializer.Deserialize<List<ConfigStep>>(ResetStepsJson) ?? [];
    }
}

/// <summary>
/// Serialized under its three property names Description, Protocol and Command, which Deserialize
/// matches back to the constructor parameters.
/// </summary>
public record ConfigStep(string Description, string Protocol, string Command);
