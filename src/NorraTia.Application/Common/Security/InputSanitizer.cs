using System.Net.Mail;
using System.Text.RegularExpressions;

namespace NorraTia.Application.Common.Security;

/// <summary>
/// Checks and cleans user input for the command validators. Each Sanitize method returns the
/// cleaned value, or null when the input cannot be accepted.
/// </summary>
public static class InputSanitizer
{
    private static readonly Regex SqlInjectionPattern = new(
        @"(--|/\*|\*/|;\s*(drop|delete|insert|update|alter|create|exec|truncate)\b|\bunion\s+(all\s+)?select\b|'\s*or\s+'?\d*'?\s*=\s*'?\d*|\bxp_\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex IdentifierPattern = new(@"^[\p{L}\p{N} _-]+$", RegexOptions.Compiled);

    public static bool ContainsSqlInjection(string input) => SqlInjectionPattern.IsMatch(input);

    public static string? SanitizeEmail(string? email)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed) || ContainsSqlInjection(trimmed)) return null;
        return MailAddress.TryCreate(trimmed, out var address) && address.Address == trimmed
            ? trimmed.ToLowerInvariant()
            : null;
    }

    public static string? SanitizeIdentifier(string input, int maxLength)
    {
        var trimmed = input.Trim();
        return trimmed.Length > 0 && trimmed.Length <= maxLength && IdentifierPattern.IsMatch(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// Accepts absolute http and https URLs only, and with <paramref name="allowedHosts"/> only
    /// those hosts.
    /// </summary>
    public static string? SanitizeUrl(string? url, string[]? allowedHosts)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        if (allowedHosts is { Length: > 0 } && !allowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) return null;
        return uri.ToString();
    }

    /// <summary>
    /// Drops path parts and characters not allowed in file names; returns "unnamed" when nothing
    /// is left.
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        var invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray()).Trim().Trim('.');
        return name.Length == 0 ? "unnamed" : name;
    }
}
