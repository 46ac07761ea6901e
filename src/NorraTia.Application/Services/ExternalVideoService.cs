/*
 * Recognises YouTube and Vimeo links and turns each into a provider name, a video ID and an embed
 * URL. TryParseAsync trims the input, then tries YouTube first and Vimeo second, each only if the
 * configured allowed-provider list names it, compared case-insensitively. The first match wins,
 * and anything else, including blank input, yields null. The work is synchronous: the returned
 * Task is already completed and the cancellation token is not consulted. Malformed URLs are caught
 * inside each parser, logged as warnings and reported as no match.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for identifying and validating external video URLs (YouTube, Vimeo).
/// </summary>
public sealed class ExternalVideoService : IExternalVideoService
{
    private readonly SocialFeaturesOptions _options;
    private readonly ILogger<ExternalVideoService> _logger;

    public ExternalVideoService(IOptions<SocialFeaturesOptions> options, ILogger<ExternalVideoService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public Task<ExternalVideoInfo?> TryParseAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<ExternalVideoInfo?>(null);

        url = url.Trim();

        if (IsAllowedProvider("YouTube") && TryParseYouTube(url, out var yt)) return Task.FromResult<ExternalVideoInfo?>(yt);
        if (IsAllowedProvider("Vimeo") && TryParseVimeo(url, out var vimeo)) return Task.FromResult<ExternalVideoInfo?>(vimeo);

        return Task.FromResult<ExternalVideoInfo?>(null);
    }

    private bool IsAllowedProvider(string provider)
    {
        // A null AllowedProviders list counts as empty, so no provider is enabled and every URL
        // yields null.
        return (_options.ExternalVideo.AllowedProviders ?? Array.Empty<string>()).Any(p => string.Equals(p, provider, StringComparison.OrdinalIgnoreCase));
    }

    private bool TryParseYouTube(string url, out ExternalVideoInfo? info)
    {
        info = null;
        try
        {
            // The Uri constructor throws on relative or malformed strings; the catch below logs it
            // and returns false, and TryParseAsync then still tries Vimeo.
            var uri = new Uri(url);
            string? id = null;

            if (uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
            {
                id = uri.AbsolutePath.Trim('/');
            }
            else if (uri.Host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase))
            {
                // v=ID
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                id = query.Get("v");

                // embed/ID
                if (string.IsNullOrEmpty(id) && uri.AbsolutePath.StartsWith("/embed/", StringComparison.OrdinalIgnoreCase))
                {
                    // "/embed/abc123/" becomes "abc123" once the prefix is removed and the slashes
                    // are trimmed.
                    id = uri.AbsolutePath.Replace("/embed/", string.Empty).Trim('/');
                }
            }

            if (!string.IsNullOrWhiteSpace(id))
            {
                info = new ExternalVideoInfo { Provider = "YouTube", ExternalId = id, EmbedUrl = $"https://www.youtube.com/embed/{id}" };
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse YouTube URL: {Url}", url);
        }
        return false;
    }

    private bool TryParseVimeo(string url, out ExternalVideoInfo? info)
    {
        info = null;
        try
        {
            var uri = new Uri(url);
            if (uri.Host.EndsWith("vimeo.com", StringComparison.OrdinalIgnoreCase))
            {
                // /123456789
                var id = uri.AbsolutePath.Trim('/');
                // The whole trimmed path must be digits, so "/123456789" passes while a deeper
                // path still contains '/' and is rejected.
                if (!string.IsNullOrWhiteSpace(id) && id.All(char.IsDigit))
                {
                    info = new ExternalVideoInfo { Provider = "Vimeo", ExternalId = id, EmbedUrl = $"https://player.vimeo.com/video/{id}" };
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse Vimeo URL: {Url}", url);
        }
        return false;
    }
}
