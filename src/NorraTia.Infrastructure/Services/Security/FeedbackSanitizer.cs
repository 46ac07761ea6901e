using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Security;

/// <summary>
/// Cleans feedback before it is stored: control and bidirectional characters go through
/// <see cref="IExternalContentSanitizer"/>, then passwords, tokens, API keys, bearer credentials
/// and JWTs are replaced by <c>[REDACTED]</c>; in JSON and URLs every value under a sensitive key
/// or query parameter is.
/// </summary>
public sealed class FeedbackSanitizer : IFeedbackSanitizer
{
    private const string Redacted = "[REDACTED]";

    /// <summary>
    /// Matched anywhere in a name, so "userPassword", "x-api-key" and "refresh_token" all count.
    /// </summary>
    private static readonly Regex SensitiveKey = new(
        @"pass(word|wd)|pwd|secret|token|api[-_]?key|authori[sz]ation|cookie|credential|session[-_]?id",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SecretAssignment = new(
        @"\b([\w-]*(?:pass(?:word|wd)|pwd|secret|token|api[-_]?key)[\w-]*)(\s*[:=]\s*)(""?)[^\s""',;&]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BearerCredential = new(
        @"\b(Bearer|Basic)\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Jwt = new(@"\beyJ[\w-]+\.[\w-]+\.[\w-]+", RegexOptions.Compiled);

    private readonly IExternalContentSanitizer _contentSanitizer;

    public FeedbackSanitizer(IExternalContentSanitizer contentSanitizer)
    {
        _contentSanitizer = contentSanitizer;
    }

    public string SanitizeText(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // Characters are cleaned before the secret patterns run.
        var text = _contentSanitizer.SanitizeText(input).SanitizedContent;
        // The name, separator and opening quote are kept: api_key="abc123" becomes
        // api_key="[REDACTED]".
        text = SecretAssignment.Replace(text, $"$1$2$3{Redacted}");
        // The scheme stays, so "Bearer abc.def" becomes "Bearer [REDACTED]". This runs before the
        // JWT pattern, so a bearer JWT is already redacted.
        text = BearerCredential.Replace(text, $"$1 {Redacted}");
        return Jwt.Replace(text, Redacted);
    }

    /// <summary>Text that is not JSON is sanitized as plain text.</summary>
    public string SanitizeJson(string json)
    {
        // Null, empty and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(json))
            return json;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return SanitizeText(json);
        }

        // The tree is rebuilt. A non-null value under a sensitive key becomes "[REDACTED]"
        // whatever its type, other strings go through SanitizeText, and numbers and booleans are
        // copied. The literal null parses to no node, so the input comes back as it is.
        return SanitizeNode(root)?.ToJsonString() ?? json;
    }

    /// <summary>
    /// Trimmed before hashing. The result is the 64 lowercase hex digits of SHA-256.
    /// </summary>
    public string? HashIpAddress(string? ipAddress) =>
        string.IsNullOrWhiteSpace(ipAddress)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ipAddress.Trim()))).ToLowerInvariant();

    /// <summary>Drops the query and fragment parameters whose names are sensitive.</summary>
    public string SanitizeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        // The fragment is split off first, because a '?' inside it does not start a query.
        var fragmentAt = url.IndexOf('#');
        var fragment = fragmentAt >= 0 ? url[(fragmentAt + 1)..] : null;
        var rest = fragmentAt >= 0 ? url[..fragmentAt] : url;
        var queryAt = rest.IndexOf('?');
        var query = queryAt >= 0 ? rest[(queryAt + 1)..] : null;
        var result = queryAt >= 0 ? rest[..queryAt] : rest;
        // A query left empty by filtering drops its '?'.
        if (!string.IsNullOrEmpty(query = KeepSafeParameters(query)))
            result += "?" + query;
        if (!string.IsNullOrEmpty(fragment = KeepSafeParameters(fragment)))
            result += "#" + fragment;
        return result;
    }

    /// <summary>
    /// Null inputs stay null, while SanitizeUrl alone would turn a null URL into an empty string.
    /// </summary>
    public BrowserContextSanitized SanitizeBrowserContext(
        string? pageUrl,
        string? consoleErrors,
        string? networkFailures,
        string? userBreadcrumbs,
        string? localStorage) =>
        new(
            pageUrl == null ? null : SanitizeUrl(pageUrl),
            consoleErrors == null ? null : SanitizeJson(consoleErrors),
            networkFailures == null ? null : SanitizeJson(networkFailures),
            userBreadcrumbs == null ? null : SanitizeJson(userBreadcrumbs),
            localStorage == null ? null : SanitizeJson(localStorage));

    /// <summary>A sanitized copy of <paramref name="node"/>.</summary>
    private JsonNode? SanitizeNode(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key,
            SensitiveKey.IsMatch(p.Key) && p.Value is not null ? JsonValue.Create(Redacted) : SanitizeNode(p.Value)))),
        JsonArray array => new JsonArray(array.Select(SanitizeNode).ToArray()),
        JsonValue value when value.TryGetValue<string>(out var text) => JsonValue.Create(SanitizeText(text)),
        _ => node?.DeepClone()
    };

    /// <summary>A fragment that is not a parameter list (e.g. "#section-2") is kept whole.</summary>
    private static string? KeepSafeParameters(string? parameters)
    {
        if (string.IsNullOrEmpty(parameters) || !parameters.Contains('='))
            return parameters;

        // Names are unescaped before matching, so an encoded name is still caught. A parameter
        // without '=' is judged by its whole text, and kept parameters keep their order.
        return string.Join("&", parameters.Split('&')
            .Where(p => !SensitiveKey.IsMatch(Uri.UnescapeDataString(p.Split('=')[0]))));
    }
}
