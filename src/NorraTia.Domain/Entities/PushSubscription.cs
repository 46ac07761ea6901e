using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a browser push notification subscription for a user.
/// Stores the subscription endpoint and encryption keys required for sending push notifications.
/// </summary>
public class PushSubscription : BaseEntity
{
    /// <summary>
    /// Gets the user ID associated with this push subscription.
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Gets the unique push service endpoint URL for this subscription.
    /// This URL is provided by the browser's push service (FCM, Mozilla Push, etc.).
    /// </summary>
    public string Endpoint { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the P256DH public key for message encryption.
    /// This is the Elliptic Curve Diffie-Hellman public key used to encrypt push messages.
    /// </summary>
    public string P256dh { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the authentication secret for message encryption.
    /// This is a random value used in conjunction with the P256DH key.
    /// </summary>
    public string Auth { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the device type (e.g., "Mobile", "Desktop", "Tablet").
    /// </summary>
    public string? DeviceType { get; private set; }

    /// <summary>
    /// Gets the browser name (e.g., "Chrome", "Firefox", "Safari").
    /// </summary>
    public string? BrowserName { get; private set; }

    /// <summary>
    /// Gets the expiration time for this subscription.
    /// Push services may expire old subscriptions.
    /// </summary>
    public DateTime? ExpiresAt { get; private set; }

    /// <summary>
    /// Gets whether this subscription is currently active.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Gets the last time this subscription was used to send a notification.
    /// </summary>
    public DateTime? LastUsedAt { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private PushSubscription() { }

    /// <summary>
    /// Creates a new push subscription.
    /// </summary>
    /// <param name="userId">The ID of the user subscribing to push notifications</param>
    /// <param name="endpoint">The push service endpoint URL</param>
    /// <param name="p256dh">The P256DH public key</param>
    /// <param name="auth">The authentication secret</param>
    /// <param name="deviceType">Optional device type (Mobile, Desktop, Tablet)</param>
    /// <param name="browserName">Optional browser name</param>
    /// <param name="expiresAt">Optional expiration time for the subscription</param>
    /// <returns>A new PushSubscription instance</returns>
    /// <exception cref="ArgumentException">Thrown when required parameters are missing</exception>
    public static PushSubscription Create(
        Guid userId,
        string endpoint,
        string p256dh,
        string auth,
        string? deviceType = null,
        string? browserName = null,
        DateTime? expiresAt = null)
    {
        // Only the endpoint and the two keys are checked; the user id, device, browser and expiry
        // are stored as given, so an empty Guid or an expiry already in the past passes.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("Endpoint is required", nameof(endpoint));

        // Both key strings are required because a push message cannot be encrypted for this
        // browser without the P256DH key and the auth secret together.
        if (string.IsNullOrWhiteSpace(p256dh))
            throw new ArgumentException("P256dh key is required", nameof(p256dh));

        if (string.IsNullOrWhiteSpace(auth))
            throw new ArgumentException("Auth secret is required", nameof(auth));

        // A new subscription starts active, with LastUsedAt set to creation time, so it never
        // shows a null last-used time even before any notification has gone out.
        return new PushSubscription
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Endpoint = endpoint,
            P256dh = p256dh,
            Auth = auth,
            DeviceType = deviceType,
            BrowserName = browserName,
            ExpiresAt = expiresAt,
            IsActive = true,
            LastUsedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates the last used timestamp to the current time.
    /// Called when a notification is successfully sent to this subscription.
    /// </summary>
    public void UpdateLastUsed()
    {
        // Both timestamps are set from separate UtcNow reads, so they may differ by a few ticks.
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivates the subscription, preventing further notifications.
    /// </summary>
    public void Deactivate()
    {
        // Deactivating does not clear the endpoint or keys, which lets Reactivate restore the same
        // subscription without new data from the browser.
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reactivates a previously deactivated subscription.
    /// </summary>
    public void Reactivate()
    {
        // Reactivating does not check IsExpired; an expired subscription can be marked active
        // again.
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if the subscription has expired based on its expiration time.
    /// </summary>
    /// <returns>True if the subscription has expired, false otherwise</returns>
    public bool IsExpired()
    {
        // A null expiry means the subscription never expires by time and can only be stopped
        // through Deactivate.
        if (ExpiresAt == null)
            return false;

        // The comparison is strict, so at the exact expiry instant the subscription still counts
        // as live.
        return DateTime.UtcNow > ExpiresAt.Value;
    }

    /// <summary>
    /// Updates the subscription keys (P256dh and Auth).
    /// Used when the browser regenerates subscription keys.
    /// </summary>
    /// <param name="p256dh">The new P256DH public key</param>
    /// <param name="auth">The new authentication secret</param>
    public void UpdateKeys(string p256dh, string auth)
    {
        // Both keys are validated before either is assigned, so a bad second argument leaves the
        // old key pair intact rather than half replaced.
        if (string.IsNullOrWhiteSpace(p256dh))
            throw new ArgumentException("P256dh key is required", nameof(p256dh));

        if (string.IsNullOrWhiteSpace(auth))
            throw new ArgumentException("Auth secret is required", nameof(auth));

        // The endpoint stays the same; only the encryption keys are replaced.
        P256dh = p256dh;
        Auth = auth;
        UpdatedAt = DateTime.UtcNow;
    }
}
