/*
 * Issues and manages API keys for desktop bridge services, either directly or through a device
 * code handshake held in process memory. A desktop client calls StartDeviceCodeFlowAsync to get a
 * long device code and a short user code. It then polls PollDeviceCodeAsync with the device code
 * while a signed-in user submits the user code to CompleteDeviceCodeAuthorizationAsync. Approval
 * calls GenerateApiKeyAsync, which saves a new key and a registration linked to it, and parks the
 * raw key on the pending entry for the next poll to hand back. Other methods validate a presented
 * key by its hash and read, edit, enable, disable, revoke or heartbeat registrations through the
 * shared TenantDbContext.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing Desktop Service authentication.
/// Implements the RFC 8628 Device Code flow for secure key distribution.
/// </summary>
public class DesktopServiceAuthService : IDesktopServiceAuthService
{
    /// <summary>
    /// All persistence goes through this context. Entity changes made by the methods below stay
    /// pending until a SaveChangesAsync call, which is why each writing method ends with one or two
    /// saves.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<DesktopServiceAuthService> _logger;

    // In-memory storage for pending device codes
    private static readonly ConcurrentDictionary<string, DeviceCodeRequest> PendingDeviceCodes = new();
    /// <summary>
    /// Used both as the lifetime of each pending entry and, multiplied by 60, as the expiry in
    /// seconds reported to the client (900).
    /// </summary>
    private const int DeviceCodeExpirationMinutes = 15;
    /// <summary>
    /// Only reported to the client as its polling interval; nothing in this class checks how often
    /// a device code is polled.
    /// </summary>
    private const int PollingIntervalSeconds = 5;

    public DesktopServiceAuthService(
        TenantDbContext dbContext,
        ILogger<DesktopServiceAuthService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Creates a key and a registration and links them. It serves both as a direct entry point and
    /// as the approval step of the device code flow.
    /// </summary>
    public async Task<DesktopServiceApiKeyResult> GenerateApiKeyAsync(
        Guid organizationId,
        Guid userId,
        string serviceName,
        int expiresInDays = 365,
        CancellationToken cancellationToken = default)
    {
        // Create the API key entity; Create draws the raw key and keeps only its hash and prefix
        var (apiKey, rawApiKey) = ApiKey.Create(
            name: $"Desktop Service: {serviceName}",
            userId: userId,
            organizationId: organizationId,
            scope: ApiKeyScope.DesktopServiceOperations,
            expiresAt: DateTime.UtcNow.AddDays(expiresInDays),
            description: "Auto-generated for Desktop Service Bridge",
            new List<string> { "desktop-service", "jmri-relay", "layout-control" },
            null,
            10000
        );

        // The key and the registration are only added to the change tracker here. Nothing reaches
        // the database until the single save below, so both rows are stored in one SaveChanges
        // call.
        _dbContext.ApiKeys.Add(apiKey);

        // Create the desktop service registration
        var registration = DesktopServiceRegistration.Create(
            organizationId: organizationId,
            userId: userId,
            serviceName: serviceName,
            machineName: "Pending",
            version: "1.0.0",
            layoutId: null,
            jmriWebSocketUrl: null,
            notes: null
        );
        
        // Associate with API key
        registration.AssociateWithApiKey(apiKey.Id);
        
        // The registration starts with MachineName "Pending" and a fixed version. The device code
        // flow records the real machine only in the notes, after this method returns.
        _dbContext.DesktopServiceRegistrations.Add(registration);

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Generated API key for Desktop Service {ServiceName} (Registration: {RegistrationId})",
            serviceName, registration.Id);

        // The raw key leaves the service only in this result, since the stored entities hold its
        // hash and prefix and MapToInfoAsync exposes the prefix alone. ExpiresAt is now plus
        // expiresInDays, so 365 days by default.
        return new DesktopServiceApiKeyResult(
            registration.Id,
            apiKey.Id,
            rawApiKey,
            apiKey.KeyPrefix,
            apiKey.ExpiresAt
        );
    }

    public async Task<DesktopServiceRegistrationInfo?> ValidateApiKeyAsync(
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        // Null or empty input returns null before any hashing or database query.
        if (string.IsNullOrEmpty(apiKey))
            return null;
            
        // The same hash ApiKey.Create stores, for lookup
        var keyHash = ApiKey.HashKey(apiKey);

        // Find the registration with matching API key hash
        var registration = await _dbContext.DesktopServiceRegistrations
            .Join(_dbContext.ApiKeys,
                reg => reg.ApiKeyId,
                key => key.Id,
                (reg, key) => new { Registration = reg, ApiKey = key })
            .Where(x => x.ApiKey.KeyHash == keyHash 
                     && x.ApiKey.IsActive 
                     && x.ApiKey.ExpiresAt > DateTime.UtcNow
                     && x.Registration.IsEnabled
                     && x.Registration.DeletedAt == null)
            .Select(x => x.Registration)
            .FirstOrDefaultAsync(cancellationToken);

        // No match covers several cases alike: a wrong key, an inactive or expired key, a disabled
        // registration, or a soft-deleted one. Callers cannot tell these apart.
        if (registration == null)
            return null;

        return await MapToInfoAsync(registration, cancellationToken);
    }

    /// <summary>
    /// Collects the expired keys first and removes them afterwards, so the dictionary is not edited
    /// while this query enumerates it. TryRemove does nothing for a key another caller already
    /// removed.
    /// </summary>
    private static void CleanupExpiredDeviceCodes()
    {
        var expiredKeys = PendingDeviceCodes
            .Where(kvp => DateTime.UtcNow > kvp.Value.ExpiresAt)
            .Select(kvp => kvp.Key)
            .ToList();
        
        foreach (var key in expiredKeys)
        {
            PendingDeviceCodes.TryRemove(key, out _);
        }
    }

    public async Task<DeviceCodeFlowResult> StartDeviceCodeFlowAsync(
        string serviceName,
        string machineName,
        CancellationToken cancellationToken = default)
    {
        // This is the only sweep of expired entries, run at the start of each new flow. Otherwise
        // an entry stays until a poll finds it past its expiry.
        CleanupExpiredDeviceCodes();
        
        // Generate device code (for polling)
        var deviceCode = GenerateSecureCode(32);
        
        // Generate user-friendly code (for display)
        var userCode = GenerateUserCode();
        
        // Store the request
        PendingDeviceCodes[deviceCode] = new DeviceCodeRequest
        {
            DeviceCode = deviceCode,
            UserCode = userCode,
            ServiceName = serviceName,
            MachineName = machineName,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(DeviceCodeExpirationMinutes),
            Status = DeviceCodeStatus.Pending
        };
        
        _logger.LogInformation(
            "Started device code flow for {ServiceName} on {MachineName}. User code: {UserCode}",
            serviceName, machineName, userCode);
        
        // Build verification URI
        var verificationUri = $"https://app.acme.example/settings/desktop-services/authorize";
        
        // The device code is 32 URL-safe characters for the client to poll with. The user code is
        // the short form meant to be typed in by a person.
        return new DeviceCodeFlowResult(
            deviceCode,
            userCode,
            verificationUri,
            DeviceCodeExpirationMinutes * 60, // Convert to seconds
            PollingIntervalSeconds
        );
    }

    public async Task<DeviceCodePollResult> PollDeviceCodeAsync(
        string deviceCode,
        CancellationToken cancellationToken = default)
    {
        // An unknown device code, including one already swept or removed, is reported as Expired
        // rather than with a separate error status.
        if (!PendingDeviceCodes.TryGetValue(deviceCode, out var request))
        {
            return new DeviceCodePollResult(
                DeviceCodeStatus.Expired,
                null, null, null,
                "Device code not found or expired"
            );
        }

        if (DateTime.UtcNow > request.ExpiresAt)
        {
            // The entry is removed on the first poll past its expiry. Every later poll then takes
            // the not-found branch above and still gets Expired.
            PendingDeviceCodes.TryRemove(deviceCode, out _);
            return new DeviceCodePollResult(
                DeviceCodeStatus.Expired,
                null, null, null,
                "Device code expired"
            );
        }

        // Only Authorized carries data: the raw key, the registration id and the organization id
        // copied onto the entry at approval. The entry is not removed here, so polls until expiry
        // keep returning the same values.
        return request.Status switch
        {
            DeviceCodeStatus.Pending => new DeviceCodePollResult(
                DeviceCodeStatus.Pending, null, null, null, null),
            
            DeviceCodeStatus.Authorized => new DeviceCodePollResult(
                DeviceCodeStatus.Authorized,
                request.GeneratedApiKey,
                request.RegistrationId,
                request.OrganizationId, null
            ),
            
            DeviceCodeStatus.Denied => new DeviceCodePollResult(
                DeviceCodeStatus.Denied,
                null, null, null,
                "Authorization denied by user"
            ),
            
            _ => new DeviceCodePollResult(
                DeviceCodeStatus.Expired,
                null, null, null,
                "Unknown status"
            )
        };
    }

    /// <summary>
    /// Returns false only when no pending, unexpired entry matches the user code, so a denial and
    /// an approval both return true. The match ignores case, so "abcd-2345" finds "ABCD-2345". If
    /// several pending entries share a code, FirstOrDefault takes whichever the dictionary
    /// enumerates first.
    /// </summary>
    public async Task<bool> CompleteDeviceCodeAuthorizationAsync(
        string userCode,
        Guid userId,
        Guid organizationId,
        bool approve,
        CancellationToken cancellationToken = default)
    {
        // Find the device code request by user code
        var request = PendingDeviceCodes.Values
            .FirstOrDefault(r => r.UserCode.Equals(userCode, StringComparison.OrdinalIgnoreCase) 
                                 && r.Status == DeviceCodeStatus.Pending
                                 && r.ExpiresAt > DateTime.UtcNow);

        if (request == null)
        {
            _logger.LogWarning(
                "Device code authorization failed: user code {UserCode} not found or expired",
                userCode);
            return false;
        }

        if (!approve)
        {
            // Denied is final. The lookup above accepts only Pending entries, so the same user
            // code cannot be approved afterwards, and the desktop learns of the denial on its next
            // poll.
            request.Status = DeviceCodeStatus.Denied;
            _logger.LogInformation(
                "Device code authorization denied for {ServiceName}",
                request.ServiceName);
            return true;
        }

        // Generate actual API key
        var result = await GenerateApiKeyAsync(
            organizationId,
            userId,
            request.ServiceName,
            expiresInDays: 365,
            cancellationToken);
        
        // Update the registration with the client's machine name
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == result.RegistrationId, cancellationToken);
        
        // The registration was just added and saved through this same context, so the lookup finds
        // it. The machine name goes into the notes text, Update's second argument, while
        // MachineName keeps the value set at creation.
        if (registration != null)
        {
            registration.Update(request.ServiceName, $"Authorized via device code flow from {request.MachineName}");
        }
        
        // This second save covers the Update above, because GenerateApiKeyAsync already committed
        // the key and the registration. If either save throws, Status stays Pending, so the user
        // code can be submitted again before it expires.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Mark as completed
        request.Status = DeviceCodeStatus.Authorized;
        // PollDeviceCodeAsync reads these fields back once Status is Authorized. That is how the
        // raw key reaches the desktop.
        request.GeneratedApiKey = result.ApiKey;
        request.RegistrationId = result.RegistrationId;
        request.UserId = userId;
        request.OrganizationId = organizationId;

        _logger.LogInformation(
            "Device code authorization completed for {ServiceName}. Registration: {RegistrationId}",
            request.ServiceName, result.RegistrationId);

        return true;
    }

    /// <summary>
    /// Lists the organization's registrations that are not soft-deleted, newest first. Each one is
    /// mapped with its own layout and key lookups, and the loop keeps that order.
    /// </summary>
    public async Task<IReadOnlyList<DesktopServiceRegistrationInfo>> GetRegistrationsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var registrations = await _dbContext.DesktopServiceRegistrations
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync(cancellationToken);

        var results = new List<DesktopServiceRegistrationInfo>();
        
        foreach (var registration in registrations)
        {
            var info = await MapToInfoAsync(registration, cancellationToken);
            if (info != null)
                results.Add(info);
        }

        return results;
    }

    /// <summary>
    /// Looks up by id alone and skips soft-deleted rows. Unlike the update, enable and revoke
    /// methods, it takes no organization id.
    /// </summary>
    public async Task<DesktopServiceRegistrationInfo?> GetRegistrationAsync(
        Guid registrationId,
        CancellationToken cancellationToken = default)
    {
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == registrationId && r.DeletedAt == null, cancellationToken);

        if (registration == null)
            return null;

        return await MapToInfoAsync(registration, cancellationToken);
    }

    public async Task<bool> UpdateRegistrationAsync(
        Guid registrationId,
        Guid organizationId,
        string serviceName,
        string? notes,
        Guid? layoutId,
        CancellationToken cancellationToken = default)
    {
        // The organization id in the filter means a registration belonging to another organization
        // returns false, just as a missing one does.
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == registrationId && r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);
            
        if (registration == null)
            return false;
            
        registration.Update(serviceName, notes);
        
        // A null layoutId leaves any existing layout link in place, so this method cannot clear a
        // layout.
        if (layoutId.HasValue)
        {
            registration.AssociateWithLayout(layoutId.Value);
        }
        
        await _dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Only the registration flag changes and the API key stays active. ValidateApiKeyAsync
    /// requires IsEnabled, though, so a disabled registration's key fails validation until it is
    /// enabled again.
    /// </summary>
    public async Task<bool> SetEnabledAsync(
        Guid registrationId,
        Guid organizationId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == registrationId && r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

        if (registration == null)
            return false;

        if (enabled)
            registration.Enable();
        else
            registration.Disable();

        await _dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Key deactivation and registration disabling are saved in one call. The registration is not
    /// soft-deleted, so GetRegistrationsAsync still lists it.
    /// </summary>
    public async Task<bool> RevokeRegistrationAsync(
        Guid registrationId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == registrationId && r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

        if (registration == null)
            return false;

        // Deactivate the API key if exists
        if (registration.ApiKeyId.HasValue)
        {
            var apiKey = await _dbContext.ApiKeys
                .FirstOrDefaultAsync(k => k.Id == registration.ApiKeyId, cancellationToken);
            
            // A missing key row is tolerated, and the registration is disabled regardless.
            apiKey?.Deactivate();
        }

        // Disable the registration
        registration.Disable();

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Revoked Desktop Service registration {RegistrationId}",
            registrationId);

        return true;
    }

    /// <summary>
    /// Unknown or soft-deleted registrations are ignored without error. The enabled flag is not
    /// checked, so a disabled registration still records heartbeats.
    /// </summary>
    public async Task RecordHeartbeatAsync(
        Guid registrationId,
        string? jmriVersion,
        string? jmriStatus,
        CancellationToken cancellationToken = default)
    {
        var registration = await _dbContext.DesktopServiceRegistrations
            .FirstOrDefaultAsync(r => r.Id == registrationId && r.DeletedAt == null, cancellationToken);

        if (registration == null)
            return;

        registration.RecordHeartbeat(jmriVersion, jmriStatus);
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the outward view with up to two extra queries: the layout name when a LayoutId is
    /// set, and the key prefix when an ApiKeyId is set. Each stays null if its row is missing, and
    /// Status is sent as the enum's name text.
    /// </summary>
    private async Task<DesktopServiceRegistrationInfo> MapToInfoAsync(
        DesktopServiceRegistration registration,
        CancellationToken cancellationToken)
    {
        string? layoutName = null;
        string? apiKeyPrefix = null;
        
        // Get associated layout name
        if (registration.LayoutId.HasValue)
        {
            layoutName = await _dbContext.Layouts
                .Where(l => l.Id == registration.LayoutId)
                .Select(l => l.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }
        
        // Get API key prefix (never expose full key)
        if (registration.ApiKeyId.HasValue)
        {
            apiKeyPrefix = await _dbContext.ApiKeys
                .Where(k => k.Id == registration.ApiKeyId)
                .Select(k => k.KeyPrefix)
                .FirstOrDefaultAsync(cancellationToken);
        }
        
        return new DesktopServiceRegistrationInfo(
            registration.Id,
            registration.OrganizationId,
            registration.UserId,
            registration.ServiceName,
            registration.MachineName,
            registration.Version,
            registration.LayoutId,
            layoutName,
            registration.ApiKeyId,
            apiKeyPrefix,
            registration.JmriWebSocketUrl,
            registration.JmriVersion,
            registration.Status.ToString(),
            registration.LastSeenAt,
            registration.LastHeartbeatAt,
            registration.LastJmriStatus,
            registration.IsEnabled,
            registration.Notes,
            registration.CommandsRelayedCount,
            registration.EventsForwardedCount,
            registration.CreatedAt
        );
    }

    private static string GenerateSecureCode(int length)
    {
        // Generate cryptographically secure random code
        var bytes = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        
        // Base64 of n bytes is 4*ceil(n/3) characters, so even after dropping the '=' padding it
        // is at least n long and the slice cannot overrun. For example, 32 bytes give 44
        // characters, 43 without padding, cut to 32. The two replacements leave only letters,
        // digits, '-' and '_'.
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "")
            [..length];
    }

    private static string GenerateUserCode()
    {
        // Generate human-readable code like "ABCD-1234"
        var bytes = new byte[8];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        
        var letters = new string(bytes.Take(4)
            .Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ"[b % 24])
            .ToArray());
        
        // Byte 13 gives 13 % 8 = 5, which is '7'. The result is always four letters, a hyphen and
        // four digits, nine characters in all.
        var numbers = new string(bytes.Skip(4)
            .Select(b => "23456789"[b % 8]) // Avoid 0 and 1 (ambiguous with O and I)
            .ToArray());
        
        return $"{letters}-{numbers}";
    }

    /// <summary>
    /// A mutable entry shared between requests through the static dictionary. Status moves from
    /// Pending to Authorized or Denied only in CompleteDeviceCodeAuthorizationAsync, and the key
    /// and id fields are filled only on approval.
    /// </summary>
    private class DeviceCodeRequest
    {
        public string DeviceCode { get; set; } = string.Empty;
        public string UserCode { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DeviceCodeStatus Status { get; set; }
        public string? GeneratedApiKey { get; set; }
        public Guid? RegistrationId { get; set; }
        public Guid? UserId { get; set; }
        public Guid? OrganizationId { get; set; }
    }
}
