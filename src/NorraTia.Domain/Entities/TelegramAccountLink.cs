using NorraTia.SharedKernel;
using System;
namespace NorraTia.Domain.Entities;

/// <summary>
/// Links a Telegram user ID to a Railcar Pro account.
/// Once linked, Telegram becomes an authenticated transport to the desktop app.
/// </summary>
public class TelegramAccountLink : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Telegram's unique user ID (from UserId in Telegram API)
    /// </summary>
    public long TelegramUserId { get; private set; }

    /// <summary>
    /// Telegram username - can change, so cached only
    /// </summary>
    public string? TelegramUsername { get; private set; }

    /// <summary>
    /// Telegram display name (first name + optional last name)
    /// </summary>
    public string? TelegramFirstName { get; private set; }
    /// <summary>
    /// The optional last name is cached alongside the first name and refreshed by
    /// UpdateTelegramProfile.
    /// </summary>
    public string? TelegramLastName { get; private set; }

    /// <summary>
    /// Railcar Pro user's GUID (primary key in ApplicationUsers table)
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Organization the linked user belongs to
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// When the link was created
    /// </summary>
    public DateTime LinkedAt { get; private set; }

    /// <summary>
    /// Last time this Telegram account was used
    /// </summary>
    public DateTime? LastUsedAt { get; private set; }

    /// <summary>
    /// Whether the link is active (can be revoked)
    /// </summary>
    public bool IsActive { get; private set; }

    // Private constructor for EF Core
    private TelegramAccountLink() { }

    /// <summary>
    /// Nothing is validated here: a zero Telegram id or an empty user or organization id is
    /// accepted. New links always start active.
    /// </summary>
    public static TelegramAccountLink Create(
        long telegramUserId,
        Guid userId,
        Guid organizationId,
        string? telegramUsername = null,
        string? telegramFirstName = null,
        string? telegramLastName = null)
    {
        return new TelegramAccountLink
        {
            TelegramUserId = telegramUserId,
            UserId = userId,
            OrganizationId = organizationId,
            TelegramUsername = telegramUsername,
            TelegramFirstName = telegramFirstName,
            TelegramLastName = telegramLastName,
            LinkedAt = DateTime.UtcNow,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Update Telegram profile info (in case user changed username/name)
    /// </summary>
    public void UpdateTelegramProfile(string? username, string? firstName, string? lastName)
    {
        // Values are overwritten as given, so passing null clears a cached name instead of keeping
        // the old one.
        TelegramUsername = username;
        TelegramFirstName = firstName;
        TelegramLastName = lastName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record that this Telegram account was used
    /// </summary>
    public void RecordUsage()
    {
        // LastUsedAt and UpdatedAt are set from two separate clock reads and may differ by a tick.
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivate the link (user can no longer authenticate via Telegram)
    /// </summary>
    public void Deactivate()
    {
        // Deactivate and Reactivate always bump UpdatedAt, even when the state does not change.
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reactivate the link
    /// </summary>
    public void Reactivate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
