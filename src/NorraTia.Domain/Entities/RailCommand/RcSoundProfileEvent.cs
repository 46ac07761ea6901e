/*
 * Binds an event key to a sound asset URL within a sound profile, with a priority and optional
 * playback hints. Create requires both IDs and both strings, trims the strings and leaves the hint
 * and volume unset. SetPlayback later replaces hint, volume and priority together.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class RcSoundProfileEvent : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RcSoundProfileId { get; private set; }
    public string EventKey { get; private set; } = string.Empty;
    public string SoundAssetUrl { get; private set; } = string.Empty;
    public string? PlacementHintJson { get; private set; }
    public decimal? Volume { get; private set; }
    /// <summary>
    /// Create and SetPlayback accept any int, including negatives; Create defaults it to 0.
    /// </summary>
    public int Priority { get; private set; }

    private RcSoundProfileEvent() { }

    public static RcSoundProfileEvent Create(
        Guid organizationId,
        Guid rcSoundProfileId,
        string eventKey,
        string soundAssetUrl,
        int priority = 0)
    {
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        if (rcSoundProfileId == Guid.Empty)
        {
            throw new ArgumentException("RcSoundProfileId is required.", nameof(rcSoundProfileId));
        }

        if (string.IsNullOrWhiteSpace(eventKey))
        {
            throw new ArgumentException("EventKey is required.", nameof(eventKey));
        }

        if (string.IsNullOrWhiteSpace(soundAssetUrl))
        {
            throw new ArgumentException("SoundAssetUrl is required.", nameof(soundAssetUrl));
        }

        return new RcSoundProfileEvent
        {
            OrganizationId = organizationId,
            RcSoundProfileId = rcSoundProfileId,
            EventKey = eventKey.Trim(),
            SoundAssetUrl = soundAssetUrl.Trim(),
            Priority = priority,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every call overwrites all three values, so passing null for the hint or volume clears one
    /// stored earlier.
    /// </summary>
    public void SetPlayback(string? placementHintJson, decimal? volume, int priority)
    {
        // Bounds are inclusive: 0 and 1 pass, 1.01 or -0.5 throw, and null skips the check.
        if (volume.HasValue && (volume.Value < 0m || volume.Value > 1m))
        {
            throw new ArgumentException("Volume must be between 0 and 1.", nameof(volume));
        }

        PlacementHintJson = placementHintJson;
        Volume = volume;
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }
}
