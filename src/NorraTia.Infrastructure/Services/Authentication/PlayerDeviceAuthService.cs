/*
 * Runs an in-memory device-code sign-in: Start issues a long device code for the player device and
 * a short user code a person types elsewhere, Authorize binds that user code to a user ID, and
 * Poll lets the device learn the outcome. Two concurrent maps hold the state, device code to entry
 * and normalized user code to device code, and each entry's status changes under its own lock.
 * Expired entries are purged on Start and Authorize, and Poll removes an entry once it has expired
 * or after it reports Authorized.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Authentication;

public sealed class PlayerDeviceAuthService : IPlayerDeviceAuthService
{
    // No ambiguous characters (0/O, 1/I) so a typed code still reads true.
    private const string UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Time source for every expiry check; replaceable through the constructor.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _lifetime;
    private readonly int _intervalSeconds;
    private readonly ConcurrentDictionary<string, Entry> _byDeviceCode = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _userCodeToDeviceCode = new(StringComparer.Ordinal);

    /// <summary>
    /// Defaults are the UTC clock, a 10-minute lifetime and a 5-second interval; the interval is
    /// only passed back to the caller in the start result.
    /// </summary>
    public PlayerDeviceAuthService(Func<DateTimeOffset>? clock = null,
                                   TimeSpan? lifetime = null,
                                   int intervalSeconds = 5)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _lifetime = lifetime ?? TimeSpan.FromMinutes(10);
        _intervalSeconds = intervalSeconds;
    }

    public PlayerDeviceCodeStartResult Start(string deviceName)
    {
        PurgeExpired();

        // 32 random bytes become a 43-character URL-safe string with padding removed.
        var deviceCode = Base64Url(RandomNumberGenerator.GetBytes(32));
        var userCode = NewUserCode();
        _byDeviceCode[deviceCode] = new Entry(deviceCode, userCode, deviceName ?? string.Empty,
            _clock().Add(_lifetime));
        // Keyed by the normalized form so Authorize finds it whatever case or dash the user types.
        _userCodeToDeviceCode[Normalize(userCode)] = deviceCode;

        return new PlayerDeviceCodeStartResult(deviceCode, userCode,
            (int)_lifetime.TotalSeconds, _intervalSeconds);
    }

    public bool Authorize(string userCode, Guid userId)
    {
        if (string.IsNullOrWhiteSpace(userCode)) return false;
        PurgeExpired();

        if (!_userCodeToDeviceCode.TryGetValue(Normalize(userCode), out var deviceCode) ||
            !_byDeviceCode.TryGetValue(deviceCode, out var entry))
            return false;

        // Checking expiry and Pending under the entry lock lets only one Authorize succeed per
        // code, even when calls race each other or Poll.
        lock (entry.Gate)
        {
            if (_clock() >= entry.ExpiresAt || entry.Status != DeviceCodeStatus.Pending)
                return false;
            entry.Status = DeviceCodeStatus.Authorized;
            entry.ApprovedUserId = userId;
            return true;
        }
    }

    public PlayerDevicePollResult Poll(string deviceCode)
    {
        // Unknown, already-collected and expired codes all report Expired.
        if (string.IsNullOrWhiteSpace(deviceCode) ||
            !_byDeviceCode.TryGetValue(deviceCode, out var entry))
            return new PlayerDevicePollResult(DeviceCodeStatus.Expired);

        lock (entry.Gate)
        {
            if (_clock() >= entry.ExpiresAt)
            {
                Remove(entry);
                return new PlayerDevicePollResult(DeviceCodeStatus.Expired);
            }

            if (entry.Status == DeviceCodeStatus.Authorized)
            {
                var userId = entry.ApprovedUserId;
                Remove(entry); // hand the tokens over exactly once
                return new PlayerDevicePollResult(DeviceCodeStatus.Authorized, userId);
            }

            // Still Pending here; the entry stays for further polls.
            return new PlayerDevicePollResult(entry.Status);
        }
    }

    private void PurgeExpired()
    {
        var now = _clock();
        foreach (var kvp in _byDeviceCode)
        {
            if (now >= kvp.Value.ExpiresAt) Remove(kvp.Value);
        }
    }

    private void Remove(Entry entry)
    {
        _byDeviceCode.TryRemove(entry.DeviceCode, out _);
        _userCodeToDeviceCode.TryRemove(Normalize(entry.UserCode), out _);
    }

    /// <summary>
    /// For example " abcd-efgh " becomes "ABCDEFGH".
    /// </summary>
    private static string Normalize(string userCode) =>
        userCode.Replace("-", string.Empty).Trim().ToUpperInvariant();

    private static string NewUserCode()
    {
        // Eight picks from a 32-character alphabet give 40 random bits, shown as XXXX-XXXX.
        Span<char> chars = stackalloc char[8];
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = UserCodeAlphabet[RandomNumberGenerator.GetInt32(UserCodeAlphabet.Length)];
        }
        return new string(chars[..4]) + "-" + new string(chars[4..]);
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private sealed class Entry
    {
        /// <summary>
        /// Lock guarding Status and ApprovedUserId, so Authorize and Poll see a consistent pair.
        /// </summary>
        public object Gate { get; } = new();

        public Entry(string deviceCode, string userCode, string deviceName, DateTimeOffset expiresAt)
        {
            DeviceCode = deviceCode;
            UserCode = userCode;
            DeviceName = deviceName;
            ExpiresAt = expiresAt;
        }

        public string DeviceCode { get; }
        public string UserCode { get; }
        public string DeviceName { get; }
        public DateTimeOffset ExpiresAt { get; }
        public DeviceCodeStatus Status { get; set; } = DeviceCodeStatus.Pending;
        public Guid? ApprovedUserId { get; set; }
    }
}
