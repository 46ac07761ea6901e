using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-driver-type valid character set. Each row is one driver letter (A..Z)
/// accepted for that driver type.
///
/// Sentinels '?' (unknown) and '~' (ignore) are NOT stored — they're a parser
/// concept only, never applied as an actual hardware setting.
/// </summary>
[ModelerOverride]
public class HardwareDriverLetter
{
    /// <summary>
    /// This type has no Id property and does not derive from BaseEntity.
    /// </summary>
    public string DriverType { get; private set; } = string.Empty;
    public char DriverLetter { get; private set; }
    public string DisplayName { get; private set; } = string.Empty;
    public bool IsFeedbackBus { get; private set; }
    public int SortOrder { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private HardwareDriverLetter() { }

    public static HardwareDriverLetter Create(
        string driverType,
        char driverLetter,
        string displayName,
        bool isFeedbackBus,
        int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(driverType))
            throw new ArgumentException("DriverType is required.", nameof(driverType));
        // Only 'A' through 'Z' pass; lowercase letters and the '?' and '~' sentinels are all
        // rejected.
        if (driverLetter is < 'A' or > 'Z')
            throw new ArgumentException(
                $"DriverLetter must be an uppercase ASCII letter A-Z, got '{driverLetter}'. " +
                "The '?'/'~' sentinels are parser-level only and are never stored.",
                nameof(driverLetter));

        return new HardwareDriverLetter
        {
            DriverType = driverType,
            DriverLetter = driverLetter,
            DisplayName = displayName ?? string.Empty,
            IsFeedbackBus = isFeedbackBus,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
